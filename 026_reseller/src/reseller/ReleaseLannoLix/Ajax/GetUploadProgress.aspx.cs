/*
 * Renders the shared ReleaseHelpers.UploadProg map, filled by S3Uploader, as an HTML fragment for
 * a polling page. A null or empty map produces no output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Text;

namespace reseller.ReleaseLannoLix.Ajax
{
    public class GetUploadProgress : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (ReleaseHelpers.UploadProg != null)
            {
                try
                {
                    if (ReleaseHelpers.UploadProg.Count > 0)
                    {
                        // Done means at least one entry exists and all of them are success. An
                        // ERROR entry from S3Uploader therefore keeps the table showing.
                        Boolean isSuccess = true;
                        Boolean foundFiles = false;
                        StringBuilder sbHtml = new StringBuilder("<div class=\"progHeader\">Uploading Files to S3, please wait...</div><table class=\"progTbl\">", 5120);

                        foreach (KeyValuePair<string, string> kvp in ReleaseHelpers.UploadProg)
                        {
                            if (kvp.Value != "success")
                            {
                                isSuccess = false;
                            }

                            // Each row shows a key, which is the local file path for uploads, with
                            // its value as both the tooltip and the CSS class suffix.
                            sbHtml.AppendFormat("<tr><td class=\"prog_lbl\">{0}:&nbsp;</td><td class=\"progFrm\"><div class=\"prog prog_{1}\" title=\"{1}\"></td></tr>", kvp.Key, kvp.Value);
                            ReleaseHelpers.LogEvent("[GetUploadProgress]Page_Load: kvp.Key: " + kvp.Key + " kvp.Value: " + kvp.Value);
                            foundFiles = true;
                        }

                        // Once every file reports success, only the completion header is written,
                        // without the table.
                        if (isSuccess & foundFiles)
                        {
                            ReleaseHelpers.LogEvent("Upload completed");
                            Response.Write("<div class=\"progHeader\">Upload completed</div>");
                        }
                        else
                        {
                            sbHtml.Append("</table>");
                            Response.Write(sbHtml.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Output happens after the loop, so a failure while building the rows writes
                    // nothing.
                    ReleaseHelpers.LogEvent("[GetUploadProgress]Page_Load: " + ex.Message);
                }
            }
        }
    }
}
