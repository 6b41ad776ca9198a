namespace WelreTor
{
    public partial class PartnerAccountMgr
    {
        protected global::System.Web.UI.WebControls.Localize page_1_text;
        protected global::System.Web.UI.WebControls.Localize page_4_text;
        protected global::System.Web.UI.WebControls.Localize page_2_text;
        protected global::System.Web.UI.WebControls.Localize page_3_text;
    }
}
