namespace WelreTor
{
    public partial class NativeUserInfo
    {
        protected global::System.Web.UI.WebControls.Localize LtlScripts;
        protected global::System.Web.UI.WebControls.Localize LocUseAlrExi;
        protected global::System.Web.UI.WebControls.Localize LocBadEmaFor;
        protected global::System.Web.UI.WebControls.Localize LocInvUseInf;
        protected global::System.Web.UI.WebControls.Localize LocUseInfMis;
        protected global::System.Web.UI.WebControls.Localize LocUseInfIsMis;
        protected global::System.Web.UI.WebControls.Localize Localize1;
        protected global::System.Web.UI.WebControls.Localize Localize2;
        protected global::System.Web.UI.WebControls.Label ErrorMsg;
        protected global::System.Web.UI.WebControls.TextBox BatchEmailInformation;
        protected global::System.Web.UI.WebControls.Button LinkButton1;
        protected global::System.Web.UI.WebControls.Button ContinueBth;
        protected global::System.Web.UI.WebControls.Button LinkButtonCancel;
    }
}
