namespace WelreTor
{
    public partial class CreateUserOption
    {
        protected global::System.Web.UI.WebControls.Localize LocUseInfIsMis;
        protected global::System.Web.UI.WebControls.Localize LocUseCre;
        protected global::System.Web.UI.WebControls.Localize LocFaiToCreUse;
        protected global::System.Web.UI.WebControls.Localize Localize1;
        protected global::System.Web.UI.WebControls.Label ErrorMsg;
        protected global::System.Web.UI.WebControls.Repeater UserList;
    }
}
