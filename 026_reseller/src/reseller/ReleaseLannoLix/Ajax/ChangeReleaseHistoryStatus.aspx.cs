/*
 * Handles a request to publish or unpublish one release history record and answers with a small
 * JSON status. A PKey of 0 is answered with -1 and changes nothing.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace reseller.ReleaseLannoLix.Ajax
{
    public class ChangeReleaseHistoryStatus : ReleasesAdminPage
    {
        protected void Page_PreInit(object sender, EventArgs e)
        {
            // Set in PreInit so the base page's flag is in place before Page_Load runs.
            RedirectIfNotAuthenticated = true;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            int pk = ReleaseHelpers.GetFInt("PKey");
            int islive = ReleaseHelpers.GetFInt("IsLive");

            if (pk != 0)
            {
                // Only an IsLive of exactly 1 publishes. Any other value, including 0 or a missing
                // one, unpublishes and answers 0.
                if (islive == 1)
                {
                    ReleaseHistoryDB.PublishRelease(pk);
                    ReleaseHelpers.OutputJson(ReleaseHelpers.Json("NewStatus", "1"));
                }
                else
                {
                    ReleaseHistoryDB.UnpublishRelease(pk);
                    ReleaseHelpers.OutputJson(ReleaseHelpers.Json("NewStatus", "0"));
                }
            }
            else
            {
                ReleaseHelpers.OutputJson(ReleaseHelpers.Json("NewStatus", "-1"));
            }
        }
    }
}
