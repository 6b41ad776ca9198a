namespace reseller.mylannolix.channel
{
    public partial class ListTallanorUsers
    {
        protected global::System.Web.UI.WebControls.Repeater rptTallanorUsers;
    }
}
