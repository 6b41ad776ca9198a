/*
 * Lists the files published for one partner in the newest release, using the p query value and an
 * optional f value. When the partner is given and both release records exist, it reads every S3
 * object under the prefix build/folder/partner/, one page at a time. Each object becomes an
 * HTML-encoded list item linking to its public bucket URL. A missing partner or missing release
 * records shows the error panel instead. PreRender adds Google Tag Manager markup only for the two
 * recognized host families.
 */
namespace reseller.Releases
{
    using Amazon.S3;
    using Amazon.S3.Model;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    public class LatestPartnerDownloads : Page
    {
        protected Literal ltlGoogleTagHead;
        protected Localize LocNotAva;
        protected Literal ltlGoogleTagBody;
        protected Panel pnlError;
        protected Panel pnlLive;
        protected Literal ltlPartner;
        protected Literal ltlBuildNumber;
        protected Literal ltl_msg;

        protected void Page_Load(object sender, EventArgs e)
        {
            var partner = ReleaseHelpers.GetQStr("p");
            var folder = ReleaseHelpers.GetQStr("f");

            // A non-empty folder gets a trailing slash so it joins into the S3 prefix as its own
            // segment; an empty folder adds nothing.
            if (folder != "")
            {
                folder = folder + "/";
            }

            // Without a partner the page stops at the error panel and makes no database or S3
            // calls.
            if (partner == "")
            {
                pnlError.Visible = true;
                pnlLive.Visible = false;
            }
            else
            {
                // The partner value comes straight from the query string, so it is HTML-encoded
                // before display.
                ltlPartner.Text = HttpUtility.HtmlEncode(partner);
                pnlError.Visible = false;
                pnlLive.Visible = true;
                var hasRelease = false;

                var list = ReleaseHistoryDB.GetMostRecentRelease();
                if (list != null && list.Count > 0)
                {
                    // if found most recent release record
                    hasRelease = true;
                }

                System.Diagnostics.Trace.WriteLine("[Download]Page_Load, hasRelease:" + hasRelease.ToString());

                List<ReleaseHistoryDownloadLinks> myEntities = ReleaseHistoryDB.GetDownloadLinks(-1);
                System.Diagnostics.Trace.WriteLine("[Download]Page_Load, ReleaseHistoryDB.GetDownloadLinks.Count:" + myEntities.Count.ToString());

                // Both lookups must return data; otherwise the live panel that was just shown is
                // hidden again in favor of the error panel.
                if (hasRelease && myEntities != null && myEntities.Count > 0)
                {
                    // if found the corresponding download links record

                    // setup the url for S3
                    var bucket_name = ReleaseHelpers.GetConfigSetting("AwsBucketName");
                    var baseendpoint = "https://s3.amazonaws.com/" + bucket_name + "/";

                    var buildNumber = myEntities[0].BuildNumber;
                    // The displayed build is the GetBuildNumber form of the links record's build,
                    // while the S3 prefix below uses the release record's BuildNumber.
                    var recent_build = ReleaseHelpers.GetBuildNumber(buildNumber);
                    ltlBuildNumber.Text = recent_build;

                    var accessKey = ReleaseHelpers.GetConfigSetting("AwsAccessKeyId");
                    var secretKey = ReleaseHelpers.GetConfigSetting("AwsSecretAccessKey");

                    // The client is used only to list keys; the rendered links point at the public
                    // bucket endpoint rather than at signed URLs.
                    var s3client = new AmazonS3Client(accessKey, secretKey);

                    ListObjectsRequest objectRequest = new ListObjectsRequest();
                    objectRequest.BucketName = bucket_name;
                    // For example, build 1.2 with f=beta and p=p1 gives the prefix 1.2/beta/p1/,
                    // and without f it gives 1.2/p1/. The trailing slash keeps p1 from also
                    // matching keys under p12.
                    objectRequest.Prefix = string.Format("{0}/{1}{2}/", list[0].BuildNumber, folder, partner);

                    // The 3000 is only an initial capacity; the builder grows as items are added.
                    StringBuilder sblnk = new StringBuilder("", 3000);

                    do
                    {
                        var objectResult = s3client.ListObjects(objectRequest);

                        foreach (var obj in objectResult.S3Objects)
                        {
                            // The full key becomes an attribute-encoded href, while only the
                            // file-name part is shown as the link text; both are encoded because
                            // keys may hold any characters.
                            sblnk.Append( string.Format("<li><a href=\"{0}\">{1}</a></li>"
                                , HttpUtility.HtmlAttributeEncode(baseendpoint + obj.Key)
                                , HttpUtility.HtmlEncode(Path.GetFileName(obj.Key))
                                ));
                        } // end foreach

                        // check if truncated
                        if (objectResult.IsTruncated)
                        {
                            // S3 returns listings in pages. A truncated page continues from
                            // NextMarker, or from the last key returned when NextMarker is empty,
                            // as it is when no delimiter is set.
                            objectRequest.Marker = string.IsNullOrEmpty(objectResult.NextMarker) ? objectResult.S3Objects[objectResult.S3Objects.Count - 1].Key : objectResult.NextMarker;
                        }
                        else
                        {
                            // Setting the request to null ends the do-while loop after the last
                            // page.
                            objectRequest = null;
                        }
                    }
                    while (objectRequest != null);

                    // The literal takes the text as raw markup, so the per-item encoding above is
                    // what keeps the list well formed.
                    ltl_msg.Text = sblnk.ToString();
                }
                else
                {
                    pnlError.Visible = true;
                    pnlLive.Visible = false;
                }
            }
        }

        protected void SetLink( HyperLink link, string url, string text)
        {
            // Follows the same disabling rule as LatestDownloads.SetLink, but the placeholder text
            // comes from the localized LocNotAva control.
            if (text.Trim() == "")
            {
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

        protected void Page_PreRender(object sender, EventArgs e)
        {
            // Clearing the body literal means a host outside both families gets no noscript tag.
            ltlGoogleTagBody.Text = "";

            ltlGoogleTagBody.Text = "";

            // Check the host and add some jscode to Page
            var url = this.Request.Url.Host.ToLower();

            // Matching is on the lowercased host, either as an exact name or as a dotted-suffix
            // subdomain.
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
