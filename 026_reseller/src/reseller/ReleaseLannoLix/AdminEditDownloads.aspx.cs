/*
 * Shows the download-link record for one release, chosen by the "k" query value, and lets an admin
 * publish it. Page_Load reads the query string, queues a success toast when "created" is 1, and
 * calls BindData, which labels the first stored link row VISIBLE or HIDDEN. btnMakeLive_Click
 * publishes the key held in LtlPKey and relabels it.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace reseller.ReleaseLannoLix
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

        public ReleaseHistoryDownloadLinks _links = null;
        public string _bucketName = "";
        public string _download_subFolderName = "";
        public string _appName = "";
        public string _makeIECompatible = "";


        protected void Page_PreInit(object sender, EventArgs e)
        {
            _appName = ReleaseHelpers.GetConfigSetting("ApplicationName");
            _makeIECompatible = ReleaseHelpers.GetConfigSetting("MakeIECompatible");
        }

        protected void Page_Load(object sender, EventArgs e)
        {

            _bucketName = ReleaseHelpers.GetConfigSettingLower("AwsBucketName");

            string downloadSubFolderName = ReleaseHelpers.GetConfigSetting("DownloadSubFolderName");

            _links = new ReleaseHistoryDownloadLinks();

            LtlScripts.Text = "";

            // The key is echoed into LtlPKey so btnMakeLive_Click can read it back. On a postback,
            // Page_Load runs before the click handler, so the label and status are rebuilt first
            // and the handler then overrides the status.
            int PK = ReleaseHelpers.GetQInt("k");
            LtlPKey.Text = PK.ToString();

            string bShowSavedNotification = ReleaseHelpers.GetQStr("created");
            if (bShowSavedNotification == "1")
                LtlScripts.Text = "showToast('successToast');";

            BindData(PK);

            int CurPg = ReleaseHelpers.GetQInt("p");
            // A page value of 0 is treated as page 1.
            if (CurPg == 0) CurPg = 1;
            LtlCurPg.Text = CurPg.ToString();

            string BuildNum = ReleaseHelpers.GetQStr("b");
            // Build and agent numbers come from the query string, so they are HTML-encoded before
            // being written into the page.
            LtlBuildNum.Text = HttpUtility.HtmlEncode(BuildNum);
            string AgentNum = ReleaseHelpers.GetQStr("a");
            LtlAgentNum.Text = HttpUtility.HtmlEncode(AgentNum);
        }


        #region Bind Methods
        protected void BindData(int PK)
        {
            System.Collections.Generic.List<ReleaseHistoryDownloadLinks> links = ReleaseHistoryDB.GetDownloadLinks(PK);
            if (links.Count > 0)
            {
                _links = links[0];
                // Only the first returned row is used. An IsLive value other than 0 or 1 leaves
                // the status text unchanged.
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
        #endregion

        protected void btnMakeLive_Click(object sender, EventArgs e)
        {
            ReleaseHistoryDB.PublishDownloadLinks(Convert.ToInt32(LtlPKey.Text));
            LtlStatus.Text = "VISIBLE";
        }

    }
}
