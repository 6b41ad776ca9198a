namespace LannolixChannelSignup
{
    public partial class RegisterChannelCompany
    {
        protected global::System.Web.UI.WebControls.HyperLink HyperLink1;

        protected global::System.Web.UI.WebControls.TextBox formGroupCompanyName;

        protected global::System.Web.UI.WebControls.TextBox formGroupCompanyUrl;

        protected global::System.Web.UI.WebControls.TextBox formGroupCompanyAddr1;

        protected global::System.Web.UI.WebControls.TextBox formGroupCompanyAddr2;

        protected global::System.Web.UI.WebControls.TextBox formGroupCompanyCity;

        protected global::System.Web.UI.WebControls.TextBox formGroupCompanyState;

        protected global::System.Web.UI.WebControls.TextBox formGroupCompanyZip;

        protected global::System.Web.UI.WebControls.TextBox formGroupCompanyCountry;

        protected global::System.Web.UI.WebControls.Button BtnRegisterCompany;
    }
}
