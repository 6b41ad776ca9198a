namespace LannolixSignup
{
    public partial class SiteSignup
    {
        protected global::System.Web.UI.WebControls.ContentPlaceHolder TitleContent;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder DescriptionContent;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder HeadContent;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder CoverContent;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder BodyContent;

        protected global::System.Web.UI.WebControls.ContentPlaceHolder TailContent;
    }
}
