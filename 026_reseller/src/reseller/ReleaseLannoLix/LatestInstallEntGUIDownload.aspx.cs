/*
 * Redirects the browser straight to the main installer of the latest release in the S3 bucket. The
 * installer name is the configured prefix plus the build id that ReleaseHelpers.GetBuildNumber
 * derives from the first download-links record's build number. When no release or download links
 * exist, it writes an error page pointing to the latest-release page instead.
 */
using System;
using System.Diagnostics;

namespace reseller.ReleaseLannoLix
{
    public class LatestInstallEntGUIDownload : System.Web.UI.Page
    {
        private string _appDomain = "";

        protected void Page_PreInit(object sender, EventArgs e)
        {
            _appDomain = ReleaseHelpers.GetConfigSetting("ApplicationDomain");
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            string bucketName = ReleaseHelpers.GetConfigSetting("AwsBucketName");
            string subFolder = ReleaseHelpers.GetConfigSetting("DownloadSubFolderName");
            string prefix = ReleaseHelpers.GetConfigSetting("GcBuildFileNames_MainInstallerNamePrefix");

            bool hasRelease = false;

            System.Collections.Generic.List<ReleaseHistory> m_r = ReleaseHistoryDB.GetMostRecentRelease();

            if (m_r != null && m_r.Count > 0)
            {
                hasRelease = true;
            }

            System.Diagnostics.Trace.WriteLine("[Download]Page_Load, hasRelease:" + hasRelease.ToString());

            var links = ReleaseHistoryDB.GetDownloadLinks(-1);

            System.Diagnostics.Trace.WriteLine("[Download]Page_Load, ReleaseHistoryDB.GetDownloadLinks.Count:" + links.Count.ToString());

            if (hasRelease && links != null && links.Count > 0)
            {
                string b_n = links[0].BuildNumber;
                string bid = ReleaseHelpers.GetBuildNumber(b_n);
                string fileName = prefix + bid + ".exe";
                // Unlike GetFile, this URL has no "zip" folder between the subfolder and the file
                // name.
                string url = "https://s3.amazonaws.com/" + bucketName + "/" + subFolder + "/" + fileName;
                // Response.Redirect without a second argument ends the response, so nothing after
                // it runs for this request.
                Response.Redirect(url);
            }
            else
            {
                Response.Write("<!DOCTYPE html><html><head><title>ERROR</title></head><body style=\"font-family:Arial;\"><h1>ERROR.Cannot find the file.</h1><p>Please go to <a href=\"http://" + _appDomain + "/p/gce_latest_release.html\" target=\"_top\">http://" + _appDomain + "/p/gce_latest_release.html</a> for more information.</p></body></html>");
            }
        }
    }
}
