/*
 * Reads a build-server page URL from the query string, downloads that page and pulls version
 * numbers out of its H1 heading into ReleaseHelpers. The response text reports only whether
 * ReleaseHelpers.BuildNumber ends up non-empty. URLs outside the builds folder are not fetched.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace reseller.ReleaseLannoLix.Ajax
{
    public class GetAllVersionNumbers : System.Web.UI.Page
    {
        protected void Page_Init(object sender, EventArgs e)
        {
            
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Value of the "gcbuildurl" query-string parameter.
            string gcbuildUrl = ReleaseHelpers.GetQStr("gcbuildurl");
            // Only a folder of the build server (DownloadRootUrl/builds/) is read.
            if (gcbuildUrl.StartsWith(ReleaseHelpers.GetConfigSetting("DownloadRootUrl") + "/builds/", StringComparison.OrdinalIgnoreCase))
                ScrapeVersionsFromWebpageH1Tag(gcbuildUrl);

            // The check reads the value held on ReleaseHelpers, not a return value from the
            // scrape.
            if (!String.IsNullOrEmpty(ReleaseHelpers.BuildNumber))
            {
                Response.Write("extracted successfully");
            }
            else
            {
                Response.Write("error");
            }
        }

        protected void ScrapeVersionsFromWebpageH1Tag(string pageUrl)
        {
            List<string> outputList = new List<string>();

            try
            {
                System.Net.WebClient wc = new System.Net.WebClient();
                string content = wc.DownloadString(pageUrl);

                // For "<H1>Index build5.2.1_6.3.100_4.1</H1>", group 2 is "5.2.1", group 3 is
                // "6.3.100" and group 4 is "4.1".
                System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"<H1>([^<]+)build([^_]+)_([^_]+)_([^_]+)([^<]?)</H1>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                System.Text.RegularExpressions.MatchCollection m = r.Matches(content);

                foreach (System.Text.RegularExpressions.Match ma in m)
                {
                    // Each iteration reads its groups from the first match m[0], not from the loop
                    // variable.
                    string clientVersion = m[0].Groups[2].ToString();
                    string buildDir = m[0].Groups[3].ToString();
                    string macVersion = m[0].Groups[4].ToString();

                    string[] splittedClientVersion = clientVersion.Split(new char[] { '.' });
                    string[] splittedBuildDir = buildDir.Split(new char[] { '.' });

                    // With the example above, this gives "6.3" + "." + "5.2.1" = "6.3.5.2.1". If
                    // buildDir has no dot, the index throws and the catch below handles it.
                    string fullVersion = splittedBuildDir[0] + "." + splittedBuildDir[1] + "." + clientVersion;

                    // Takes the part of the client version before its first dot, "5" in the
                    // example.
                    ReleaseHelpers.BuildNumber = splittedClientVersion[0];
                    ReleaseHelpers.FullVersion = fullVersion;
                    ReleaseHelpers.WindowsClientNumber = buildDir;
                    ReleaseHelpers.ServerAgentNumber = buildDir;
                    ReleaseHelpers.MacClientNumber1 = macVersion;
                    ReleaseHelpers.MacClientNumber2 = macVersion;
                }
            }
            catch (Exception ex)
            {
                // Download, regex and index errors are logged and not rethrown.
                ReleaseHelpers.LogEvent("[GetAllVersionNumbers]ScrapeVersionsFromWebpageH1Tag: " + pageUrl + ": " + ex.Message);
            }

            return;
        }
    }
}
