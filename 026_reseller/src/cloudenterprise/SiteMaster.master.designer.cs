namespace cloudenterprise
{
	public partial class SiteMaster
	{
		protected global::System.Web.UI.WebControls.Literal ltlGoogleTagHead;

		protected global::System.Web.UI.WebControls.ContentPlaceHolder ContentTitle;

		protected global::System.Web.UI.WebControls.ContentPlaceHolder SEOBlock;

		protected global::System.Web.UI.WebControls.Literal ltlGoogleTagBody;

		protected global::System.Web.UI.WebControls.ContentPlaceHolder MainContent;
	}
}
