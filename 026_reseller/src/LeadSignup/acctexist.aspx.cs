/*
 * Code-behind for the account-exists page: it shows the email that the signup step stored in
 * session and sends the user to the partner login.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace LeadSignup
{
    public partial class acctexist : System.Web.UI.Page
    {
        public string labelEmail
        {
            get
            {
                // Null when the session has no email, e.g. when the page is opened directly.
                return Session[Utility.session_email_str] as string;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {

        }

        protected void btnGotoLogin_Click(object sender, EventArgs e)
        {
            // The path is relative and goes one folder up from this page.
            Response.Redirect("../PartnerLoginPage.aspx");
        }
    }
}
