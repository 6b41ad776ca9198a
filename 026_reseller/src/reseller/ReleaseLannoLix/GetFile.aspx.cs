/*
 * Streams one installer from an S3 bucket to the browser as an attachment. It takes the company
 * id, version and build id from the query string. The stored object is found by the build id,
 * while the name offered to the user is built from the company id and version, so one stored file
 * can be saved under a different name for each company. Any failure during the fetch is reported
 * as a short HTML page carrying the exception message.
 */
using System;
using System.Web.UI;
using System.Net;
using System.IO;

namespace reseller.ReleaseLannoLix
{
    public class GetFile : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string CompanyId = ReleaseHelpers.GetQStr("cid");
            string Version   = ReleaseHelpers.GetQStr("ver");
            string BuildId   = ReleaseHelpers.GetQStr("bid");

            // All three values are required; if any is empty, nothing is fetched and a fixed
            // not-found page is written.
            if (CompanyId != "" && BuildId != "" && Version != "")
            {
                string rootFolder = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder");
                string prefix = ReleaseHelpers.GetConfigSetting("GcBuildFileNames_MainInstallerNamePrefix");
                string subFolder = ReleaseHelpers.GetConfigSetting("DownloadSubFolderName");
                string bucketName = ReleaseHelpers.GetConfigSetting("AwsBucketName");
                // For example, cid 12 and ver 5.1.300 give "(12)_", then the prefix, then
                // "5.1.300.exe".
                string fileName = "(" + CompanyId + ")_" + prefix + Version + ".exe";

                try
                {
                    string file = prefix + BuildId + ".exe";
                    // The object is looked up in a "zip" folder under the configured subfolder,
                    // and its file name uses the build id rather than the version.
                    string url = ReleaseHelpers.JoinPath(new string[] { "https://s3.amazonaws.com", bucketName, subFolder, "zip", file }, "/");

                    Response.ContentType = "application/vnd.microsoft.portable-executable";
                    Response.AddHeader("Content-Disposition", string.Format("attachment; filename={0}", fileName));

                    HttpWebRequest m_http_request = WebRequest.Create(url) as HttpWebRequest;
                    using (var response = (HttpWebResponse)m_http_request.GetResponse())
                    {
                        var serverStream = response.GetResponseStream();

                        // Clearing first drops anything already buffered, so the body holds only
                        // the copied bytes.
                        Response.ClearContent();
                        serverStream.CopyTo(Response.OutputStream);
                    }
                }
                catch (Exception ex)
                {
                    Response.Write("<!DOCTYPE html><html><head></head><body><h1>ERROR. " + ex.Message + "</h1></body></html>");
                }
            }
            else
            {
                Response.Write("<!DOCTYPE html><html><head></head><body><h1>ERROR. File not found.</h1></body></html>");
            }
        }
    }
}
