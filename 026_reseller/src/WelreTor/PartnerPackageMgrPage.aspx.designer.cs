namespace WelreTor
{
    public partial class PartnerPackageMgrPage
    {
        protected global::System.Web.UI.WebControls.LinkButton CreatePackage;
        protected global::System.Web.UI.WebControls.Panel FullBrandPanel;
        protected global::System.Web.UI.WebControls.Panel RequestBrandPanel;
        protected global::System.Web.UI.WebControls.Repeater UsersRepeater;
    }
}
