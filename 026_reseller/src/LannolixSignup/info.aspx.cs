using System;
using System.Security.Cryptography;
using System.Web.UI.WebControls;
using WelreTor;
using user;

namespace LannolixSignup
{
    /// <summary>
    /// The signup step that Default sends a new email to: makes the partner entry, not verified yet
    /// (its setting PartnerVerifyCode holds a 6-digit code, which goes out by mail), and hands on to
    /// verify, which checks the code and removes it.
    /// </summary>
    public class info : BasePage
    {
        protected TextBox inputCompany;
        protected TextBox inputName;
        protected TextBox inputPhone;
        protected TextBox inputPassword;
        protected Button btnContinue;

        public string ErrMsg { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(Session[Utility.session_email_str] as string))
            {
                Session["default_reason"] = "Session Expired";
                Response.Redirect("Default.aspx");
            }
        }

        protected void btnContinue_Click(object sender, EventArgs e)
        {
            string email = Session[Utility.session_email_str] as string;
            if (string.IsNullOrEmpty(inputCompany.Text.Trim()) || string.IsNullOrEmpty(inputName.Text.Trim()))
            {
                ErrMsg = "Company and name can not be empty.";
                return;
            }
            if (inputPassword.Text.Length < 6)
            {
                ErrMsg = "The password needs at least 6 characters.";
                return;
            }
            if (GladResellerMgr.GetResellerByEmail(email) != null)
            {
                Response.Redirect("acctexist.aspx");
                return;
            }

            Guid companyId = Guid.NewGuid();
            ResellerTable.AddPartner(companyId, inputCompany.Text.Trim(), inputName.Text.Trim(), "", "", "", "", "", "", inputPhone.Text.Trim(), "", "",
                email, AccessTicket.HashPasswordForStoringInConfigFile(inputPassword.Text, "MD5"), 0, 0, "Partner", "", Guid.Empty, Guid.Empty);

            byte[] random = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(random);
            string code = (100000 + BitConverter.ToUInt32(random, 0) % 900000).ToString();
            ClusterSettings.AddOrUpdateUserSetting(companyId, "Partner", "true", "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(companyId, Utility.partner_verify1, code, "acct_info");
            GladDBPartnerRegister.LinkPartnerStatus(email, companyId.ToString(), "Partner account created");

            string simpleuserEmail = email.Trim().ToLower().Replace("@", "_");
            Session[simpleuserEmail + "_CompanyID"] = companyId.ToString();
            Session[simpleuserEmail + "_sixDigitCode"] = code;
            EmailUtils.SendCustomerEmail(Guid.Empty, email, IsServo ? "My Lannolix Verification Code" : "CentreStack Verification Code",
                string.Format("Your Verification Code is {0}", code), false, null, null);
            GladDBPartnerRegister.RecordAction(email, "Send code");

            Response.Redirect("verify.aspx");
        }
    }
}
