/*
 * Saves one release's set of download links, posted as form fields, and replies with JSON.
 * Unauthenticated callers get a Success value of 0 and nothing is written. Otherwise a QType of
 * "update" changes the existing links and any other value inserts new ones. After that the links
 * are read back, and the live flag of the first row decides the Status returned to the caller.
 */
using Newtonsoft.Json;
using reseller.ReleaseLannoLix;
using reseller.ReleaseLannoLix.Classes;
using System;
using System.Collections.Generic;

namespace reseller.ReleaseLannoLix.Ajax
{
    public partial class SaveLinks : ReleasesAdminPage
    {
        protected  void Page_PreInit(object sender, EventArgs e)
        {
            // Set in PreInit, before Init and Load run. An unauthenticated request is then
            // answered by the JSON check in Page_Load.
            RedirectIfNotAuthenticated = false; 
        }
        protected void Page_Load(object sender, EventArgs e) 
        {
            if (!IsAuthenticated)
            {
                ReleaseHelpers.OutputJson(ReleaseHelpers.Json("Success", "0"));
                return;
            }

            // The PKey ties every link field below to one release history row.
            int ReleaseHistoryPKey = ReleaseHelpers.GetFInt("ReleaseHistoryPKey"); 
            string UpgradeURL = ReleaseHelpers.GetFStr("UpgradeURL");
            string UpgradeText = ReleaseHelpers.GetFStr("UpgradeTxt");
            string StandaloneURL = ReleaseHelpers.GetFStr("StandaloneURL");
            string StandaloneText = ReleaseHelpers.GetFStr("StandaloneTxt");
            string WindowsClient1URL = ReleaseHelpers.GetFStr("WindowsClient1URL");
            string WindowsClient1Text = ReleaseHelpers.GetFStr("WindowsClient1Txt");
            string WindowsClient2URL = ReleaseHelpers.GetFStr("WindowsClient2URL");
            string WindowsClient2Text = ReleaseHelpers.GetFStr("WindowsClient2Txt");
            string ServerAgent1URL = ReleaseHelpers.GetFStr("ServerAgent1URL");
            string ServerAgent1Text = ReleaseHelpers.GetFStr("ServerAgent1Txt");
            string ServerAgent2URL = ReleaseHelpers.GetFStr("ServerAgent2URL");
            string ServerAgent2Text = ReleaseHelpers.GetFStr("ServerAgent2Txt");
            string AutoUpgradeURL = ReleaseHelpers.GetFStr("AutoUpgradeURL");
            string AutoUpgradeText = ReleaseHelpers.GetFStr("AutoUpgradeTxt");
            string MacClient1URL = ReleaseHelpers.GetFStr("MacClient1URL");
            string MacClient1Text = ReleaseHelpers.GetFStr("MacClient1Txt");
            string MacClient2URL = ReleaseHelpers.GetFStr("MacClient2URL");
            string MacClient2Text = ReleaseHelpers.GetFStr("MacClient2Txt");
            string MacClient3URL = ReleaseHelpers.GetFStr("MacClient3URL");
            string MacClient3Text = ReleaseHelpers.GetFStr("MacClient3Txt");
            // The match below is exact and case-sensitive. An empty or differently cased QType
            // takes the insert branch.
            string QType = ReleaseHelpers.GetFStr("QType");

            if (QType.Equals("update"))
            {
                // Argument order differs from the order in which the fields were read: the
                // AutoUpgrade pair goes right after the Standalone pair.
                ReleaseHistoryDB.UpdateDownloadLinks(ReleaseHistoryPKey, UpgradeURL, UpgradeText, StandaloneURL, StandaloneText, AutoUpgradeURL, AutoUpgradeText, WindowsClient1URL, WindowsClient1Text, WindowsClient2URL, WindowsClient2Text, ServerAgent1URL, ServerAgent1Text, ServerAgent2URL, ServerAgent2Text, MacClient1URL, MacClient1Text, MacClient2URL, MacClient2Text, MacClient3URL, MacClient3Text);
            }
            else
            {
                // The same field order as the update call, plus a trailing 0.
                ReleaseHistoryDB.AddDownloadLink(ReleaseHistoryPKey, UpgradeURL, UpgradeText, StandaloneURL, StandaloneText, AutoUpgradeURL, AutoUpgradeText, WindowsClient1URL, WindowsClient1Text, WindowsClient2URL, WindowsClient2Text, ServerAgent1URL, ServerAgent1Text, ServerAgent2URL, ServerAgent2Text, MacClient1URL, MacClient1Text, MacClient2URL, MacClient2Text, MacClient3URL, MacClient3Text, 0);
            }

            // Reads the links back instead of trusting the write.
            List<ReleaseHistoryDownloadLinks> release = ReleaseHistoryDB.GetDownloadLinks(ReleaseHistoryPKey);
            if (release != null && release.Count > 0)
            { 
                // Status is 1 when the first row's IsLive is 1, 0 for any other value, and -1 when
                // no rows come back.
                if (release[0].IsLive == 1)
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
