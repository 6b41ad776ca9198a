namespace LannolixChannelSignup
{
    public partial class ListChannelCompanyUserLeads
    {
        protected global::System.Web.UI.WebControls.LinkButton lbCompany;

        protected global::System.Web.UI.WebControls.LinkButton ButtonSortByCompany;

        protected global::System.Web.UI.WebControls.LinkButton lbUrl;

        protected global::System.Web.UI.WebControls.LinkButton ButtonSortByURL;

        protected global::System.Web.UI.WebControls.LinkButton lbContactName;

        protected global::System.Web.UI.WebControls.LinkButton ButtonSortByContactName;

        protected global::System.Web.UI.WebControls.LinkButton lbContactEmail;

        protected global::System.Web.UI.WebControls.LinkButton ButtonSortByContactEmail;

        protected global::System.Web.UI.WebControls.Repeater rptChannelLeads;

        protected global::System.Web.UI.WebControls.Repeater rptChannelLeadsPaging;
    }
}
