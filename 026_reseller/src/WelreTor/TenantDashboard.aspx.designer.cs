namespace WelreTor
{
    public partial class TenantDashboard
    {
        protected global::System.Web.UI.WebControls.HiddenField TargetDomainId;
        protected global::System.Web.UI.WebControls.HiddenField TargetAdminId;
    }
}
