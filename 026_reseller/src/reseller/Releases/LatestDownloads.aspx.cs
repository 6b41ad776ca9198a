/*
 * Renders the public download page for the newest release. The live panel, with build numbers and
 * a set of download links, is shown only when both the most recent release record and a download
 * links record exist; otherwise the error panel is shown. SetLink turns any link with blank text
 * into a disabled placeholder. In PreRender, Google Tag Manager head and noscript markup is put
 * into two literals, but only for requests whose host belongs to one of two recognized domain
 * families, each with its own tag ID.
 */
namespace reseller.Releases
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    public class LatestDownloads : Page
    {
        protected Literal ltlGoogleTagHead;
        protected Literal ltlGoogleTagBody;
        protected Panel pnlError;
        protected Panel pnlLive;
        protected Literal ltlBuildNumber;
        protected HyperLink LnkCS2;
        protected HyperLink LnkCS1;
        protected Literal LtlReleaseNumber;
        protected HyperLink LnkUpgrade;
        protected HyperLink LnkStandalone;
        protected HyperLink LnkWindowsClient1;
        protected HyperLink LnkWindowsClient2;
        protected HyperLink LnkAutoUpgrade;
        protected HyperLink LnkMacClient1;
        protected HyperLink LnkMacClient2;
        protected HyperLink LnkMacClient3;
        protected HyperLink LnkServerAgent1;
        protected HyperLink LnkServerAgent2;

        protected void Page_Load(object sender, EventArgs e)
        {
            var hasRelease = false;

            // Here only the presence of a record matters; its first element later supplies the URL
            // and text for LnkCS1 and LnkCS2.
            var list = ReleaseHistoryDB.GetMostRecentRelease();
            if (list != null && list.Count > 0)
            {
                // if found most recent release record
                hasRelease = true;
            }

            System.Diagnostics.Trace.WriteLine("[Download]Page_Load, hasRelease:" + hasRelease.ToString());

            // GetDownloadLinks is called with -1, and the first entry of the result is used as the
            // current links record.
            var myEntities = ReleaseHistoryDB.GetDownloadLinks(-1);
            System.Diagnostics.Trace.WriteLine("[Download]Page_Load, ReleaseHistoryDB.GetDownloadLinks.Count:" + myEntities.Count.ToString());

            // Both lookups must return data; if either is missing the error panel is shown, so a
            // release without a links record is never displayed.
            if (hasRelease && myEntities != null && myEntities.Count > 0)
            {
                // if found the corresponding download links record
                var buildNumber = myEntities[0].BuildNumber;
                // The raw build string goes to the release label, and the GetBuildNumber form of
                // it goes to the build label.
                LtlReleaseNumber.Text = buildNumber;
                ltlBuildNumber.Text = ReleaseHelpers.GetBuildNumber(buildNumber);

                SetLink(LnkAutoUpgrade, myEntities[0].AutoUpgradeURL, myEntities[0].AutoUpgradeTxt);

                SetLink(LnkUpgrade, myEntities[0].UpgradeURL, myEntities[0].UpgradeTxt);
                SetLink(LnkStandalone, myEntities[0].StandaloneURL, myEntities[0].StandaloneTxt);
                SetLink(LnkWindowsClient1, myEntities[0].WindowsClient1URL, myEntities[0].WindowsClient1Txt);
                SetLink(LnkWindowsClient2, myEntities[0].WindowsClient2URL, myEntities[0].WindowsClient2Txt);
                SetLink(LnkServerAgent1, myEntities[0].ServerAgent1URL, myEntities[0].ServerAgent1Txt);
                SetLink(LnkServerAgent2, myEntities[0].ServerAgent2URL, myEntities[0].ServerAgent2Txt);
                SetLink(LnkMacClient1, myEntities[0].MacClient1URL, myEntities[0].MacClient1Txt);
                SetLink(LnkMacClient2, myEntities[0].MacClient2URL, myEntities[0].MacClient2Txt);
                SetLink(LnkMacClient3, myEntities[0].MacClient3URL, myEntities[0].MacClient3Txt);
                // Both CS links share the release record's URL and text, while every other link
                // comes from the links record.
                SetLink(LnkCS1, list[0].DownloadURL, list[0].DownloadText);
                SetLink(LnkCS2, list[0].DownloadURL, list[0].DownloadText);


                pnlError.Visible = false;
                pnlLive.Visible = true;
            }
            else
            {
                pnlError.Visible = true;
                pnlLive.Visible = false;
            }
        }

        protected void SetLink(HyperLink link, string url, string text)
        {
            // Only the text decides whether a link is available: blank or whitespace text disables
            // the link even when it has a URL, and non-blank text with an empty URL still renders
            // as a normal link. A null text throws at Trim.
            if (text.Trim() == "")
            {
                // A target of javascript:; makes a click do nothing, the target is cleared, and
                // the disabled CSS class is applied.
                link.NavigateUrl = "javascript:;";
                link.Text = "Not Available";
                link.Target = "";
                link.CssClass = "disabled";
            }
            else
            {
                link.NavigateUrl = url;
                link.Text = text;
            }
        }

        protected void Page_PreRender(object sender, EventArgs e)
        {
            // The body literal is cleared first, so a host outside both families renders no
            // noscript tag.
            ltlGoogleTagBody.Text = "";

            // Check the host and add some jscode to Page
            var url = this.Request.Url.Host.ToLower();

            // The host is lowercased, so matching ignores case. The leading dot in the suffix test
            // accepts subdomains but rejects a host that merely ends with the same letters.
            var bLannolix = url.Equals("filegate.example") || url.EndsWith(".filegate.example");
            var bCentreStack = url.Equals("sharehub.example") || url.EndsWith(".sharehub.example");

            if ((!bLannolix) && (!bCentreStack))
            {
                return;
            }

            string strTagID = "";

            // The first family is checked first, and the chosen tag ID is written into both the
            // script and the noscript iframe.
            if (bLannolix)
            {
                strTagID = "GTM-XXXXXX1";
            }
            else if (bCentreStack)
            {
                strTagID = "GTM-XXXXXX2";
            }

            if (strTagID != "")
            {
                StringBuilder jscode = new StringBuilder();

                // add google tagmanager, head part ==============================
                jscode.Append("\n<!-- Google Tag Manager -->\n");
                jscode.Append("<script>(function(w,d,s,l,i){w[l]=w[l]||[];w[l].push({'gtm.start':"
                    + "new Date().getTime(),event:'gtm.js'});var f=d.getElementsByTagName(s)[0],"
                    + "j=d.createElement(s),dl=l!='dataLayer'?'&l='+l:'';j.async=true;j.src="
                    + "'https://www.googletagmanager.com/gtm.js?id='+i+dl;f.parentNode.insertBefore(j,f);"
                    + "})(window,document,'script','dataLayer','");
                jscode.Append(strTagID);
                jscode.Append("');</script>\n");
                jscode.Append("<!-- End Google Tag Manager -->\n");

                ltlGoogleTagHead.Text = jscode.ToString();

                // The same builder is cleared and reused to build the body markup.
                jscode.Clear();

                // add google tagmanager, body part ==============================
                jscode.Append("\n<!-- Google Tag Manager (noscript) -->\n");
                jscode.Append("<noscript><iframe src=\"https://www.googletagmanager.com/ns.html?id=");
                jscode.Append(strTagID);
                jscode.Append("\" height=\"0\" width=\"0\" style=\"display:none;visibility:hidden\"></iframe></noscript>\n");
                jscode.Append("<!-- End Google Tag Manager (noscript) -->\n");
                ltlGoogleTagBody.Text = jscode.ToString();
            }
        }
    }
}
