namespace LannolixChannelSignup
{
    public partial class ListChannelCompanyUser
    {
        protected global::System.Web.UI.WebControls.LinkButton lbCompany;

        protected global::System.Web.UI.WebControls.LinkButton ButtonSortByCompany;

        protected global::System.Web.UI.WebControls.LinkButton lbContactName;

        protected global::System.Web.UI.WebControls.LinkButton ButtonSortByContactName;

        protected global::System.Web.UI.WebControls.LinkButton lbContactEmail;

        protected global::System.Web.UI.WebControls.LinkButton ButtonSortByContactEmail;

        protected global::System.Web.UI.WebControls.Repeater rptChannelCompanies;
    }
}
