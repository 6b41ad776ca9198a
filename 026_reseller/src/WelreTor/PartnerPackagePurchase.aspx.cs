/*
 * Prices a branding package from four checkboxes and charges it. Each checked client adds 29.9 to
 * the total, and the total and a description are stored in page properties that the checkout page
 * reads. When the company already has a recurring payment profile, the amount is added to it, a
 * notice email is sent and the branding task is scheduled. Without a profile, the user is sent to
 * PartnerPackagePurchaseCheckout.aspx to enter card details.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;

namespace WelreTor
{
    public partial class PartnerPackagePurchase : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (Page.IsPostBack)
                return;
        }

        /// <summary>
        /// Example: with Windows Client and Android checked, the total is 59.8 and the description
        /// is ";Windows Client;Android". The first entry keeps its leading semicolon, and later
        /// entries get a separator only when text already exists.
        /// </summary>
        private double GetPurchaseOption()
        {
            double ret = 0;

            string BrandDesc = "";            

            if (this.BrandWin.Checked)
            {
                ret = ret + 29.9;
                BrandDesc = BrandDesc + ";Windows Client";
            }

            if (this.BrandSA.Checked)
            {
                ret = ret + 29.9;
                if (String.IsNullOrEmpty(BrandDesc) == false)
                    BrandDesc = BrandDesc + ";";
                BrandDesc = BrandDesc + "Server Agent";
            }

            if (this.BrandA.Checked)
            {
                ret = ret + 29.9;

                if (String.IsNullOrEmpty(BrandDesc) == false)
                    BrandDesc = BrandDesc + ";";
                BrandDesc = BrandDesc + "Android";
            }

            if (this.BrandWP.Checked)
            {
                ret = ret + 29.9;
                if (String.IsNullOrEmpty(BrandDesc) == false)
                    BrandDesc = BrandDesc + ";";
                BrandDesc = BrandDesc + "Windows Phone";
            }
            
            PartnerPackagePurchaseOption = BrandDesc;
            // Stored as text so the checkout page can parse it back with double.Parse.
            PageUserPrice = "" + ret;
            
            return ret;
        }

        protected void LinkButton1_Click(object sender, EventArgs e)
        {
            if (this.CheckBoxTerm.Checked == false)
            {
                this.ErrorMsg.Text = "";
                this.ErrorMsg2.Text = this.LocPleCheTheTerOfSerAgrChe.Text;
                this.PanelErr2.Visible = true;
                return;
            }

            this.PanelErr2.Visible = false;

            //Update the paypal price
            double newPrice = 0;
            newPrice = GetPurchaseOption();

            // Since every option adds 29.9, this only catches the case where no checkbox is
            // checked.
            if (newPrice < 0.01)
            {
                this.ErrorMsg.Text = this.LocNoCliIsSel.Text;
                return;
            }

            string ProfileId = user.ClusterSettings.GetSingleUserSetting(PageCompanyId, "PaypalProfileId", "acct_info");
            if (!String.IsNullOrEmpty(ProfileId))
            {
                // An empty result is treated as success; any other text is shown as the error.
                string IncreaseResult = user.GladPayProfileMgr.IncreaseRecurringAmount(ProfileId, 0, newPrice);
                if (String.IsNullOrEmpty(IncreaseResult))
                {
                    try
                    {
                        // Mail failures are swallowed so they cannot stop the task scheduling that
                        // follows.
                        user.EmailUtils.SendCustomerEmail(Guid.Empty, "support@company.example", "Partner Portal Package Branding Purchase:," + ProfileId + "," + newPrice, AccountEmail, false, null, null);
                    }
                    catch (Exception exc1)
                    {
                    }


                    if (SchedulePackageBrandingTask())
                        Response.Redirect("PartnerPackageMgrPage.aspx");
                    else
                    {
                        ErrorMsg.Text = this.LocFaiToSchBraTasPleConSup.Text;
                        return;
                    }
                }
                else
                {
                    this.ErrorMsg.Text = IncreaseResult;
                    return;
                }
            }

            // Reached only without a stored profile, because Response.Redirect ends the response
            // and every other path returns.
            Response.Redirect("PartnerPackagePurchaseCheckout.aspx");
        }
    }
}
