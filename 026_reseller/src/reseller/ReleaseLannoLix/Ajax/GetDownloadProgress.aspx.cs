/*
 * Renders the shared ReleaseHelpers.DownloadProg map, filled by DownloadFolder and its callbacks,
 * as an HTML fragment for a polling page. Nothing is written when the map is null or empty.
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
    public class GetDownloadProgress : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (ReleaseHelpers.DownloadProg != null)
            {
                try
                {
                    if (ReleaseHelpers.DownloadProg.Count > 0)
                    {
                        // The run counts as finished only when at least one entry exists and every
                        // value is exactly success.
                        Boolean isSuccess = true;
                        Boolean foundFiles = false;
                        StringBuilder sbHtml = new StringBuilder("<div class=\"progHeader\">Downloading Files From gcbuild.tallanor.com, please wait...</div><table class=\"progTbl\">", 5120);

                        foreach (KeyValuePair<string, string> kvp in ReleaseHelpers.DownloadProg)
                        {
                            if (kvp.Value != "success")
                            {
                                isSuccess = false;
                            }

                            // The status value is used both as a CSS class suffix, such as
                            // prog_success or prog_error, and as the tooltip.
                            sbHtml.AppendFormat("<tr><td class=\"prog_lbl\">{0}:&nbsp;</td><td class=\"progFrm\"><div class=\"prog prog_{1}\" title=\"{1}\"></td></tr>", kvp.Key, kvp.Value);
                            ReleaseHelpers.LogEvent("[GetDownloadProgress]Page_Load: kvp.Key: " + kvp.Key + " kvp.Value: " + kvp.Value);
                            foundFiles = true;

                        }

                        // When everything succeeded, the table is dropped and only the completion
                        // header is written.
                        if (isSuccess & foundFiles)
                        {
                            ReleaseHelpers.LogEvent("Downloaded All Files Successfully");
                            Response.Write("<div class=\"progHeader\">Downloaded All Files Successfully</div>");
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
                    // The fragment is written only after the loop, so an exception while building
                    // it leaves the response empty.
                    ReleaseHelpers.LogEvent("[GetDownloadProgress]Page_Load: " + ex.Message);
                }
            }                           
        }
    }
}
