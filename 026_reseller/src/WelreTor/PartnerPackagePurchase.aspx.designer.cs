namespace WelreTor
{
    public partial class PartnerPackagePurchase
    {
        protected global::System.Web.UI.WebControls.Localize LocPleCheTheTerOfSerAgrChe;
        protected global::System.Web.UI.WebControls.Localize LocNoCliIsSel;
        protected global::System.Web.UI.WebControls.Localize LocFaiToSchBraTasPleConSup;
        protected global::System.Web.UI.WebControls.Label ErrorMsg;
        protected global::System.Web.UI.WebControls.CheckBox BrandWin;
        protected global::System.Web.UI.WebControls.CheckBox BrandSA;
        protected global::System.Web.UI.WebControls.CheckBox BrandA;
        protected global::System.Web.UI.WebControls.CheckBox BrandWP;
        protected global::System.Web.UI.WebControls.Panel PanelErr2;
        protected global::System.Web.UI.WebControls.Image ImageIdea;
        protected global::System.Web.UI.WebControls.Label ErrorMsg2;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxTerm;
        protected global::System.Web.UI.WebControls.LinkButton LinkButton3;
    }
}
