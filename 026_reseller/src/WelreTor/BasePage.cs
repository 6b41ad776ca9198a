using System;
using System.Web;
using System.Web.UI;
using user;

namespace WelreTor
{
    /// <summary>
    /// What a partner's role shows: the page its dashboard opens instead (none), and whether it sees
    /// the hosted tenants and the self-hosted clusters.
    /// </summary>
    public class PartnerRole
    {
        public string mDashboardPage = "";
        public bool mHTView = true;
        public bool mGCEView = true;
    }

    /// <summary>
    /// Base of the pages of the reseller sites. Who is signed in comes from two cookies: y-glad-rtoken
    /// holds an identity ticket of the partner entry (xaf_Reseller) that signed in on
    /// PartnerLoginPage, y-glad-token the identity ticket of a tenant user signed in on the web app.
    /// Both are read on each request, so all the sites of this host know the partner and the user.
    /// What a page hands on to the next (return url, purchase price, ...) is kept in the session.
    /// </summary>
    public class BasePage : Page
    {
        public const string TokenCookie = "y-glad-token";
        public const string RTokenCookie = "y-glad-rtoken";

        GladReseller m_Partner = null;
        bool m_PartnerRead = false;
        SingleUser m_User = null;
        bool m_UserRead = false;

        Guid GetTicketGuid(string CookieName)
        {
            HttpCookie c = Request.Cookies[CookieName];
            if (c == null || string.IsNullOrEmpty(c.Value))
                return Guid.Empty;
            GuidResult g = AccessTicket.GetUserGuidByIdentityTicket(c.Value);
            return g.Success ? g.Guid : Guid.Empty;
        }

        /// <summary>
        /// The partner entry signed in on this browser, or null.
        /// </summary>
        public GladReseller SessionPartner
        {
            get
            {
                if (!m_PartnerRead)
                {
                    m_PartnerRead = true;
                    Guid id = GetTicketGuid(RTokenCookie);
                    if (id != Guid.Empty)
                        m_Partner = GladResellerMgr.GetReseller(id);
                }
                return m_Partner;
            }
        }

        /// <summary>
        /// The tenant user signed in on this browser, or null.
        /// </summary>
        public SingleUser SessionUser
        {
            get
            {
                if (!m_UserRead)
                {
                    m_UserRead = true;
                    Guid id = GetTicketGuid(TokenCookie);
                    if (id != Guid.Empty)
                        m_User = FenlaLix.GetUserObject(id);
                }
                return m_User;
            }
        }

        public bool IsValidRSession
        {
            get { return PageCompanyId != Guid.Empty; }
        }

        public bool IsValidSession
        {
            get { return SessionUser != null && !SessionUser.IsDeleted; }
        }

        /// <summary>
        /// The signed-in partner entry (a partner, or one of its users).
        /// </summary>
        public Guid PageCompanyId
        {
            get { return SessionPartner == null ? Guid.Empty : SessionPartner.CompanyId; }
        }

        /// <summary>
        /// The partner that the signed-in entry belongs to (itself for a partner).
        /// </summary>
        public string RootPartnerId
        {
            get
            {
                if (SessionPartner == null)
                    return Guid.Empty.ToString();
                if (SessionPartner.ResellerDomain != Guid.Empty)
                    return SessionPartner.ResellerDomain.ToString();
                return SessionPartner.CompanyId.ToString();
            }
        }

        public string AccountEmail
        {
            get
            {
                if (SessionPartner != null)
                    return SessionPartner.Email;
                if (SessionUser != null)
                    return SessionUser.Email;
                return "";
            }
        }

        public string SessionUserId
        {
            get
            {
                if (SessionUser != null)
                    return SessionUser.UserGuid.ToString();
                return PageCompanyId.ToString();
            }
        }

        public string SessionFullName
        {
            get
            {
                if (SessionUser != null)
                    return (SessionUser.FirstName + " " + SessionUser.LastName).Trim();
                if (SessionPartner != null)
                    return SessionPartner.ContactName;
                return "";
            }
        }

        public string SessionDomainId
        {
            get { return SessionUser == null ? "" : SessionUser.DomainId.ToString(); }
        }

        public bool SessionIsAdmin
        {
            get { return SessionUser != null && SessionUser.IsAdmin; }
        }

        public bool SessionIsClusterAdmin
        {
            get { return SessionUser != null && TallanorCloud.IsClusterAdmin(SessionUser.UserGuid.ToString()); }
        }

        /// <summary>
        /// The tenant shows its advanced settings (group policy AdvancedMode).
        /// </summary>
        public bool SessionAdvancedMode
        {
            get { return SessionUser != null && ClusterSettings.GetUserBooleabValue(SessionUser.DomainId, "AdvancedMode", false, "group_policy"); }
        }

        /// <summary>
        /// Staff of the vendor: the signed-in email is listed in the TallanorEmplyees setting
        /// ("email,name;email,name"), from the cluster settings or else Web.config.
        /// </summary>
        public bool IsTallanorEmployee
        {
            get
            {
                string email = AccountEmail;
                string list = SecureWebConfigSettings.GetSetting("TallanorEmplyees");
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(list))
                    return false;
                foreach (string emp in list.Split(';'))
                {
                    string[] parts = emp.Split(',');
                    if (parts.Length == 2 && string.Compare(parts[0].Trim(), email, true) == 0)
                        return true;
                }
                return false;
            }
        }

        public bool IsTallanorSales
        {
            get { return HasRight("[sales]"); }
        }

        public bool IsServo
        {
            get { return TallanorCloud.IsServoEdition(); }
        }

        /// <summary>
        /// The signed-in partner entry holds the right ("[manage]", ...).
        /// </summary>
        public bool HasRight(string Right)
        {
            if (SessionPartner == null || string.IsNullOrEmpty(SessionPartner.Rights))
                return false;
            return SessionPartner.Rights.IndexOf(Right, StringComparison.OrdinalIgnoreCase) != -1;
        }

        /// <summary>
        /// The signed-in user may do this on the object (tenant admins may do all).
        /// </summary>
        public bool TestPerm(string ObjectName, uint Rights)
        {
            if (SessionUser == null)
                return false;
            GladUserAcls acls = new GladUserAcls();
            if (SessionIsAdmin)
                acls.InitializeFromString(SessionUser.UserGuid, true, null);
            else
                acls.InitializeFromDB(SessionUser.DomainId, SessionUser.UserGuid);
            return acls.TestObjectAccessRight(ObjectName, Rights);
        }

        /// <summary>
        /// The tenant's access policy lets this address use the management console.
        /// </summary>
        public bool AllowMMC()
        {
            if (SessionUser == null)
                return false;
            return GladAccessPolicyMgr.ResolveAccessPolicyForIp(SessionUser.DomainId, GetIPAddress()).MMC;
        }

        public PartnerRole GetPartnerRole()
        {
            PartnerRole role = new PartnerRole();
            if (IsTallanorEmployee)
                role.mDashboardPage = "/management/PartnerAccountMgrPage.aspx";
            return role;
        }

        public string GetProductName()
        {
            return GladBrandingMgr.GetProductName(PageCompanyId);
        }

        public string GetIPAddress()
        {
            return Request.UserHostAddress;
        }

        public string GetSessionValue(string Name)
        {
            return Session[Name] as string;
        }

        public void AddOrSetValue(string Name, string Value)
        {
            Session[Name] = Value;
        }

        public string PageReturnUrl { get { return GetSessionValue("PageReturnUrl"); } set { AddOrSetValue("PageReturnUrl", value); } }
        public string PageFirstName { get { return GetSessionValue("PageFirstName"); } set { AddOrSetValue("PageFirstName", value); } }
        public string PageLastName { get { return GetSessionValue("PageLastName"); } set { AddOrSetValue("PageLastName", value); } }
        public string PageEmail { get { return GetSessionValue("PageEmail"); } set { AddOrSetValue("PageEmail", value); } }
        public string PageUserPrice { get { return GetSessionValue("PageUserPrice"); } set { AddOrSetValue("PageUserPrice", value); } }
        public string InvNo { get { return GetSessionValue("InvNo"); } set { AddOrSetValue("InvNo", value); } }
        public string PartnerPackagePurchaseOption { get { return GetSessionValue("PartnerPackagePurchaseOption"); } set { AddOrSetValue("PartnerPackagePurchaseOption", value); } }
        public string WizardUsers { get { return GetSessionValue("WizardUsers"); } set { AddOrSetValue("WizardUsers", value); } }

        /// <summary>
        /// Users of the plan being bought; "0" while none is chosen (a package purchase has none).
        /// </summary>
        public string PageUserPlan
        {
            get { return GetSessionValue("PageUserPlan") ?? "0"; }
            set { AddOrSetValue("PageUserPlan", value); }
        }

        public bool PageIsHPCS
        {
            get { return string.Compare(GetSessionValue("PageIsHPCS"), "true", true) == 0; }
            set { AddOrSetValue("PageIsHPCS", value.ToString()); }
        }

        public int CurrentSupportPlan
        {
            get { int plan = 0; int.TryParse(GetSessionValue("CurrentSupportPlan"), out plan); return plan; }
            set { AddOrSetValue("CurrentSupportPlan", value.ToString()); }
        }

        /// <summary>
        /// The signed-in user's home storage through this node's namespace service (setting LocalNamespaceServer).
        /// </summary>
        public VelteZo.WcfClientLibStorage NSClient
        {
            get
            {
                HttpCookie c = Request.Cookies[TokenCookie];
                VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage(AccessTicket.ConvertInternalToken(c == null ? null : c.Value), null);
                client.UserEndPoint = LoadBalancer.LocalNamespaceServer;
                return client;
            }
        }

        /// <summary>
        /// Records the branded packages the partner bought (PartnerPackagePurchaseOption); the
        /// branding service builds them from the partner's acct_info setting PackageBrandingRequest.
        /// </summary>
        public bool SchedulePackageBrandingTask()
        {
            if (PageCompanyId == Guid.Empty || string.IsNullOrEmpty(PartnerPackagePurchaseOption))
                return false;
            return ClusterSettings.AddOrUpdateUserSetting(PageCompanyId, "PackageBrandingRequest",
                PartnerPackagePurchaseOption + "|" + DateTime.UtcNow.ToString("o"), "acct_info");
        }

        /// <summary>
        /// Sets a cookie for the whole domain of this host (for an address, for the host alone).
        /// </summary>
        public void SetDomainCookie(string name, string value)
        {
            HttpCookie c = new HttpCookie(name, value);
            c.Path = "/";
            String host = Request.Url.Host;
            System.Net.IPAddress ip;
            if (host.ToLower().IndexOf("tallanor.com") != -1)
                c.Domain = ".tallanor.com";
            else if (!System.Net.IPAddress.TryParse(host, out ip))
            {
                string[] temp = host.Split('.');
                if (temp.Length == 2)
                    c.Domain = "." + temp[0] + "." + temp[1];
                else if (temp.Length > 2)
                    c.Domain = host.Substring(host.IndexOf("."));
            }
            if (string.IsNullOrEmpty(value))
                c.Expires = DateTime.Now.AddDays(-1);
            Response.SetCookie(c);
        }

        public void Logout()
        {
            SetDomainCookie(TokenCookie, "");
            Session.Abandon();
            Response.Redirect("/portal/LoginPage.aspx");
        }

        public void PartnerLogout()
        {
            SetDomainCookie(RTokenCookie, "");
            Session.Abandon();
            Response.Redirect("/management/PartnerLoginPage.aspx");
        }
    }
}
