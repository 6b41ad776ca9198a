/*
 * Builds the partner download page for the latest release. It sets one link to the upgrade zip in
 * the S3 bucket and two install links that go through GetFile, so the installer is served under a
 * name carrying the partner's company id. Links are set only on the first request, not on
 * postbacks, and only when both the release list and the download-links list have entries.
 */
using System;
using System.Web.UI;
using WelreTor;

namespace reseller.ReleaseLannoLix
{
    public class PartnerDownload : BasePage
    {
        protected System.Web.UI.HtmlControls.HtmlForm Form1;
        protected System.Web.UI.WebControls.Localize LocDowVer;
        protected System.Web.UI.HtmlControls.HtmlAnchor ALnkInstallCGE1;
        protected System.Web.UI.HtmlControls.HtmlAnchor ALnkInstallCGE;
        protected System.Web.UI.HtmlControls.HtmlAnchor ALnkUpgradePkg;
        protected System.Web.UI.HtmlControls.HtmlAnchor ALnkIso;

        public string _appName = "";
        public string _appDomain = "";

        protected void Page_PreInit(object sender, EventArgs e)
        {
            _appName = ReleaseHelpers.GetConfigSetting("ApplicationName");
            _appDomain = ReleaseHelpers.GetConfigSetting("ApplicationDomain");
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                string buildNumber = "";
                string bucketName = ReleaseHelpers.GetConfigSetting("AwsBucketName");
                string subFolder = ReleaseHelpers.GetConfigSetting("DownloadSubFolderName");
                string prefix = ReleaseHelpers.GetConfigSetting("GcBuildFileNames_MainInstallerNamePrefix");

                var r = ReleaseHistoryDB.GetMostRecentRelease();
                System.Diagnostics.Trace.WriteLine("[PartnerDownload]Page_Load, ReleaseHistoryDB.GetMostRecentRelease.Count:" + r.Count.ToString());

                var links = ReleaseHistoryDB.GetDownloadLinks(-1);
                System.Diagnostics.Trace.WriteLine("[PartnerDownload]Page_Load, ReleaseHistoryDB.GetDownloadLinks.Count:" + links.Count.ToString());

                if (r != null && r.Count > 0 && links != null && links.Count > 0)
                {
                    // The version shown and passed as "ver" is the most recent release's build
                    // number, while "bid" is the value ReleaseHelpers.GetBuildNumber derives from
                    // it.
                    buildNumber = r[0].BuildNumber;
                    string bid = ReleaseHelpers.GetBuildNumber(buildNumber);
                
                    ALnkUpgradePkg.InnerText = LocDowVer.Text.Replace("$Version$", buildNumber);
                    ALnkInstallCGE.InnerText = LocDowVer.Text.Replace("$Version$", buildNumber);

                    string[] temp = new string[4];
                    string buildno = "";
                    
                    try
                    {
                        // The third dot-separated part is taken, so "5.1.300" gives "300". A
                        // number with fewer than three parts throws here and leaves buildno empty.
                        temp = buildNumber.Split(new char[] { '.' });
                        buildno = temp[2];
                    }
                    catch (Exception) { }
                    
                    // A parsed value is stored on ReleaseHelpers.BuildNumber, and an unparsed one
                    // falls back to whatever value was stored there last, so this value is shared
                    // with any other code that uses that member.
                    if (string.IsNullOrEmpty(buildno))
                    {
                        buildno = ReleaseHelpers.BuildNumber;
                    }
                    else
                    {
                        ReleaseHelpers.BuildNumber = buildno;
                    }

                    // With "300" this gives "upgrade300.zip".
                    string upgradeFileName = "upgrade" + buildno + ".zip";
                    ALnkUpgradePkg.HRef = ReleaseHelpers.JoinPath(new string[] { "https://s3.amazonaws.com", bucketName, subFolder, upgradeFileName }, "/");

                    string companyidKey = "&cid=" + PageCompanyId;

                    // GetFile needs bid, cid and ver all non-empty, so an empty PageCompanyId
                    // makes the install links show its not-found page.
                    string url = "getfile.aspx?bid=" + bid + companyidKey + "&ver=" + buildNumber;
                    ALnkInstallCGE.HRef = url;
                    ALnkInstallCGE1.HRef = url;
                }
            }
        }
    }
}
