/*
 * Handles the first signup step. It takes a business email, rejects malformed or public-mail
 * addresses, records the attempt in the partner register, and routes the user by whether a
 * reseller with that email exists. On a form submit or a query-string email, ProcessRegister
 * redirects to the next page. On a first-load POST with an "ajax" field, AjaxStep1EmailEnter runs
 * the same checks and answers with JSON naming the next page. Both paths store the email in
 * session. The referer is kept in session and carried through postbacks in a MachineKey-protected
 * hidden field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Web.Security;

using user;
using WelreTor;

namespace LeadSignup
{
    public partial class Default : BasePage
    {
		private static string simpleKey = "SIGNUP_KEY_PLACEHOLDER";

		/// <summary>
		/// Error text set when a check fails, or carried in once from session; stays null when
		/// there is nothing to report.
		/// </summary>
		public string ErrMsg
        {
            get;
            set;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // On a first load with a non-empty "ajax" form field, the JSON path writes its own
            // reply and ends the response, so nothing below runs.
            if (!Page.IsPostBack)
            {
                string ajax = Request.Form["ajax"];
                if (!String.IsNullOrEmpty(ajax))
                {
					AjaxStep1EmailEnter();
                    return;
                }
            }

            if (!Page.IsPostBack)
            {
                // The message is read and cleared in the same request, so a stored message is
                // shown at most once.
                ErrMsg = Session["default_reason"] as string;
                Session["default_reason"] = null;

                //Save Referer
                if (!String.IsNullOrEmpty(Request.Headers["referer"]))
                {
                    // The raw referer goes to session, and the hidden field gets an encrypted,
                    // signed copy that comes back with each postback.
                    Session["referer"] = Request.Headers["referer"];
					 HiddenField_Tallanor_Referer.Value = ProtectReferer(Request.Headers["referer"]);
				}

                //if the email is given in the querystring, will register directly
                string email = Request.QueryString["email"];
                // A query-string email skips the button: the textbox is filled, and registration
                // runs at once if the address passes both checks.
                if (!String.IsNullOrEmpty(email))
                {
                    inputEmail.Text = email;

                    // These checks stand in for the form validators, which do not run on a first
                    // load; ProcessRegister redirects when it succeeds.
                    if (!EmailIsValid(email))
                    {
                        ErrMsg = "Bad email.";
                    }
                    else if (isPublicEmail(email))
                    {
                        ErrMsg = "Public email services are not allowed for user registration. Please provide an email address with your company's domain name.";
					}
					else
						ProcessRegister();
				}
            }
            else
            {
                // On postback the session referer is restored from the hidden field; a value that
                // fails to decode or verify gives null and leaves session unchanged.
                if (!String.IsNullOrEmpty(HiddenField_Tallanor_Referer.Value))
                {
                    string referer = UnprotectReferer(HiddenField_Tallanor_Referer.Value);
                    if (referer != null)
                        Session["referer"] = referer;
                }
            }
		}

		/// <summary>
		/// Purpose string that binds protected referers to this use; data protected under another
		/// purpose fails to unprotect.
		/// </summary>
		private const string RefererPurpose = "LeadSignup.Default.Referer";

		/// <summary>
		/// Turns the referer into UTF-8 bytes, protects them with MachineKey under RefererPurpose,
		/// then encodes them as Base64 so the result fits in a hidden field.
		/// </summary>
		private static string ProtectReferer(string referer)
		{
			byte[] data = Encoding.UTF8.GetBytes(referer);
			return Convert.ToBase64String(MachineKey.Protect(data, RefererPurpose));
		}

		/// <summary>
		/// Reverses ProtectReferer; bad Base64 (FormatException) and a tampered or foreign payload
		/// (CryptographicException) both return null instead of throwing.
		/// </summary>
		private static string UnprotectReferer(string value)
		{
			try
			{
				byte[] data = MachineKey.Unprotect(Convert.FromBase64String(value), RefererPurpose);
				return data == null ? null : Encoding.UTF8.GetString(data);
			}
			catch (FormatException)
			{
				return null;
			}
			catch (CryptographicException)
			{
				return null;
			}
		}

		/// <summary>
		/// Registration runs only when every server validator on the page has passed.
		/// </summary>
		protected void btnRegister_Click(object sender, EventArgs e)
        {
            if (!Page.IsValid)
                return;

            ProcessRegister();
        }

        /// <summary>
        /// Form path of the email step; on success it ends the request with a redirect to
        /// info.aspx, acctexist.aspx or verify.aspx, and on failure it sets ErrMsg and returns.
        /// </summary>
        private void ProcessRegister()
        {
            string email = inputEmail.Text.Trim();
            if (email.Contains(":") || email.Contains(";") || email.Contains("<") || email.Contains(">"))
            {
                ErrMsg = "Invalid Email Format";
                return;
            }
            try
            {
                // The address is parsed only to test it; any exception rejects the address.
                System.Net.Mail.MailAddress m = new System.Net.Mail.MailAddress(email);
            }
            catch (Exception)
            {
                ErrMsg = "Invalid Email Format";
                return;
            }

            //all lower case
            string emailTemp = email.ToLower();

            //block list, no gmail, etc
            if (emailTemp.Contains("@gmail.com") || emailTemp.Contains("@hotmail.com") || emailTemp.Contains("@hotmail.co.") || emailTemp.Contains("@hotmai.com")
                || emailTemp.Contains("@yahoo.com") || emailTemp.Contains("@yahoo.co.") || emailTemp.Contains("@yaho.com")
                || emailTemp.Contains("@outlook.com") || emailTemp.Contains("@live.com") || emailTemp.Contains("@aol.com")
                || emailTemp.Contains("@aim.com") || emailTemp.Contains("@mail.ru") || emailTemp.Contains("@msn.com") || emailTemp.Contains("@qq.com")
                || emailTemp.Contains("@live.co.uk") || emailTemp.Contains("@englandmail.com")
                || emailTemp.Contains("@icloud.com")
                || emailTemp.Contains("@yopmail.com")
                || emailTemp.Contains("@me.com") || emailTemp.Contains("@mac.com") || emailTemp.Contains("@live.")
                || emailTemp.Contains("@mail.com")
                || emailTemp.Contains("@163.com") || emailTemp.Contains("@sina.com") || emailTemp.Contains("@qq.com") || emailTemp.Contains("@email.com")
                || emailTemp.Contains("@yandex.")
                || emailTemp.Contains("@gmx.")
                || emailTemp.Contains("@protonmail.")
                || emailTemp.Contains("@rediffmail.")
                || emailTemp.Contains("@msgsafe.io")
				|| emailTemp.Contains("@mailinator.com")
				|| emailTemp.Contains("@googlemail.com")
				)
            {
                ErrMsg = "Public email services are not allowed for user registration. Please provide an email address with your company's domain name.";
                return;
            }

			// Add to register db
			GladDBPartnerRegister.AddOrUpdateRegisterRecord(email, "Initial record");

            // The email goes into session before the lookup so the next page can read it;
            // acctexist.aspx shows it from this key.
            Session[Utility.session_email_str] = email;

            GladReseller gr = GladResellerMgr.GetResellerByEmail(email);            
            // No reseller has this email, so the user continues to info.aspx; Response.Redirect
            // ends the request here.
            if (gr == null) // Not existed
            {
                Response.Redirect("info.aspx");
            }
            else   // Existed
            {
                // An existing reseller gets its register record updated and is linked by company
                // id before the account settings are read.
                GladDBPartnerRegister.AddOrUpdateRegisterRecord(email, "Partner account exists");
                // Link!
                GladDBPartnerRegister.LinkExistingPartnerStatus(email, gr.CompanyId.ToString(), "Existing account");

                // Stays true unless the "acct_info" settings hold a partner_verify1 entry, which
                // sends the user to verify.aspx instead of acctexist.aspx.
                bool accountExistsForPasswordLogin = true;
                string verifyCode = null;
                string encryptKey = null;

                List<NamedValue> settings = ClusterSettings.GetUserSettings(gr.CompanyId, "acct_info");
                string lowerEmail = email.Trim().ToLower();
                lowerEmail = lowerEmail.Replace("@", "_");
                // The reseller's company id is stored first; a DEFAULT_SIGNUP_COMPANYID setting
                // below overwrites it.
                Session[lowerEmail + "_CompanyID"] = gr.CompanyId.ToString(); //session support
                if (settings != null)
                {
                    // Settings are scanned in order, so for a repeated name the last value wins;
                    // each recognised name writes its own session entry.
                    foreach (NamedValue n in settings)
                    {
                        if (n.Name == Utility.partner_verify1)
                        {
                            accountExistsForPasswordLogin = false;
                            verifyCode = n.Value;
                        }
                        if (n.Name == Utility.partner_verify2)
                        {
                            lowerEmail = email.Trim().ToLower();
                            lowerEmail = lowerEmail.Replace("@", "_");
                            Session[lowerEmail + "_NONCE"] = n.Value;
                        }
                        if (n.Name == Utility.partner_verify3)
                        {
                            Session[Utility.session_pipedrive_dealid] = n.Value;
                        }
						if (n.Name == Utility.DEFAULT_SIGNUP_COMPANYID)
						{
							lowerEmail = email.Trim().ToLower();
							lowerEmail = lowerEmail.Replace("@", "_");
							Session[lowerEmail + "_CompanyID"] = n.Value; //this is from default signup site, an extra probe to allow remember the companyid from signup registration
						}
					}
				}

                Session[Utility.session_email_str] = email;
                // With no settings at all, or none named partner_verify1, the user goes to
                // acctexist.aspx.
                if (accountExistsForPasswordLogin)
                {
                    Response.Redirect("acctexist.aspx");
                }
                else
                {
                    lowerEmail = email.Trim().ToLower();
                    lowerEmail = lowerEmail.Replace("@", "_");
                    // verifyCode holds the last partner_verify1 value and is kept per email in
                    // session before the redirect.
                    Session[lowerEmail + "_sixDigitCode"] = verifyCode;
                    Response.Redirect("verify.aspx");                    
                }   
            }
        }

        // Compare email with current email
        protected bool EmailIsValid(string Email)
        {
            if ((Email.Trim().Length <= 5) || (Email.Trim() == "Email") || !Email.Contains('@') || !Email.Contains('.'))
            {
                return false;
            }

            // Rejects a space inside the trimmed value, and '<' in raw or URL-encoded "%3C" form.
            if (Email.Trim().Contains(" ") || Email.Contains('<') || Email.Contains("%3C"))
            {
                return false;
            }

            return true;
        }

        private bool isPublicEmail(string email)
        {
            if (email == null)
                return true;

            string emailTemp = email.ToLower();

            //block list, no gmail, etc
            if (emailTemp.Contains("@gmail.com") || emailTemp.Contains("@hotmail.com") || emailTemp.Contains("@hotmail.co.") || emailTemp.Contains("@hotmai.com")
               || emailTemp.Contains("@yahoo.com") || emailTemp.Contains("@yahoo.co.") || emailTemp.Contains("@yaho.com")
               || emailTemp.Contains("@outlook.com") || emailTemp.Contains("@live.com") || emailTemp.Contains("@aol.com")
               || emailTemp.Contains("@aim.com") || emailTemp.Contains("@mail.ru") || emailTemp.Contains("@msn.com") || emailTemp.Contains("@qq.com")
               || emailTemp.Contains("@live.co.uk") || emailTemp.Contains("@englandmail.com")
               || emailTemp.Contains("@icloud.com")
               || emailTemp.Contains("@yopmail.com")
               || emailTemp.Contains("@me.com") || emailTemp.Contains("@mac.com") || emailTemp.Contains("@live.")
               || emailTemp.Contains("@mail.com")
               || emailTemp.Contains("@163.com") || emailTemp.Contains("@sina.com") || emailTemp.Contains("@qq.com") || emailTemp.Contains("@email.com")
               || emailTemp.Contains("@yandex.")
               || emailTemp.Contains("@gmx.")
               || emailTemp.Contains("@protonmail.")
               || emailTemp.Contains("@rediffmail.")
               || emailTemp.Contains("@msgsafe.io")
               || emailTemp.Contains("@mailinator.com")
			   || emailTemp.Contains("@googlemail.com")
			   )            
               return true;
			
            return false;
        }

        /// <summary>
        /// Server check for the email field. It leaves args untouched when they are null, and
        /// otherwise fails empty input, a space inside the trimmed value, and public domains.
        /// Format is checked later in ProcessRegister.
        /// </summary>
        protected void validateEmail_ServerValidate(object source, ServerValidateEventArgs args)
        {
            if (args == null)
            {
                return;
            }

            args.IsValid = false;
            string email = args.Value;

            if (String.IsNullOrEmpty(email))
            {
                return;
            }

            email = email.Trim();
            if (email.Contains(" "))
            {
                return;
            }

            if (isPublicEmail(email))
            {
                args.IsValid = false;
                return;
            }

            args.IsValid = true;
        }

        /// <summary>
        /// Replaces the page output with a JSON AjaxStep1EmailEnterResult; any exception from the
        /// processing becomes a failed result carrying the exception message.
        /// </summary>
        private void AjaxStep1EmailEnter()
        {
            Response.Clear();
            Response.ContentType = "application/json";

            AjaxStep1EmailEnterResult r = new AjaxStep1EmailEnterResult();
            try
            {
                r = AjaxStep1EmailEnterProcess();
            }
            catch (Exception ex)
            {
                // If the process throws, r is still the default from above, so email and nextPage
                // stay null and success is false.
                r.message = ex.Message;
                r.success = false;
            }

            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AjaxStep1EmailEnterResult));
            serializer.WriteObject(Response.OutputStream, r);
            Response.Flush();
            Response.Close();
            // Response.End stops the page lifecycle, so no page markup follows the JSON.
            Response.End();
        }

		/// <summary>
		/// Replaces the last path segment of the current absolute URI with nextPage, e.g.
		/// ".../LeadSignup/Default.aspx" with "info.aspx" gives ".../LeadSignup/info.aspx"; this
		/// needs a live HttpContext.
		/// </summary>
		public static string GetNextPageUri(string nextPage)
		{
			string p = HttpContext.Current.Request.Url.AbsoluteUri;
			int index = p.LastIndexOf("/");
			if (index < 0)
				return nextPage;
			return p.Substring(0, index + 1) + nextPage;
		}

        /// <summary>
        /// JSON counterpart of ProcessRegister: same checks (validity and public domain first),
        /// same register records and reseller lookup, but it returns the next page instead of
        /// redirecting and puts only the email in session.
        /// </summary>
        private AjaxStep1EmailEnterResult AjaxStep1EmailEnterProcess()
        {
            AjaxStep1EmailEnterResult r = new AjaxStep1EmailEnterResult();
            // success stays false only for rejected input; every routed outcome below sets it
            // true.
            r.success = false;
            r.nextPage = "";
			r.message = "";

			// The client-sent ref_page field and the request's Referer header are echoed back
			// unchanged.
			r.referrer = Request.Form["ref_page"];
			if (Request.UrlReferrer != null)
				r.referrer1 = Request.UrlReferrer.AbsoluteUri;

            string email = Request.Form["email"];
            if (String.IsNullOrEmpty(email))
            {
                r.message = "Bad email."; return r;
            }
            email = email.Trim();
            if (String.IsNullOrEmpty(email))
            {
                r.message = "Bad email."; return r;
            }

            if (!EmailIsValid(email))
            {
                r.message = "Bad email."; return r;
            }
            if (isPublicEmail(email))
            {
                r.message = "Public email services are not allowed for user registration. Please provide an email address with your company's domain name."; return r;
            }

            //new check 20171127
            if (email.Contains(":") || email.Contains(";") || email.Contains("<") || email.Contains(">"))
            {
                r.message = "Invalid Email Format"; return r;
            }
            try
            {
                System.Net.Mail.MailAddress m = new System.Net.Mail.MailAddress(email);
            }
            catch (Exception)
            {
                r.message = "Invalid Email Format"; return r;
            }

            // Add to register db
            GladDBPartnerRegister.AddOrUpdateRegisterRecord(email, "Initial record");

            Session[Utility.session_email_str] = email;

            GladReseller gr = GladResellerMgr.GetResellerByEmail(email);
            if (gr == null) // Not existed
            {
                r.success = true;
                r.email = email;
                r.nextPage = GetNextPageUri("info.aspx");
                return r;
            }
            else   // Existed
            {
                GladDBPartnerRegister.AddOrUpdateRegisterRecord(email, "Partner account exists");
                // Link!
                GladDBPartnerRegister.LinkExistingPartnerStatus(email, gr.CompanyId.ToString(), "Existing account");

                // Only the presence of partner_verify1 is checked here; no verification values are
                // copied to session on this path.
                bool accountExistsForPasswordLogin = true;

                List<NamedValue> settings = ClusterSettings.GetUserSettings(gr.CompanyId, "acct_info");
                if (settings != null)
                {
                    foreach (NamedValue n in settings)
                    {
                        if (n.Name == Utility.partner_verify1)
                        {
                            accountExistsForPasswordLogin = false;
                        }
                    }
                }

                if (accountExistsForPasswordLogin)
                {
                    r.success = true;
                    r.message = "Account exists with the current email address";
                    r.nextPage = GetNextPageUri("acctexist.aspx");
                    return r;
                }
                else
                {
                    r.success = true;
                    r.message = "Account is pending verification";
                    r.nextPage = GetNextPageUri("verify.aspx");
                    return r;
                }
            }
        }
    }
	/// <summary>
	/// JSON reply of the email step; DataContractJsonSerializer writes each member under its
	/// property name.
	/// </summary>
	[global::System.Runtime.Serialization.DataContractAttribute()]
	public class AjaxStep1EmailEnterResult
	{
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public String email { get; set; }
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public String referrer { get; set; }
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public String referrer1 { get; set; }
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public bool success { get; set; }
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public String message { get; set; }
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public String nextPage { get; set; }
	}
	/// <summary>
	/// Same serializer contract for a reply carrying email, status, message, next page and a
	/// numeric pdid.
	/// </summary>
	[global::System.Runtime.Serialization.DataContractAttribute()]
	public class AjaxStep2InfoEnterResult
	{
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public String email { get; set; }
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public bool success { get; set; }
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public String message { get; set; }
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public String nextPage { get; set; }
		[global::System.Runtime.Serialization.DataMemberAttribute()]
		public Int64 pdid { get; set; }
	}
}
