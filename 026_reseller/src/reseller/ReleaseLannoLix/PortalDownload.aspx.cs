/*
 * Fills the client and server-agent download anchors from the first download-links record and
 * lists the configured mobile store links. Everything is set only on the first request, not on
 * postbacks. The store links come from configuration alone, so they appear even when no release
 * exists.
 */
using System;
using System.Web.UI;

namespace reseller.ReleaseLannoLix
{
    /// <summary>
    /// Inheriting ReleasesAdminPage runs its Page_Init check, which redirects users without a valid
    /// admin session to the login page.
    /// </summary>
    public class PortalDownload : ReleasesAdminPage
    {
        protected System.Web.UI.HtmlControls.HtmlForm Form1;
        protected System.Web.UI.HtmlControls.HtmlAnchor ALnkWinClient32;
        protected System.Web.UI.HtmlControls.HtmlAnchor ALnkWinClient64;
        protected System.Web.UI.HtmlControls.HtmlAnchor ALnkSrvAgent32;
        protected System.Web.UI.HtmlControls.HtmlAnchor ALnkSrvAgent64;
        protected System.Web.UI.HtmlControls.HtmlAnchor ALnkMacOld;
        protected System.Web.UI.HtmlControls.HtmlAnchor ALnkMacNew;
        protected System.Web.UI.WebControls.Panel mobileLinksPanel;
        protected System.Web.UI.WebControls.Literal ltlMobileAppLinks;

        public string _appName = "";

        protected void Page_PreInit(object sender, EventArgs e)
        {
            _appName = ReleaseHelpers.GetConfigSetting("ApplicationName");

        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                bool hasRelease = false;

                System.Collections.Generic.List<ReleaseHistory> m_r = ReleaseHistoryDB.GetMostRecentRelease();

                if (m_r != null && m_r.Count > 0)
                {
                    hasRelease = true;
                }

                var links = ReleaseHistoryDB.GetDownloadLinks(-1);

                // Without a release or links, the anchors keep whatever the markup gives them.
                if (hasRelease && links != null && links.Count>0)
                {
                    // WindowsClient1 feeds ALnkWinClient32 and WindowsClient2 feeds
                    // ALnkWinClient64; the ServerAgent and MacClient pairs map to their anchors in
                    // the same 1-then-2 order.
                    ALnkWinClient32.HRef = links[0].WindowsClient1URL;
                    ALnkWinClient32.InnerText = links[0].WindowsClient1Txt;
                    ALnkWinClient64.HRef = links[0].WindowsClient2URL;
                    ALnkWinClient64.InnerText = links[0].WindowsClient2Txt;
                    ALnkSrvAgent32.HRef = links[0].ServerAgent1URL;
                    ALnkSrvAgent32.InnerText = links[0].ServerAgent1Txt;
                    ALnkSrvAgent64.HRef = links[0].ServerAgent2URL;
                    ALnkSrvAgent64.InnerText = links[0].ServerAgent2Txt;
                    ALnkMacOld.HRef = links[0].MacClient1URL;
                    ALnkMacOld.InnerText = links[0].MacClient1Txt;
                    ALnkMacNew.HRef = links[0].MacClient2URL;
                    ALnkMacNew.InnerText = links[0].MacClient2Txt;
                }

                // Mobile Apps
                
                string appleUrl = ReleaseHelpers.GetConfigSetting("LinkToAppleStoreAppPage");
                // Each store needs both a URL setting and a text setting; if either is missing or
                // empty, that store is left out.
                string appleText = ReleaseHelpers.GetConfigSetting("LinkToAppleStoreAppPageText");
                
                string googleUrl = ReleaseHelpers.GetConfigSetting("LinkToGooglePlayAppPage");
                string googleText = ReleaseHelpers.GetConfigSetting("LinkToGooglePlayAppPageText");
                
                string windowsUrl = ReleaseHelpers.GetConfigSetting("LinkToWindowsStoreAppPage");
                string windowsText = ReleaseHelpers.GetConfigSetting("LinkToWindowsStoreAppPageText");

                // Store items are appended in a fixed order: Apple, then Google Play, then
                // Windows.
                string appHtml = "";

                // iOS versions
                if(!string.IsNullOrEmpty(appleUrl) && !string.IsNullOrEmpty(appleText))
                {
                    appHtml = appHtml +
                                "<li><i class=\"tallanor-icons\">&#xe152;</i>" +
                                "<a href=\"" + appleUrl + "\" target=\"_blank\">" + appleText + "</a></li>";
                }
                
                // Android versions
                if(!string.IsNullOrEmpty(googleUrl) && !string.IsNullOrEmpty(googleText))
                {
                    appHtml = appHtml +
                                "<li><i class=\"tallanor-icons\">&#xe155;</i>" +
                                "<a href=\"" + googleUrl + "\" target=\"_blank\">" + googleText + "</a></li>";
                }
                
                // Windows versions
                if(!string.IsNullOrEmpty(windowsUrl) && !string.IsNullOrEmpty(windowsText))
                {
                    appHtml = appHtml +
                                "<li><i class=\"tallanor-icons\">&#xe15c;</i>" +
                                "<a href=\"" + windowsUrl + "\" target=\"_blank\">" + windowsText + "</a></li>";
                }
                
                ltlMobileAppLinks.Text = appHtml;
                // The panel is hidden when no store is configured, so no empty list is shown.
                mobileLinksPanel.Visible = appHtml != "";
            }
        }
    }
}
