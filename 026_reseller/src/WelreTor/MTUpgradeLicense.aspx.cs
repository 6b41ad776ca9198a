using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;

namespace WelreTor
{
    /// <summary>
    /// Upgrades a partner's cluster (aid) to an edition with extra licenses through the vendor's license
    /// service (MyLannoLixClusterLicenseMgr.UpgradeLicenseServoCluster), and shows its result.
    /// </summary>
    public partial class MTUpgradeLicense : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsValidRSession)
            {
                PartnerLogout();
                return;
            }

            if (Page.IsPostBack)
                return;

            AcctId.Value = Request.QueryString["aid"];
            if (string.IsNullOrEmpty(AcctId.Value))
                ErrorMsg.Text = LocMisPar.Text;
        }

        protected void UpgradeBtn_Click(object sender, EventArgs e)
        {
            int count;
            if (string.IsNullOrEmpty(AcctId.Value) || !int.TryParse(ExtraCount.Text, out count))
            {
                ErrorMsg.Text = LocBadPar.Text;
                return;
            }

            ServoEditions se = (ServoEditions)Enum.Parse(typeof(ServoEditions), Edition.SelectedValue);
            Result r = MyLannoLixClusterLicenseMgr.UpgradeLicenseServoCluster(PageCompanyId.ToString(), AcctId.Value, se, count);
            if (r == null)
                ErrorMsg.Text = LocFaiToUpg.Text;
            else if (!r.Success)
                ErrorMsg.Text = LocFaiToUpg.Text + ": " + r.Reason;
            else
                ErrorMsg.Text = LocLicUpg.Text;
        }
    }
}
