/*
 * Shows a tenant dashboard to cluster administrators. On first load it takes the domain from the
 * "id" query value, falling back to the session's domain. It stores that domain and its admin id
 * in hidden fields, which keep their values across postbacks.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using user;

namespace WelreTor
{
    public partial class TenantDashboard : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            WebAppPanel wM = Master as WebAppPanel;
            if (wM != null)
            {
                wM.style = ""; //Reset css style value to default
            }

            //Deal with session error before this line
            if (IsValidSession == false || SessionIsClusterAdmin == false)
            {
                // Users without a valid session or cluster admin rights land here before any
                // domain is read.
                Response.Redirect("/portal/LoginPage.aspx");
                return;
            }


            if (this.Page.IsPostBack)
                return;

            
            string StrDomainId = Request.QueryString["id"];
            if (String.IsNullOrEmpty(StrDomainId))
                this.TargetDomainId.Value = this.SessionDomainId;
            else
                this.TargetDomainId.Value = StrDomainId;

            this.TargetAdminId.Value = user.GladCloudDomain.GetDomainAdminId(this.TargetDomainId.Value);
        }
    }
}
