/*
 * Lists, as links, every S3 object stored for one partner under the latest release. The partner
 * comes from query value "p" and an optional folder from "f". The latest release's build number,
 * the folder and the partner form a key prefix, which is listed page by page through the AWS SDK.
 * The error panel is shown when no partner is given or when no release or download links exist.
 */
using System;
using System.Diagnostics;
using System.Text;
using Amazon.S3;
using Amazon.S3.Model;
using System.IO;

namespace reseller.ReleaseLannoLix
{
    public class LatestPartnerDownloads : System.Web.UI.Page
    {
        protected System.Web.UI.WebControls.Localize LocNotAva;
        protected System.Web.UI.WebControls.Panel pnlError;
        protected System.Web.UI.WebControls.Panel pnlLive;
        protected System.Web.UI.WebControls.Literal ltlPartner;
        protected System.Web.UI.WebControls.Literal ltlBuildNumber;
        protected System.Web.UI.WebControls.Literal ltl_msg;

        public string _appName = "";

        protected void Page_PreInit(object sender, EventArgs e)
        {
            _appName = ReleaseHelpers.GetConfigSetting("ApplicationName");
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            string partner = ReleaseHelpers.GetQStr("p");
            string folder = ReleaseHelpers.GetQStr("f");

            // Adding the slash here means an empty folder drops out of the key prefix entirely
            // instead of leaving a double slash.
            if(folder != "")
            {
                folder = folder + "/";
            }

            if (partner == "")
            {
                pnlError.Visible = true;
                pnlLive.Visible = false;
            }
            else
            {
                // The partner name comes from the query string and is HTML-encoded before display.
                ltlPartner.Text = Server.HtmlEncode(partner);
            
                pnlError.Visible = false;
                pnlLive.Visible = true;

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
                    string bucketName = ReleaseHelpers.GetConfigSetting("AwsBucketName");
                    string s3Url = "https://s3.amazonaws.com/" + bucketName + "/";

                    string b_n = links[0].BuildNumber;
                    // The build label shows the derived build number from the first download-links
                    // record, but the listing prefix below uses the raw build number of the most
                    // recent release record.
                    string bn = ReleaseHelpers.GetBuildNumber(b_n);

                    ltlBuildNumber.Text = bn; 

                    string accessKeyId = ReleaseHelpers.GetConfigSetting("AwsAccessKeyId");
                    string secretAccessKey = ReleaseHelpers.GetConfigSetting("AwsSecretAccessKey");

                    AmazonS3Client client = new AmazonS3Client(accessKeyId, secretAccessKey);

                    ListObjectsRequest request = new ListObjectsRequest();
                    request.BucketName = bucketName;
                    // Example: build "5.1.300", folder "beta" and partner "north" give
                    // "5.1.300/beta/north/", or "5.1.300/north/" with no folder. The trailing
                    // slash stops the prefix from also matching another partner whose name starts
                    // the same way.
                    request.Prefix = string.Format("{0}/{1}{2}/", m_r[0].BuildNumber, folder, partner);

                    StringBuilder sb = new StringBuilder("", 3000);

                    do
                    {
                        // Each call returns at most one page of keys, so the loop repeats until a
                        // response says it is not truncated.
                        ListObjectsResponse response = client.ListObjects(request);

                        // List all objects
                        foreach (S3Object obj in response.S3Objects)
                        {
                            // The link target is the full bucket URL of the key and the link text
                            // is only its file name; both are HTML-encoded.
                            sb.Append(string.Format("<li><a href=\"{0}\">{1}</a></li>", Server.HtmlEncode(s3Url + obj.Key), Server.HtmlEncode(Path.GetFileName(obj.Key))));
                        }

                        // Set a marker for the next list
                        if (response.IsTruncated)
                        {
                            // NextMarker can come back empty; in that case the last key of this
                            // page marks where the next page starts.
                            request.Marker = string.IsNullOrEmpty(response.NextMarker) ? response.S3Objects[response.S3Objects.Count - 1].Key : response.NextMarker;
                        }
                        else
                        {
                            // Setting the request to null is what ends the do-while loop.
                            request = null;
                        }

                    } while (request != null);

                    ltl_msg.Text = sb.ToString();
                }
                else
                {
                    pnlError.Visible = true;
                    pnlLive.Visible = false;
                }
            }
        }

        protected void SetLink(System.Web.UI.WebControls.HyperLink link, string url, string text)
        { // Set the link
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
    }
}
