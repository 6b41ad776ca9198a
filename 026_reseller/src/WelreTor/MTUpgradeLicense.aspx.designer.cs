namespace WelreTor
{
    public partial class MTUpgradeLicense
    {
        protected global::System.Web.UI.WebControls.Localize LocMisPar;
        protected global::System.Web.UI.WebControls.Localize LocBadPar;
        protected global::System.Web.UI.WebControls.Localize LocFaiToUpg;
        protected global::System.Web.UI.WebControls.Localize LocLicUpg;
        protected global::System.Web.UI.WebControls.Localize Localize1;
        protected global::System.Web.UI.WebControls.Label ErrorMsg;
        protected global::System.Web.UI.WebControls.Localize Localize2;
        protected global::System.Web.UI.WebControls.DropDownList Edition;
        protected global::System.Web.UI.WebControls.Localize Localize3;
        protected global::System.Web.UI.WebControls.TextBox ExtraCount;
        protected global::System.Web.UI.WebControls.Button UpgradeBtn;
        protected global::System.Web.UI.WebControls.HiddenField AcctId;
    }
}
