using System;
using System.Web.UI.WebControls;
using user;

namespace WelreTor
{
    /// <summary>
    /// The partners' sign-in (the page the portal sends signed-out partners to): checks a partner
    /// entry's email and password (GladResellerMgr.Login, which refuses an unverified signup), leaves
    /// its identity ticket in the cookie y-glad-rtoken that BasePage reads, and opens the dashboard.
    /// </summary>
    public class PartnerLoginPage : BasePage
    {
        protected TextBox Email;
        protected TextBox Password;
        protected Label ErrorMsg;
        protected Button LoginBtn;

        protected void LoginBtn_Click(object sender, EventArgs e)
        {
            GladReseller partner = GladResellerMgr.Login(Email.Text.Trim(), Password.Text);
            if (partner == null)
            {
                ErrorMsg.Text = "Wrong email or password, or the account is not verified yet.";
                return;
            }

            SetDomainCookie(RTokenCookie, AccessTicket.GetIdentityTicketToken(0, partner.CompanyId));
            string[] names = (partner.ContactName ?? "").Split(new char[] { ' ' }, 2);
            PageFirstName = names[0];
            PageLastName = names.Length > 1 ? names[1] : "";
            PageEmail = partner.Email;
            Response.Redirect("/management/mylannolix/MTDashboard.aspx");
        }
    }
}
