/*
 * Second step of lead signup, with two entry points. A normal form postback works from session:
 * CheckSanity guards the email-keyed entries, verifyCode counts failures per session, and a match
 * deletes the three partner_verify settings. A first request that carries an ajax form field uses
 * no session state. The posted email is looked up as a reseller, and the stored partner_verify1
 * code is compared under a per-email limit kept in HttpRuntime.Cache. The answer is written as
 * JSON before the response is ended.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using WelreTor;

using user;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace LeadSignup
{
    public partial class verify : BasePage
    {
        public string ErrMsg { get; set; }
        public string SuccessMsg { get; set; }

        /// <summary>
        /// Static, so every request in the process shares one lock; it makes the cache read and the
        /// incremented Insert one step, so two concurrent tries cannot both read the same count.
        /// </summary>
        private static readonly object verifyAttemptLock = new object();
        /// <summary>
        /// Limit used both by the session counter in verifyCode and by the cache counter of the
        /// JSON path, though the two counts are kept apart.
        /// </summary>
        private const int MaxVerifyAttempts = 5;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (Page.IsPostBack == false)
            {
                // Only a first, non-postback request is checked for the ajax field, and it returns
                // before CheckSanity, so the JSON path needs no session.
                string ajaxUnit = Request.Form["ajax"];

                if (string.IsNullOrEmpty(ajaxUnit) == false)
                {
                    AjaxStep3VerifyEnter();
                    return;
                }

            }

            CheckSanity();

            if (Page.IsPostBack == false)
            {
                string email = Session[Utility.session_email_str] as string;

                if (string.IsNullOrEmpty(email) == false)
                {
                    inputEmail.Text = email;
                }
            }
        }

        /// <summary>
        /// Needs three entries: the email, then key_sixDigitCode and key_CompanyID, where key is
        /// the trimmed lowercase email with "@" as "_". The first missing one triggers the
        /// redirect.
        /// </summary>
        private bool CheckSanity()
        {
            string email = Session[Utility.session_email_str] as string;

            if (string.IsNullOrEmpty(email))
            {
                Response.Redirect("Default.aspx");
                Session["default_reason"] = "Session Expired";
                return false;
            }

            email = email.Trim().ToLower();
            email = email.Replace("@", "_");

            string code = Session[email + "_sixDigitCode"] as string;

            if (string.IsNullOrEmpty(code))
            {
                Response.Redirect("Default.aspx");

                Session["default_reason"] = "Session Expired";
                return false;
            }


            string companyId = Session[email + "_CompanyID"] as string;

            if (string.IsNullOrEmpty(companyId))
            {
                Response.Redirect("Default.aspx");
                Session["default_reason"] = "Session Expired";
                return false;
            }
            

            return true;
        }

        protected void btnVerify_Click(object sender, EventArgs e)
        {
            if (CheckSanity() == false) return;

            if (verifyCode())
            {
                string email = Session[Utility.session_email_str] as string;

                if (email != null)
                {
                    try
                    {
                        string simpleuserEmail = email.Trim().ToLower();
                        simpleuserEmail = simpleuserEmail.Replace("@", "_");

                        string companyId = Session[simpleuserEmail + "_CompanyID"] as string;

                        // new Guid throws on null or on a non-GUID string; the empty catch still
                        // lets the user reach done.aspx, even if the settings were not deleted.
                        Guid cidGuid = new Guid(companyId);
                        if (cidGuid.Equals(Guid.Empty) == false)
                        {
                            // Removing all three settings clears the pending code, so a later JSON
                            // request for this email gets the already-verified answer.
                            ClusterSettings.DeleteUserSetting(cidGuid, Utility.partner_verify1, "acct_info");
                            ClusterSettings.DeleteUserSetting(cidGuid, Utility.partner_verify2, "acct_info");
                            ClusterSettings.DeleteUserSetting(cidGuid, Utility.partner_verify3, "acct_info");
                        }
                    }
                    catch (Exception)
                    {

                    }
                }

                Response.Redirect("done.aspx");
            }
        }

        private string GetCodeFromSession()
        {
            string email = Session[Utility.session_email_str] as string;

            if (string.IsNullOrEmpty(email))
            {
                return null;
            }

            email = email.Trim().ToLower();
            email = email.Replace("@", "_");

            string code = Session[email + "_sixDigitCode"] as string;

            return code;
        }

        private bool verifyCode()
        {
            string verificationCode = GetCodeFromSession();

            if (verificationCode == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(verificationCode))
            {
                return false;
            }

            int v1 = 0;
            int.TryParse(verificationCode, out v1);

            int v2 = 0;
            int.TryParse(inputCode.Text, out v2);

            // TryParse leaves 0 on text it cannot parse, and 0 fails the 100000 floor, so a lost
            // or garbled stored code can never match.
            if (v1 >= 100000 && v2 >= 100000 && v1 == v2)
            {
                string email = Session[Utility.session_email_str] as string;

                GladDBPartnerRegister.RecordAction(email, "code verified");

                return true;
            }

            // Counts one failure per request, even when both the validator and the click handler
            // land here.
            if (Context.Items["verify_attempt_counted"] == null)
            {
                Context.Items["verify_attempt_counted"] = true;

                int failed = ((Session["verify_failed_attempts"] as int?) ?? 0) + 1;
                Session["verify_failed_attempts"] = failed;

                // Reaching the limit removes the code from session; the next request then fails
                // CheckSanity and is sent to Default.aspx.
                if (failed >= MaxVerifyAttempts)
                {
                    string userEmail = Session[Utility.session_email_str] as string;
                    if (string.IsNullOrEmpty(userEmail) == false)
                    {
                        Session.Remove(userEmail.Trim().ToLower().Replace("@", "_") + "_sixDigitCode");
                    }
                }
            }

            return false;
        }

        protected void validate6Code_ServerValidate(object source, ServerValidateEventArgs args)
        {
            if (args == null) return;
            args.IsValid = false;

            string code = args.Value;
            if (string.IsNullOrEmpty(code))
            {
                return;
            }

            int number = 0;
            int.TryParse(code, out number);

            // Six digits only: 99999 or 1000000 fail before verifyCode runs, so they do not use up
            // an attempt.
            if (number < 100000 || number > 999999)
            {
                args.IsValid = false;
                return;
            }

            args.IsValid = verifyCode();
        }

        /// <summary>
        /// Sends the existing session code again without generating a new one; a send exception
        /// shows up as ErrMsg.
        /// </summary>
        protected void btnResendCode_Click(object sender, EventArgs e)
        {
            string code = GetCodeFromSession();

            if (code == null)
            {
                ErrMsg = "Session Expired. Please use browser back button to back to initial page.";
                return;
            }

            string email = Session[Utility.session_email_str] as string;

            if (string.IsNullOrEmpty(email))
            {
                ErrMsg = "Session Expired. Please use browser back button to back to initial page.";
                return;
            }


            try
            {

                EmailUtils.SendCustomerEmail(Guid.Empty,
               email,
               "CentreStack Verification Code", string.Format("Your Verification Code is {0}", code), false, null, null);


                ErrMsg = null;
                SuccessMsg = "Verification code sent to " + email;

                GladDBPartnerRegister.RecordAction(email, "Resend code");
            }
            catch (Exception ex)
            {
                ErrMsg = ex.Message;
            }

        }

        /// <summary>
        /// Replaces the page output with JSON. It clears anything buffered, serializes the result,
        /// then ends the response so the page's normal HTML is never rendered after it.
        /// </summary>
        private void AjaxStep3VerifyEnter()
        {
            // clear
            Response.Clear();

            // return type json
            Response.ContentType = "application/json";

            // process and get result
            AjaxStep3VerifyEnterResult ajaxResult = AjaxStep3VerifyEnterProcess();

            // to json
            DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(AjaxStep3VerifyEnterResult));
            // DataContractJsonSerializer writes the DataMember names as given, in name order, for
            // example {"message":"Email is wrong","nextPage":"","success":false}.
            jsonSerializer.WriteObject(Response.OutputStream, ajaxResult);

            // finish
            Response.Flush();
            Response.Close();
            Response.End();
        }

        /// <summary>
        /// Starts as a failure with empty strings, so every early return is a failure; only the
        /// matching-code branch sets success.
        /// </summary>
        protected AjaxStep3VerifyEnterResult AjaxStep3VerifyEnterProcess()
        {
            AjaxStep3VerifyEnterResult ajaxResult = new AjaxStep3VerifyEnterResult();
            ajaxResult.success = false;
            ajaxResult.message = "";
            ajaxResult.nextPage = "";

            // Email and code are read from the posted form; this path uses no session entries.
            string email = Request.Form["email"];
            if (string.IsNullOrEmpty(email))
            {
                ajaxResult.message = "Email is wrong";
                return ajaxResult;
            }

            string verificationCode = Request.Form["code"];
            if (string.IsNullOrEmpty(verificationCode))
            {
                ajaxResult.message = "Verification Code is empty";
                return ajaxResult;
            }

            GladReseller reseller = GladResellerMgr.GetResellerByEmail(email);
            if (reseller == null)
            {
                ajaxResult.message = "something wrong";
                ajaxResult.nextPage = Default.GetNextPageUri("info.aspx");
                return ajaxResult;
            }

            bool ifAccountNotExists = true;

            string sixDigitCode = null;

            // exists setting
            List<NamedValue> settings = ClusterSettings.GetUserSettings(reseller.CompanyId, "acct_info");

            // Only lowercased, not trimmed; it names the attempt counter below.
            string simpleuserEmail = email.ToLower();
            simpleuserEmail = simpleuserEmail.Replace("@", "_");


            string companyId = reseller.CompanyId.ToString();
            if (string.IsNullOrEmpty(companyId))
            {
                ajaxResult.message = "something wrong with company id. contact support";
                ajaxResult.nextPage = "https://support.vendor.example/hc/en-us";
                return ajaxResult;
            }

            // Only partner_verify1 matters here: it supplies the code and marks a verification as
            // pending.
            if (settings != null)
            {
                foreach (NamedValue nv in settings)
                {
                    if (nv.Name == Utility.partner_verify1)
                    {
                        ifAccountNotExists = false;
                        sixDigitCode = nv.Value;

                    }
                }
            }

            // No partner_verify1 setting means nothing is pending, which this path reports as
            // already verified while pointing at the partner login page.
            if (ifAccountNotExists)
            {
                ajaxResult.message = "account already verified";
                ajaxResult.nextPage = "https://access.vendor.example/management/partnerloginpage.aspx";
                return ajaxResult;
            }

            // The setting exists but holds no value, so there is nothing to compare.
            if (string.IsNullOrEmpty(sixDigitCode))
            {
                ajaxResult.message = "something wrong. Please contact support";
                ajaxResult.nextPage = "https://support.vendor.example/hc/en-us";
                return ajaxResult;
            }

            // limit attempts per account
            string attemptKey = "verify_attempts_" + simpleuserEmail;
            // The try is counted before the code is compared, so a correct try also costs one
            // until the success branch removes the key. Each Insert resets the absolute expiry to
            // one hour from now. Tries 1 to 5 are allowed, and a sixth within an hour of the fifth
            // is refused without any comparison.
            lock (verifyAttemptLock)
            {
                object countObj = HttpRuntime.Cache[attemptKey];
                int attempts = countObj == null ? 0 : (int)countObj;
                if (attempts >= MaxVerifyAttempts)
                {
                    ajaxResult.message = "Too many attempts. Please try again later";
                    return ajaxResult;
                }
                HttpRuntime.Cache.Insert(attemptKey, attempts + 1, null, DateTime.UtcNow.AddHours(1), System.Web.Caching.Cache.NoSlidingExpiration);
            }

            // check code
            int code = 0;
            int.TryParse(sixDigitCode, out code);

            int v2 = 0;
            int.TryParse(verificationCode, out v2);


            // Same rule as the session path: both values are parsed with TryParse, both must be at
            // least 100000, and they must be equal.
            if (code >= 100000 && v2 >= 100000 && code == v2)
            {
                // companyId came from Guid.ToString, so it parses back without throwing.
                Guid cidGuid = new Guid(companyId);
                if (cidGuid.Equals(Guid.Empty) == false)
                {
                    ClusterSettings.DeleteUserSetting(cidGuid, Utility.partner_verify1, "acct_info");
                    ClusterSettings.DeleteUserSetting(cidGuid, Utility.partner_verify2, "acct_info");
                    ClusterSettings.DeleteUserSetting(cidGuid, Utility.partner_verify3, "acct_info");
                }


                // Clears the counter so a later visit for this email starts from zero.
                HttpRuntime.Cache.Remove(attemptKey);
                GladDBPartnerRegister.RecordAction(email, "code verified");
                ajaxResult.success = true;


                ajaxResult.nextPage = Default.GetNextPageUri("done.aspx");

                return ajaxResult;
            }

            // A wrong code returns the default failure, with an empty message and no next page.
            return ajaxResult;
        }
    }

    /// <summary>
    /// Shape of the JSON reply; with DataContract, only the DataMember properties are written,
    /// under their lowercase names.
    /// </summary>
    [DataContract]
    public class AjaxStep3VerifyEnterResult
    {
        [DataMember]
        public bool success { get; set; }
        [DataMember]
        public string message { get; set; }

        [DataMember]
        public string nextPage { get; set; }
    }
}
