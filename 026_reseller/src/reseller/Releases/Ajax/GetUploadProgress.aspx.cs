/*
 * Answers polling requests for S3 upload progress from the shared UploadProg dictionary. An ERROR
 * key produces only a hidden failure marker; otherwise each entry not yet at success gets a table
 * row. Unlike the download page, it writes no completion marker, so once everything has succeeded
 * the output is just the header and an empty table. Nothing is written while the dictionary is
 * null or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;

namespace reseller.Releases.Ajax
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
                        StringBuilder progOutput = new StringBuilder("<div class=\"progHeader\">Uploading Files to Amazon S3, please wait...</div><table class=\"progTbl\">", 5120);
                    
                        // The ERROR key overrides every per-file entry, whatever their values.
                        if (ReleaseHelpers.UploadProg.ContainsKey("ERROR"))
                        {
                            ReleaseHelpers.LogEvent("[GetUploadProgress]Page_Load: Helpers.UploadProg.ContainsKey(\"ERROR\"): true");
                            ReleaseHelpers.LogEvent("S3 Upload failed");
                            Response.Write("<div class=\"hide\">S3 Upload failed</div>");
                        }
                        else
                        {
                            foreach (KeyValuePair<string, string> kvp in ReleaseHelpers.UploadProg)
                            {
                                ReleaseHelpers.LogEvent("[GetUploadProgress]Page_Load: kvp.Key: " + kvp.Key + " kvp.Value: " + kvp.Value);
                                // Finished entries are left out, so the table shrinks as files
                                // complete.
                                if (kvp.Value != "success")
                                {
                                    progOutput.AppendFormat("<tr><td class=\"prog_lbl\">{0}:&nbsp;</td><td class=\"progFrm\"><div class=\"prog prog_{1}\" title=\"{1}\"></td></td></tr>", kvp.Key, kvp.Value);
                                }
                            }
                            progOutput.Append("</table>");
                            Response.Write(progOutput.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    ReleaseHelpers.LogEvent("[GetUploadProgress]Page_Load: " + ex.Message);
                }
            }
        }
    }
}
