/*
 * Renders the create-release admin page and works out the most recent fully compiled build number
 * for it. Page_PreInit requires sign-in and reads the application name and compatibility setting.
 * Page_Load makes sure the local download folder exists and raises a script alert when its path is
 * badly formed. It then fetches the builds listing page through ScrapeWebpageHrefs. From the last
 * link that looks like a build folder, it splits the folder name on underscores to compose
 * _mostRecentFullyCompiledBuild, which stays empty when nothing matches or parsing fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Net.NetworkInformation;
using System.IO;

namespace reseller.ReleaseLannoLix
{
    public class AdminCreateRelease : ReleasesAdminPage
    {
        protected HtmlForm form1;
        protected Literal ltlOutput;
        protected Literal ltlError;

        public string _appName = "";
        public string _makeIECompatible = "";
        public string _mostRecentFullyCompiledBuild = "";

        protected void Page_PreInit(object sender, EventArgs e)
        {
            RedirectIfNotAuthenticated = true;
            _appName = ReleaseHelpers.GetConfigSetting("ApplicationName");
            _makeIECompatible = ReleaseHelpers.GetConfigSetting("MakeIECompatible");
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            ReleaseHelpers.InitRelease();

            string appDataFolderPath = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder");

            //create folder if don't exist for downloads
            if (!string.IsNullOrEmpty(appDataFolderPath) && !System.IO.Directory.Exists(appDataFolderPath))
            {
                System.IO.Directory.CreateDirectory(appDataFolderPath);
            }

            // An empty setting also fails this test, because an empty string does not end with the
            // separator. The spaces check runs only when this one passes, so at most one alert is
            // written.
            if (!appDataFolderPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                ltlError.Text = "<script>alert('Please make sure the LocalDownloadRootFolder from web.config ends with a \\ (backslash)')</script>";
            }
            else if (appDataFolderPath.Contains(" "))
            {
                ltlError.Text = "<script>alert('Please make sure the LocalDownloadRootFolder does not contain spaces')</script>";
            }

            string downloadUrl = ReleaseHelpers.GetConfigSetting("DownloadRootUrl");
            string downloadSubFolderPath = ReleaseHelpers.GetConfigSetting("DownloadSubFolderName");

            // rootUrl is empty, so each returned entry is the href itself, prefixed with "/" when
            // it does not already start with one.
            List<string> buildFolderDirectories = ScrapeWebpageHrefs("", downloadUrl + "/builds/" + downloadSubFolderPath, false);
            try
            {
                string mostRecentBuildfolderUrl = "";
                // The last link that contains a dot, an underscore and "/build" is kept, so the
                // listing's order decides which folder counts as most recent.
                foreach (var buildFolderUrl in buildFolderDirectories)
                {
                    if (buildFolderUrl.Contains(".") && buildFolderUrl.Contains("_") && buildFolderUrl.Contains("/build"))
                    {
                        mostRecentBuildfolderUrl = buildFolderUrl;
                    }
                }

                if (!string.IsNullOrEmpty(mostRecentBuildfolderUrl))
                {
                    // Removing "builds/" first stops IndexOf("/build") below from landing on the
                    // "/builds/" path segment, so it finds the folder name instead. The 6 skips
                    // the length of "/build".
                    mostRecentBuildfolderUrl = mostRecentBuildfolderUrl.Replace("builds/", "");
                    var mostRecentFolder = mostRecentBuildfolderUrl.Substring(mostRecentBuildfolderUrl.IndexOf("/build") + 6).Replace("/", "");

                    // For a link ending in build1.2_3.4.5_6.7/, the name becomes "1.2_3.4.5_6.7"
                    // and the parts are "1.2", "3.4.5" and "6.7". Fewer than three parts throws,
                    // and the catch below handles it.
                    string[] parts = mostRecentFolder.Split('_');

                    string buildNumber47 = parts[0];
                    string buildNumber26 = parts[1];
                    string buildNumber00 = parts[2];

                    if (buildNumber47.Contains(".") && buildNumber26.Contains(".") && buildNumber00.Contains("."))
                    {
                        string[] buildParts = buildNumber26.Split('.');
                        string compiledBuildNumber = buildParts[0] + "." + buildParts[1] + "." + buildNumber47;
                        _mostRecentFullyCompiledBuild = compiledBuildNumber;
                    }
                }
            }
            catch (Exception ex)
            {
                // Parsing failures go into the response as an HTML comment rather than stopping
                // the page.
                Response.Write("<!--" + ex.ToString() + "-->");
            }
        }

        /// <summary>
        /// If you send it a URL, it
        /// will scrape it and write all 'href' links found in the html of the webpage.
        /// </summary>
        /// <param name="rootUrl"></param>
        /// <param name="pageUrl"></param> 
        /// <returns></returns>
        protected List<string> ScrapeWebpageHrefs(string rootUrl, string pageUrl, bool skipFolders)
        {
            // Any failure, in the download or in the loop, is logged with the page URL and
            // whatever was collected so far is returned, so an unreachable page yields an empty
            // list.
            List<string> folderDirectories = new List<string>();
            try
            {
                WebClient client = new WebClient();
                string pageSource = client.DownloadString(pageUrl);
                // The lazy group captures everything between <a href=" and the next "> without
                // regard to case. Anchors written another way, for example with single quotes, are
                // not matched.
                string linkPattern = "<a href=\"(.*?)\">";
                Regex r = new Regex(linkPattern, RegexOptions.IgnoreCase);
                // Match the regular expression pattern against a text string.
                MatchCollection mc = r.Matches(pageSource);

                foreach (Match m in mc)
                {
                    string u = m.Groups[1].ToString();
                    bool validUrl = true;
                    // With skipFolders set, links ending in "/" are dropped; empty hrefs are
                    // dropped in every case.
                    if (skipFolders)
                        validUrl = !u.EndsWith("/");

                    if (u != ""
                        && validUrl)
                    {
                        // Hrefs already starting with "/" are appended to rootUrl as they are; the
                        // rest get a "/" inserted between rootUrl and the href.
                        if (u.StartsWith("/"))
                        {
                            string path1 = rootUrl + u;

                            folderDirectories.Add(path1);
                            ReleaseHelpers.LogEvent("[DownloadFolder]ScrapeWebpageHrefs1: Add: " + path1);
                        }
                        else
                        {
                            string path2 = rootUrl + "/" + u;

                            folderDirectories.Add(path2);
                            ReleaseHelpers.LogEvent("[DownloadFolder]ScrapeWebpageHrefs2: Add: " + path2);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                ReleaseHelpers.LogEvent("[DownloadFolder]ScrapeWebpageHrefs: " + pageUrl + ": " + ex.Message);
            }
            return folderDirectories;
        }
    }
}
