/*
 * Decides which branding panel a partner sees. On first load it reads the company's branded
 * package location setting into the session and shows the full branding panel when that value is
 * present. Otherwise it shows the request panel and a button that leads to
 * PartnerPackagePurchase.aspx. The stored value is read back through GetCurrentPageSrc.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WelreTor
{
    public partial class PartnerPackageMgrPage : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // An invalid partner session logs out and stops before any setting is read.
            if (IsValidRSession == false)
            {
                this.PartnerLogout();
                return;
            }

            if (this.Page.IsPostBack == true)
                return;

            // Kept in session under "cps_pp", so postbacks, which return above, still see the
            // value from the first load.
            CurrentPanelSrc_PP = user.ClusterSettings.GetSingleUserSetting(this.PageCompanyId, "BrandedPackageLocation", "acct_info");
            if (String.IsNullOrEmpty(CurrentPanelSrc_PP))
            {
                this.FullBrandPanel.Visible = false;
                this.RequestBrandPanel.Visible = true;
                this.CreatePackage.Visible = true;

                LoadExistingTasks();
                return;
            }

            this.FullBrandPanel.Visible = true;
            this.RequestBrandPanel.Visible = false;
            this.CreatePackage.Visible = false;
            return;
        }

        public void LoadExistingTasks()
        {

        }

        public String GetCurrentPageSrc()
        {
            return CurrentPanelSrc_PP;
        }

        public string CurrentPanelSrc_PP
        {
            get
            {
                return GetSessionValue("cps_pp");
            }

            set
            {
                AddOrSetValue("cps_pp", value);
            }
        }

        protected void CreatePackage_Click(object sender, EventArgs e)
        {
            Response.Redirect("PartnerPackagePurchase.aspx");
        }
    }
}
