namespace WelreTor
{
    public partial class PartnerPackagePurchaseCheckout
    {
        protected global::System.Web.UI.WebControls.Localize LocGlaCloEnt;
        protected global::System.Web.UI.WebControls.Localize LocBraPacReq;
        protected global::System.Web.UI.WebControls.Localize LocOneTimCha;
        protected global::System.Web.UI.WebControls.Localize LocUS;
        protected global::System.Web.UI.WebControls.Localize LocMon;
        protected global::System.Web.UI.WebControls.Localize LocPosFraDet;
        protected global::System.Web.UI.WebControls.Localize LocFaiToSchBraTasPleConSup;
        protected global::System.Web.UI.WebControls.Localize LocFaiToVal;
        protected global::System.Web.UI.WebControls.Button Button2;
        protected global::System.Web.UI.WebControls.TextBox NameOnCard;
        protected global::System.Web.UI.WebControls.TextBox CardNo;
        protected global::System.Web.UI.WebControls.DropDownList ExpMonth;
        protected global::System.Web.UI.WebControls.DropDownList ExpYear;
        protected global::System.Web.UI.WebControls.TextBox CVNo;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator reqName;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator3;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator4;
        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator2;
        protected global::System.Web.UI.WebControls.TextBox AddrLine1;
        protected global::System.Web.UI.WebControls.TextBox AddrLine2;
        protected global::System.Web.UI.WebControls.TextBox AddrState;
        protected global::System.Web.UI.WebControls.TextBox ZipCode;
        protected global::System.Web.UI.WebControls.TextBox AddrCity;
        protected global::System.Web.UI.WebControls.DropDownList CountryList;
        protected global::System.Web.UI.WebControls.TextBox PhoneNo;
        protected global::System.Web.UI.WebControls.Label ProductDesc;
        protected global::System.Web.UI.WebControls.Label ErrorMsg;
        protected global::System.Web.UI.WebControls.Label ProductLine1;
        protected global::System.Web.UI.WebControls.Label ProductLine2;
        protected global::System.Web.UI.WebControls.Label ProductLine2Memo;
        protected global::System.Web.UI.WebControls.Label AfterTrial;
        protected global::System.Web.UI.WebControls.LinkButton LinkButton3;
        protected global::System.Web.UI.WebControls.LinkButton LinkButton1;
        protected global::System.Web.UI.WebControls.LinkButton LinkButton2;
    }
}
