/*
 * Prepares the admin page for creating a release by checking the local build environment and
 * finding the newest build listed on the download server. Page_Load first scrapes the builds
 * listing through FindMostRecentBuildNumber, then calls InitRelease, which resets the shared
 * release state in ReleaseHelpers. It then makes sure the download root exists and checks, in
 * order, the scripts folder and its tools, the thirdparty folder and its installers, and the form
 * of the root path. The first failed check writes an alert script into ltlError and stops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace reseller.Releases
{
    /// <summary>
    /// This page is for Adding a new Release
    /// </summary>
    public class AdminCreateRelease : ReleasesAdminPage
    {
        protected HtmlForm form1;
        protected Literal ltlOutput;
        protected Literal ltlError;

        /// <summary>
        /// Stays empty when the listing cannot be read or no link matches.
        /// </summary>
        public string _mostRecentFullyCompiledBuild = "";

        protected void Page_PreInit(object sender, EventArgs e)
        {
            this.RedirectIfNotAuthenticated = true;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // The scrape runs before InitRelease, so any messages it logs go into the previous
            // ReleaseLog, which InitRelease then replaces.
            FindMostRecentBuildNumber();
            ReleaseHelpers.InitRelease();

            // The value must end with a directory separator. That rule is only enforced near the
            // end of this method, after every file check has already run.
            string rootDownloadFolder = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder");

            //Check if the download root folder exists
            if (!Directory.Exists(rootDownloadFolder))
                Directory.CreateDirectory(rootDownloadFolder);

            // Path.Combine adds a separator when the root lacks one, so these existence checks
            // work whether or not the root ends in one.
            string scriptsFolder = Path.Combine(rootDownloadFolder, "scripts");

            //Check if the scripts folder exists
            if (!Directory.Exists(scriptsFolder))
            {
                ltlError.Text = "<script>alert('Please make sure a folder named \"scripts\" exists in ' + downloadFolder)</script>";
                // Each failed check returns at once, so only the first missing item is reported
                // per request.
                return;
            }

            //Check if createIso.exe exists
            if (!File.Exists(Path.Combine(scriptsFolder, "CreateISO.exe")))
            {
                ltlError.Text = "<script>alert('Please make sure a file named \"CreateISO.exe\" exists in '" + rootDownloadFolder + "scripts')</script>";
                return;
            }

            //Check if discUtils.common.dll exists
            if (!File.Exists(Path.Combine(scriptsFolder, "DiscUtils.Common.dll")))
            {
                ltlError.Text = "<script>alert('Please make sure a file named \"DiscUtils.Common.dll\" exists in '" + rootDownloadFolder + "scripts')</script>";
                return;
            }

            //Check if DiscUtils.dll exists
            if (!File.Exists(Path.Combine(scriptsFolder, "DiscUtils.dll")))
            {
                ltlError.Text = "<script>alert('Please make sure a file named \"DiscUtils.dll\" exists in '" + rootDownloadFolder + "scripts')</script>";
                return;
            }

            //Check if GladUpdateRes.exe exists
            if (!File.Exists(Path.Combine(scriptsFolder, "GladUpdateRes.exe")))
            {
                ltlError.Text = "<script>alert('Please make sure a file named \"GladUpdateRes.exe\" exists in '" + rootDownloadFolder + "scripts')</script>";
                return;
            }

            //Check if PsExec.exe exists
            if (!File.Exists(Path.Combine(scriptsFolder, "PsExec.exe")))
            {
                ltlError.Text = "<script>alert('Please make sure a file named \"PsExec.exe\" exists in '" + rootDownloadFolder + "scripts')</script>";
                return;
            }

            //Check if SignTool.exe exists
            if (!File.Exists(Path.Combine(scriptsFolder, "SignTool.exe")))
            {
                ltlError.Text = "<script>alert('Please make sure a file named \"SignTool.exe\" exists in '" + rootDownloadFolder + "scripts')</script>";
                return;
            }

            //Check if the third party folder exists
            string thirdpartyFolder = Path.Combine(rootDownloadFolder, "thirdparty");
            // Same pattern as the scripts folder: the folder is checked first, then each required
            // file inside it.
            if (!Directory.Exists(thirdpartyFolder))
            {
                ltlError.Text = "<script>alert('Please make sure a folder named \"thirdparty\" exists in ' + downloadFolder)</script>";
                return;
            }

            //Check if "NDP451-KB2858728-x86-x64-AllOS-ENU.exe" exists
            if (!File.Exists(Path.Combine(thirdpartyFolder, "NDP451-KB2858728-x86-x64-AllOS-ENU.exe")))
            {
                ltlError.Text = "<script>alert('Please make sure a file named \"NDP451-KB2858728-x86-x64-AllOS-ENU.exe\" exists in '" + rootDownloadFolder + "thirdparty')</script>";
                return;
            }

            //Check if "sql2012.zip" exists
            if (!File.Exists(Path.Combine(thirdpartyFolder, "sql2012.zip")))
            {
                ltlError.Text = "<script>alert('Please make sure a file named \"sql2012.zip\" exists in '" + rootDownloadFolder + "thirdparty')</script>";
                return;
            }

            //Check if "sql2012_32.zip" exists
            if (!File.Exists(Path.Combine(thirdpartyFolder, "sql2012_32.zip")))
            {
                ltlError.Text = "<script>alert('Please make sure a file named \"sql2012_32.zip\" exists in '" + rootDownloadFolder + "thirdparty')</script>";
                return;
            }

            //Check if "sql64.zip" exists
            if (!File.Exists(Path.Combine(thirdpartyFolder, "sql64.zip")))
            {
                ltlError.Text = "<script>alert('Please make sure a file named \"sql64.zip\" exists in '" + rootDownloadFolder + "thirdparty')</script>";
                return;
            }

            //Check if "sql86.zip" exists
            if (!File.Exists(Path.Combine(thirdpartyFolder, "sql86.zip")))
            {
                ltlError.Text = "<script>alert('Please make sure a file named \"sql86.zip\" exists in '" + rootDownloadFolder + "thirdparty')</script>";
                return;
            }

            //Check for a trailing separator
            if (!rootDownloadFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // EndsWith compares against the platform's separator, a backslash on Windows,
                // matching the message.
                ltlError.Text = "<script>alert('Please make sure the LocalDownloadRootFolder from web.config ends with a \\ (backslash)')</script>";
                return;
            }

            //Check for any spaces
            if (rootDownloadFolder.Contains(" "))
            {
                // Any space anywhere in the configured path fails this last check.
                ltlError.Text = "<script>alert('Please make sure the LocalDownloadRootFolder does not contain spaces')</script>";
                return;
            }
        }

        protected void FindMostRecentBuildNumber()
        {
            string DownloadRootUrl = ReleaseHelpers.GetConfigSetting("DownloadRootUrl");

            // With an empty rootUrl, each href is kept as is when it starts with "/" and otherwise
            // gets a leading "/". skipFolders is false, so folder links ending in "/" are kept.
            List<string> links = ScrapeWebpageHrefs("", DownloadRootUrl + "/builds/tallanor/", false);
            try
            {
                string folderToWorkWith = "";
                foreach (string link in links)
                {
                    // The last matching link in page order wins; a folder link such as
                    // /builds/x/build2.0_7.1_3.4/ has the dot, underscore and /build that are
                    // required.
                    if (link.Contains(".") && link.Contains("_") && link.Contains("/build"))
                    {
                        folderToWorkWith = link;
                    }
                }

                if (folderToWorkWith != "")
                {
                    // Removing "builds/" first stops IndexOf from matching the earlier /builds
                    // segment, e.g. /builds/x/build2.0_7.1_3.4/ becomes /x/build2.0_7.1_3.4/.
                    folderToWorkWith = folderToWorkWith.Replace("builds/", "");

                    // Skipping the six characters of "/build" and removing slashes leaves
                    // "2.0_7.1_3.4" in the example.
                    string fullCSVersionNum = folderToWorkWith.Substring(folderToWorkWith.IndexOf("/build") + 6).Replace("/", "");
                    // Fewer than three underscore-separated parts makes an index access throw,
                    // which the catch below reports.
                    string[] fullCSVersionNumSplit = fullCSVersionNum.Split('_');
                    string csBuildNum = fullCSVersionNumSplit[0];
                    string csMajMinStr = fullCSVersionNumSplit[1];
                    string folderBuildNum = fullCSVersionNumSplit[2];
                    if (csBuildNum.Contains(".") && csMajMinStr.Contains(".") && folderBuildNum.Contains("."))
                    {
                        string properCSClienNumber = "";
                        string[] cmMajMinStrSplit = csMajMinStr.Split('.');
                        properCSClienNumber = cmMajMinStrSplit[0] + "." + cmMajMinStrSplit[1] + "." + csBuildNum;
                        _mostRecentFullyCompiledBuild = properCSClienNumber;
                    }
                }
            }
            catch (Exception e1)
            {
                // The exception goes into the page as an HTML comment, so the page still renders.
                Response.Write("<!--" + e1.ToString() + "-->");
            }
        }

        protected List<string> ScrapeWebpageHrefs(string rootUrl, string pageUrl, bool skipFolders)
        {
            List<string> fileNames = new List<string>();
            try
            {
                // A failed download is caught below and logged, leaving the list empty.
                var webClient = new System.Net.WebClient();
                var page = webClient.DownloadString(pageUrl);

                // The lazy group takes the text between the quotes of each anchor written exactly
                // as <a href="...">; anchors with another attribute before href or with single
                // quotes do not match.
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("<a href=\"(.*?)\">", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                System.Text.RegularExpressions.MatchCollection matches = regex.Matches(page);
                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    string href = match.Groups[1].ToString();
                    bool okayToTake = true;
                    if (skipFolders)
                        okayToTake = !href.EndsWith("/");

                    // On two bools the single & gives the same result as &&, because both sides
                    // are already plain values.
                    if (href != "" & okayToTake)
                    {
                        if (href.StartsWith("/"))
                        {
                            // A rooted href is appended to rootUrl directly, while the else branch
                            // inserts a "/" first.
                            string final = rootUrl + href;
                            fileNames.Add(final);
                            ReleaseHelpers.LogEvent("[DownloadFolder]ScrapeWebpageHrefs1: Add: " + final);
                        }
                        else
                        {
                            string final = rootUrl + "/" + href;
                            fileNames.Add(final);
                            ReleaseHelpers.LogEvent("[DownloadFolder]ScrapeWebpageHrefs2: Add: " + final);
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                ReleaseHelpers.LogEvent("[DownloadFolder]ScrapeWebpageHrefs: " + pageUrl + ": " + e1.Message);
            }
            return fileNames;
        }
    }
}
