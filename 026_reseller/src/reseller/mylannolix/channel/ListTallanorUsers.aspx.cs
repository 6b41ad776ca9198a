/*
 * Lists partners whose email contains "tallanor.com" in a repeater and lets an admin run a role
 * update for one listed user through the repeater's "update" command; the list is bound on first
 * load and rebound after every command.
 */
using reseller;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;

namespace reseller.mylannolix.channel
{
    public partial class ListTallanorUsers : WelreTor.BasePage
    {
        List<GladReseller> listTallanoruser = null;
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
                BindRepeater();
        }
        protected void rptTallanorUsers_ItemCommand(object sender, RepeaterCommandEventArgs e)
        {
            // Anyone may see the list; giving the right takes a tenant or cluster admin, as on the release sites' admin pages.
            if (e.CommandName == "update" && IsValidSession && (SessionIsClusterAdmin || SessionIsAdmin))
            {
                // The command argument is expected to carry the user's Guid as text.
                var v1 = Convert.ToString(e.CommandArgument.ToString());
                Guid userId = Guid.Empty;
                Guid.TryParse(v1, out userId);
                
                ResellerTable.UpdateTallanorUserRole(userId);
                
            }
            // Rebinding runs for every command, rejected ones too, because post-backs skip binding
            // in Page_Load.
            BindRepeater();
        }
        private void BindRepeater()
        {
            listTallanoruser = ResellerTable.QueryPartners("email", "like", "%tallanor.com%");
            rptTallanorUsers.DataSource = listTallanoruser;
            rptTallanorUsers.DataBind();
        }
    }
}
