namespace WelreTor
{
    public partial class WizardAppPanel
    {
        protected global::System.Web.UI.WebControls.Literal ltlGoogleTagHead;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder HeadContent;
        protected global::System.Web.UI.WebControls.Literal ltlGoogleTagBody;
        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;
        protected global::System.Web.UI.WebControls.Button Button1;
        protected global::System.Web.UI.WebControls.ContentPlaceHolder MainContent;
    }
}
