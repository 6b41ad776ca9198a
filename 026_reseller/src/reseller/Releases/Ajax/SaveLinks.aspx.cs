/*
 * Saves the ten URL/text download-link pairs posted for one release-history record, then reports
 * that record's live state as JSON. Authentication is checked inside Page_Load rather than by
 * redirect. Unauthenticated callers get Success 0 and nothing is written. QType "update" edits the
 * existing links, and any other value adds a link row. The links are then read back, and Status
 * comes from the first row's IsLive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Net.Mail;

namespace reseller.Releases.Ajax
{
    public class SaveLinks : ReleasesAdminPage
    {
        protected void Page_PreInit(object sender, EventArgs e)
        {
           // Don't authenticate at this point because it is sent from MarkReleaseLive via different url
           RedirectIfNotAuthenticated = false;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // This reply uses the key Success, while the replies below use Status, so a client has
            // to check for both.
            if (!IsAuthenticated)
            {
                ReleaseHelpers.OutputJson(ReleaseHelpers.Json("Success", "0"));
                return;
            }

            int pKey = ReleaseHelpers.GetFInt("ReleaseHistoryPKey");
            string upgradeURL = ReleaseHelpers.GetFStr("UpgradeURL");
            string upgradeTxt = ReleaseHelpers.GetFStr("UpgradeTxt");
            string standaloneURL = ReleaseHelpers.GetFStr("StandaloneURL");
            string standaloneTxt = ReleaseHelpers.GetFStr("StandaloneTxt");
            string windowsClient1URL = ReleaseHelpers.GetFStr("WindowsClient1URL");
            string windowsClient1Txt = ReleaseHelpers.GetFStr("WindowsClient1Txt");
            string windowsClient2URL = ReleaseHelpers.GetFStr("WindowsClient2URL");
            string windowsClient2Txt = ReleaseHelpers.GetFStr("WindowsClient2Txt");
            string serverAgent1URL = ReleaseHelpers.GetFStr("ServerAgent1URL");
            string serverAgent1Txt = ReleaseHelpers.GetFStr("ServerAgent1Txt");
            string serverAgent2URL = ReleaseHelpers.GetFStr("ServerAgent2URL");
            string serverAgent2Txt = ReleaseHelpers.GetFStr("ServerAgent2Txt");
            string autoUpgradeURL = ReleaseHelpers.GetFStr("AutoUpgradeURL");
            string autoUpgradeTxt = ReleaseHelpers.GetFStr("AutoUpgradeTxt");
            string macClient1URL = ReleaseHelpers.GetFStr("MacClient1URL");
            string macClient1Txt = ReleaseHelpers.GetFStr("MacClient1Txt");
            string macClient2URL = ReleaseHelpers.GetFStr("MacClient2URL");
            string macClient2Txt = ReleaseHelpers.GetFStr("MacClient2Txt");
            string macClient3URL = ReleaseHelpers.GetFStr("MacClient3URL");
            string macClient3Txt = ReleaseHelpers.GetFStr("MacClient3Txt");
            string qType = ReleaseHelpers.GetFStr("QType");
            
            // The match is exact and case-sensitive. Any other value, including an empty one, adds
            // a new row instead of updating.
            if (qType.Equals("update"))
            {
                 ReleaseHistoryDB.UpdateDownloadLinks(pKey, upgradeURL, upgradeTxt, standaloneURL, standaloneTxt,
                    autoUpgradeURL, autoUpgradeTxt, windowsClient1URL, windowsClient1Txt, windowsClient2URL, windowsClient2Txt,
                    serverAgent1URL, serverAgent1Txt, serverAgent2URL, serverAgent2Txt, macClient1URL, macClient1Txt,
                    macClient2URL, macClient2Txt, macClient3URL, macClient3Txt);
            }
            else
            {
                // The arguments are in the same order as UpdateDownloadLinks, plus one extra final
                // value.
                ReleaseHistoryDB.AddDownloadLink(pKey, upgradeURL, upgradeTxt, standaloneURL, standaloneTxt,
                    autoUpgradeURL, autoUpgradeTxt, windowsClient1URL, windowsClient1Txt, windowsClient2URL, windowsClient2Txt,
                    serverAgent1URL, serverAgent1Txt, serverAgent2URL, serverAgent2Txt, macClient1URL, macClient1Txt,
                    macClient2URL, macClient2Txt, macClient3URL, macClient3Txt, 0);
            }

            // Return the success code
            List<ReleaseHistoryDownloadLinks> releaseHistoryDownloadLinks = ReleaseHistoryDB.GetDownloadLinks(pKey);
            // Status is 1 only when the first returned row's IsLive is 1. Any other IsLive gives
            // 0. A null or empty list gives -1.
            if (releaseHistoryDownloadLinks != null && releaseHistoryDownloadLinks.Count > 0)
            {
                if (releaseHistoryDownloadLinks[0].IsLive==1)
                {
                    ReleaseHelpers.OutputJson(ReleaseHelpers.Json("Status", "1"));
                }
                else
                {
                    ReleaseHelpers.OutputJson(ReleaseHelpers.Json("Status", "0"));
                }
            }
            else
            {
                ReleaseHelpers.OutputJson(ReleaseHelpers.Json("Status", "-1"));
            }
        }
       
    }
}
