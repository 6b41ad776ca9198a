/*
 * Runs the first signup step: an address comes from the form or from the email query parameter, is
 * checked for shape, and is refused if it is on a fixed list of public mail domains. A known
 * address is then looked up as a reseller. Page_Load also keeps the referer in session and in an
 * encrypted hidden field, so a postback can restore it. processRegister is the shared end point.
 * It reads the company's acct_info settings, fills the email-keyed session entries that
 * verify.aspx's CheckSanity needs, and redirects to info.aspx, acctexist.aspx or verify.aspx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

 

 


using System.Data.SqlClient;
using System.Security.Cryptography;


using WelreTor;
using user;

using System.Runtime.Serialization.Json;

namespace LannolixSignup
{
    public partial class Default : WelreTor.BasePage
    {
        /// <summary>
        /// Key passed to both Utility.Encrypt and Utility.Decrypt for the hidden referer field;
        /// both calls must use it for the posted-back value to decode.
        /// </summary>
        static string simpleKey = "signup2020";

        public string ErrMsg { get; set; }

        

        protected void Page_Load(object sender, EventArgs e)
        {
            if (Page.IsPostBack == false)
            {
                // 首页  也要追踪参考
                ErrMsg = Session["default_reason"] as string;
                // Cleared right after reading, so a reason carried over from another page shows on
                // one load only.
                Session["default_reason"] = null;


                // to record the referer
                if (string.IsNullOrEmpty(Request.Headers["referer"]) == false)
                {
                    Session["referer"] = Request.Headers["referer"];

                    // The same referer also goes into the hidden field, encrypted with simpleKey,
                    // so it travels with the form and comes back on postback.
                    HiddenField_Tallanor_Referer.Value = Utility.Encrypt(Request.Headers["referer"], simpleKey);
                }

                // A request carrying an email query parameter runs the whole registration on the
                // first GET, with no button click and no server validator.
                string email = Request.QueryString["email"];

                if (string.IsNullOrEmpty(email) == false)
                {
                    inputEmail.Text = email;

                    // EmailIsValid and then isPublicEmail take the validator's place here, and
                    // only an address passing both reaches processRegister; the text box is filled
                    // either way, so the user sees what was refused.
                    if (EmailIsValid(email) == false)
                    {
                        ErrMsg = "Bad email.";
                    }
                    else if (isPublicEmail(email))
                    {
                        ErrMsg = "Public email services are not allowed for user registration. Please provide an email address with your company's domain name.";
                    }
                    else
                        processRegister();
                }




            }
            else
            {
                // On postback, session gets the referer decrypted from the hidden field, which is
                // the value the form carried back, not the current request's header.
                if (string.IsNullOrEmpty(HiddenField_Tallanor_Referer.Value) == false)
                {
                    Session["referer"] = Utility.Decrypt(HiddenField_Tallanor_Referer.Value, simpleKey);
                }
            }
        }

        protected void btnRegister_Click(object sender, EventArgs e)
        {
            if (Page.IsValid == false) return;

            processRegister();
        }

        /// <summary>
        /// Reads the text box rather than a parameter, so the query-string path must fill
        /// inputEmail first. Each early return leaves ErrMsg set and lets the page render; every
        /// path past the domain check ends in a redirect.
        /// </summary>
        private void processRegister()
        {
            string email = inputEmail.Text.Trim();

            // These characters are refused before parsing, because MailAddress accepts some forms
            // that contain them, such as a display name with the address in angle brackets.
            if (email.Contains(":") || email.Contains(";") || email.Contains("<") || email.Contains(">"))
            {
                ErrMsg = "Invalid Email Format"; return;
            }

            try
            {
                // Used only as a check: the constructor throws FormatException on an address it
                // cannot parse, and the object itself is discarded.
                System.Net.Mail.MailAddress addr = new System.Net.Mail.MailAddress(email);
            }
            catch (Exception)
            {
                ErrMsg = "Invalid Email Format"; return;
            }


            string emailLowcase = email.ToLower();

            if (emailLowcase.Contains("@gmail.com") || emailLowcase.Contains("@hotmail.com") ||
    emailLowcase.Contains("@hotmail.co.") || emailLowcase.Contains("@hotmai.com") ||
    emailLowcase.Contains("@yahoo.com") || emailLowcase.Contains("@yahoo.co.") ||
    emailLowcase.Contains("@yaho.com") || emailLowcase.Contains("@outlook.com") ||
    emailLowcase.Contains("@live.com") || emailLowcase.Contains("@aol.com") ||
    emailLowcase.Contains("@aim.com") || emailLowcase.Contains("@mail.ru") ||
    emailLowcase.Contains("@msn.com") || emailLowcase.Contains("@qq.com") ||
    emailLowcase.Contains("@live.co.uk") || emailLowcase.Contains("@englandmail.com") ||
    emailLowcase.Contains("@icloud.com") || emailLowcase.Contains("@yopmail.com") ||
    emailLowcase.Contains("@me.com") || emailLowcase.Contains("@mac.com") ||
    emailLowcase.Contains("@live.") || emailLowcase.Contains("@mail.com") ||
    emailLowcase.Contains("@163.com") || emailLowcase.Contains("@sina.com") ||
    emailLowcase.Contains("@qq.com") || emailLowcase.Contains("@email.com") ||
    emailLowcase.Contains("@yandex.") || emailLowcase.Contains("@gmx.") ||
    emailLowcase.Contains("@protonmail.") || emailLowcase.Contains("@rediffmail.") ||
    emailLowcase.Contains("@msgsafe.io") || emailLowcase.Contains("@mailinator.com") ||
    emailLowcase.Contains("@googlemail.com"))
            {
                ErrMsg = "Public email services are not allowed for user registration. Please provide an email address with your company's domain name.";

                return;
            }


            // add a register record
            GladDBPartnerRegister.AddOrUpdateRegisterRecord(email, @"Initial record");

            Session[Utility.session_email_str] = email;

            GladReseller reseller = GladResellerMgr.GetResellerByEmail(email);
            if (reseller == null)
            {
                Response.Redirect("info.aspx");

                return;
            }

            GladDBPartnerRegister.AddOrUpdateRegisterRecord(email, @"Partner account exists");
            GladDBPartnerRegister.LinkExistingPartnerStatus(email, reseller.CompanyId.ToString(), "Existing account");

            // Stays true unless a partner_verify1 setting is found; that setting's value becomes
            // the code checked on verify.aspx.
            bool ifAccountNotExists = true;

            string sixDigitCode = null;
            string nonce = null;


            // exists setting
            List<NamedValue> settings = ClusterSettings.GetUserSettings(reseller.CompanyId, "acct_info");

            string simpleuserEmail = email.Trim().ToLower();
            simpleuserEmail = simpleuserEmail.Replace("@", "_");
            // Company id from the reseller record; a DEFAULT_SIGNUP_COMPANYID setting in the loop
            // below overwrites it.
            Session[simpleuserEmail + "_CompanyID"] = reseller.CompanyId.ToString();


            if (settings != null)
            {
                foreach (NamedValue nv in settings)
                {
                    if (nv.Name == Utility.partner_verify1)
                    {
                        ifAccountNotExists = false;
                        sixDigitCode = nv.Value;

                    }

                    // partner_verify2 and partner_verify3 only pass values into session for later
                    // pages and do not affect which redirect is chosen.
                    if (nv.Name == Utility.partner_verify2)
                    {
                        simpleuserEmail = email.Trim().ToLower();
                        simpleuserEmail = simpleuserEmail.Replace("@", "_");
                        Session[simpleuserEmail + "_NONCE"] = nv.Value;
                    }

                    if (nv.Name == Utility.partner_verify3)
                    {
                        Session[Utility.session_pipedrive_dealid] = nv.Value;
                    }

                    if (nv.Name == Utility.DEFAULT_SIGNUP_COMPANYID)
                    {
                        simpleuserEmail = email.Trim().ToLower();
                        simpleuserEmail = simpleuserEmail.Replace("@", "_");
                        Session[simpleuserEmail + "_CompanyID"] = nv.Value;
                    }


                }
            }


            Session[Utility.session_email_str] = email;

            // With no partner_verify1 setting there is no code to check, so the flow leaves for
            // acctexist.aspx.
            if (ifAccountNotExists)
            {
                Response.Redirect("acctexist.aspx");

                return;
            }

            simpleuserEmail = email.Trim().ToLower();
            simpleuserEmail = simpleuserEmail.Replace("@", "_");
            // Written last, so the email, CompanyID and code entries that CheckSanity on
            // verify.aspx demands all exist before the redirect.
            Session[simpleuserEmail + "_sixDigitCode"] = sixDigitCode;


            Response.Redirect("verify.aspx");
        }

        protected bool EmailIsValid(string Email)
        {
            if ((Email.Trim().Length <= 5) || (Email.Trim() == "Email") ||
                     (!Email.Contains("@") == true || (!Email.Contains(".") == true)))
            {
                return false;
            }

            //It contains any spaces with the text           
            if ((Email.Trim().Contains(" ") == true) || (Email.Contains("<") == true) || (Email.Contains("%3C") == true))
            {
                return false;
            }

            return true;
        }

        private bool isPublicEmail(string email)
        {
            if(email  == null) return true;

            string emailLowcase = email.ToLower();

            if (emailLowcase.Contains("@gmail.com") || emailLowcase.Contains("@hotmail.com") ||
                emailLowcase.Contains("@hotmail.co.") || emailLowcase.Contains("@hotmai.com") ||
                emailLowcase.Contains("@yahoo.com") || emailLowcase.Contains("@yahoo.co.") ||
                emailLowcase.Contains("@yaho.com") || emailLowcase.Contains("@outlook.com") ||
                emailLowcase.Contains("@live.com") || emailLowcase.Contains("@aol.com") ||
                emailLowcase.Contains("@aim.com") || emailLowcase.Contains("@mail.ru") ||
                emailLowcase.Contains("@msn.com") || emailLowcase.Contains("@qq.com") ||
                emailLowcase.Contains("@live.co.uk") || emailLowcase.Contains("@englandmail.com") ||
                emailLowcase.Contains("@icloud.com") || emailLowcase.Contains("@yopmail.com") ||
                emailLowcase.Contains("@me.com") || emailLowcase.Contains("@mac.com") ||
                emailLowcase.Contains("@live.") || emailLowcase.Contains("@mail.com") ||
                emailLowcase.Contains("@163.com") || emailLowcase.Contains("@sina.com") ||
                emailLowcase.Contains("@qq.com") || emailLowcase.Contains("@email.com") ||
                emailLowcase.Contains("@yandex.") || emailLowcase.Contains("@gmx.") ||
                emailLowcase.Contains("@protonmail.") || emailLowcase.Contains("@rediffmail.") ||
                emailLowcase.Contains("@msgsafe.io") || emailLowcase.Contains("@mailinator.com") ||
                emailLowcase.Contains("@googlemail.com"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts from invalid, so a null or empty value, or one with an inner space after
        /// trimming, fails; otherwise the result is the inverse of isPublicEmail. Format is left to
        /// processRegister.
        /// </summary>
        protected void validateEmail_ServerValidate(object source, ServerValidateEventArgs args)
        {
            if (args == null) return;
            args.IsValid = false;

            string email = args.Value;
            if (string.IsNullOrEmpty(email))
            {
                return;
            }

            email = email.Trim();
            if (email.Contains(" "))
                return;

            if (isPublicEmail(email))
            {
                args.IsValid = false;
            }
            else
                args.IsValid = true;

        }


    }
}
