/*
 * Publishes or unpublishes one release-history record, chosen by the posted PKey and IsLive
 * fields. It replies with JSON NewStatus: 1 when published, 0 when unpublished, and -1 when PKey
 * is 0.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using reseller;
using reseller.Releases;

namespace reseller.Releases.Ajax
{
    public class ChangeReleaseHistoryStatus : ReleasesAdminPage
    {
        protected void Page_PreInit(object sender, EventArgs e)
        {
            // The base page redirects unauthenticated callers, so Page_Load runs only for
            // signed-in users.
            RedirectIfNotAuthenticated = true;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            int pKey = ReleaseHelpers.GetFInt("PKey");
            int isLive = ReleaseHelpers.GetFInt("IsLive");
            if (pKey != 0)
            {
                // Only the exact value 1 publishes. Any other IsLive, including 0 or a missing
                // field, unpublishes.
                if (isLive == 1)
                {
                    ReleaseHistoryDB.PublishRelease(pKey);
                    ReleaseHelpers.OutputJson(ReleaseHelpers.Json("NewStatus", "1"));
                }
                else
                {
                    ReleaseHistoryDB.UnpublishRelease(pKey);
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
