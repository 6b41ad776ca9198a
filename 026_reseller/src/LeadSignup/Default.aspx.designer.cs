namespace LeadSignup
{
    public partial class Default
    {
        protected global::System.Web.UI.WebControls.TextBox inputEmail;

        protected global::System.Web.UI.WebControls.Button btnRegister;

        protected global::System.Web.UI.WebControls.CustomValidator validateEmail;

        protected global::System.Web.UI.WebControls.HiddenField HiddenField_Tallanor_Referer;

        protected global::System.Web.UI.WebControls.HiddenField HiddenField_Tallanor_GA_ClientID;
    }
}
