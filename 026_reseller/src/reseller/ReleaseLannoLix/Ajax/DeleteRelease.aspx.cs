/*
 * Deletes one release history record by key and answers with JSON Success 1 or 0.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace reseller.ReleaseLannoLix.Ajax
{
    public class DeleteRelease : ReleasesAdminPage
    {
        protected void Page_PreInit(object sender, EventArgs e)
        {
            RedirectIfNotAuthenticated = true;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            int pk = ReleaseHelpers.GetFInt("PKey");

            // A key of 0 is answered with failure at once, without calling the database.
            if (pk == 0)
            {
                ReleaseHelpers.OutputJson(ReleaseHelpers.Json("Success", "0"));
                return;
            }

            // Success is 1 only when DeleteRelease returns true. Any other result is answered with
            // 0.
            bool success = ReleaseHistoryDB.DeleteRelease(pk);

            if (success)
            {
                ReleaseHelpers.OutputJson(ReleaseHelpers.Json("Success", "1"));
            }
            else
            {
                ReleaseHelpers.OutputJson(ReleaseHelpers.Json("Success", "0"));
            }
        }
    }
}
