/*
 * Edit form for one cluster account. The first load takes the cluster id from the query string,
 * keeps it in a hidden field, adds the three status choices and fills the controls from the stored
 * account. Apply saves each field as its own setting under the "acct_info" group, then redirects
 * to a close-window page. Cancel redirects without saving.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;

using WelreTor;

namespace WelreTor
{
    public class EditCluster : BasePage
    {
        protected Localize LocNotFou;
        protected Label GCEName;
        protected Label ErrorMsg;
        protected TextBox NewAccessPoint;
        protected TextBox NewSelfHostLic;
        protected TextBox NewMemo;
        protected DropDownList NewGCEStatus;
        protected TextBox NewTrialTime;
        protected LinkButton ApplyBtn;
        protected LinkButton CancelBtn;
        protected HiddenField HiddenClusterId;

        protected void Page_Load(object sender, EventArgs e)
        {
            // On postback the controls keep their values through view state, so running this again
            // would overwrite the user's edits and add the status items a second time.
            if (Page.IsPostBack)
                return;

            string ClusterID = Request.QueryString["cid"];
            // The hidden field carries the id to ApplyBtn_Click, which runs on a postback where
            // this method returns early.
            HiddenClusterId.Value = ClusterID;

            // LoadCurrentValue selects by the stored AccountStatus, so a status shows as selected
            // only when it exactly equals one of these value strings, such as "InTrial".
            NewGCEStatus.Items.Add(new ListItem("Licensed", "licensed"));
            NewGCEStatus.Items.Add(new ListItem("Trial Mode", "InTrial"));
            NewGCEStatus.Items.Add(new ListItem("Disabled", "disabled"));

            LoadCurrentValue();
        }

        private void LoadCurrentValue()
        {
            user.GladGCEAccount ac = user.GladGCEAccountMgr.GetGCEAccount(HiddenClusterId.Value);
            if (ac == null)
            {
                ErrorMsg.Text = LocNotFou.Text;
                return;
            }

            GCEName.Text = ac.HostName + " - " + ac.ClusterName;
            NewGCEStatus.SelectedValue = ac.AccountStatus;
            NewSelfHostLic.Text = ac.UserPlan;
            NewAccessPoint.Text = ac.ExtDNS;
            NewMemo.Text = ac.Memo;
            NewTrialTime.Text = ac.TrialTime;
        }

        protected void ApplyBtn_Click(object sender, EventArgs e)
        {
            // Each call builds a Guid from the hidden id again, so "cid" must be in Guid format.
            // The five writes are separate calls, so if one fails, the earlier ones stay saved.
            user.ClusterSettings.AddOrUpdateUserSetting(new Guid(HiddenClusterId.Value), "UserPlan", NewSelfHostLic.Text, "acct_info");
            user.ClusterSettings.AddOrUpdateUserSetting(new Guid(HiddenClusterId.Value), "ExtDNS", NewAccessPoint.Text, "acct_info");
            user.ClusterSettings.AddOrUpdateUserSetting(new Guid(HiddenClusterId.Value), "Memo", NewMemo.Text, "acct_info");
            // The setting name for trial time comes from user.ClusterSettings.m_TrialTime, not
            // from a string literal like the other four.
            user.ClusterSettings.AddOrUpdateUserSetting(new Guid(HiddenClusterId.Value), user.ClusterSettings.m_TrialTime, NewTrialTime.Text, "acct_info");
            user.ClusterSettings.AddOrUpdateUserSetting(new Guid(HiddenClusterId.Value), "AccountStatus", NewGCEStatus.SelectedValue, "acct_info");

            Response.Redirect("/portal/closewin.htm");
        }

        protected void CancelBtn_Click(object sender, EventArgs e)
        {
            Response.Redirect("/portal/closewincancel.htm");
        }
    }
}
