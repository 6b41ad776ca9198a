/*
 * Edit form for one hosted tenant, found by partner id, admin id and access point from the query
 * string. The first load keeps these three values in hidden fields, fetches the tenants for that
 * access point and partner, and fills the form from the one whose AdminId matches. Apply sends
 * every value in one PartnerUpdateHostedTenant call. The page closes only on success; otherwise it
 * shows the localized failure text and stays open.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Serialization;

using WelreTor;

namespace WelreTor
{
    public class EditTenant : BasePage
    {
        protected Localize LocNotFou;
        protected Localize LocFaiToApp;
        protected Label GCEName;
        protected Label ErrorMsg;
        protected TextBox NewAccessPoint;
        protected TextBox NewUserLic;
        protected TextBox NewStorageLine;
        protected DropDownList NewGCEStatus;
        protected TextBox NewTrialTime;
        protected LinkButton ApplyBtn;
        protected LinkButton CancelBtn;
        protected HiddenField HiddenAID;
        protected HiddenField HiddenPID;
        protected HiddenField HiddenAC;

        protected void Page_Load(object sender, EventArgs e)
        {
            // On postback view state already holds the user's edits, so reloading would overwrite
            // them and add the status items again.
            if (Page.IsPostBack)
                return;

            string partnerId = Request.QueryString["pid"];
            string AdminId = Request.QueryString["aid"];
            string ClusterAccessPoint = Request.QueryString["ac"];

            HiddenAID.Value = AdminId;
            HiddenPID.Value = partnerId;
            HiddenAC.Value = ClusterAccessPoint;

            NewGCEStatus.Items.Add(new ListItem("Licensed", "licensed"));
            NewGCEStatus.Items.Add(new ListItem("Trial Mode", "InTrial"));
            NewGCEStatus.Items.Add(new ListItem("Disabled", "disabled"));

            LoadCurrentValue();
        }

        private void LoadCurrentValue()
        {

            // "pid" must be in Guid format.
            List <user.GladTeam> tenantLs  = user.HostedTenants.GetHostedTenantsEx (HiddenAC.Value, new Guid (HiddenPID.Value));

            user.GladTeam team = null;

            // A null list and an empty list both show the not-found message.
            if (tenantLs == null || tenantLs.Count == 0)
            {
                ErrorMsg.Text = LocNotFou.Text;
                return;
            }

            // "aid" is parsed as a Guid only for matching here; ApplyBtn_Click passes the raw
            // string instead.
            Guid adminId = new Guid (HiddenAID.Value);

            // A linear search where the first tenant with a matching AdminId wins.
            foreach (user.GladTeam iteamp in tenantLs)
            {
                if (iteamp.AdminId.Equals (adminId))
                {
                    team = iteamp;
                    break;
                }
            }

            if (team == null)
            {
                ErrorMsg.Text = LocNotFou.Text;
                return;

            }


            GCEName.Text = team.Orgnization + " - " + team.Email;
            NewGCEStatus.SelectedValue = team.HostedStatus;
            NewUserLic.Text = team.UserPlan;
            // Shows the access point from the query string, because the tenant record is not read
            // for it.
            NewAccessPoint.Text = HiddenAC.Value;
            // Appending "" turns the quota and trial days into text; a null value becomes an empty
            // string.
            NewStorageLine.Text = team.Quota + "";
            NewTrialTime.Text = team.TrialTimeDays + "";
        }

        protected void ApplyBtn_Click(object sender, EventArgs e)
        {
           user.Result rs = user.HostedTenants.PartnerUpdateHostedTenant(HiddenAC.Value, new Guid (HiddenPID.Value), HiddenAID.Value, NewUserLic.Text, NewStorageLine.Text, NewTrialTime.Text, NewGCEStatus.SelectedValue);

           // A null result and an unsuccessful result both leave the user on the page with an
           // error. Only success redirects.
           if (rs == null)
           {
               ErrorMsg.Text = LocFaiToApp.Text;
               return;
           }

           if (!rs.Success)
           {
               // The reason follows the localized text after one space, e.g. "<failure text>
               // <Reason>".
               ErrorMsg.Text = LocFaiToApp.Text + " " + rs.Reason;
               return;
           }

           Response.Redirect("/portal/closewin.htm");
        }

        protected void CancelBtn_Click(object sender, EventArgs e)
        {
            Response.Redirect("/portal/closewincancel.htm");
        }
    }
}
