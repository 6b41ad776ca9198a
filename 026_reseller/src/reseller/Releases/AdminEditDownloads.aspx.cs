/*
 * Shows an admin page for one release's download links and lets the admin publish them. Page_Load
 * reads the release key, page number, build and agent numbers from the query string into literals.
 * BindData then loads the link rows for that key and sets the status text from the first row. The
 * click handler reads the key back from LtlPKey, which Page_Load rewrites on every request,
 * including the postback that raises the click.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace reseller.Releases
{
    public class AdminEditDownloads : ReleasesAdminPage
    {
        protected Literal LtlPKey;
        protected Literal LtlCurPg;
        protected Literal LtlBuildNum;
        protected Literal LtlAgentNum;
        protected Literal LtlScripts;
        protected HtmlForm form1;
        protected Literal LtlStatus;
        protected Button btnMakeLive;

        /// <summary>
        /// Starts as an empty ReleaseHistoryDownloadLinks and is replaced only when BindData finds
        /// a stored row, so it is never null after Page_Load.
        /// </summary>
        public ReleaseHistoryDownloadLinks _links = null;
        public string _bucketName = "";

        protected void Page_Load(object sender, EventArgs e)
        {
            // Lowercased, and an empty string when the setting is absent.
            _bucketName = ReleaseHelpers.GetConfigSettingLower("AwsBucketName");
            _links = new ReleaseHistoryDownloadLinks();
            LtlScripts.Text = "";
            // GetQInt returns 0 when k is missing or not a number, so BindData then queries key 0.
            int PK = ReleaseHelpers.GetQInt("k");
            LtlPKey.Text = PK.ToString();

            string shouldShowCreatedModal = ReleaseHelpers.GetQStr("created");
            if (shouldShowCreatedModal == "1")
                LtlScripts.Text = "showToast('successToast');";

            //Bind the Grid
            BindData(PK);

            // A missing or non-numeric p gives 0, which is shown as page 1.
            int curPg = ReleaseHelpers.GetQInt("p");
            if (curPg == 0)
                curPg = 1;
            LtlCurPg.Text = curPg.ToString();

            string buildNum = ReleaseHelpers.GetQStr("b");
            // Query values are HTML-encoded because a Literal writes its text into the page as
            // given.
            LtlBuildNum.Text = HttpUtility.HtmlEncode(buildNum);

            string agentNum = ReleaseHelpers.GetQStr("a");
            LtlAgentNum.Text = HttpUtility.HtmlEncode(agentNum);
        }

        protected void BindData(int PK)
        {
            List<ReleaseHistoryDownloadLinks> links = ReleaseHistoryDB.GetDownloadLinks(PK);
            if (links.Count > 0)
            {
                _links = links[0];

                // Only 1 and 0 set a status; any other IsLive value leaves LtlStatus with whatever
                // text it already had.
                if (_links.IsLive == 1)
                {
                    LtlStatus.Text = "VISIBLE";
                }
                else if (_links.IsLive == 0)
                {
                    LtlStatus.Text = "HIDDEN";
                }
            }
            else 
            {
                LtlStatus.Text = "No Links Created Yet";
            }
        }

        protected void btnMakeLive_Click(object sender, EventArgs e)
        {
            // LtlPKey always holds an integer written by Page_Load, so the conversion succeeds;
            // the status is then set directly rather than by reloading the row.
            ReleaseHistoryDB.PublishDownloadLinks(Convert.ToInt32(LtlPKey.Text));
            LtlStatus.Text = "VISIBLE";
        }

    }
}
