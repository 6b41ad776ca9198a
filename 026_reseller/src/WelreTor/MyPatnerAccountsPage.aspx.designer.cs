namespace WelreTor
{
    public partial class MyPatnerAccountsPage
    {
        protected global::System.Web.UI.WebControls.Localize LocFaiToLoaResLis;
        protected global::System.Web.UI.WebControls.Localize LocNUMOfTOTParFou;
        protected global::System.Web.UI.WebControls.Label UserCount;
        protected global::System.Web.UI.WebControls.Label ErrorMsg;
        protected global::System.Web.UI.WebControls.HiddenField PageDomainId;
        protected global::System.Web.UI.WebControls.HiddenField Admin;
        protected global::System.Web.UI.WebControls.Repeater UsersRepeater;
    }
}
