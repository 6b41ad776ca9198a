/*
 * Builds the reseller dashboard on every request. It checks the session, reads company settings
 * into public flags and the product name, and binds the company's cluster accounts to the
 * ClusterList repeater. On the first GET, a partner role that names its own dashboard page is
 * redirected there. The hosted and private flags stay on only when both the company setting and
 * the role's view permission allow them.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;

namespace WelreTor
{
    public partial class MTDashboard : BasePage
    {
        public bool m_ShowUpdateBilling = false;



        public bool m_ShowHosted = true;
        public bool m_ASPurchased = false;
        public bool m_NoHosted = true;
        public bool m_NoSelfHosted = true;
        public bool m_ShowPrivate = true;

        public bool m_ShowBackup = false;

        public string m_ProductName;
        public string m_DownloadHint;
        public System.Guid ChannelCompanyGuid
        {
            get;
            set;
        }

        protected void Page_Load(object sender, System.EventArgs e)
        {
            WebAppPanel wap = Master as WebAppPanel;
            if (wap != null)
            {
                wap.style = "background-image: url(images/bggrid.png);";
            }



            if (!IsValidRSession)
            {
                PartnerLogout();
                return;
            }

            // Any non-empty stored PayPal profile id turns on the billing-update flag.
            string PaypalProfileId = ClusterSettings.GetSingleUserSetting(base.PageCompanyId, "PaypalProfileId", "acct_info");
            if (!string.IsNullOrEmpty(PaypalProfileId))
            {
                m_ShowUpdateBilling = true;
            }



            string SP = ClusterSettings.GetSingleUserSetting(base.PageCompanyId, "SupportPlan", "acct_info");
            int SPint = 0;
            // A missing or non-numeric support plan leaves 0 in CurrentSupportPlan.
            if (!string.IsNullOrEmpty(SP)) int.TryParse(SP, out SPint);


            base.CurrentSupportPlan = SPint;

            m_ASPurchased = ClusterSettings.GetUserBooleabValue(base.PageCompanyId, "AssistedInstall", false, "acct_info");

            m_ProductName = GetProductName();

            base.PageReturnUrl = "/management/mylannolix/MTDashboard.aspx";



            if (!Page.IsPostBack)
            {
                // Checked only on the first GET, so postbacks from the dashboard are not
                // redirected.
                string RedirectUrl = GetPartnerRole().mDashboardPage;

                if (!string.IsNullOrEmpty (RedirectUrl))
                {
                    Response.Redirect(RedirectUrl); 
                }
            }



            // Both settings default to true when absent, and the role checks below can only turn
            // them off.
            m_ShowHosted = ClusterSettings.GetUserBooleabValue(base.PageCompanyId, "EnableHostedTenant", true, "acct_info");
            m_ShowPrivate = ClusterSettings.GetUserBooleabValue(base.PageCompanyId, "EnablePrivateCluster", true, "acct_info");

            if (!GetPartnerRole().mHTView)
                m_ShowHosted = false;

            if (!GetPartnerRole().mGCEView)
                m_ShowPrivate = false;



            GladReseller Reseller = GladResellerMgr.GetCompanyByChanCompanyUser(base.PageCompanyId);
            if (Reseller != null)
            {
                ChannelCompanyGuid = Reseller.CompanyId;
            }

            LoadClusters();
        }



        private void LoadClusters()
        {
            List<GladGCEAccount> Accts = GladGCEAccountMgr.GetAllPartnerGCEAccounts(base.PageCompanyId.ToString());
            // m_NoSelfHosted stays true only when the company has no cluster accounts. The
            // repeater is bound even to an empty list.
            if (Accts.Count != 0)
                m_NoSelfHosted = false;

            ClusterList.DataSource = Accts;
            ClusterList.DataBind();
        }
    }
}
