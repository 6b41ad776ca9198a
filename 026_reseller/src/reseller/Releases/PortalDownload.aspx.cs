/*
 * On first load, points six download anchors for Windows clients, server agents and Mac clients at
 * the URLs in the current download links record, provided the most recent release record also
 * exists. Otherwise, and on postback, the anchors keep the values from the markup.
 */
namespace reseller.Releases
{
    using System;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    public class PortalDownload : ReleasesAdminPage
    {
        protected HtmlForm Form1;
        protected HtmlAnchor ALnkWinClient32;
        protected HtmlAnchor ALnkWinClient64;
        protected HtmlAnchor ALnkSrvAgent32;
        protected HtmlAnchor ALnkSrvAgent64;
        protected HtmlAnchor ALnkMacOld;
        protected HtmlAnchor ALnkMacNew;

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!this.Page.IsPostBack)
            {
                var hasRelease = false;

                var list = ReleaseHistoryDB.GetMostRecentRelease();
                if (list != null && list.Count > 0)
                {
                    // if found most recent release record
                    hasRelease = true;
                }

                var myEntities = ReleaseHistoryDB.GetDownloadLinks(-1);

                // Unlike SetLink on the other pages, blank URLs are assigned as they are, with no
                // disabled placeholder.
                if (hasRelease && myEntities != null && myEntities.Count > 0)
                {
                    // if found the corresponding download links record

                    ALnkWinClient32.HRef = myEntities[0].WindowsClient1URL;
                    ALnkWinClient64.HRef = myEntities[0].WindowsClient2URL;
                    ALnkSrvAgent32.HRef = myEntities[0].ServerAgent1URL;
                    ALnkSrvAgent64.HRef = myEntities[0].ServerAgent2URL;
                    ALnkMacOld.HRef = myEntities[0].MacClient1URL;
                    ALnkMacNew.HRef = myEntities[0].MacClient2URL;
                }
            } // end if not ispostback
        }
    }
}
