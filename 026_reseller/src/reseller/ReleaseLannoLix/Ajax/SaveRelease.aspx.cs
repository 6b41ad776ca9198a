/*
 * Creates or updates a release record from posted form values and replies with JSON. When any of
 * four download fields is blank, the release is treated as coming from a local build. The local
 * build folder is then scanned for installer files, and each one found is mapped to a download URL
 * under the S3 bucket. Shared state lives in static ReleaseHelpers properties: FullVersion and
 * BuildNumber are set first because every path and URL below depends on them. The scan must finish
 * before the optional deletion of the local folder. A PKey of 0 creates a release with its bullets
 * and links. Any other PKey updates that release and adds, edits or deletes its bullet
 * descriptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI; 
 
 
using user;
using reseller.ReleaseLannoLix.Classes; 

namespace reseller.ReleaseLannoLix.Ajax
{
    public partial class SaveRelease : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            /*  Form values:
             Build Number or PKey
             DownloadURL
             DownloadText
             ReleaseDate mm/dd/yy
             AgentNumber
             MacClientNumber
             Notes
             NewBullets, separated by new lines
             */

            string FullBuildValue = ReleaseHelpers.GetFStr("BuildNumber");
            // Passed to Convert.ToDateTime later, which throws if the value cannot be parsed as a
            // date.
            string releaseDate = ReleaseHelpers.GetFStr("ReleaseDate");
            string newBullets = ReleaseHelpers.GetFStr("NewBullets"); 

            // Static, and also read by UploadFolder when it builds its folder path.
            ReleaseHelpers.FullVersion = FullBuildValue;
            // Trace: "8.9.280" gives a BuildNumber of "280".
            ReleaseHelpers.BuildNumber = this.ExtractBuild(FullBuildValue);  
            string StandAloneAgentNumberValue = ReleaseHelpers.GetFStr("AgentNumber");
            string MacClientNumberValue = ReleaseHelpers.GetFStr("MacClientNumber");
            string DownloadURL = ReleaseHelpers.GetFStr("DownloadURL");
            string DownloadText = ReleaseHelpers.GetFStr("DownloadText");
            string Notes = ReleaseHelpers.GetFStr("Notes");
            int PKey = ReleaseHelpers.GetFInt("PKey");
             
            //********************* Copy to and Update Data To the tbl_releaseHistoryDownloadLinks table ****************************//
             
            string UpgradePackage_URL = "";
            string UpgradePackage_Txt = ""; 
            string StandAlone_URL = "";
            string StandAlone_Txt = ""; 
            string WindowsClient1_URL = "";
            string WindowsClient1_Txt = ""; 
            string WindowsClient2_URL = "";
            string WindowsClient2_Txt = ""; 
            string ServerAgent1_URL = "";
            string ServerAgent1_Txt = ""; 
            string ServerAgent2_URL = "";
            string ServerAgent2_Txt = ""; 
            string MacClient1_URL = "";
            string MacClient1_Txt = "";
            string MacClient2_URL = "";
            string MacClient2_Txt = "";
            string MacClient3_URL = "";
            string MacClient3_Txt = "";
            string WindowsPackage_URL = "";
            string WindowsPackage_Txt = ""; 
            string LocalDownloadRootFolder = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder");
            string BuildNumPrefixForFileName = ""; 
            bool isLocalRelease = false;
            // A blank value in any one of the four fields is enough to switch to the local-build
            // path. Any blank DownloadURL or DownloadText is then filled from the files found.
            if (StandAloneAgentNumberValue == "" || MacClientNumberValue == "" || DownloadURL == "" || DownloadText == "") 
            { 
                #region Local Download Folder Files Handling
                //This is a release from the build tool rather than from the release box in the portal.
                //The files are looked up in the local build folder and linked to their location in the S3 bucket.
                string downloadSubFolderName = ReleaseHelpers.GetConfigSetting("DownloadSubFolderName");
                BuildNumPrefixForFileName = ReleaseHelpers.GetConfigSetting("GcBuildFileNames_MainInstallerNamePrefix");
                isLocalRelease = true;

                string downloadSiteNode = ReleaseHelpers.GetConfigSetting("AwsBucketName");
                // The bucket name and the subfolder name are joined with "/" after the S3 host.
                string awsS3DownloadURL = ReleaseHelpers.JoinPath(new string[] { "https://s3.amazonaws.com", downloadSiteNode, downloadSubFolderName }, "/");

                // Expected layout:
                // <LocalDownloadRootFolder>/<FullVersion>/<DownloadSubFolderName>.
                string fullBuildFolderPath = Path.Combine(LocalDownloadRootFolder, ReleaseHelpers.FullVersion, downloadSubFolderName);
                if (Directory.Exists(fullBuildFolderPath))
                {
                    string[] upgradeFiles = Directory.GetFiles(fullBuildFolderPath);
                    foreach (string file in upgradeFiles)
                    {
                        string fName = Path.GetFileName(file);
                        //upgrade8_9_280.zip
                        if (fName.ToLower().Contains("upgrade" + ReleaseHelpers.BuildNumber + ".zip"))
                        {
                            UpgradePackage_Txt = "Upgrade Package";
                            UpgradePackage_URL = ReleaseHelpers.JoinPath(new string[] { awsS3DownloadURL, fName }, "/");
                            break;
                        }
                    }
                }

                string fullZipFolderPath = Path.Combine(fullBuildFolderPath, "zip");
                if (Directory.Exists(fullZipFolderPath))
                {
                    string[] upgradeFiles = Directory.GetFiles(fullZipFolderPath);
                    foreach (string file in upgradeFiles)
                    {
                        string fName = Path.GetFileName(file);
                        // With an empty prefix this loop matches nothing, so DownloadURL and
                        // DownloadText keep their posted values.
                        if (BuildNumPrefixForFileName != "" && fName.ToLower().Contains(BuildNumPrefixForFileName.ToLower()))
                        {
                            FileInfo zipFileInfo = new FileInfo(file);
                            // Converts the size from bytes to KB and formats it with up to two
                            // decimals. Trace: 2500 bytes gives 2.44140625, shown as "Installation
                            // GUI Tool (2.44KB)".
                            decimal fileSize = Convert.ToDecimal(zipFileInfo.Length);
                            fileSize = fileSize / 1024;
                            DownloadText = "Installation GUI Tool (" + fileSize.ToString("0.##") + "KB)";
                            DownloadURL = ReleaseHelpers.JoinPath(new string[] { awsS3DownloadURL, "zip", fName }, "/");
                            break;
                        }
                    }
                }

                // Per-build subfolder, for example .../280. Its files get URLs under the matching
                // S3 path from the next line.
                string fullEachTypeBuildNumberP = Path.Combine(fullBuildFolderPath, ReleaseHelpers.BuildNumber);

                string awsS3DownloadURL2 = ReleaseHelpers.JoinPath(new string[] { awsS3DownloadURL, ReleaseHelpers.BuildNumber }, "/");

                if (Directory.Exists(fullEachTypeBuildNumberP))
                {
                    string[] releaseFiles = Directory.GetFiles(fullEachTypeBuildNumberP);
                    int foundNumber = 0;
                    foreach (string file in releaseFiles)
                    {
                        string fName = Path.GetFileName(file);
                        // The branches are tested in order, so each file lands in at most one
                        // category.
                        if (fName.ToLower().Contains("wclientinstaller_"))
                        {
                            WindowsClient2_Txt = "Windows Installer (" + ReleaseHelpers.WindowsClientNumber + ")"; //WClientInstaller_8_9_323_44687.exe
                            WindowsClient2_URL = ReleaseHelpers.JoinPath(new string[] { awsS3DownloadURL2, fName }, "/");

                            // The single client installer fills both Windows client slots.
                            WindowsClient1_Txt = WindowsClient2_Txt;
                            WindowsClient1_URL = WindowsClient2_URL;
                            foundNumber++;
                        }
                        else if (fName.ToLower().Contains("sagentinstaller_"))
                        {
                            ServerAgent1_Txt = "Windows Installer (" + ReleaseHelpers.WindowsClientNumber + ")"; //SAgentInstaller_8_9_323_44687.exe
                            ServerAgent1_URL = ReleaseHelpers.JoinPath(new string[] { awsS3DownloadURL2, fName }, "/");

                            // Likewise, the one server agent installer fills both agent slots.
                            ServerAgent2_Txt = ServerAgent1_Txt;
                            ServerAgent2_URL = ServerAgent1_URL;
                            foundNumber++;
                        }
                        else if (fName.ToLower().Contains("macclient.8_"))
                        {
                            //MACCLIENT.8_9_226.dmg
                            ReleaseHelpers.MacClientNumber1 = fName.ToLower().Replace("macclient.8_", "").Replace(".dmg", "");
                            string LegacyText = ReleaseHelpers.GetConfigSetting("MacClientLegacyLinkText").Trim(); 
                            MacClient1_Txt = ReleaseHelpers.MacClientNumber1 + " " +LegacyText+ " ";
                            MacClient1_URL = ReleaseHelpers.JoinPath(new string[] { awsS3DownloadURL2, fName }, "/");
                            foundNumber++;
                        }
                        else if (fName.ToLower().Contains("macclient.9_"))
                        {
                            //MACCLIENT.9_0_226.dmg
                            ReleaseHelpers.MacClientNumber2 = fName.ToLower().Replace("macclient.9_", "").Replace(".dmg", "");
                            string CurrentText = ReleaseHelpers.GetConfigSetting("MacClientCurrentLinkText").Trim();
                            MacClient2_Txt = ReleaseHelpers.MacClientNumber2 + " " + CurrentText + " ";
                            MacClient2_URL = ReleaseHelpers.JoinPath(new string[] { awsS3DownloadURL2, fName }, "/");
                            foundNumber++;
                        }
                        else if (fName.ToLower().Contains("windowspkg.zip"))
                        {
                            // The text is the Windows client number, not a descriptive label.
                            WindowsPackage_Txt = ReleaseHelpers.WindowsClientNumber;
                            WindowsPackage_URL = ReleaseHelpers.JoinPath(new string[] { awsS3DownloadURL2, fName }, "/");
                            foundNumber++;
                        }
                        else if (fName.ToLower().Contains(BuildNumPrefixForFileName.ToLower()))
                        {
                            FileInfo zipFileInfo = new FileInfo(file);
                            decimal fileSize = Convert.ToDecimal(zipFileInfo.Length);
                            fileSize = fileSize / 1024;
                            DownloadText = "Installation GUI Tool (" + fileSize.ToString("0.##") + "KB)";

                            DownloadURL = ReleaseHelpers.JoinPath(new string[] { awsS3DownloadURL2, fName }, "/"); 
                            foundNumber++;
                        }

                        // The third Mac slot is reset on every pass and is never filled by this
                        // scan.
                        MacClient3_Txt = ""; MacClient3_URL = "";
                        // Stops after six matches. The count is of matches, not of distinct kinds,
                        // so two files of one kind both count.
                        if (foundNumber >= 6) break;
                    }
                }

                #endregion
            }
             
            // Written before the optional deletion below. Any failure to write the log is
            // swallowed and does not stop the save.
            try
            {
                //Write log data to txt file and save to the release folder root.
                if (ReleaseHelpers.ReleaseLog != null && ReleaseHelpers.ReleaseLog.Count > 0)
                {
                    // Trace: FullVersion "8.9.280" gives release_log_8_9_280.txt in the download
                    // root.
                    string fullLogFilePath = Path.Combine(ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder"), "release_log_" + ReleaseHelpers.FullVersion.Replace(".", "_") + ".txt");
                    using (StreamWriter sw = new StreamWriter(fullLogFilePath))
                    {
                        foreach (KeyValuePair<string, string> kvp in ReleaseHelpers.ReleaseLog)
                        {
                            sw.WriteLine(string.Format("{0}: {1}", kvp.Key, kvp.Value));
                        }
                    }
                }
            }
            catch { }

            #region Delete the local generated files
            
            // Runs only after the scan, whose results are already held in local variables. The
            // config value is compared in lowercase, so "True" also enables it.
            if (ReleaseHelpers.GetConfigSettingLower("DeleteAllLocalFilesAtTheEnd").Equals("true"))
            {
                forceDeleteDirectory(ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder"));
            }
            
            #endregion

            // A PKey of 0, or a missing PKey if GetFInt yields 0, means create a new release.
            if (PKey == 0)
            {
                List<string> bullets = new List<string>();

                //multiple bullets allowed for the new release based on \n to seprate new line
                if (newBullets != "")
                {
                    if (newBullets.Contains("\n"))
                    {
                        // Each line becomes one bullet after passing through HTMDec.
                        string[] split = newBullets.Split(new Char[] { '\n' });
                        for (int i = 0; i < split.Length; i++)
                        {
                            bullets.Add(ReleaseHelpers.HTMDec(split[i]));
                        } 
                    }
                    else
                    {
                        bullets.Add(ReleaseHelpers.HTMDec(newBullets));
                    }
                }

               
                // Stores the derived ReleaseHelpers version numbers rather than the raw
                // AgentNumber and MacClientNumber fields. AddRelease returns the new key as a
                // string.
                string createRelasePKey = ReleaseHistoryDB.AddRelease(ReleaseHelpers.FullVersion,ReleaseHelpers.WindowsClientNumber,ReleaseHelpers.MacClientNumber2, DownloadURL, DownloadText, ReleaseHelpers.HTMDec(Notes), Convert.ToDateTime(releaseDate), bullets, 0);

                // Links are added only for local-build releases and only when the returned key is
                // numeric, so a failed insert gets no links.
                if (isLocalRelease && ReleaseHelpers.IsNumeric(createRelasePKey))
                {
                    // WindowsPackage fills the slot that SaveLinks uses for the auto-upgrade pair.
                    ReleaseHistoryDB.AddDownloadLink(Convert.ToInt32(createRelasePKey), UpgradePackage_URL, UpgradePackage_Txt,
                                            StandAlone_URL, StandAlone_Txt, WindowsPackage_URL, WindowsPackage_Txt,
                                            WindowsClient1_URL, WindowsClient1_Txt, WindowsClient2_URL, WindowsClient2_Txt,
                                            ServerAgent1_URL, ServerAgent1_Txt, ServerAgent2_URL, ServerAgent2_Txt,
                                            MacClient1_URL, MacClient1_Txt, MacClient2_URL, MacClient2_Txt, MacClient3_URL, MacClient3_Txt, 0);
                }
                

                ReleaseHelpers.OutputJson(ReleaseHelpers.Json("CreatedPKey", createRelasePKey));
            }
            else
            {
                // Unlike creation, the update stores the posted form values as given.
                ReleaseHistoryDB.UpdateRelease(PKey, FullBuildValue, StandAloneAgentNumberValue, MacClientNumberValue, DownloadURL, DownloadText, ReleaseHelpers.HTMDec(Notes), Convert.ToDateTime(releaseDate));

                string bulletsBack = "";

                // multiple bullets allowed for the new release based on \n to separate new lines
                if (newBullets != "")
                {
                    if (newBullets.Contains("\n"))
                    {
                        string[] split = newBullets.Split(new Char[] { '\n' });
                        for (int i = 0; i < split.Length; i++)
                        {
                            // bulletsBack gets the 1-based position of each line that
                            // AddDescription accepted, joined with "~".
                            if (ReleaseHistoryDB.AddDescription(PKey, split[i]))
                                ReleaseHelpers.AddValToCSV(ref bulletsBack, (i + 1).ToString(), "~");
                        }
                    }
                    else
                    {
                        if (ReleaseHistoryDB.AddDescription(PKey, newBullets))
                            bulletsBack = "1";
                    }
                }

                // Ids already marked for deletion by the client. Edited bullets left blank are
                // appended to this list below.
                string ToDelete = ReleaseHelpers.GetFStr("BulletsToDelete"); 
                string bulletIds = ReleaseHelpers.GetFStr("BulletIDS");
                if (bulletIds != "")
                {
                    if (bulletIds.Contains(","))
                    {
                        string[] split = bulletIds.Split(new Char[] { ',' });
                        foreach (string s in split)
                        {
                            // Non-numeric entries in BulletIDS are skipped.
                            if (ReleaseHelpers.IsNumeric(s))
                            {
                                var v = ReleaseHelpers.GetFStr("Bullet_" + s);
                                // A blank Bullet_<id> field deletes that bullet instead of saving
                                // empty text.
                                if (v == "") 
                                    ReleaseHelpers.AddValToCSV(ref ToDelete, s, "~");
                                else
                                    ReleaseHistoryDB.UpdateDescription(Convert.ToInt32(s), ReleaseHelpers.HTMDec(v));
                                  
                            } 
                        }
                    }
                    else
                    {
                        if (ReleaseHelpers.IsNumeric(bulletIds))
                        {
                            var v = ReleaseHelpers.GetFStr("Bullet_" + bulletIds);
                            if (v == "")
                                ReleaseHelpers.AddValToCSV(ref ToDelete, bulletIds, "~");
                            else
                                ReleaseHistoryDB.UpdateDescription(Convert.ToInt32(bulletIds), ReleaseHelpers.HTMDec(v));
                            
                        } 
                    }
                }
                 
                string deBack = "";

                // multiple bullets allowed for the new release based on ~ to separate new lines
                if (ToDelete != "")
                {
                    if (ToDelete.Contains("~"))
                    {
                        string[] split = ToDelete.Split(new Char[] { '~' });
                        for (int i = 0; i < split.Length; i++)
                        {
                            // Each "~"-separated id is deleted only if numeric. The ids that
                            // DeleteDescription accepts are echoed back in deBack.
                            if (ReleaseHelpers.IsNumeric(split[i]))
                            {
                                if (ReleaseHistoryDB.DeleteDescription(Convert.ToInt32(split[i])))
                                    ReleaseHelpers.AddValToCSV(ref deBack, split[i], "~");
                            } 
                        }
                    }
                    else
                    {
                        // The single-id branch passes the value straight to Convert.ToInt32, which
                        // throws a FormatException on non-numeric text.
                        if (ReleaseHistoryDB.DeleteDescription(Convert.ToInt32(ToDelete)))
                            deBack = ToDelete;                         
                    }
                }
                // Reports which new bullet positions were added and which ids were deleted, so the
                // client can update its list.
                var outparam = new Hashtable();
                outparam.Add("AddedBullets", bulletsBack);
                outparam.Add("BulletsDeleted", deBack);

                ReleaseHelpers.OutputJson(outparam);   
            }
        }

        /// <summary>
        /// Skipped whenever TestModeUrl is set. Every error is swallowed.
        /// </summary>
        protected void forceDeleteDirectory(string folderPath)
        {
            string testModeUrl = ReleaseHelpers.GetConfigSetting("TestModeUrl");

            if (string.IsNullOrEmpty(testModeUrl))
            {
                try
                {
                    Directory.Delete(folderPath, true);
                }
                catch { }

                try
                {
                    // A non-recursive Directory.Delete succeeds only on an empty folder, so this
                    // removes a folder the recursive call emptied but failed to delete.
                    Directory.Delete(folderPath, false);
                }
                catch { }
            }
           
        }

        /// <summary>
        /// Returns the third dot-separated part, or "" when there is no dot or fewer than three
        /// parts. Trace: "8.9" gives "". A null csVersion throws.
        /// </summary>
        protected string ExtractBuild(string csVersion)
        {
            string build = "";
            if (csVersion.Contains("."))
            {
                string[] split = csVersion.Split(new Char[] { '.' });
                if (split.Length >= 3)
                {
                    build = split[2];
                }
            }
            return build;
        }
    }
}
