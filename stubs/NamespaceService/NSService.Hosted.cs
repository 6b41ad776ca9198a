// Namespace service stand-in: what the partner portal (026 WelreTor) asks of a cluster through the user library's
// RemoteCluster and HostedTenants: the cluster's registration data (querycluster, for MTRemoteRegister and
// MTClusterManage) and a hosting farm's tenants for their partner (enumhostedtenants, enumhostedtenantsex,
// partnerupdatetenant, for PartnerAssets and EditTenant), kept in the tenants' acct_info settings.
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
        /// A request of this hosting farm's partner portal: its x-glad-farmkey holds this cluster's farm id (the
        /// HostedFarmID setting) and the time, encrypted with the installation's key (HostedTenants.HttpPost).
        /// </summary>
        static bool IsFarmCaller()
        {
            string farm = Utils.GetTallanorSetting("HostedFarmID");
            string key = Hdr("x-glad-farmkey");
            if (string.IsNullOrEmpty(farm) || string.IsNullOrEmpty(key))
                return false;
            return AccessTicket.Decrypt(key, 1).Split('\n')[0] == farm;
        }

        /// <summary>
        /// This cluster as a partner registers it: its account id (the encrypted entaccountid setting, made on
        /// first use), host, farm, licence state and licence server, for the cluster admin's email and password.
        /// Context1 is that admin's id.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "querycluster", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public QueryClusterResult QueryCluster(string ExtDn, string Email, string Password, string EnableDisable)
        {
            Count();
            QueryClusterResult ret = new QueryClusterResult();
            LoginResult lr = AuthenticationManager.Login(Email, Password);
            if (!lr.Success)
                return Fail(ret, lr.Reason);
            DBUser admin = UserTable.GetUserByEmail(Email);
            if (admin == null || !TallanorCloud.IsClusterAdmin(admin.UserGuid.ToString()))
                return Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());

            string id = ClusterSettings.GetSingleSetting(ClusterSettings.m_EntAccountId, "acct_info");
            if (string.IsNullOrEmpty(id))
            {
                id = AccessTicket.Encrypt(Guid.NewGuid().ToString(), 1);
                ClusterSettings.AddOrUpdateSetting(ClusterSettings.m_EntAccountId, id, "acct_info");
            }
            int trialDays;
            ret.ClusterId = id.Replace('+', ':');
            ret.HostName = System.Net.Dns.GetHostName().ToLower();
            ret.HostFarmId = Utils.GetTallanorSetting("HostedFarmID") ?? "";
            ret.AccountStatus = ServoLicenseMgr.GetAccountStatus(out trialDays).ToString();
            ret.TrialDays = trialDays;
            ret.UserPlan = ServoLicenseMgr.GetServoLicense().UserPlan;
            ret.EntEndPoint = ClusterSettings.GetSingleSetting("EntEndPoint", "clsuster_ent_profile");
            ret.Context1 = admin.UserGuid.ToString();
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// The tenants of this farm that a partner hosts (their HostedOwner).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "enumhostedtenants", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public EnumTenantsResult EnumHostedTenants(string PartnerId)
        {
            Count();
            EnumTenantsResult ret = new EnumTenantsResult();
            if (!IsFarmCaller())
                return Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());
            ret.Tenants = GladTeamsManager.GetHostedTenants(PartnerId);
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// The same with the tenants' plans, status and trial days; the partner id of registered clusters
        /// (519FFC33-...) lists every tenant.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "enumhostedtenantsex", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public EnumTenantsResult EnumHostedTenantsEx(string PartnerId)
        {
            Count();
            EnumTenantsResult ret = new EnumTenantsResult();
            if (!IsFarmCaller())
                return Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());
            ret.Tenants = GladTeamsManager.GetHostedTenantsEx(PartnerId);
            if (ret.Tenants == null)
                return Fail(ret, FAILED_REASON.NOT_FOUND.ToString());
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// A partner (PartnerToken, its encrypted id) changes a tenant it hosts (AdminId, the tenant's admin): user
        /// plan, storage in GB, trial days and status (InTrial, licensed, disabled).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "partnerupdatetenant", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result PartnerUpdateHostedTenant(string PartnerToken, string AdminId, string UserPlan, string StoragePlan, string TrialTime, string Status)
        {
            Count();
            Result ret = new Result();
            Guid partner = ParseGuid(string.IsNullOrEmpty(PartnerToken) ? null : AccessTicket.Decrypt(PartnerToken, 1));
            if (partner == Guid.Empty)
                return Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());
            GladTeam team = GladTeamsManager.GetGladTeamByAdminId(ParseGuid(AdminId));
            if (team == null)
                return Fail(ret, FAILED_REASON.DOMAIN_NOT_FOUND.ToString());
            if (ParseGuid(ClusterSettings.GetSingleUserSetting(team.DomainId, "HostedOwner", "acct_info")) != partner)
                return Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());

            int users, days;
            long gb;
            if (!int.TryParse(UserPlan, out users) || !long.TryParse(StoragePlan, out gb) || !int.TryParse(TrialTime, out days))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            ClusterSettings.AddOrUpdateUserSetting(team.DomainId, "UserPlan", users.ToString(), "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(team.DomainId, "TrialTimeDays", days.ToString(), "acct_info");
            if (!string.IsNullOrEmpty(Status))
                ClusterSettings.AddOrUpdateUserSetting(team.DomainId, "HostedStatus", Status, "acct_info");
            ret = FenlaLix.SetUserQuotaGB(team.DomainId, gb);
            return ret;
        }
    }
}
