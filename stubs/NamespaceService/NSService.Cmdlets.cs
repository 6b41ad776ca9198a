// Namespace service stand-in: the cmdlets' (006 WcfClientLibGCE2) operations that the other files do not serve, in the
// cmdlets' form (an XML body in the element of the client method's name, a JSON reply; getgroupbyid answers XML): tenant
// provisioning by the cluster admin, user administration by a tenant admin, AD settings and import, data-at-rest
// encryption, zones, guest users, worker-node registration, web tickets and public links. The work goes through the
// user library (FenlaLix, GladTeamsManager, GladTeamControl, GladGroupMgr, GladLDAP, LoadBalancer and the settings).
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using user;

namespace NamespaceService
{
    public partial class NSService
    {
        /// <summary>
        /// The user an admin manages: a user of the caller's tenant for its admin, anyone for a cluster admin.
        /// </summary>
        static SingleUser AdminManagedUser(string UserId, Result ret)
        {
            SingleUser caller = CallerUser(ret);
            SingleUser su = caller == null ? null : ManagedUser(caller, UserId, ret);
            if (su != null && !caller.IsAdmin && !IsClusterAdmin(caller))
            {
                Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());
                return null;
            }
            return su;
        }

        /// <summary>
        /// The tenant a cluster admin acts on, or null with the reason set.
        /// </summary>
        static GladTeam ClusterAdminTenant(string TenantId, Result ret)
        {
            if (CallerClusterAdmin(ret) == null)
                return null;
            GladTeam gt = GladTeamsManager.GetGladTeam(ParseGuid(TenantId));
            if (gt == null)
                Fail(ret, FAILED_REASON.DOMAIN_NOT_FOUND.ToString());
            return gt;
        }

        static Result TenantAcctInfo(string TenantId, string Name, string Value)
        {
            Result ret = new Result();
            GladTeam gt = ClusterAdminTenant(TenantId, ret);
            if (gt == null)
                return ret;
            if (string.IsNullOrEmpty(Value))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            ret.Success = ClusterSettings.AddOrUpdateUserSetting(gt.DomainId, Name, Value, "acct_info");
            GladTeamsManager.OnTeamChanged();
            return ret;
        }

        // Tenants (cluster admin).

        [OperationContract]
        [WebInvoke(UriTemplate = "jsondeletetenant", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result DeleteTenant(string TenantId)
        {
            Result ret = new Result();
            GladTeam gt = ClusterAdminTenant(TenantId, ret);
            if (gt == null)
                return ret;
            if (IsClusterAdmin(FenlaLix.GetUserObject(gt.AdminId)))
                return Fail(ret, FAILED_REASON.OPERATION_NOT_ALLOWED.ToString());
            string reason = GladTeamsManager.DeleteTeamByAdminId(gt.AdminId, out gt);
            if (reason != null)
                return Fail(ret, reason);
            GladTeamsManager.OnTeamChanged();
            ret.Success = true;
            return ret;
        }

        static Result SetAdminRights(string TenantId, string TeamAttachExternalStorage, string TeamEditLDAPSetting, string TeamViewGroupPolicy,
            string TeamEditAdminInfo, string TeamEditBranding, string ForceVersioned, string AllowGuest)
        {
            Result ret = new Result();
            GladTeam gt = ClusterAdminTenant(TenantId, ret);
            if (gt == null)
                return ret;
            GladTeamControl.SetAttachExternalStorage(gt.DomainId, IsTrue(TeamAttachExternalStorage));
            GladTeamControl.SetEditLDAPSetting(gt.DomainId, IsTrue(TeamEditLDAPSetting));
            GladTeamControl.SetViewGroupPolicy(gt.DomainId, IsTrue(TeamViewGroupPolicy));
            GladTeamControl.SetEditAdminInfo(gt.DomainId, IsTrue(TeamEditAdminInfo));
            GladTeamControl.SetEditBranding(gt.DomainId, IsTrue(TeamEditBranding));
            if (ForceVersioned != null)
                GladTeamControl.SetForceVersioned(gt.DomainId, IsTrue(ForceVersioned));
            if (AllowGuest != null)
                GladTeamControl.SetAllowGuestUser(gt.DomainId, IsTrue(AllowGuest));
            ret.Success = true;
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsonsetadminrights", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result SetTenantAdminRights(string TenantId, string TeamAttachExternalStorage, string TeamEditLDAPSetting, string TeamViewGroupPolicy,
            string TeamEditAdminInfo, string TeamEditBranding)
        {
            return SetAdminRights(TenantId, TeamAttachExternalStorage, TeamEditLDAPSetting, TeamViewGroupPolicy, TeamEditAdminInfo, TeamEditBranding, null, null);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsonsetadminrightsex", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result SetTenantAdminRightsEx(string TenantId, string TeamAttachExternalStorage, string TeamEditLDAPSetting, string TeamViewGroupPolicy,
            string TeamEditAdminInfo, string TeamEditBranding, string ForceVersioned, string AllowGuest)
        {
            return SetAdminRights(TenantId, TeamAttachExternalStorage, TeamEditLDAPSetting, TeamViewGroupPolicy, TeamEditAdminInfo, TeamEditBranding,
                ForceVersioned ?? "false", AllowGuest ?? "false");
        }

        /// <summary>
        /// The number of users the tenant may have (acct_info UserPlan, read by FenlaLix.VerifyUserQuota).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "settenantuserplan", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result SetTenantUserPlan(string TenantId, string NewUserPlan)
        {
            int plan;
            if (!int.TryParse(NewUserPlan, out plan) || plan < 0)
                return Fail(new Result(), FAILED_REASON.INFO_NULL.ToString());
            return TenantAcctInfo(TenantId, "UserPlan", plan.ToString());
        }

        /// <summary>
        /// The tenant's storage plan: the quota (GB) of the tenant, as sign-up's StoragePlan sets it.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "settenantstorageplangb", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result SetTenantStoragePlanGB(string TenantId, string GBCount)
        {
            Result ret = new Result();
            GladTeam gt = ClusterAdminTenant(TenantId, ret);
            long gb;
            if (gt == null)
                return ret;
            if (!long.TryParse(GBCount, out gb) || gb < 0)
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            return FenlaLix.SetUserQuotaGB(gt.DomainId, gb);
        }

        /// <summary>
        /// The tenant's end date (acct_info ResellerExpireDate; sign-in refuses the tenant's users after it).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "settenantexptime", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result SetTenantExpirationTime(string TenantId, string ExpTime)
        {
            DateTime t;
            if (!DateTime.TryParse(ExpTime, System.Globalization.CultureInfo.GetCultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out t))
                return Fail(new Result(), FAILED_REASON.INFO_NULL.ToString());
            return TenantAcctInfo(TenantId, "ResellerExpireDate", ExpTime);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "updateadminemail", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result UpdateTenantAdminEmail(string TenantId, string AdminEmail)
        {
            Result ret = new Result();
            Guid id = ParseGuid(TenantId);
            if (CallerAdmin(ret, id) == null)
                return ret;
            GladTeam gt = GladTeamsManager.GetGladTeam(id);
            if (gt == null)
                return Fail(ret, FAILED_REASON.DOMAIN_NOT_FOUND.ToString());
            if (string.IsNullOrEmpty(AdminEmail) || !AdminEmail.Contains("@"))
                return Fail(ret, FAILED_REASON.EMAIL_REQUIRED.ToString());
            if (UserTable.GetUserByEmail(AdminEmail) != null)
                return Fail(ret, FAILED_REASON.EMAIL_ALREADY_EXIST.ToString());
            ret = FenlaLix.UserChangeEmail(gt.AdminId, AdminEmail);
            GladTeamsManager.OnTeamChanged();
            return ret;
        }

        // Users (a tenant admin for its tenant's users, a cluster admin for all).

        [OperationContract]
        [WebInvoke(UriTemplate = "changeusername", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result ChangeUserName(string UserId, string FirstName, string LastName)
        {
            Result ret = new Result();
            SingleUser caller = CallerUser(ret);
            SingleUser su = caller == null ? null : ManagedUser(caller, UserId, ret);
            if (su == null)
                return ret;
            return FenlaLix.UserChangeName(su.UserGuid, FirstName, LastName);
        }

        /// <summary>
        /// Sets a user's password (the tenant's password policy applies).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "jsonresetsetpwd", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result ResetUserPassword(string UserName, string Password)
        {
            Result ret = new Result();
            Guid id = string.IsNullOrEmpty(UserName) ? Guid.Empty : UserTable.GetUserIdFromEmail(UserName);
            SingleUser su = AdminManagedUser(id.ToString(), ret);
            if (su == null)
                return ret;
            if (string.IsNullOrEmpty(Password))
                return Fail(ret, FAILED_REASON.PASSWORD_REQUIRED.ToString());
            return FenlaLix.SetUserPassword(su.Email, Password);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "setuserstorageplangb", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result SetUserStoragePlanGB(string UserId, string GBCount)
        {
            Result ret = new Result();
            SingleUser su = AdminManagedUser(UserId, ret);
            long gb;
            if (su == null)
                return ret;
            if (!long.TryParse(GBCount, out gb) || gb < 0)
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            return FenlaLix.SetUserQuotaGB(su.UserGuid, gb);
        }

        /// <summary>
        /// The user's own home storage (a descriptor, or its Base64 as the storage-config cmdlets write it).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "jsonupdateuserstorageconfig", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result UpdateUserStorageConfig(string UserId, string StorageConfigure)
        {
            Result ret = new Result();
            SingleUser su = AdminManagedUser(UserId, ret);
            if (su == null)
                return ret;
            VelteZoDescriptor d = new VelteZoDescriptor();
            try
            {
                d.fromXml(StorageXml(StorageConfigure));
            }
            catch (Exception)
            {
                return Fail(ret, FAILED_REASON.STORAGE_INFO.ToString());
            }
            d.Name = Common.HomeStorageServiceString;
            d.Guid = Common.HomeStorageServiceString;
            ret.Success = ClusterSettings.AddOrUpdateUserSetting(su.UserGuid, Common.HomeStorageServiceString, d.toXml(), ClusterSettings.service_storage);
            return ret;
        }

        /// <summary>
        /// The zone whose nodes serve the user (acct_info AssignedZone, read by LoadBalancer); an empty name clears it.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "jsonsetuserzone", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result SetUserAssignedZone(string UserId, string ZoneName)
        {
            Result ret = new Result();
            SingleUser su = AdminManagedUser(UserId, ret);
            if (su == null)
                return ret;
            if (string.IsNullOrEmpty(ZoneName))
                ret.Success = ClusterSettings.DeleteUserSetting(su.UserGuid, "AssignedZone", "acct_info");
            else if (string.IsNullOrEmpty(ClusterSettings.GetSingleSetting(ZoneName, Common.Zones)))
                return Fail(ret, FAILED_REASON.NOT_FOUND.ToString());
            else
                ret.Success = ClusterSettings.AddOrUpdateUserSetting(su.UserGuid, "AssignedZone", ZoneName, "acct_info");
            return ret;
        }

        /// <summary>
        /// A guest of the tenant: no home storage, counted against the tenant's guest allowance.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "jsoncreateguestuser", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public GuidResult CreateGuestUser(string DomainId, string FirstName, string LastName, string Email, string Password, string SendWelcomEmail)
        {
            GuidResult ret = new GuidResult();
            Guid domain = ParseGuid(DomainId);
            SingleUser caller = CallerAdmin(ret, domain);
            if (caller == null)
                return ret;
            string admin = GladCloudDomain.GetDomainAdminId(domain.ToString());
            if (admin == null)
                return Fail(ret, FAILED_REASON.DOMAIN_NOT_FOUND.ToString());
            if (!GladTeamControl.AllowGuestUser(domain))
                return Fail(ret, FAILED_REASON.OPERATION_NOT_ALLOWED.ToString());
            if (!GladEntProfile.UnlimitedGuestLicense() && FenlaLix.GetAvaliableGuestQuota(domain.ToString()) <= 0)
                return Fail(ret, FAILED_REASON.EXCEED_QUOTA.ToString());
            List<NamedValue> acct = new List<NamedValue>();
            acct.Add(new NamedValue { Name = "StoragePlan", Value = "0" });
            acct.Add(new NamedValue { Name = "GuestUser", Value = "true" });
            acct.Add(new NamedValue { Name = "DisableHomeDirShare", Value = "True" });
            acct.Add(new NamedValue { Name = "CreatedByUID", Value = caller.UserGuid.ToString() });
            acct.Add(new NamedValue { Name = "CreatedByEmail", Value = caller.Email });
            Result r = FenlaLix.CreateUser(domain, new Guid(admin), FirstName, LastName, Email, Password, false, false, acct, false, false, true);
            if (!r.Success)
                return Fail(ret, r.Reason);
            ret.Guid = new Guid(r.Context);
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// A versioned folder of the user (FenlaLix.MkVersionedDir: a folder of the user's home storage that keeps every
        /// version, attached to the user under its name).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "jsoncreateversiondfolderforuser", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result CreateVersionFolderForUser(string UserId, string FolderName)
        {
            Result ret = new Result();
            SingleUser su = AdminManagedUser(UserId, ret);
            if (su == null)
                return ret;
            if (string.IsNullOrEmpty(FolderName) || FolderName.Contains("/"))
                return Fail(ret, FAILED_REASON.INVALID_PATH.ToString());
            NSTarget home = Resolve(su, "", ret);
            if (home == null)
                return ret;
            ret.Success = FenlaLix.MkVersionedDir(su.UserGuid, FolderName, home.Client, "");
            if (!ret.Success)
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString();
            return ret;
        }

        /// <summary>
        /// A linked folder (service type 101, FenlaLix.MkLinkedVersionedDir) is a folder of the user's home storage,
        /// versioned in place as the link says.
        /// </summary>
        static string LinkedFolderConfig(string config, string home)
        {
            VelteZoDescriptor link = new VelteZoDescriptor();
            try
            {
                link.fromXml(config);
            }
            catch (Exception)
            {
                return config;
            }
            string actual = link.ServiceType != 101 ? null : VelteZo.WcfClientLibStorage.GetActualStorageDesciptorXML(home);
            if (string.IsNullOrEmpty(actual))
                return config;
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.fromXml(actual);
            d.Name = link.Name;
            d.Folder = ((d.Folder ?? "") + "/" + link.Folder).Trim('/');
            d.InplaceVersioned = link.InplaceVersioned;
            return d.toXml();
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsonaddstorage", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result JsonAddStorage(string Name, string Value)
        {
            // The storage-config cmdlets name every descriptor "Home Storage": it is attached under the given name.
            VelteZoDescriptor d = new VelteZoDescriptor();
            try
            {
                d.fromXml(Value);
            }
            catch (Exception)
            {
                return Fail(new Result(), FAILED_REASON.STORAGE_INFO.ToString());
            }
            d.Name = Name;
            return AddStorage(Name, d.toXml());
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsonremovestorage", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result JsonRemoveStorage(string Name)
        {
            return XARemoveStorage(Name);
        }

        // Active Directory (the tenant's LDAP settings, GladLDAP).

        /// <summary>
        /// Checks the directory account (GladLDAP.VerifyAccountSetting) and stores it as the tenant's ldap_endpoint.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "jsonconfigadfortenant", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result ConfigADForTenant(string TenantId, string Server, string User, string Password, string FriendlyDomain, string UseLDAPS,
            string ScopeOU, string IsForest)
        {
            Result ret = new Result();
            Guid id = ParseGuid(TenantId);
            SingleUser caller = CallerAdmin(ret, id);
            if (caller == null)
                return ret;
            if (!IsClusterAdmin(caller) && !GladTeamControl.CanEditLDAPSettinge(id))
                return Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());
            if (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(User))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            string domain = FriendlyDomain, reason;
            if (!GladLDAP.VerifyAccountSetting(IsTrue(UseLDAPS), Server, User, Password, ref domain, ScopeOU, IsTrue(IsForest), out reason))
                return Fail(ret, reason);
            string endpoint = Server + "\n" + User + "\n" + Password + "\n" + domain + "\n" + (IsTrue(UseLDAPS) ? "true" : "false") + "\n" + (ScopeOU ?? "");
            ret.Success = ClusterSettings.AddOrUpdateUserSetting(id, "ldap_endpoint", AccessTicket.Encrypt(endpoint, 1), "ldap") &&
                ClusterSettings.AddOrUpdateUserSetting(id, "ForestRoot", IsTrue(IsForest) ? "true" : "false", "ldap");
            GladCloudDomain.OnTeamConfigureChanged(id);
            return ret;
        }

        static GuidResult ImportAdUser(string UserUPN, string StoragePlan, string StorageConfigure)
        {
            GuidResult ret = new GuidResult();
            SingleUser caller = CallerAdmin(ret, Guid.Empty);
            if (caller == null)
                return ret;
            int quota;
            int.TryParse(StoragePlan, out quota);
            // "LDAPHomeDrive" (Add-GceAdUserByUPNWithHomeDirectory): the user's home folder of the directory.
            if (StorageConfigure == "LDAPHomeDrive")
                return FenlaLix.ImportAdUserByUPNUsingLDAPHome(caller.DomainId, UserUPN, quota);
            string config;
            try
            {
                config = StorageXml(StorageConfigure);
            }
            catch (FormatException)
            {
                return Fail(ret, FAILED_REASON.STORAGE_INFO.ToString());
            }
            return FenlaLix.ImportAdUserByUPN(caller.DomainId, UserUPN, quota, config, true);
        }

        /// <summary>
        /// A user of the caller's tenant from its directory (FenlaLix.ImportAdUserByUPN), with a storage plan and,
        /// when given, its own home storage.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "jsonimportuserbyupn", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public GuidResult ImportAdUserByUPN(string UserUPN, string StoragePlan, string StorageConfigure)
        {
            return ImportAdUser(UserUPN, StoragePlan, StorageConfigure);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsonimportuserbyupnex", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public GuidResult ImportAdUserByUPNEx(string UserUPN, string StoragePlan, string StorageConfigure, string ForceVersioned, string EnableOffline)
        {
            return ImportAdUser(UserUPN, StoragePlan, StorageConfigure);
        }

        // Cluster.

        /// <summary>
        /// Data-at-rest encryption of the caller's tenant: its home storage is marked encrypted and the password kept
        /// (encrypted) as the tenant's DAREPwd, which the storage node reads.
        /// </summary>
        static Result SetDARE(string Password, bool enable)
        {
            Result ret = new Result();
            SingleUser caller = CallerAdmin(ret, Guid.Empty);
            if (caller == null)
                return ret;
            if (enable && string.IsNullOrEmpty(Password))
                return Fail(ret, FAILED_REASON.PASSWORD_REQUIRED.ToString());
            string xml = GladCloudDomain.GetSubUserStorageConfig(caller.DomainId);
            if (string.IsNullOrEmpty(xml))
                return Fail(ret, FAILED_REASON.STORAGE_INFO.ToString());
            VelteZoDescriptor d = new VelteZoDescriptor();
            d.fromXml(xml);
            d.DataAtRestEncryption = enable;
            if (!ClusterSettings.AddOrUpdateUserSetting(caller.DomainId, Common.HomeStorageServiceString, d.toXml(), ClusterSettings.service_storage))
                return Fail(ret, FAILED_REASON.STORAGE_INFO.ToString());
            if (enable)
                ClusterSettings.AddOrUpdateUserSetting(caller.DomainId, "DAREPwd", AccessTicket.Encrypt(Password, 1), "acct_info");
            else
                ClusterSettings.DeleteUserSetting(caller.DomainId, "DAREPwd", "acct_info");
            GladCloudDomain.OnTeamConfigureChanged(caller.DomainId);
            ret.Success = true;
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsonenabledare", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result EnableDARE(string Password)
        {
            return SetDARE(Password, true);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "jsondisabledare", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result DisableDARE()
        {
            return SetDARE(null, false);
        }

        /// <summary>
        /// A worker node of the cluster (setting worker_nodes, as LoadBalancer reads it: external root, namespace,
        /// portal, relay host, local storage, internal root, and whether the management console is refused there).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "jsonregworkernode", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result JsonRegisterWorkerNode(string NodeName, string ExternalUrl, string InternalUrl, string AllowMMC)
        {
            Result ret = new Result();
            if (CallerClusterAdmin(ret) == null)
                return ret;
            Uri ext;
            if (string.IsNullOrEmpty(NodeName) || !Uri.TryCreate(ExternalUrl, UriKind.Absolute, out ext))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            string root = ExternalUrl.TrimEnd('/');
            string value = root + ";" + root + "/namespace/n.svc/;" + root + "/portal/;" + ext.Host + ";http://localhost:8080/localstor/n.svc/;" +
                (string.IsNullOrEmpty(InternalUrl) ? root : InternalUrl.TrimEnd('/')) + ";" + (IsTrue(AllowMMC) ? "false" : "true");
            ret.Success = ClusterSettings.AddOrUpdateSetting(NodeName.ToLower(), value, Common.WORKER_NODES);
            LoadBalancer.OnLBInfoChanged();
            return ret;
        }

        /// <summary>
        /// A group of the caller's tenant (GladGroupMgr) with the e-mail addresses of its members.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "getgroupbyid", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public TallanorGroupResult GetTallanorGroupById(string GroupId)
        {
            TallanorGroupResult ret = new TallanorGroupResult();
            SingleUser caller = CallerUser(ret);
            if (caller == null)
                return ret;
            TallanorGroupWithUser g = string.IsNullOrEmpty(GroupId) ? null : GladGroupMgr.GetGroupWithUsers(caller.DomainId, GroupId);
            if (g == null)
                return Fail(ret, FAILED_REASON.NOT_FOUND.ToString());
            ret.Group = new TallanorGroup();
            ret.Group.GroupId = g.GroupId;
            ret.Group.GroupName = g.GroupName;
            ret.Group.Users = string.Join(";", g.m_Users.ConvertAll(u => u.Email));
            ret.Success = true;
            return ret;
        }

        // Web ticket and public links.

        /// <summary>
        /// A ticket for the web app page Uri that signs the caller in there; it runs out after an hour. The page that
        /// takes it (the web portal) is not in this repository.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "getwebappticket", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result GetRawWebAppTicket(string Uri)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            if (string.IsNullOrEmpty(Uri))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            ret.Context = AccessTicket.Encrypt(su.UserGuid + "\n" + Uri, (int)ACCESS_TICKET_TIMEOUT.SIXTY_MIN).Replace('+', ':').Replace('/', '|');
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// A public link to a file of the caller: the link's id (in Context) under the public_url setting, with the file's
        /// path and the caller's token, as FenlaLix.DeleteUserShares and tenant deletion remove them.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "enablefilepubliclink", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        [JsonRepliesWithoutNulls]
        public Result EnableFilePublicLink(string FileUri)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            BasicFileInfo fi = FileInfoAt(FileUri);
            if (!fi.Success || !fi.FileExist)
                return Fail(ret, string.IsNullOrEmpty(fi.Reason) ? FAILED_REASON.NO_SUCH_FILE_OR_DIR.ToString() : fi.Reason);
            string id = Guid.NewGuid().ToString("N");
            string path = "/" + FileUri.Replace('\\', '/').Trim('/');
            if (!ClusterSettings.AddOrUpdateSetting(id, path + "\n" + Token, Common.PublicUrl) ||
                !ClusterSettings.AddOrUpdateUserSetting(su.DomainId, id, path, "public_link_url_locid"))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            GladAuditTraceMgr.AddAuditTrace(su.DomainId, su.UserGuid.ToString(), su.Email, su.FirstName + " " + su.LastName, AuditAction.Enable_Public_Link.ToString(), path);
            ret.Context = id;
            ret.Success = true;
            return ret;
        }
    }
}
