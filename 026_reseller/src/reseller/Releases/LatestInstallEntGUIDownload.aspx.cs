/*
 * Sends the browser straight to the installer executable for the newest release in the configured
 * S3 bucket, but only when both the most recent release record and its download links record
 * exist. Otherwise it writes a fixed HTML error page that points the user to a release information
 * page.
 */
namespace reseller.Releases
{
    using System;
    using System.Diagnostics;
    using System.Web.UI;

    public class LatestInstallEntGUIDownload : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            var bucket_name = ReleaseHelpers.GetConfigSetting("AwsBucketName");

            var hasRelease = false;

            var list = ReleaseHistoryDB.GetMostRecentRelease();
            if (list != null && list.Count > 0)
            {
                // if found most recent release record
                hasRelease = true;
            }

            System.Diagnostics.Trace.WriteLine("[Download]Page_Load, hasRelease:" + hasRelease.ToString());

            var myEntities = ReleaseHistoryDB.GetDownloadLinks(-1);
            System.Diagnostics.Trace.WriteLine("[Download]Page_Load, ReleaseHistoryDB.GetDownloadLinks.Count:" + myEntities.Count.ToString());

            if (hasRelease && myEntities != null && myEntities.Count > 0)
            {
                // if found the corresponding download links record
                var buildNumber = myEntities[0].BuildNumber;

                var bucket_build = ReleaseHelpers.GetBuildNumber(buildNumber);

                // The object key uses the raw build string from the links record: for example,
                // build 1.2 gives installEntGUI1.2.exe in the bucket's GCE/zip folder.
                var redirectToPage = "https://s3.amazonaws.com/" + bucket_name
                    + "/GCE/zip/installEntGUI" + buildNumber + ".exe";

                // Response.Redirect with a single argument ends the response, so nothing after
                // this call runs.
                Response.Redirect(redirectToPage);
            }
            else
            {
                Response.Write(@"<!DOCTYPE html><html><head><title>ERROR</title></head><body style=""font-family:Arial;""><h1>ERROR.Cannot find the file.</h1><p>Please go to <a href=""http://www.sharehub.example/p/gce_latest_release.html"" target=""_top"">http://www.sharehub.example/p/gce_latest_release.html</a> for more information.</p></body></html>");
            }
        }
    }
}
