namespace WcfWebService
{
    using System;
    using System.Collections.Generic;
    using user;

    /// <summary>
    /// The user management service's work on sign-in tokens and on the named values (meta) of users and tenants,
    /// kept in the user library's named value table. A user's values are kept under his configuration id
    /// (FenlaLix.GetUserConfigId): the tenant (domain) id for the tenant's admins, else his own.
    /// </summary>
    public class WebServiceLib
    {
        // The cluster settings (tags) the registered applications and storage services are kept under: one
        // setting each, named by its id, whose value holds Name, ActionUrl, SignupUrl, IconUrl, Help and
        // Description on separate lines.
        const string ApplicationsTag = "applications";
        const string StorageServicesTag = "storage_services";

        /// <summary>
        /// The user a sign-in token (identity ticket) belongs to. NO_TOKEN without one; a changed, foreign,
        /// expired or purged token gives INVALID_TOKEN.
        /// </summary>
        public static GuidResult GetUserIdByIdentityToken(string Token)
        {
            GuidResult result = new GuidResult();
            if (string.IsNullOrEmpty(Token))
            {
                result.Reason = FAILED_REASON.NO_TOKEN.ToString("f");
                return result;
            }

            if (!AccessTokenMgr.IsValidTicketToken(Token))
            {
                result.Reason = FAILED_REASON.INVALID_TOKEN.ToString("f");
                return result;
            }

            return AccessTicket.GetUserGuidByIdentityTicket(Token);
        }

        /// <summary>
        /// The Guid the text holds, or Guid.Empty.
        /// </summary>
        public static Guid IsGuid(string Text)
        {
            Guid id;
            if (Guid.TryParse(Text, out id))
                return id;
            return Guid.Empty;
        }

        /// <summary>
        /// Named values of a tag; Name null or "*" gives all of them.
        /// </summary>
        public static MetaResult GetMeta(string Token, string DomainUser, string Name, string Tag, string SysToken)
        {
            MetaResult result = new MetaResult();
            GuidResult owner = GetMetaOwner(Token, DomainUser, AccessTicket.CheckSystemToken(SysToken));
            if (!owner.Success)
            {
                result.Reason = owner.Reason;
                return result;
            }

            List<NamedValue> values = ClusterSettings.GetUserSettings(owner.Guid, Tag);
            if (values == null)
            {
                result.Reason = FAILED_REASON.GENERIC_ERROR.ToString("f");
                return result;
            }

            if (!string.IsNullOrEmpty(Name) && Name != "*")
                values = values.FindAll(nv => string.Compare(nv.Name, Name, true) == 0);

            result.MetaList = values;
            result.Empty = values.Count == 0;
            result.Success = true;
            return result;
        }

        public static Result PutMeta(string Token, string DomainUser, string Name, string Value, string Tag)
        {
            Result result = new Result();
            GuidResult owner = GetMetaOwner(Token, DomainUser, false);
            if (!owner.Success)
            {
                result.Reason = owner.Reason;
                return result;
            }

            if (!ClusterSettings.AddOrUpdateUserSetting(owner.Guid, Name, Value, Tag))
            {
                result.Reason = FAILED_REASON.GENERIC_ERROR.ToString("f");
                return result;
            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Deletes the named value; with a Value other than null or "*", only when it holds that value.
        /// </summary>
        public static Result DeleteMeta(string Token, string DomainUser, string Name, string Tag, string Value)
        {
            Result result = new Result();
            GuidResult owner = GetMetaOwner(Token, DomainUser, false);
            if (!owner.Success)
            {
                result.Reason = owner.Reason;
                return result;
            }

            if (!string.IsNullOrEmpty(Value) && Value != "*" && ClusterSettings.GetSingleUserSetting(owner.Guid, Name, Tag) != Value)
            {
                result.Reason = FAILED_REASON.NOT_FOUND.ToString("f");
                return result;
            }

            if (!ClusterSettings.DeleteUserSetting(owner.Guid, Name, Tag))
            {
                result.Reason = FAILED_REASON.GENERIC_ERROR.ToString("f");
                return result;
            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// The home storage of the token's user (its descriptor in Value); null when there is none.
        /// </summary>
        public static NamedValue GetUserHomeStorageService(string Token)
        {
            MetaResult meta = GetMeta(Token, null, Common.HomeStorageServiceString, "service_storage", null);
            if (!meta.Success || meta.MetaList.Count == 0)
                return null;
            return meta.MetaList[0];
        }

        public static List<AppNode> DBGetApplications()
        {
            return GetAppNodes(ApplicationsTag);
        }

        public static List<AppNode> DBGetStorageServices()
        {
            return GetAppNodes(StorageServicesTag);
        }

        static List<AppNode> GetAppNodes(string Tag)
        {
            List<AppNode> nodes = new List<AppNode>();
            List<NamedValue> settings = ClusterSettings.GetSettings(Tag);
            if (settings == null)
                return nodes;

            foreach (NamedValue nv in settings)
            {
                string[] lines = (nv.Value ?? "").Replace("\r", "").Split('\n');
                AppNode node = new AppNode();
                node.Uid = IsGuid(nv.Name);
                node.Name = lines[0];
                node.ActionUrl = lines.Length > 1 ? lines[1] : null;
                node.SignupUrl = lines.Length > 2 ? lines[2] : null;
                node.IconUrl = lines.Length > 3 ? lines[3] : null;
                node.Help = lines.Length > 4 ? lines[4] : null;
                node.Description = lines.Length > 5 ? lines[5] : null;
                nodes.Add(node);
            }
            return nodes;
        }

        /// <summary>
        /// Whose named values a call works on: DomainUser (a user's email or id, or a tenant id), or the token's
        /// user when it is empty or ".". Without a system token the caller must be that user, or an admin of the
        /// same tenant.
        /// </summary>
        static GuidResult GetMetaOwner(string Token, string DomainUser, bool IsSystem)
        {
            GuidResult result = new GuidResult();
            DBUser caller = null;
            if (!IsSystem || string.IsNullOrEmpty(DomainUser) || DomainUser == ".")
            {
                GuidResult gr = GetUserIdByIdentityToken(Token);
                if (!gr.Success)
                    return gr;
                caller = DBUserCache.GetDBUser(gr.Guid);
                if (caller == null)
                {
                    result.Reason = FAILED_REASON.USER_NOT_FOUND.ToString("f");
                    return result;
                }
            }

            Guid ownerId;
            Guid ownerDomain;
            if (string.IsNullOrEmpty(DomainUser) || DomainUser == ".")
            {
                ownerId = FenlaLix.GetUserConfigId(caller.UserGuid.ToString());
                ownerDomain = caller.DomainId;
            }
            else
            {
                DBUser owner = null;
                ownerId = IsGuid(DomainUser);
                if (ownerId != Guid.Empty)
                    owner = DBUserCache.GetDBUser(ownerId);
                else
                    owner = UserTable.GetUserByEmail(DomainUser);

                if (owner == null && ownerId == Guid.Empty)
                {
                    result.Reason = FAILED_REASON.USER_NOT_FOUND.ToString("f");
                    return result;
                }

                // An id that is no user's is a tenant's.
                ownerDomain = ownerId;
                if (owner != null)
                {
                    ownerId = FenlaLix.GetUserConfigId(owner.UserGuid.ToString());
                    ownerDomain = owner.DomainId;
                }
            }

            if (!IsSystem && FenlaLix.GetUserConfigId(caller.UserGuid.ToString()) != ownerId && !(caller.IsAdmin && caller.DomainId == ownerDomain))
            {
                result.Reason = FAILED_REASON.ACCESS_DENIED.ToString("f");
                return result;
            }

            result.Guid = ownerId;
            result.Success = true;
            return result;
        }
    }
}
