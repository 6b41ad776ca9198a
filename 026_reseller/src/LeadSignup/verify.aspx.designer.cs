namespace LeadSignup
{
    public partial class verify
    {
        protected global::System.Web.UI.WebControls.TextBox inputCode;

        protected global::System.Web.UI.WebControls.Button btnVerify;

        protected global::System.Web.UI.WebControls.CustomValidator validateEmail;

        protected global::System.Web.UI.WebControls.TextBox inputEmail;

        protected global::System.Web.UI.WebControls.Button btnResendCode;
    }
}
