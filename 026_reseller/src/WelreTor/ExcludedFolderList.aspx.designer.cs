namespace WelreTor
{
    public partial class ExcludedFolderList
    {
        protected global::System.Web.UI.WebControls.Localize LocFaiToLoaFol;
        protected global::System.Web.UI.WebControls.Localize Localize1;
        protected global::System.Web.UI.WebControls.Label ErrorMsg;
        protected global::System.Web.UI.WebControls.Repeater FolderList;
        protected global::System.Web.UI.WebControls.HyperLink AddLink;
    }
}
