/*
 * Answers polling requests for download progress from the shared DownloadProg dictionary that
 * DownloadFolder fills. It writes a table row for each file not yet at success, and each row's
 * class and title carry the file's current value. Once every entry reads success, it writes only a
 * hidden marker line instead. Nothing is written while the dictionary is null or empty.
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
                        bool allComplete = true;
                        bool containsData = false;
                        StringBuilder progOutput = new StringBuilder("<div class=\"progHeader\">Downloading Files From builds.example, please wait...</div><table class=\"progTbl\">", 5120);
                        foreach (KeyValuePair<string, string> kvp in ReleaseHelpers.DownloadProg)
                        {
                            ReleaseHelpers.LogEvent("[GetDownloadProgress]Page_Load: kvp.Key: " + kvp.Key + " kvp.Value: " + kvp.Value);
                            // A percent value or error keeps allComplete false, so a single failed
                            // file keeps the table showing and the success marker never appears.
                            if (kvp.Value != "success") {
                                allComplete = false;
                                progOutput.AppendFormat("<tr><td class=\"prog_lbl\">{0}:&nbsp;</td><td class=\"progFrm\"><div class=\"prog prog_{1}\" title=\"{1}\"></td></td></tr>", kvp.Key, kvp.Value);
                            }
                            containsData = true;
                        }

                        if (allComplete && containsData)
                        {
                            ReleaseHelpers.LogEvent("Downloaded All Files Successfully");
                            Response.Write("<div class=\"hide\">Downloaded All Files Successfully</div>"); //monitor for this
                        }
                        else {
                            progOutput.Append("</table>");
                            Response.Write(progOutput.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    ReleaseHelpers.LogEvent("[GetDownloadProgress]Page_Load: " + ex.Message);
                }
            }
        }
    }
}
