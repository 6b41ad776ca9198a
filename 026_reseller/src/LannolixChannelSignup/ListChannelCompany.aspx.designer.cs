namespace LannolixChannelSignup
{
    public partial class ListChannelCompany
    {
        protected global::System.Web.UI.WebControls.LinkButton lbCompany;

        protected global::System.Web.UI.WebControls.LinkButton ButtonSortByCompany;

        protected global::System.Web.UI.WebControls.LinkButton lbUrl;

        protected global::System.Web.UI.WebControls.LinkButton ButtonSortByURL;

        protected global::System.Web.UI.WebControls.LinkButton lbCreateDate;

        protected global::System.Web.UI.WebControls.LinkButton ButtonSortByDate;

        protected global::System.Web.UI.WebControls.Repeater rptChannelCompanies;
    }
}
