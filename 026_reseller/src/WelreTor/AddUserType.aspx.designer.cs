namespace WelreTor
{
    public partial class AddUserType
    {
        protected global::System.Web.UI.WebControls.Localize Localize1;
        protected global::System.Web.UI.WebControls.HyperLink NativeUserLink;
    }
}
