namespace LannolixChannelSignup
{
    public partial class ListChannelCompanyLeads
    {
        protected global::System.Web.UI.WebControls.Repeater rptChannelCompanies;
    }
}
