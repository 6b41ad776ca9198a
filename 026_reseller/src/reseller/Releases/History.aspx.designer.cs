namespace reseller.Releases
{

    public partial class History
    {
        protected global::System.Web.UI.WebControls.Literal LtlCurPage;

        protected global::System.Web.UI.WebControls.Literal LtlLastPage;

        protected global::System.Web.UI.WebControls.Literal LtlScripts;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Repeater RptReleasesList;

        protected global::System.Web.UI.WebControls.Literal ltlPageLinks;
    }
}
