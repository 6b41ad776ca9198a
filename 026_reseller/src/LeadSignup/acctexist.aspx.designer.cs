namespace LeadSignup
{
    public partial class acctexist
    {
        protected global::System.Web.UI.WebControls.Button btnGotoLogin;
    }
}
