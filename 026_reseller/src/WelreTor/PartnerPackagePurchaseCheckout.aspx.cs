/*
 * Collects card and billing details for a branding package and creates a recurring payment profile
 * for the price left in PageUserPrice by the purchase page. Page_Load fills the order summary and
 * form defaults on first load. It sends the user back to the purchase page when the price is
 * missing or any setup step throws. The submit handler validates the form, builds the billing
 * address and an end date, runs a fraud check and creates the profile. It records success or
 * failure, and on success schedules the branding task and redirects to the package manager page.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WelreTor
{
    public partial class PartnerPackagePurchaseCheckout : BasePage
    {
        
        /// <summary>
        /// Trial length; raised to 30 on every load when PageIsHPCS holds, and set to 1 by the
        /// submit handler.
        /// </summary>
        public int DaysToTry = 14;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Cleared on every request, postbacks included, so an old error never lingers.
            this.ErrorMsg.Text = "";

            if (PageIsHPCS)
                DaysToTry = 30;

            if (Page.IsPostBack)
                return;

            if (String.IsNullOrEmpty(PageUserPrice))
            {
                Response.Redirect("PartnerPackagePurchase.aspx");
                return;
            }

            try
            {
                double oneTimePrice = double.Parse(PageUserPrice);

                this.ProductDesc.Text = this.LocGlaCloEnt.Text;
                this.ProductLine1.Text = this.LocBraPacReq.Text;
                this.ProductLine2.Text = "";
                this.ProductLine2Memo.Text = this.LocOneTimCha.Text;

                // Built from the localized labels around the price, e.g. 59.8 appears between the
                // US label and "/" plus the month label.
                this.AfterTrial.Text = LocUS.Text + oneTimePrice + "/" + LocMon.Text;

                // Invoice number is a fixed prefix plus the current tick count, so each load gets
                // a new value.
                InvNo = "TALLANOR" + DateTime.Now.Ticks;
                                       
                if (!String.IsNullOrEmpty(this.PageFirstName) && !String.IsNullOrEmpty(this.PageFirstName))
                    this.NameOnCard.Text = this.PageFirstName + " " + this.PageLastName;                

                this.CountryList.Text = "US";

                String StrMonth = "" + DateTime.Now.Month;
                if (StrMonth.Length == 1)
                    StrMonth = "0" + StrMonth;
                // Defaults the expiry lists to the current month with a leading zero and the
                // two-digit year (year minus 2000). A value missing from a list makes
                // SelectedValue throw, which the catch turns into a redirect.
                ExpMonth.SelectedValue = StrMonth;
                ExpYear.SelectedValue = "" + (DateTime.Now.Year - 2000);
            }
            catch (Exception ex1)
            {
                Response.Redirect("PartnerPackagePurchase.aspx");
                return;
            }
        }
        
        protected void LinkButton1_Click(object sender, EventArgs e)
        {
            Page.Validate();

            if (!Page.IsValid) //Page is invalid! Do not process anything on the server side!
                return;

            if (String.IsNullOrEmpty(PageUserPrice))
            {
                Response.Redirect("PartnerPackagePurchase.aspx");
                return;
            }

            try
            {
                double oneTimePrice = double.Parse(PageUserPrice);
                // PageUserPlan must hold an integer; a parse failure lands in the empty catch
                // below and the user sees no message.
                int SSUserCount = int.Parse(PageUserPlan);

                DaysToTry = 1;

                string Address1 = AddrLine1.Text.Trim();
                user.Result Rez = null;

                if (!String.IsNullOrEmpty(AddrLine2.Text.Trim()))
                    Address1 = Address1 + " , " + AddrLine2.Text.Trim();

                string MM = "";

                // Builds the profile end date ten years and one month ahead as month, day and year
                // digits; month 2, day 5 gives "0205" followed by the four-digit year.
                DateTime dtExp = DateTime.Now.AddYears(10);
                dtExp = dtExp.AddMonths(1);

                if (dtExp.Month < 10)
                    MM = "0";
                else MM = "";

                MM = MM + dtExp.Month;

                if (dtExp.Day < 10)
                    MM = MM + "0";

                MM = MM + dtExp.Day;
                MM = MM + dtExp.Year;                

                // A failed pre-check stops before any card data is sent and shows the possible
                // fraud message.
                if (user.GladPayProfileMgr.CanCreateProfile(Guid.Empty, this.NameOnCard.Text.Trim(), PageEmail, CardNo.Text, GetIPAddress()) == false)
                {
                    this.ErrorMsg.Text = LocPosFraDet.Text;
                    return;
                }

                string paypalProfileId = "";

                // Card expiry is sent as the month and two-digit year values joined, e.g. "03" and
                // "31" give "0331". The price goes in twice, and the profile id comes back through
                // the out parameter.
                string CreateProfileString = user.GladPayProfileMgr.CreateTallanorCloudProfile(
                                                                        this.NameOnCard.Text,
                                                                        PageEmail,
                                                                        Address1,
                                                                        this.AddrState.Text.Trim(),
                                                                        this.AddrCity.Text.Trim(),
                                                                        this.ZipCode.Text,
                                                                        this.PhoneNo.Text,
                                                                        this.CountryList.Text,

                                                                        this.CardNo.Text,
                                                                        this.CVNo.Text,
                                                                        this.ExpMonth.Text + this.ExpYear.Text,
                                                                        MM,
                                                                        "MONT",
                                                                        oneTimePrice,
                                                                        oneTimePrice,
                                                                        out paypalProfileId,
                                                                        "ENTPARTNER");

                // An empty return means the profile was created. Either outcome is recorded with
                // the same name, email, card number and IP address passed to the pre-check.
                if (String.IsNullOrEmpty(CreateProfileString))
                {
                    //Create success
                    user.GladPayProfileMgr.RegisterSuccessCreateProfileEvent(Guid.Empty, this.NameOnCard.Text.Trim(), PageEmail, CardNo.Text, GetIPAddress());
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
                    user.GladPayProfileMgr.RegisterFailedCreateProfileEvent(Guid.Empty, this.NameOnCard.Text.Trim(), PageEmail, CardNo.Text, GetIPAddress());
                    ErrorMsg.Text = this.LocFaiToVal.Text + " " + CreateProfileString;
                    return;
                }

            }
            catch (Exception exc1)
            {
            }
        }

        protected void LinkButton2_Click(object sender, EventArgs e)
        {
            // Returns to the purchase page through an absolute path, while LinkButton3 uses a
            // relative one.
            Response.Redirect("/management/PartnerPackagePurchase.aspx");            
        }

        protected void LinkButton3_Click(object sender, EventArgs e)
        {
            Response.Redirect("PartnerPackagePurchase.aspx");
        }
    }
}
