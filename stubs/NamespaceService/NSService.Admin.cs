// Namespace service stand-in: tenants, users and team folders for the admin cmdlets (006 WcfClientLibGCE2: XML requests,
// JSON replies) and WcfClientLibStorage (enumactiveuser, getpublishedfolders), through the user library's managers
// (FenlaLix, UserTable, GladTeamsManager, GladCloudDomain, GladTeamFolderMgr). A cluster admin (default_admin_id) acts
// on every tenant, a tenant admin on its own.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using user;

namespace NamespaceService
{
    public partial class NSService
    {
        static bool IsClusterAdmin(SingleUser su)
        {
            return TallanorCloud.IsClusterAdmin(su.UserGuid.ToString());
        }

        static SingleUser CallerClusterAdmin(Result ret)
        {
            SingleUser su = CallerUser(ret);
            if (su != null && !IsClusterAdmin(su))
            {
                Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());
                return null;
            }
            return su;
        }

        /// <summary>
        /// A storage descriptor as the cmdlets hand it on: its XML, or that XML Base64 encoded (New-GceStorageConfig).
        /// </summary>
        static string StorageXml(string config)
        {
            if (string.IsNullOrEmpty(config) || config.TrimStart().StartsWith("<"))
                return config;
            return Encoding.UTF8.GetString(Convert.FromBase64String(config));
        }

        /// <summary>
        /// The user a caller may manage: the caller, a user of the caller's tenant for its admin, anyone for a cluster admin.
        /// </summary>
        static SingleUser ManagedUser(SingleUser caller, string UserId, Result ret)
        {
            Guid id = ParseGuid(UserId);
            SingleUser su = id == Guid.Empty ? null : FenlaLix.GetUserObject(id);
            if (su == null)
            {
                Fail(ret, FAILED_REASON.USER_NOT_FOUND.ToString());
                return null;
            }
            if (su.UserGuid != caller.UserGuid && !IsClusterAdmin(caller) && !(caller.IsAdmin && caller.DomainId == su.DomainId))
            {
                Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());
                return null;
            }
            return su;
        }

        /// <summary>
        /// The team folders of the user's tenant whose access list lets the user read them, with that entry.
        /// </summary>
        static List<KeyValuePair<Share, ShareACL>> TeamFoldersOf(SingleUser su)
        {
            List<KeyValuePair<Share, ShareACL>> ret = new List<KeyValuePair<Share, ShareACL>>();
            List<Share> shares = GladTeamFolderMgr.EnumPublishedFolders(su.DomainId.ToString());
            if (shares == null)
                return ret;
            foreach (Share s in shares)
            {
                List<ShareACL> acls = GladTeamFolderMgr.GetTeamFolderAcls(s.ShareUid);
                if (acls == null)
                    continue;
                ShareACL acl = acls.Find(a => a.UserUid == su.UserGuid);
                if (acl != null && acl.AllowDeny && acl.CanRead)
                    ret.Add(new KeyValuePair<Share, ShareACL>(s, acl));
            }
            return ret;
        }

        /// <summary>
        /// A team folder's storage: the tenant's home storage with the folder's location under its folder.
        /// </summary>
        static string TeamFolderStorage(Guid DomainId, Share s)
        {
            string xml = GladCloudDomain.GetSubUserStorageConfig(DomainId);
            if (string.IsNullOrEmpty(xml))
                return null;
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.fromXml(xml);
            d.Name = s.ShareName;
            d.Folder = ((d.Folder ?? "") + "/" + (s.DirLocation ?? "").Trim('/')).Trim('/');
            return d.toXml();
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsonqueryuser", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public QueryUserResult JsonQueryUserInformation(string UserGuid)
        {
            QueryUserResult ret = new QueryUserResult();
            SingleUser caller = CallerUser(ret);
            SingleUser su = caller == null ? null : ManagedUser(caller, UserGuid, ret);
            if (su == null)
                return ret;
            ret.FirstName = su.FirstName;
            ret.LastName = su.LastName;
            ret.Email = su.Email;
            ret.Success = true;
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsonqueryuserbyemail", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public SingleUserResult JsonQueryUserByEmail(string Email)
        {
            SingleUserResult ret = new SingleUserResult();
            SingleUser caller = CallerUser(ret);
            if (caller == null)
                return ret;
            Guid id = string.IsNullOrEmpty(Email) ? Guid.Empty : UserTable.GetUserIdFromEmail(Email);
            ret.User = ManagedUser(caller, id.ToString(), ret);
            ret.Success = ret.User != null;
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "gettenant", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public EnumTenantsResult GetTenant(string TenantId)
        {
            EnumTenantsResult ret = new EnumTenantsResult();
            Guid id = ParseGuid(TenantId);
            if (CallerAdmin(ret, id) == null)
                return ret;
            GladTeam gt = GladTeamsManager.GetGladTeam(id);
            if (gt == null)
                return Fail(ret, FAILED_REASON.DOMAIN_NOT_FOUND.ToString());
            ret.Tenants = new List<GladTeam> { gt };
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// Every tenant for a cluster admin; a tenant admin gets its own.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "jsonenumtenants", ResponseFormat = WebMessageFormat.Json)]
        public EnumTenantsResult JsonEnumTenants()
        {
            EnumTenantsResult ret = new EnumTenantsResult();
            SingleUser su = CallerAdmin(ret, Guid.Empty);
            if (su == null)
                return ret;
            List<GladTeam> all = GladTeamsManager.GetAllTeams() ?? new List<GladTeam>();
            ret.Tenants = IsClusterAdmin(su) ? all : all.FindAll(t => t.DomainId == su.DomainId);
            ret.Success = true;
            return ret;
        }

        [OperationContract]
        [WebGet(UriTemplate = "jsonenumuser/{guid}", ResponseFormat = WebMessageFormat.Json)]
        public EnumUserResult JsonEnumUser(string guid)
        {
            EnumUserResult ret = new EnumUserResult();
            Guid id = ParseGuid(guid);
            if (CallerAdmin(ret, id) == null)
                return ret;
            // Get-GceTenantGuestUsers asks for the tenant's guests (x-glad-guest).
            ret.UserList = string.IsNullOrEmpty(Hdr("x-glad-guest")) ? GladCloudDomain.GetDomainUsers(id) : GladCloudDomain.GetDomainGuestUsers(id);
            ret.Success = ret.UserList != null;
            return ret;
        }

        /// <summary>
        /// WcfClientLibStorage and the cmdlets: the tenant's users that are not disabled.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "enumactiveuser", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public EnumUserResult EnumActiveUser(string DomainId)
        {
            EnumUserResult ret = new EnumUserResult();
            Guid id = ParseGuid(DomainId);
            if (CallerAdmin(ret, id) == null)
                return ret;
            List<SingleUser> users = GladCloudDomain.GetDomainUsers(id);
            ret.UserList = users == null ? null : users.FindAll(u => u.IsActivated && !u.IsDeleted);
            ret.Success = ret.UserList != null;
            return ret;
        }

        /// <summary>
        /// A user of the tenant with a home folder on the tenant's storage; QuotaGB, when above 0, is the user's quota.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "jsoncreateuser", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public GuidResult CreateNativeUser(string DomainId, string FirstName, string LastName, string Email, string Password,
            string CreateDefaultDir, string QuotaGB, string ForceVersioned, string EnableOffline, string SendWelcomEmail)
        {
            GuidResult ret = new GuidResult();
            Guid domain = ParseGuid(DomainId);
            if (CallerAdmin(ret, domain) == null)
                return ret;
            string admin = GladCloudDomain.GetDomainAdminId(domain.ToString());
            if (admin == null)
                return Fail(ret, FAILED_REASON.DOMAIN_NOT_FOUND.ToString());
            // The tenant's user plan (acct_info UserPlan) bounds its users.
            if (!FenlaLix.VerifyUserQuota(domain))
                return Fail(ret, FAILED_REASON.USER_PLAN_EXCEED.ToString());
            Result r = FenlaLix.CreateUser(domain, new Guid(admin), FirstName, LastName, Email, Password, false, true,
                new List<NamedValue>(), IsTrue(CreateDefaultDir), false, false);
            if (!r.Success)
                return Fail(ret, r.Reason);
            ret.Guid = new Guid(r.Context);
            long gb;
            if (long.TryParse(QuotaGB, out gb) && gb > 0)
                FenlaLix.SetUserQuotaGB(ret.Guid, gb);
            ret.Success = true;
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsondeleteuser", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public Result DeleteUser(string UserId, string PurgeStoage)
        {
            Result ret = new Result();
            SingleUser caller = CallerUser(ret);
            SingleUser su = caller == null ? null : ManagedUser(caller, UserId, ret);
            if (su == null)
                return ret;
            if (su.UserGuid == caller.UserGuid || (su.IsAdmin && !IsClusterAdmin(caller)))
                return Fail(ret, FAILED_REASON.OPERATION_NOT_ALLOWED.ToString());
            ret.Success = FenlaLix.DeleteUser(su.UserGuid.ToString(), su.Email, su.DomainId, true, caller.UserGuid, caller.Email,
                caller.FirstName + " " + caller.LastName);
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsonenableuser", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public Result EnableUser(string UserId)
        {
            Result ret = new Result();
            SingleUser caller = CallerUser(ret);
            SingleUser su = caller == null ? null : ManagedUser(caller, UserId, ret);
            if (su == null)
                return ret;
            if (!caller.IsAdmin && !IsClusterAdmin(caller))
                return Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());
            UserTable.ResumeUser(su.UserGuid);
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// Disables the user; its sign-in tokens stop working at once.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "jsondisableuser", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public Result DisableUser(string UserId)
        {
            Result ret = new Result();
            SingleUser caller = CallerUser(ret);
            SingleUser su = caller == null ? null : ManagedUser(caller, UserId, ret);
            if (su == null)
                return ret;
            if (su.UserGuid == caller.UserGuid || (!caller.IsAdmin && !IsClusterAdmin(caller)))
                return Fail(ret, FAILED_REASON.OPERATION_NOT_ALLOWED.ToString());
            UserTable.SuspendUser(su.UserGuid);
            AccessTokenMgr.PurgeUserTokens(su.UserGuid);
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// A tenant signed up with its admin, user plan and home storage (StorageConfigure). Cluster admins only.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "jsoncreatetenant", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public GuidResult CreateTenant(string OrgName, string FirstName, string LastName, string AdminEmail, string AdminPassword,
            string UserPlan, string StoragePlan, string ExpTime, string StorageConfigure)
        {
            GuidResult ret = new GuidResult();
            if (CallerClusterAdmin(ret) == null)
                return ret;
            List<NamedValue> acct = new List<NamedValue>();
            if (!string.IsNullOrEmpty(UserPlan))
                acct.Add(new NamedValue { Name = "UserPlan", Value = UserPlan });
            if (!string.IsNullOrEmpty(ExpTime))
                acct.Add(new NamedValue { Name = "ResellerExpireDate", Value = ExpTime });
            Result r = FenlaLix.RegisterAdminUser(FirstName, LastName, AdminEmail, AdminPassword, OrgName, acct);
            if (!r.Success)
                return Fail(ret, r.Reason);
            DBUser admin = UserTable.GetUserByEmail(AdminEmail);
            ret.Guid = admin.DomainId;
            if (!string.IsNullOrEmpty(StorageConfigure))
                ClusterSettings.AddOrUpdateUserSetting(admin.DomainId, Common.HomeStorageServiceString, StorageXml(StorageConfigure), ClusterSettings.service_storage);
            long gb;
            if (long.TryParse(StoragePlan, out gb) && gb > 0)
                FenlaLix.SetUserQuotaGB(admin.UserGuid, gb);
            ret.Success = true;
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsonsettenantstorage", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public Result SetTenantStorageConfig(string TenantId, string StorageConfig)
        {
            Result ret = new Result();
            Guid id = ParseGuid(TenantId);
            if (CallerClusterAdmin(ret) == null)
                return ret;
            if (id == Guid.Empty || string.IsNullOrEmpty(StorageConfig))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            ret.Success = ClusterSettings.AddOrUpdateUserSetting(id, Common.HomeStorageServiceString, StorageXml(StorageConfig), ClusterSettings.service_storage);
            return ret;
        }

        /// <summary>
        /// Enables or disables a tenant: the tenant counts as suspended while its admin is (GladCloudDomain.IsDomainSuspened).
        /// </summary>
        static Result SetTenantEnabled(string TenantId, bool enable)
        {
            Result ret = new Result();
            if (CallerClusterAdmin(ret) == null)
                return ret;
            string admin = GladCloudDomain.GetDomainAdminId(ParseGuid(TenantId).ToString());
            if (admin == null)
                return Fail(ret, FAILED_REASON.DOMAIN_NOT_FOUND.ToString());
            if (enable)
                UserTable.ResumeUser(new Guid(admin));
            else
                UserTable.SuspendUser(new Guid(admin));
            ret.Success = true;
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsonenabletenant", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public Result EnableTenant(string TenantId)
        {
            return SetTenantEnabled(TenantId, true);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsondisabletenant", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public Result DisableTenant(string TenantId)
        {
            return SetTenantEnabled(TenantId, false);
        }

        // Team folders.

        [OperationContract]
        [WebInvoke(UriTemplate = "jsongetteamfolders", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public ShareResult GetTeamFolders(string TenantId)
        {
            ShareResult ret = new ShareResult();
            Guid id = ParseGuid(TenantId);
            if (CallerAdmin(ret, id) == null)
                return ret;
            ret.ShareList = GladTeamFolderMgr.EnumPublishedFolders(id.ToString());
            ret.Success = ret.ShareList != null;
            return ret;
        }

        static ACLResult TeamFolderAcls(SingleUser caller, Share s, ACLResult ret)
        {
            if (s == null)
                return Fail(ret, FAILED_REASON.NOT_FOUND.ToString());
            if (!IsClusterAdmin(caller) && GladTeamFolderMgr.GetTeamFolder(caller.DomainId.ToString(), s.ShareUid.ToString()) == null)
                return Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());
            ret.ACLList = GladTeamFolderMgr.GetTeamFolderAcls(s.ShareUid);
            ret.Success = ret.ACLList != null;
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsongetteamfolderacls", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public ACLResult GetTeamFolderAcls(string TeamFolderId)
        {
            ACLResult ret = new ACLResult();
            SingleUser su = CallerAdmin(ret, Guid.Empty);
            if (su == null)
                return ret;
            Guid id = ParseGuid(TeamFolderId);
            return TeamFolderAcls(su, id == Guid.Empty ? null : GladTeamFolderMgr.GetTeamFolder(id), ret);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsongetteamfolderaclsfortenant", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public ACLResult GetTeamFolderAclsForTenant(string TenantId, string TeamFolderName)
        {
            ACLResult ret = new ACLResult();
            Guid id = ParseGuid(TenantId);
            SingleUser su = CallerAdmin(ret, id);
            if (su == null)
                return ret;
            return TeamFolderAcls(su, GladTeamFolderMgr.GetTeamFolderByName(id.ToString(), TeamFolderName), ret);
        }

        /// <summary>
        /// A team folder of the tenant at /name of its home storage, the folder made there.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "jsoncreateteamfolderfortenant", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public GuidResult CreateTeamFolderForTenant(string TenantId, string TeamFolderName, string DisableShare, string DisableCache, string EnableCifs)
        {
            GuidResult ret = new GuidResult();
            Guid id = ParseGuid(TenantId);
            if (CallerAdmin(ret, id) == null)
                return ret;
            if (string.IsNullOrEmpty(TeamFolderName) || TeamFolderName.Contains("/"))
                return Fail(ret, FAILED_REASON.INVALID_PATH.ToString());
            if (GladTeamFolderMgr.GetTeamFolderByName(id.ToString(), TeamFolderName) != null)
                return Fail(ret, FAILED_REASON.NAME_ALREADY_EXIST.ToString());
            string config = GladCloudDomain.GetSubUserStorageConfig(id);
            if (string.IsNullOrEmpty(config))
                return Fail(ret, FAILED_REASON.STORAGE_INFO.ToString());
            VelteZo.WcfClientLibStorage storage = new VelteZo.WcfClientLibStorage(Token, config);
            if (storage.Worker == null)
                return Fail(ret, FAILED_REASON.STORAGE_INFO.ToString());
            Result mk = storage.Worker.MkDir(TeamFolderName);
            if (!mk.Success && mk.Reason != FAILED_REASON.DIR_ALREADY_EXIST.ToString())
                return Fail(ret, mk.Reason);
            string reason;
            string share = GladTeamFolderMgr.AddTeamFolder(id.ToString(), TeamFolderName, "/" + TeamFolderName, false, 0, out reason);
            if (share == null)
                return Fail(ret, reason);
            ret.Guid = new Guid(share);
            ret.Success = true;
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsondeleteteamfolderfortenant", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public Result DeleteTeamFolderForTenant(string TenantId, string TeamFolderName)
        {
            Result ret = new Result();
            Guid id = ParseGuid(TenantId);
            if (CallerAdmin(ret, id) == null)
                return ret;
            Share s = GladTeamFolderMgr.GetTeamFolderByName(id.ToString(), TeamFolderName);
            if (s == null)
                return Fail(ret, FAILED_REASON.NOT_FOUND.ToString());
            ret.Success = GladTeamFolderMgr.DeleteTeamFolder(id.ToString(), s.ShareUid);
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsonaddteamfolderaclfortenant", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public Result AddTeamFolderAclForTenant(string TenantId, string TeamFolderName, string UserGuid, string Owner, string CanRead, string CanWrite)
        {
            Result ret = new Result();
            Guid id = ParseGuid(TenantId);
            if (CallerAdmin(ret, id) == null)
                return ret;
            Share s = GladTeamFolderMgr.GetTeamFolderByName(id.ToString(), TeamFolderName);
            SingleUser member = FenlaLix.GetUserObject(ParseGuid(UserGuid));
            if (s == null || member == null || member.DomainId != id)
                return Fail(ret, FAILED_REASON.NOT_FOUND.ToString());
            GladTeamFolderMgr.RemoveTeamFolderACL(member.UserGuid, s.ShareUid);
            ret.Success = GladTeamFolderMgr.AddTeamFolderACL(id.ToString(), member.UserGuid, s.ShareUid, true, IsTrue(CanRead), IsTrue(CanWrite));
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsondeleteteamfolderaclfortenant", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public Result DeleteTeamFolderAclForTenant(string TenantId, string TeamFolderName, string UserGuid)
        {
            Result ret = new Result();
            Guid id = ParseGuid(TenantId);
            if (CallerAdmin(ret, id) == null)
                return ret;
            Share s = GladTeamFolderMgr.GetTeamFolderByName(id.ToString(), TeamFolderName);
            if (s == null)
                return Fail(ret, FAILED_REASON.NOT_FOUND.ToString());
            ret.Success = GladTeamFolderMgr.RemoveTeamFolderACL(ParseGuid(UserGuid), s.ShareUid);
            return ret;
        }

        /// <summary>
        /// WcfClientLibStorage (GladTeamFolderMgr.GetTeamFoldersPubloshedToUser): the team folders the user may read.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "getpublishedfolders", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public ShareForSysResult GetPublishedFolders(string UserId)
        {
            ShareForSysResult ret = new ShareForSysResult();
            SingleUser caller = CallerUser(ret);
            SingleUser su = caller == null ? null : ManagedUser(caller, string.IsNullOrEmpty(UserId) ? caller.UserGuid.ToString() : UserId, ret);
            if (su == null)
                return ret;
            ret.ShareList = new List<ShareForSys>();
            foreach (KeyValuePair<Share, ShareACL> tf in TeamFoldersOf(su))
            {
                ShareForSys s = new ShareForSys();
                s.ShareUid = tf.Key.ShareUid;
                s.ShareName = tf.Key.ShareName;
                s.Dir = tf.Key.DirLocation;
                s.DomainId = su.DomainId;
                s.AllowDeny = tf.Value.AllowDeny;
                s.CanRead = tf.Value.CanRead;
                s.CanWrite = tf.Value.CanWrite;
                ret.ShareList.Add(s);
            }
            ret.Success = true;
            return ret;
        }
    }
}
