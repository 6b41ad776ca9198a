using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;

namespace WelreTor
{
    /// <summary>
    /// The step after NativeUserInfo: creates the users it checked (WizardUsers, "first name,last name,email,password;"
    /// a user) in the tenant vdid names (NativeUserInfo sends the admin's own), each bound by the tenant's user plan as
    /// the namespace's user management adds a user, shows each user's result and clears WizardUsers.
    /// </summary>
    public partial class CreateUserOption : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsValidSession)
            {
                Logout();
                return;
            }

            if (!(TestPerm(GladAclObjects.GLAD_USER_MANAGER, GladAclFlags.GLAD_ACL_WRITE) && AllowMMC()))
            {
                Response.Redirect("/namespace/index.htm");
                return;
            }

            if (Page.IsPostBack)
                return;

            string vdid = Request.QueryString["vdid"];
            if (String.IsNullOrEmpty(WizardUsers))
            {
                ErrorMsg.Text = LocUseInfIsMis.Text;
                return;
            }

            Guid DomainId = new Guid(vdid);
            List<KeyValuePair<string, string>> results = new List<KeyValuePair<string, string>>();
            foreach (string email in WizardUsers.Split(';'))
            {
                string[] emailComp = email.Trim().Split(',');
                if (emailComp.Length != 4)
                    continue;

                Result r = new Result();
                if (!FenlaLix.VerifyUserQuota(DomainId))
                    r.Reason = FAILED_REASON.USER_PLAN_EXCEED.ToString();
                else
                    r = FenlaLix.CreateUser(DomainId, SessionUser.UserGuid, emailComp[0].Trim(), emailComp[1].Trim(), emailComp[2].Trim(), emailComp[3].Trim(),
                        false, true, new List<NamedValue>(), GladGroupPolicy.CreateDefaultDir(DomainId), GladGroupPolicy.VisibleHomeDir(DomainId), false);

                results.Add(new KeyValuePair<string, string>(emailComp[2].Trim(), r.Success ? LocUseCre.Text : LocFaiToCreUse.Text + ": " + r.Reason));
            }

            WizardUsers = null;
            UserList.DataSource = results;
            UserList.DataBind();
        }
    }
}
