/*
 * Handles the save post for a release form and answers with JSON. When any of AgentNumber,
 * MacClientNumber, DownloadURL or DownloadText arrives empty, it scans the local tallanor folder
 * for the current build. It classifies each file by name, fills those values and a set of S3
 * download URLs and labels from it, and may then delete the local build files. A PKey of 0 inserts
 * a new release with its bullets, plus a download-link row after a scan, and returns the new key
 * as CreatedPKey. Any other PKey updates that release, adds, edits and deletes its bullets, and
 * returns which ones were added and deleted.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace reseller.Releases.Ajax
{
    public class SaveRelease : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            int PKey = ReleaseHelpers.GetFInt("PKey");
            string BuildNumber = ReleaseHelpers.GetFStr("BuildNumber");
            string ReleaseDate = ReleaseHelpers.GetFStr("ReleaseDate");
            string NewBullets = ReleaseHelpers.GetFStr("NewBullets");
            string AgentNumber = ReleaseHelpers.GetFStr("AgentNumber");
            string MacClientNumber = ReleaseHelpers.GetFStr("MacClientNumber");
            string DownloadURL = ReleaseHelpers.GetFStr("DownloadURL");
            string DownloadText = ReleaseHelpers.GetFStr("DownloadText"); ;
            string Notes = ReleaseHelpers.GetFStr("Notes");

            // Every download field starts empty and is filled only by a matching file in the scan;
            // unfilled fields are saved as empty strings.
            string DownloadUrlUpgradePackage = "";
            string DownloadNameUpgradePackage = "";

            string DownloadUrlStandaloneISO = "";
            string DownloadNameStandaloneISO = "";

            string DownloadUrlWindowsClient = "";
            string DownloadNameWindowsClient = "";

            string DownloadUrlWindowsPublisher = "";
            string DownloadNameWindowsPublisher = "";

            string DownloadUrlServerAgent = "";
            string DownloadNameServerAgent = "";

            string DownloadUrlReserved = "";
            string DownloadNameReserved = "";

            string DownloadUrlWindowsSymbols = "";
            string DownloadWindowsSymbolVersion = "";

            string DownloadUrlMacInstallerLegacy = "";
            string DownloadNameMacInstallerLegacy = "";

            string DownloadUrlMacInstaller = "";
            string DownloadNameMacInstaller = "";

            string DownloadUrlWinDataStreamer = "";
            string DownloadNameWinDataStreamer = "";

            string localDownloadRootFolder = "";
            string localBuildFolder = "";
            string localTallanorFolder = "";

            bool isDownloadLinks = false;

            string csInstaller = "";
            // A single missing value triggers a rebuild of all of them from disk. Values already
            // posted are kept unless a matching file overwrites them.
            if (string.IsNullOrEmpty(AgentNumber) ||
                string.IsNullOrEmpty(MacClientNumber) ||
                string.IsNullOrEmpty(DownloadURL) ||
                string.IsNullOrEmpty(DownloadText))
            {
                csInstaller = ReleaseHelpers.GetConfigSetting("CSInstallerPrefix");
                if (string.IsNullOrEmpty(csInstaller))
                {
                    // Fallback prefix used when CSInstallerPrefix is not configured.
                    csInstaller = "installEntGUI";
                }

                localDownloadRootFolder = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder");
                // The scan reads <root>/<CentreStackNumber>/<CentreStackNumber>/tallanor.
                // isDownloadLinks marks scan mode, so the link row and cleanup still happen later
                // even if the folder is absent.
                localBuildFolder = Path.Combine(localDownloadRootFolder, ReleaseHelpers.CentreStackNumber, ReleaseHelpers.CentreStackNumber);
                localTallanorFolder = Path.Combine(localBuildFolder, "tallanor");
                isDownloadLinks = true;

                #region AWS hardcoded
                string bucketName = ReleaseHelpers.GetConfigSetting("AwsBucketName");
                // URLs are built by concatenation. The installer zip and upgrade package go under
                // the bucket's GCE/ path, and every other file goes under
                // <CentreStackNumber>/tallanor/.
                string bucketUrl = "https://s3.amazonaws.com/" + bucketName + "/";
                string bucketBuildUrl = bucketUrl + "GCE/";
                string bucketTallanorUrl = bucketUrl + ReleaseHelpers.CentreStackNumber + "/tallanor/";

                if (ReleaseHelpers.GCBuildFolder == "")
                {
                    // A missing GCBuildFolder is only logged, and the save continues.
                    ReleaseHelpers.LogEvent("[Save]Page_Load: ERROR. Could not get Helpers.GCBuildFolder. Some URLS will be broken.");
                }
                #endregion

                // If the folder does not exist, nothing is filled and the posted values, possibly
                // empty, are saved.
                if (Directory.Exists(localTallanorFolder))
                {
                    string ClientInstallerPrefix = ReleaseHelpers.GetConfigSetting("WindowsClientInstallerPrefix");
                    string ServerAgentInstallerPrefix = ReleaseHelpers.GetConfigSetting("ServerAgentInstallerPrefix");
                    string[] fileEntries = Directory.GetFiles(localTallanorFolder);
                    foreach (string fileName in fileEntries)
                    {
                        // Matching uses the lowercased name without its extension, while URLs use
                        // the file name with its extension in its original case.
                        string fileNameStringLower = Path.GetFileNameWithoutExtension(fileName).ToLower();
                        string slashedFileName = Path.GetFileName(fileName);

                        // Branches are tested in order and the first match wins, so a file
                        // matching several rules is classified once. Installer files marked "_old"
                        // skip this branch but may still match a later one.
                        if (fileNameStringLower.Contains(csInstaller.ToLower()) && !fileNameStringLower.Contains("_old"))
                        {
                            System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileName);
                            // The length in bytes is divided by 1024 and formatted with up to two
                            // decimals: 2560 bytes gives "2.5KB" and 1000000 gives "976.56KB".
                            Decimal sizeInKb = Convert.ToDecimal(fileInfo.Length);
                            sizeInKb /= 1024;

                            DownloadText = "Installation GUI Tool (" + sizeInKb.ToString("0.##") + "KB)";
                            DownloadURL = bucketBuildUrl + "zip/" + slashedFileName;
                        }
                        else if (fileNameStringLower.Contains("upgrade"))
                        {
                            DownloadNameUpgradePackage = "Upgrade Package";
                            DownloadUrlUpgradePackage = bucketBuildUrl + slashedFileName;
                        }
                        else if (slashedFileName.EndsWith(".iso"))
                        {
                            // The .iso test uses the full file name and is case-sensitive, so only
                            // a lowercase extension reaches this branch.
                            DownloadNameStandaloneISO = "Standalone Installation Package ";
                            DownloadUrlStandaloneISO = bucketTallanorUrl + slashedFileName;
                        }
                        else if (fileNameStringLower.Contains(ClientInstallerPrefix.ToLower()))
                        {
                            // The version is the lowercased name with the configured prefix
                            // removed, and it also replaces the posted AgentNumber.
                            string downloadVersion = fileNameStringLower.Replace(ClientInstallerPrefix.ToLower(), "");
                            DownloadNameWindowsClient = "Windows Client (" + downloadVersion + ")";
                            DownloadUrlWindowsClient = bucketTallanorUrl + slashedFileName;
                            AgentNumber = downloadVersion;
                        }
                        else if (fileNameStringLower.Contains(ServerAgentInstallerPrefix.ToLower()))
                        {
                            DownloadNameServerAgent = "Server Agent (" + fileNameStringLower.Replace(ServerAgentInstallerPrefix.ToLower(), "") + ")";
                            DownloadUrlServerAgent = bucketTallanorUrl + slashedFileName;
                        }
                        else if (fileNameStringLower.Contains("macclient.8_"))
                        {
                            // Legacy Mac builds fill only their label and URL; MacClientNumber is
                            // not changed.
                            string downloadVersion = fileNameStringLower.Replace("macclient.8_", "");
                            DownloadNameMacInstallerLegacy = downloadVersion + " for OS X 10.6/10.7/10.8 ";
                            DownloadUrlMacInstallerLegacy = bucketTallanorUrl + slashedFileName;
                        }
                        else if (fileNameStringLower.Contains("macclient.9_"))
                        {
                            // Example: MacClient.9_3.4.dmg becomes macclient.9_3.4, giving version
                            // "3.4", which replaces the posted MacClientNumber.
                            string downloadVersion = fileNameStringLower.Replace("macclient.9_", "");
                            MacClientNumber = downloadVersion;
                            DownloadNameMacInstaller = MacClientNumber + " for OS X 10.9 and above ";
                            DownloadUrlMacInstaller = bucketTallanorUrl + slashedFileName;
                        }
                        else if (fileNameStringLower.Contains("windowspkg"))
                        {
                            // The symbols entry takes its version from CentreStackNumber, not from
                            // the file name.
                            DownloadWindowsSymbolVersion = ReleaseHelpers.CentreStackNumber;
                            DownloadUrlWindowsSymbols = bucketTallanorUrl + slashedFileName;
                        }

                        // Reset on every pass, so the data streamer fields are saved empty.
                        DownloadUrlWinDataStreamer = "";
                        DownloadNameWinDataStreamer = "";
                    }
                }
            }

            ReleaseHelpers.OutputAllLogs();

            #region Cleanup local files
            // Cleanup runs only after a scan and only when the setting reads "true". It happens
            // before the database writes, so the local files are gone even if the save below
            // fails.
            if (isDownloadLinks && ReleaseHelpers.GetConfigSettingLower("DeleteAllLocalFilesAtTheEnd").Equals("true"))
            {
                forceDeleteDirectory(localBuildFolder);
                forceDeleteDirectory(Path.Combine(localDownloadRootFolder, "PDBS"));
            }
            #endregion

            string addedBulleds = "";

            if (PKey == 0)
            {

                // Each line of NewBullets becomes one HTML-decoded bullet. Empty lines, such as
                // one after a trailing newline, are passed on as empty strings.
                List<string> bullets = new List<string>();
                if (NewBullets != "")
                {
                    if (NewBullets.Contains("\n"))
                    {
                        string[] sPieces = NewBullets.Split('\n');
                        for (int i = 0; i < sPieces.Length; i++)
                        {
                            bullets.Add(ReleaseHelpers.HTMDec(sPieces[i]));
                        }
                    }
                    else
                    {
                        bullets.Add(ReleaseHelpers.HTMDec(NewBullets));
                    }
                }

                // ReleaseDate must parse as a date, or Convert.ToDateTime throws here, after
                // cleanup has already run.
                string insertedPkey = ReleaseHistoryDB.AddRelease(BuildNumber, AgentNumber, MacClientNumber, DownloadURL, DownloadText, ReleaseHelpers.HTMDec(Notes), Convert.ToDateTime(ReleaseDate), bullets, 0);

                #region Insert Links, Sizes and Release Info
                if (isDownloadLinks)
                {
                    // The link row is added only after a scan and only when AddRelease returned a
                    // numeric key.
                    if (ReleaseHelpers.IsNumeric(insertedPkey))
                    {
                        ReleaseHistoryDB.AddDownloadLink(
                            Convert.ToInt32(insertedPkey),
                            DownloadUrlUpgradePackage,
                            DownloadNameUpgradePackage,
                            DownloadUrlStandaloneISO,
                            DownloadNameStandaloneISO,
                            DownloadUrlWindowsSymbols,
                            DownloadWindowsSymbolVersion,
                            DownloadUrlWindowsClient,
                            DownloadNameWindowsClient,
                            DownloadUrlWindowsPublisher,
                            DownloadNameWindowsPublisher,
                            DownloadUrlServerAgent,
                            DownloadNameServerAgent,
                            DownloadUrlReserved,
                            DownloadNameReserved,
                            DownloadUrlMacInstallerLegacy,
                            DownloadNameMacInstallerLegacy,
                            DownloadUrlMacInstaller,
                            DownloadNameMacInstaller,
                            DownloadUrlWinDataStreamer,
                            DownloadNameWinDataStreamer,

                            0
                        );
                    }
                }
                #endregion

                // The JSON reply carries the returned key as CreatedPKey, whether or not it is
                // numeric.
                ReleaseHelpers.OutputJson(ReleaseHelpers.Json("CreatedPKey", insertedPkey));
            }
            else
            {
                // Release fields are overwritten first. Bullets are then handled in three passes:
                // add, edit and delete.
                ReleaseHistoryDB.UpdateRelease(PKey, BuildNumber, AgentNumber, MacClientNumber, DownloadURL, DownloadText, ReleaseHelpers.HTMDec(Notes), Convert.ToDateTime(ReleaseDate));

                //sort out new bullets, delete and update
                if (NewBullets != "")
                {
                    if (NewBullets.Contains("\n"))
                    {
                        string[] sPieces = NewBullets.Split('\n');
                        // New lines are stored as given. The 1-based positions of lines that
                        // AddDescription accepted are collected with "~" between them, so the
                        // result is "1~3" when only the second of three fails.
                        for (int i = 0; i < sPieces.Length; i++)
                        {
                            if (ReleaseHistoryDB.AddDescription(PKey, sPieces[i]))
                                ReleaseHelpers.AddValToCSV(ref addedBulleds, (i + 1).ToString(), "~");
                        }
                    }
                    else
                    {
                        if (ReleaseHistoryDB.AddDescription(PKey, NewBullets))
                            addedBulleds = "1";
                    }
                }

                // BulletsToDelete starts from the posted ~-separated IDs. Below, it is extended
                // with IDs whose edited text was submitted empty.
                string BulletsToDelete = ReleaseHelpers.GetFStr("BulletsToDelete");
                string BulletIDS = ReleaseHelpers.GetFStr("BulletIDS");
                if (BulletIDS != "")
                {
                    if (BulletIDS.Contains(","))
                    {
                        // BulletIDS is a comma-separated list. Non-numeric pieces are skipped, and
                        // each numeric ID reads its new text from the Bullet_<id> field.
                        string[] sPieces = BulletIDS.Split(',');
                        foreach (string sPiece in sPieces)
                        {
                            if (ReleaseHelpers.IsNumeric(sPiece))
                            {
                                string newVal = ReleaseHelpers.GetFStr("Bullet_" + sPiece);
                                if (newVal == "")
                                    ReleaseHelpers.AddValToCSV(ref BulletsToDelete, sPiece, "~");
                                else
                                    ReleaseHistoryDB.UpdateDescription(Convert.ToInt32(sPiece), ReleaseHelpers.HTMDec(newVal));
                            }
                        }
                    }
                    else
                    {
                        if (ReleaseHelpers.IsNumeric(BulletIDS))
                        {
                            string newVal = ReleaseHelpers.GetFStr("Bullet_" + BulletIDS);
                            if (newVal == "")
                                ReleaseHelpers.AddValToCSV(ref BulletsToDelete, BulletIDS, "~");
                            else
                                ReleaseHistoryDB.UpdateDescription(Convert.ToInt32(BulletIDS), ReleaseHelpers.HTMDec(newVal));
                        }
                    }
                }

                string bulletsDeleted = "";
                if (BulletsToDelete != "")
                {
                    if (BulletsToDelete.Contains("~"))
                    {
                        // Only numeric pieces are deleted, and only IDs that DeleteDescription
                        // confirms are reported back in BulletsDeleted.
                        string[] sPieces = BulletsToDelete.Split('~');
                        for (int i = 0; i < sPieces.Length; i++)
                        {
                            if (ReleaseHelpers.IsNumeric(sPieces[i]))
                            {
                                if (ReleaseHistoryDB.DeleteDescription(Convert.ToInt32(sPieces[i])))
                                    ReleaseHelpers.AddValToCSV(ref bulletsDeleted, sPieces[i], "~");
                            }
                        }
                    }
                    else
                    {
                        if (ReleaseHistoryDB.DeleteDescription(Convert.ToInt32(BulletsToDelete)))
                            bulletsDeleted = BulletsToDelete;
                    }
                }

                // AddedBullets holds line positions, while BulletsDeleted holds bullet IDs.
                Hashtable json = new Hashtable();
                json.Add("AddedBullets", addedBulleds);
                json.Add("BulletsDeleted", bulletsDeleted);

                ReleaseHelpers.OutputJson(json);
            }
        }

        /// <summary>
        /// Deletes a folder only when DeleteAllLocalFilesAtTheEnd reads "true", ignoring case. It
        /// tries a recursive delete and then a non-recursive one, and each attempt swallows its
        /// failures, so a missing or locked folder never breaks the save.
        /// </summary>
        protected void forceDeleteDirectory(string folderPath)
        {
            string deleteFiles = ReleaseHelpers.GetConfigSetting("DeleteAllLocalFilesAtTheEnd");
            if ("true".Equals(deleteFiles, StringComparison.CurrentCultureIgnoreCase))
            {
                try
                {
                    System.IO.Directory.Delete(folderPath, true);
                }
                catch
                {
                }
                try
                {
                    System.IO.Directory.Delete(folderPath, false);
                }
                catch
                {
                }

            }
        }
    }
}
