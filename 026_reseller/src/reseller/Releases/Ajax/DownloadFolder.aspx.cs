/*
 * Gathers every file a release needs for the build number given in query parameter v, then starts
 * downloading them into a local folder tree. Page_Load builds a list of entries of URL, local path
 * and subfolder in stages: links scraped from each partner folder's build listing, two unsigned
 * installers, a PDB zip, and branded Windows client files. GetFileDownloadLinks and
 * ScrapeWebpageHrefs find the links, and CheckAppDataSubDirectoryExists creates the target
 * folders. The tallanor links must be scanned before the branded client stage, because they set
 * the client version numbers that stage uses. Each download runs asynchronously and reports into
 * the shared ReleaseHelpers.DownloadProg dictionary, keyed by subfolder plus file name, which a
 * separate progress page polls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace reseller.Releases.Ajax
{
    public class DownloadFolder : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            string downloadRootUrl = ReleaseHelpers.GetConfigSetting("DownloadRootUrl");
            string brandedWCRootUrl = ReleaseHelpers.GetConfigSetting("DownloadBrandedWCRootUrl");
            string[] downloadFolders = { };
            string[] brandedWinSubFolders;

            // Only the value "true", compared case-insensitively through the lowered setting,
            // turns on skipping files already on disk; any other value leaves _skipIfExists false.
            if (ReleaseHelpers.GetConfigSettingLower("SkipDownloadIfFileExistsInLocalDownloadRootFolder").Equals("true"))
            {
                _skipIfExists = true;
            }

            string csNumber = ReleaseHelpers.GetQStr("v");
            // The build number becomes a folder name under the local root, so a value with path
            // separators or other invalid file name characters, or made only of dots and spaces,
            // is rejected before it reaches Path.Combine.
            if (!IsSingleFolderName(csNumber))
            {
                ReleaseHelpers.LogEvent("[DownloadFolder]ERROR: The supplied build number is not a valid folder name.");
                Response.Write("<div class=\"progHeader\">ERROR: The supplied build number is not a valid folder name.</div>");
                ReleaseHelpers.OutputAllLogs();
                // Response.End ends the request here, so none of the folder creation or
                // downloading below runs for a bad value.
                Response.End();
            }
            // Assigned before the first call to CheckAppDataSubDirectoryExists, which builds the
            // per-version folders from this value.
            ReleaseHelpers.CentreStackNumber = csNumber;
            string csBuildNumber = ExtractBuild(csNumber);
            ReleaseHelpers.BuildNumber = csBuildNumber;

            //will contain urls & filepaths to download
            List<string[]> downloadFiles = new List<string[]>();

            //== PART 1: get links from gcbuilds site ==
            downloadFolders = ReleaseHelpers.GetConfigSetting("PartnerFolders").Split(';');
            // PartnerFolders is semicolon-separated; blank entries left by doubled or trailing
            // semicolons are skipped below.
            foreach (var df in downloadFolders)
            {
                if (df.Trim() != "")
                {
                    // Each partner folder gets its own per-version subfolder, and every file from
                    // that folder's build listing is saved there under its URL file name.
                    string downloadFolderPath = CheckAppDataSubDirectoryExists(df, false);
                    List<string> upgradeDLGL = GetFileDownloadLinks(downloadRootUrl, df);

                    foreach (var d in upgradeDLGL)
                    {
                        string downloadFilePath = downloadFolderPath + Path.GetFileName(d);
                        // The third element, the folder name, becomes the prefix of the progress
                        // key reported for this file.
                        downloadFiles.Add(new string[] { d, downloadFilePath, df });
                  
                        //get client/server build numbers. important for upload to S3
                        if (df.ToLower() == "tallanor")
                        {
                            // Only the tallanor links set the client and server version numbers;
                            // part 3 builds its client URLs from WindowsClientNumber, so it relies
                            // on this running first.
                            ExtractClientVersionsFromURL(d);
                        }
                    }
                }
            }

            //== PART 1B: get unsigned installers. Hard coded ==
            string CSInstallerPrefix = ReleaseHelpers.GetConfigSetting("CSInstallerPrefix");
            string CSConInstallerPrefix = ReleaseHelpers.GetConfigSetting("CSConInstallerPrefix");

            string unsignedFolderPath = CheckAppDataSubDirectoryExists(Path.Combine("tallanor", "unsigned"), false);
            downloadFiles.Add(new string[] { downloadRootUrl + "/builds/tallanor/install/" + CSConInstallerPrefix + ".exe", unsignedFolderPath + CSConInstallerPrefix + ReleaseHelpers.CentreStackNumber + ".exe", "tallanor\\unsigned" });
            downloadFiles.Add(new string[] { downloadRootUrl + "/builds/tallanor/install/" + CSInstallerPrefix + ".exe", unsignedFolderPath + CSInstallerPrefix + ReleaseHelpers.CentreStackNumber + ".exe", "tallanor\\unsigned" });
          
            //== PART 2: get PDB per build number from static url ==
            //pdb file name carries the last two parts of the version, e.g. 9.3.10.803 -> gcpdb10.803.zip
            string gcPDBFile = "gcpdb.zip";
            // A build number with fewer than four dot-separated parts keeps the plain gcpdb.zip
            // name.
            if (ReleaseHelpers.CentreStackNumber.Contains("."))
            {
                var csnArray = ReleaseHelpers.CentreStackNumber.Split('.');
                if (csnArray.Length >= 4)
                {
                    gcPDBFile = "gcpdb" + csnArray[2] + "." + csnArray[3] + ".zip";
                }
            }

            // PDBs go to a folder directly under the root, not under the version folders, so zips
            // from different builds share one folder.
            string pdbFolderPath = CheckAppDataSubDirectoryExists(@"PDBS", true);
            downloadFiles.Add(new string[] { downloadRootUrl + "/builds/pdbs/" + gcPDBFile, pdbFolderPath + gcPDBFile, @"pdbs\" });

            //== PART 3: windows client setup/pdb files ==
            //WindowsClientReleases folder is always created
            CheckAppDataSubDirectoryExists(@"WindowsClientReleases", false);
            brandedWinSubFolders = new string[0];
            // The setting is semicolon-separated; appending ";pdbs" makes the loop below also scan
            // the branded pdbs listing.
            string brandedWinClientFolders = ReleaseHelpers.GetConfigSetting("BrandedWindowsClientFolders");
            //make sure the pdbs dir is in BrandedWindowsClientFolders
            if (!brandedWinClientFolders.ToLower().Contains(";pdbs"))
            {
                brandedWinClientFolders += ";pdbs";
            }
            // After the append above the string always contains a semicolon, so the split always
            // runs.
            if (brandedWinClientFolders.Contains(";"))
            {
                brandedWinSubFolders = brandedWinClientFolders.Split(';');
                foreach (string brWin in brandedWinSubFolders)
                {
                    if (brWin.Trim() != "")
                    {
                        string brWinClientVirtualPath = Path.Combine("WindowsClientReleases", brWin);
                        //0: custom url 1: file/virtual path 2: relative virtual directory
                        string brWCVer = brWin + "/" + ReleaseHelpers.WindowsClientNumber;

                        string destPath = CheckAppDataSubDirectoryExists(brWinClientVirtualPath, false);

                        // Lists only files, with folder links skipped, under
                        // brandedWCRootUrl/builds/folder/WindowsClientNumber, the version that
                        // ExtractClientVersionsFromURL set during part 1.
                        List<string> brWinClientPaths = ScrapeWebpageHrefs(brandedWCRootUrl, brandedWCRootUrl + "/builds/" + brWCVer, true);

                        // An empty listing only prints a warning; the link count check further
                        // down decides whether to stop.
                        if (brWinClientPaths.Count == 0)
                        {
                            Response.Write("<div class=\"progHeader\">NON-FATAL ERROR: Could not find PDB for windows client. Please upload it manually to amazon, or run the wizard again. Continuing anyway.</div>");
                        }

                        string[] winClientNumberVals = new string[] { "NA" };
                        // If WindowsClientNumber was never set, Split throws and the placeholder
                        // stays, so winClientBuildNumber below remains empty.
                        try
                        {
                            winClientNumberVals = ReleaseHelpers.WindowsClientNumber.Split('.');
                        }
                        catch { }
                        
                        foreach (string brWC in brWinClientPaths)
                        {
                            string downloadFilePath = "";

                            string winClientBuildNumber = "";
                            // For a client number such as 1.2.345, the third part, 345, is the
                            // build used in the fallback PDB match.
                            if (winClientNumberVals.Length >= 3)
                            {
                                winClientBuildNumber = winClientNumberVals[2];
                            }

                            // In the pdbs listing, a link gets a path in the shared PDB folder
                            // when its name matches the server build number or, failing that, the
                            // Windows client build number.
                            if (brWin.ToLower() == "pdbs")
                            {
                                if (brWC.Contains("gcpdb" + ReleaseHelpers.BuildNumber + "."))
                                {
                                    downloadFilePath = pdbFolderPath + Path.GetFileName(brWC);
                                }
                                //use existing as fallback
                                else if (brWC.Contains("pdb" + winClientBuildNumber + "."))
                                {
                                    downloadFilePath = pdbFolderPath + Path.GetFileName(brWC);
                                }
                            }
                            else
                            {
                                // Every file listed in the other branded folders is kept and saved
                                // in its per-version folder.
                                downloadFilePath = destPath + Path.GetFileName(brWC);
                            }
                          
                            downloadFiles.Add(new string[] { brWC, downloadFilePath, brWinClientVirtualPath });
                        }
                    }
                }
            }
           
            // Counts entries whose URL ends in .exe, .dmg or .zip, ignoring case. The two unsigned
            // installers and the PDB zip always count, so at least six more must come from scraped
            // links to reach nine.
            int executableFounds = 0;
            foreach (string[] dlink in downloadFiles)
            {
                if (dlink.Length >= 3)
                {
                    if ((dlink[0].ToLower().EndsWith(".exe") || dlink[0].ToLower().EndsWith(".dmg")) || dlink[0].ToLower().EndsWith(".zip"))
                    {
                        executableFounds++;
                    }
                }
            }
            // With fewer than nine such links the request ends here, before any download has been
            // started.
            if (executableFounds < 9)
            {
                ReleaseHelpers.LogEvent("[DownloadFolder]ERROR: Could not find all download links with the supplied build number.");
                Response.Write("<div class=\"progHeader\">ERROR: Could not find all download links with the supplied build number.</div>");
                ReleaseHelpers.OutputAllLogs();
                Response.End();
            }

            //finally start downloading
            foreach (string[] dlink in downloadFiles)
            {
                if (dlink.Length >= 3)
                {
                    // Links ending in .config are listed but not downloaded; this check is
                    // case-sensitive.
                    if (!dlink[0].EndsWith(".config"))
                    {
                        // Each call starts an asynchronous download and returns at once, so
                        // Page_Load finishes without waiting and completion shows only in
                        // DownloadProg.
                        DownloadData(dlink[0], dlink[1], dlink[2]);
                    }
                }
            }
        }

        /// <summary>
        /// Builds and creates the target folder and returns it with a trailing separator, so
        /// callers append a file name directly. addToRoot true gives root/sub/; false gives
        /// root/version/version/sub/.
        /// </summary>
        protected string CheckAppDataSubDirectoryExists(string subFolderName, bool addToRoot)
        {
            string rootFolder = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder");
            string destinationFilePath = "";
            if (addToRoot)
            {
                destinationFilePath = Path.Combine(rootFolder, subFolderName) + Path.DirectorySeparatorChar;
            }
            else
            {
                // Reads the CentreStackNumber that Page_Load assigns before its first call here.
                destinationFilePath = Path.Combine(rootFolder, ReleaseHelpers.CentreStackNumber, ReleaseHelpers.CentreStackNumber, subFolderName) + Path.DirectorySeparatorChar;
            }

            if (!Directory.Exists(destinationFilePath))
            {
                // CreateDirectory also creates any missing parent folders, so the whole
                // version/version/sub chain appears in one call.
                Directory.CreateDirectory(destinationFilePath);
            }

            return destinationFilePath;
        }

        /// <summary>
        /// Finds the first href in a folder listing that contains build, BuildNumber and a dot
        /// (build10. for build number 10) and treats it as the build's folder. It then returns the
        /// file links listed inside that folder. The listing is scanned with folder links included,
        /// and the match ignores the href's case. If nothing matches, or the scrape fails, an empty
        /// list comes back.
        /// </summary>
        protected List<string> GetFileDownloadLinks(string rootUrl, string folderName)
        {
            string buildStr = "build" + ReleaseHelpers.BuildNumber + ".";
            List<string> hrefs = ScrapeWebpageHrefs(rootUrl, rootUrl + "/builds/" + folderName + "/", false);

            string buildMatch = "";
            foreach (var h in hrefs)
            {
                if (h.ToLower().Contains(buildStr))
                {
                    //PD: need this to find pdb
                    try
                    {
                        if (ReleaseHelpers.GCBuildFolder == "")
                        {
                            // Turns both slash kinds into ~ and trims them, so
                            // "/builds/tallanor/build10.803/" splits to end in "build10.803". It
                            // is stored only while GCBuildFolder is still empty, so later matches
                            // don't replace it.
                            string[] gcBuildArray = h.Replace("/", "~").Replace(@"\", "~").Trim().Trim('~').Split('~');
                            ReleaseHelpers.GCBuildFolder = gcBuildArray[gcBuildArray.Length - 1];
                        }
                    }
                    catch { }
                    // The break keeps only the first matching href.
                    buildMatch = h;
                    break;
                }
            }

            List<string> downloadHrefs = new List<string>();
            if (buildMatch != "")
            {
                downloadHrefs = ScrapeWebpageHrefs(rootUrl, buildMatch, true);
            }

            return downloadHrefs;
        }

        /// <summary>
        /// Sets the version fields from an installer link by taking the text after a known prefix.
        /// The checks run in order and stop at the first match: server agent, Windows client, then
        /// the two Mac client prefixes. Each later matching link overwrites the server and Windows
        /// client numbers, while each Mac number keeps the first value found. An empty
        /// ServerAgentInstallerPrefix setting matches every URL, because Contains with an empty
        /// string is true.
        /// </summary>
        protected void ExtractClientVersionsFromURL(string downloadUrl)
        {
            string winClientPrefix = ReleaseHelpers.GetConfigSetting("WindowsClientInstallerPrefix");
            string serverAgentPrefix = ReleaseHelpers.GetConfigSetting("ServerAgentInstallerPrefix");
            if (downloadUrl.Contains(serverAgentPrefix))
            {
                ReleaseHelpers.ServerAgentNumber = ExtractVersion(serverAgentPrefix, downloadUrl, ".exe");
            }
            else if (downloadUrl.Contains(winClientPrefix))
            {
                ReleaseHelpers.WindowsClientNumber = ExtractVersion(winClientPrefix, downloadUrl, ".exe");
            }
            else if (downloadUrl.Contains("MacClient.8_"))
            {
                if (ReleaseHelpers.MacClientNumber1 == "")
                    ReleaseHelpers.MacClientNumber1 = ExtractVersion("MacClient.8_", downloadUrl, ".dmg");
            }
            else if (downloadUrl.Contains("MacClient.9_"))
            {
                if (ReleaseHelpers.MacClientNumber2 == "")
                    ReleaseHelpers.MacClientNumber2 = ExtractVersion("MacClient.9_", downloadUrl, ".dmg");
            }
        }

        /// <summary>
        /// Returns everything after the first occurrence of the prefix, with every occurrence of
        /// the extension removed; prefix Setup_ on .../Setup_1.2.3.exe gives 1.2.3. Callers check
        /// that the URL contains the prefix first.
        /// </summary>
        protected string ExtractVersion(string fileNamePrefix, string url, string extension)
        {
            int si = url.IndexOf(fileNamePrefix) + fileNamePrefix.Length;
            return url.Substring(si).Replace(extension, "");
        }

        protected string ExtractBuild(string csVersion)
        {
            string csBuildNumber = "";
            if (csVersion.Contains("."))
            {   //9.3.10.803
                var csnArray = csVersion.Split('.');
                if (csnArray.Length >= 3)
                {
                    csBuildNumber = csnArray[2];
                }
            }
            return csBuildNumber;
        }

        /// <summary>
        /// Downloads a page and returns the href values that the regex finds, where a double-quoted
        /// href directly closes an a tag with no other attributes. Each value is made absolute
        /// against rootUrl. Hrefs starting with a slash are appended to rootUrl as they are, and
        /// others get a slash in between, so relative links resolve against the root rather than
        /// the page. With skipFolders true, hrefs ending in a slash are dropped. Failures are
        /// logged and return what was collected so far, which is empty if the page could not be
        /// fetched.
        /// </summary>
        protected List<string> ScrapeWebpageHrefs(string rootUrl, string pageUrl, bool skipFolders)
        {
            var extractor = new List<string>();

            try
            {
                WebClient wcLog = new WebClient();
                string urlDataLog = wcLog.DownloadString(pageUrl);
                Regex extractorUpgrade = new Regex("<a href=\"(.*?)\">", RegexOptions.IgnoreCase);
                MatchCollection matchesUpgrade = extractorUpgrade.Matches(urlDataLog);

                foreach (Match match in matchesUpgrade)
                {
                    string href = match.Groups[1].ToString();
                    bool contains = true;
                    if (skipFolders)
                        contains = !href.EndsWith("/");

                    if ((href != "") & (contains))
                    {
                        if (href.StartsWith("/"))
                        {
                            string adjHref = rootUrl + href;
                            extractor.Add(adjHref);
                            ReleaseHelpers.LogEvent("[DownloadFolder]ScrapeWebpageHrefs1: Add: " + adjHref);
                        }
                        else //for example the schematics url returns just the file
                        {
                            string adjHref = rootUrl + "/" + href;
                            extractor.Add(adjHref);
                            ReleaseHelpers.LogEvent("[DownloadFolder]ScrapeWebpageHrefs2: Add: " + adjHref);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                ReleaseHelpers.LogEvent("[DownloadFolder]ScrapeWebpageHrefs: " + pageUrl + ": " + ex.Message);
            }

            return extractor;
        }

        /// <summary>
        /// Starts one file download, or marks it done at once when skipping is on and the file
        /// already exists. A non-empty TestModeUrl setting replaces every download URL, which also
        /// changes the file name used in the progress key. The URL and subfolder go into the
        /// client's Headers collection because the static callbacks receive only the client and
        /// read them back to build the same subfolder/filename key.
        /// </summary>
        protected void DownloadData(string downloadUrl, string destinationFilePath, string destinationSubfolderName)
        {
            string testDownloadUrl = ReleaseHelpers.GetConfigSetting("TestModeUrl");
            if (!String.IsNullOrEmpty(testDownloadUrl))
            {
                downloadUrl = testDownloadUrl;
            }

            using (var client = new WebClient())
            {
                try
                {
                    //PD: new: if file exists, skip download
                    if (_skipIfExists && System.IO.File.Exists(destinationFilePath))
                    {
                        var fnkey = destinationSubfolderName + "/" + Path.GetFileName(downloadUrl);
                        // An existing file is recorded as success directly, so the progress page
                        // sees it complete without any callback.
                        ReleaseHelpers.DownloadProg.AddOrUpdate(fnkey, "success", (k, v) => "success");
                        ReleaseHelpers.LogEvent("[DownloadFolder]DownloadProgressCallback: fnkey: " + fnkey + " progress: " + "success");
                    }
                    else
                    {
                        client.Headers.Add("downloadUrl", downloadUrl);
                        client.Headers.Add("destinationSubfolderName", destinationSubfolderName);
                        client.DownloadProgressChanged += DownloadProgressCallback;
                        client.DownloadFileCompleted += DownloadCompletedCallback;
                        ReleaseHelpers.LogEvent("[DownloadFolder]DownloadData: downloadUrl: " + downloadUrl);
                        ReleaseHelpers.LogEvent("[DownloadFolder]DownloadData: destinationFilePath: " + destinationFilePath);
                        ReleaseHelpers.LogEvent("[DownloadFolder]DownloadData: destinationSubfolderName: " + destinationSubfolderName);
                        // Returns before the transfer finishes; errors during the transfer reach
                        // DownloadCompletedCallback, and only errors from starting it land in the
                        // catch below.
                        client.DownloadFileAsync(new Uri(downloadUrl), destinationFilePath);
                    }
                }
                catch (Exception e)
                {
                    ReleaseHelpers.LogEvent("[DownloadFolder]DownloadData: catch: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Set per page instance: it starts false, and Page_Load sets it from configuration before
        /// any DownloadData call.
        /// </summary>
        private bool _skipIfExists = false;

        /// <summary>
        /// Accepts null or empty. Otherwise it rejects any invalid file name character, which on
        /// Windows includes both slash kinds. It also rejects a value made only of dots and
        /// whitespace, such as ".." or ". ".
        /// </summary>
        private static bool IsSingleFolderName(string value)
        {
            if (String.IsNullOrEmpty(value))
                return true;
            if (value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;
            return value.Trim().Trim('.').Trim() != "";
        }

        /// <summary>
        /// Runs on each progress event and writes the percent string from TransferProgress into
        /// DownloadProg under the same subfolder/filename key that DownloadData and the completion
        /// callback use. DownloadProg is initialised if it is missing, so the update has somewhere
        /// to go. Any exception is logged and swallowed.
        /// </summary>
        private static void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs e)
        {
            string downloadUrl = "";
            string destinationSubfolderName = "";
            try
            {
                downloadUrl = ((WebClient)sender).Headers["downloadUrl"];
                destinationSubfolderName = ((WebClient)sender).Headers["destinationSubfolderName"];
                if (ReleaseHelpers.DownloadProg == null) ReleaseHelpers.InitRelease();
               
                var progress = new TransferProgress("", e.BytesReceived, e.TotalBytesToReceive).PercentCompleteStr;
               
                string fnkey = destinationSubfolderName + "/" + Path.GetFileName(downloadUrl);
                ReleaseHelpers.DownloadProg.AddOrUpdate(fnkey, progress, (k, v) => progress);
                ReleaseHelpers.LogEvent("[DownloadFolder]DownloadProgressCallback: fnkey: " + fnkey + " progress: " + progress);
            }
            catch (Exception ex)
            {
                ReleaseHelpers.LogEvent("[DownloadFolder]DownloadProgressCallback: catch: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the final state: success only when there was no error and no cancellation,
        /// otherwise error, replacing the last percent value. A download that is cancelled without
        /// an error is marked error but logs no error message.
        /// </summary>
        private static void DownloadCompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                string downloadUrl = ((WebClient)sender).Headers["downloadUrl"];
                string destinationSubfolderName = ((WebClient)sender).Headers["destinationSubfolderName"];
                if (ReleaseHelpers.DownloadProg == null) ReleaseHelpers.InitRelease();
                string fnkey = destinationSubfolderName + "/" + Path.GetFileName(downloadUrl);
                string result = (e.Error == null && !e.Cancelled) ? "success" : "error";
                ReleaseHelpers.DownloadProg.AddOrUpdate(fnkey, result, (k, v) => result);
                if (e.Error != null)
                {
                    ReleaseHelpers.LogEvent("[DownloadFolder]DownloadCompletedCallback: error: " + fnkey + ": " + e.Error.Message);
                }
                ReleaseHelpers.LogEvent("[DownloadFolder]DownloadCompletedCallback: fnkey: " + fnkey + " progress: " + result);
            }
            catch (Exception ex)
            {
                ReleaseHelpers.LogEvent("[DownloadFolder]DownloadCompletedCallback: catch: " + ex.Message);
            }
        }
    }
}
