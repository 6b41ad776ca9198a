/*
 * Sets up the partner account manager shell by clearing the master panel's style and ending the
 * session unless the checks pass. On first load it picks the start page: the partners search page
 * for holders of the "[manage]" right, otherwise the assigned-accounts page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WelreTor
{
    public partial class PartnerAccountMgr : BasePage
    {
        public string m_InitPage;
        public string WebAppIcon;

        protected void Page_Load(object sender, EventArgs e)
        {
            WebAppPanel webApp = this.Master as WebAppPanel;
            if (webApp != null)
            {
                webApp.style = "";
            }

            if (IsValidRSession == false || IsTallanorEmployee == false)
            {
                PartnerLogout();
                return;
            }

            // On postback m_InitPage and WebAppIcon stay null.
            if (this.Page.IsPostBack == true)
                return;

            WebAppIcon = "/portal/images/centrestack_16.png";

            if (HasRight("[manage]"))
                m_InitPage = "PartnersPage.aspx";
            else
                m_InitPage = "MyPatnerAccountsPage.aspx";
        }
    }
}
