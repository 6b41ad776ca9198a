/*
 * Collects a batch of new users typed as text and checks it before the user-creation wizard goes
 * on. Page_Load admits only a valid session whose user has write access to user management and
 * passes AllowMMC. ContinueBth_Click validates each entry and, if all of them pass, moves on to
 * CreateUserOption.aspx with the session's domain id.
 */
using System;
using System.Net.NetworkInformation;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using System.Xml.Schema;
using user;

namespace WelreTor
{
    public partial class NativeUserInfo : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsValidSession)
            {
                Logout();
                return;
            }

            ErrorMsg.Text = "";

            if (!(TestPerm(GladAclObjects.GLAD_USER_MANAGER, GladAclFlags.GLAD_ACL_WRITE) && AllowMMC()))
            {
                Response.Redirect("/namespace/index.htm");
                return;
            }

            BatchEmailInformation.Focus();

            if (Page.IsPostBack)
                return;
        }

        protected void LinkButtonCancel_Click(object sender, EventArgs e)
        {
            // With no return URL, a TryReturnLast() call is written into LtlScripts for the
            // browser to run.
            if (String.IsNullOrEmpty(PageReturnUrl))
                LtlScripts.Text = "TryReturnLast();";
            else
                Response.Redirect(PageReturnUrl);
        }

        protected void ContinueBth_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(BatchEmailInformation.Text))
            {
                ErrorMsg.Text = LocUseInfIsMis.Text;
                return;
            }

            // The raw text, minus newlines, is stored in WizardUsers before any check, so it is
            // kept even when the validation below fails.
            WizardUsers = BatchEmailInformation.Text.Replace("\n", "");
            String[] emailList = WizardUsers.Split(';');
            if (emailList.Length == 0)
            {
                ErrorMsg.Text = LocUseInfMis.Text;
                return;
            }

            foreach (string email in emailList)
            {
                // Each entry must have exactly four comma-separated fields, the third being the
                // email. So x,y,u@d,z passes, a blank entry between semicolons is skipped, and any
                // other field count stops with an error.
                string[] emailComp = email.Trim().Split(',');
                if (emailComp.Length != 4 && !String.IsNullOrEmpty(email.Trim()))
                {
                    ErrorMsg.Text = LocInvUseInf.Text + ": " + email;
                    return;
                }

                if (emailComp.Length != 4)
                    continue;

                if (emailComp[2].Contains('@') == false)
                {
                    ErrorMsg.Text = LocBadEmaFor.Text + ": " + emailComp[2];
                    return;
                }

                // Rejects an email that already belongs to an existing user; checking stops at the
                // first failing entry.
                SingleUser mystru = FenlaLix.GetUserObjectByEmail(emailComp[2]);
                if (mystru != null)
                {
                    ErrorMsg.Text = LocUseAlrExi.Text + ": " + emailComp[2];
                    return;
                }
            }

            Response.Redirect("CreateUserOption.aspx?vdid=" + SessionDomainId);        
        }

        protected void LinkButton1_Click(object sender, EventArgs e)
        {
            Response.Redirect("AddUserType.aspx?vdid=" + SessionDomainId);        
        }
    }
}
