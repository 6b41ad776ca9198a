/*
 * Fills the latest-release download page with hyperlinks, one per installer kind, taken from the
 * first download-links record, plus two links from the most recent release record. The live panel
 * is shown only when both the release list and the download-links list have entries; otherwise the
 * error panel is shown. SetLink turns each URL and text pair into either a working link or a
 * disabled "not available" entry.
 */
using System;
using System.Diagnostics;

namespace reseller.ReleaseLannoLix
{
    public class LatestDownloads : System.Web.UI.Page
    {
        protected System.Web.UI.WebControls.Localize LocNotAva;
        protected System.Web.UI.WebControls.Panel pnlError;
        protected System.Web.UI.WebControls.Panel pnlLive;
        protected System.Web.UI.WebControls.Literal ltlBuildNumber;
        protected System.Web.UI.WebControls.Localize LocItIsRecThaYouInsApp;
        protected System.Web.UI.WebControls.HyperLink LnkCS2;
        protected System.Web.UI.WebControls.HyperLink LnkCS1;
        protected System.Web.UI.WebControls.Literal LtlReleaseNumber;
        protected System.Web.UI.WebControls.HyperLink LnkUpgrade;
        protected System.Web.UI.WebControls.HyperLink LnkStandalone;
        protected System.Web.UI.WebControls.HyperLink LnkWindowsClient1;
        protected System.Web.UI.WebControls.HyperLink LnkWindowsClient2;
        protected System.Web.UI.WebControls.HyperLink LnkAutoUpgrade;
        protected System.Web.UI.WebControls.HyperLink LnkMacClient1;
        protected System.Web.UI.WebControls.HyperLink LnkMacClient2;
        protected System.Web.UI.WebControls.HyperLink LnkServerAgent1;
        protected System.Web.UI.WebControls.HyperLink LnkServerAgent2;

        public string _appName = "";
        public string _appDomain = "";

        /// <summary>
        /// Runs before Page_Load, so _appName is already set when the placeholder below is
        /// replaced.
        /// </summary>
        protected void Page_PreInit(object sender, EventArgs e)
        {
            _appName = ReleaseHelpers.GetConfigSetting("ApplicationName");
            _appDomain = ReleaseHelpers.GetConfigSetting("ApplicationDomain");
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Replaces every "[$APPNAME$]" in the localized text with the configured application
            // name.
            LocItIsRecThaYouInsApp.Text = LocItIsRecThaYouInsApp.Text.Replace("[$APPNAME$]", _appName);
            
            bool hasRelease = false;
            
            System.Collections.Generic.List<ReleaseHistory> m_r = ReleaseHistoryDB.GetMostRecentRelease();
            
            if (m_r != null && m_r.Count > 0) {
                hasRelease = true;
            }
            
            System.Diagnostics.Trace.WriteLine("[Download]Page_Load, hasRelease:" + hasRelease.ToString());
            
            var links = ReleaseHistoryDB.GetDownloadLinks(-1);
            
            System.Diagnostics.Trace.WriteLine("[Download]Page_Load, ReleaseHistoryDB.GetDownloadLinks.Count:" + links.Count.ToString());
            
            // Both lists must be non-empty, because index 0 of each is read below.
            if (hasRelease && links != null && links.Count>0)
            {
                string b_n = links[0].BuildNumber;

                LtlReleaseNumber.Text = b_n;
                // The release label shows the raw build number; the build label shows the value
                // ReleaseHelpers.GetBuildNumber derives from it.
                ltlBuildNumber.Text = ReleaseHelpers.GetBuildNumber(b_n); 

                SetLink(LnkAutoUpgrade, links[0].AutoUpgradeURL, links[0].AutoUpgradeTxt);
                SetLink(LnkUpgrade, links[0].UpgradeURL, links[0].UpgradeTxt);
                SetLink(LnkStandalone, links[0].StandaloneURL, links[0].StandaloneTxt);
                SetLink(LnkWindowsClient1, links[0].WindowsClient1URL, links[0].WindowsClient1Txt);
                SetLink(LnkWindowsClient2, links[0].WindowsClient2URL, links[0].WindowsClient2Txt);
                SetLink(LnkServerAgent1, links[0].ServerAgent1URL, links[0].ServerAgent1Txt);
                SetLink(LnkServerAgent2, links[0].ServerAgent2URL, links[0].ServerAgent2Txt);
                SetLink(LnkMacClient1, links[0].MacClient1URL, links[0].MacClient1Txt);
                SetLink(LnkMacClient2, links[0].MacClient2URL, links[0].MacClient2Txt);
                // Both of these links use the URL and text of the most recent release, not of the
                // download-links record.
                SetLink(LnkCS1, m_r[0].DownloadURL, m_r[0].DownloadText);
                SetLink(LnkCS2, m_r[0].DownloadURL, m_r[0].DownloadText);

                pnlError.Visible = false;
                pnlLive.Visible = true;
            }
            else
            {
                pnlError.Visible = true;
                pnlLive.Visible = false;
            }
        }

        protected void SetLink(System.Web.UI.WebControls.HyperLink link, string url, string text)
        { // Set the link
            // The text decides availability: an empty or whitespace-only text disables the link
            // even when a URL is present. The text must not be null, because Trim would throw.
            if (text.Trim() == "")
            {
                // "javascript:;" makes a click do nothing, clearing Target stops it opening a
                // window, and the "disabled" class replaces any CSS class already set.
                link.NavigateUrl = "javascript:;";
                link.Text = LocNotAva.Text;
                link.Target = "";
                link.CssClass = "disabled";
            }
            else
            {
                link.NavigateUrl = url;
                link.Text = text;
            }
        }
    }
}
