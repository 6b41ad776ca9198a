/*
 * Shows the registered leads of the reseller partner whose Guid comes in the "c" request
 * parameter, binding them to a repeater once the caller passes an access check.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using WelreTor;
using user;

namespace LannolixChannelSignup
{
    public partial class ListChannelCompanyLeads : BasePage
    {
        private List<GladReseller> myresellers = null;
        
        protected void Page_Load(object sender, EventArgs e)
        {
            string v1 = Request.Params["c"];
            Guid resellerPartnerId = Guid.Empty;

            // A missing or malformed value leaves the Guid empty, so the next check ends the load.
            Guid.TryParse(v1, out resellerPartnerId);

            if (resellerPartnerId == Guid.Empty) return;

            // Staff, or the page company that registered this partner, may proceed; anyone else
            // gets no binding.
            if (!IsTallanorEmployee && !Utility.IsRegisteredBy(resellerPartnerId, PageCompanyId)) return;

            myresellers = ResellerTable.GetResellerByType(resellerPartnerId, Utility.RoleChannelRegisteredLead);

            rptChannelCompanies.DataSource = myresellers;
            rptChannelCompanies.DataBind();
        }
    }
}
