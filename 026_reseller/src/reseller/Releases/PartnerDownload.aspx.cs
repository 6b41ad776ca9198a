/*
 * On first load, fills the anchors of the partner download page from the newest release record.
 * These are an upgrade zip and an ISO in the configured S3 bucket, plus two installer links that
 * go through getfile.aspx and carry the page's company id. The link captions come from the
 * localized LocDowVer text with $Version$ replaced by the build. Postbacks leave the anchors
 * untouched. PreRender adds Google Tag Manager markup for the two recognized host families.
 */
namespace reseller.Releases
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using System.Linq;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using WelreTor;
    using Amazon.S3;
    using Amazon.S3.Model;

    public class PartnerDownload : BasePage
    {
        protected Literal ltlGoogleTagHead;
        protected Localize LocDowVer;
        protected Literal ltlGoogleTagBody;
        protected HtmlForm Form1;
        protected HtmlAnchor ALnkInstallCGE1;
        protected HtmlAnchor ALnkInstallCGE;
        protected HtmlAnchor ALnkUpgradePkg;
        protected HtmlAnchor ALnkIso;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!this.Page.IsPostBack)
            {
                string buildNumberStr = "";
                var bucket_name = ReleaseHelpers.GetConfigSetting("AwsBucketName");

                var list = ReleaseHistoryDB.GetMostRecentRelease();
                System.Diagnostics.Trace.WriteLine("[PartnerDownload]Page_Load, ReleaseHistoryDB.GetMostRecentRelease.Count:" + list.Count.ToString());

                var myEntities = ReleaseHistoryDB.GetDownloadLinks(-1);
                System.Diagnostics.Trace.WriteLine("[PartnerDownload]Page_Load, ReleaseHistoryDB.GetDownloadLinks.Count:" + myEntities.Count.ToString());

                if (list != null && list.Count > 0 && myEntities != null && myEntities.Count > 0)
                {
                    // The build comes from the release record here; the links list is only checked
                    // for presence.
                    buildNumberStr = list[0].BuildNumber;

                    // bucket_build, the GetBuildNumber form, names files in the bucket, while
                    // buildNumberStr is used for folders, the getfile.aspx path and the captions.
                    var bucket_build = ReleaseHelpers.GetBuildNumber(buildNumberStr);

                    // $Version$ is a token inside the localized text, and both captions get the
                    // same result.
                    ALnkUpgradePkg.InnerText = LocDowVer.Text.Replace("$Version$", buildNumberStr);
                    ALnkInstallCGE.InnerText = LocDowVer.Text.Replace("$Version$", buildNumberStr);

                    // For example, a bucket_build of B gives the object upgradeB.zip in the
                    // bucket's GCE folder.
                    ALnkUpgradePkg.HRef = "https://s3.amazonaws.com/" + bucket_name
                        + "/GCE/upgrade" + bucket_build + ".zip";

                    // PageCompanyId comes from BasePage and is passed to getfile.aspx through the
                    // cid parameter.
                    var cidParameter = "&cid=" + this.PageCompanyId.ToString();

                    // For build "1.2" and company 7 this gives
                    // "getfile.aspx?f=1.2/tallanor/installEntGUI1.2.exe&cid=7&ver=1.2".
                    var redictPageParameter = "getfile.aspx?f=" + buildNumberStr
                        + "/tallanor/installEntGUI" + buildNumberStr
                        + ".exe" + cidParameter + "&ver=" + buildNumberStr;

                    // Both install anchors share one target, so they always point to the same
                    // file.
                    ALnkInstallCGE.HRef = redictPageParameter;
                    ALnkInstallCGE1.HRef = redictPageParameter;

                    // The ISO sits under the raw build folder but is named with bucket_build, so
                    // the two build forms appear together in one URL.
                    ALnkIso.HRef = "https://s3.amazonaws.com/" + bucket_name
                        + "/" + buildNumberStr + "/tallanor/GCE" + bucket_build + ".iso";
                    // This reuses the install caption, which already has the version filled in.
                    ALnkIso.InnerText = ALnkInstallCGE.InnerText.Replace("$Version$", buildNumberStr);
                }
            }// not post back
        }

        protected void Page_PreRender(object sender, EventArgs e)
        {
            // Clearing the body literal means a host outside both families gets no noscript tag.
            ltlGoogleTagBody.Text = "";

            ltlGoogleTagBody.Text = "";

            // Check the host and add some jscode to Page
            var url = this.Request.Url.Host.ToLower();

            // The host is matched case-insensitively, either as an exact name or as a
            // dotted-suffix subdomain.
            var bLannolix = url.Equals("filegate.example") || url.EndsWith(".filegate.example");
            var bCentreStack = url.Equals("sharehub.example") || url.EndsWith(".sharehub.example");

            if ((!bLannolix) && (!bCentreStack))
            {
                return;
            }

            string strTagID = "";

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
