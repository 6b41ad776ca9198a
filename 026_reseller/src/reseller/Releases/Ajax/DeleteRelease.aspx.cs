/*
 * Handles an AJAX post that deletes one release history record by the key posted as PKey. It
 * answers with a small JSON object whose Success value is "1" only when
 * ReleaseHistoryDB.DeleteRelease returns true.
 */
namespace reseller.Releases.Ajax
{
    using System;
    using System.Web.UI;

    public class DeleteRelease : ReleasesAdminPage
    {
        protected void Page_PreInit(object sender, EventArgs e)
        {
            // This is set during PreInit, so the value is already in place before Page_Load runs
            // the delete.
            RedirectIfNotAuthenticated = true;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Get Post Values:
            int pkey = ReleaseHelpers.GetFInt("PKey");

            // A zero key is answered with Success "0" and never reaches the database call.
            if (pkey == 0)
            {
                ReleaseHelpers.OutputJson(ReleaseHelpers.Json("Success", "0"));
            }
            else
            {
                var retval = ReleaseHistoryDB.DeleteRelease(pkey);
                if (retval == true)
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
}
