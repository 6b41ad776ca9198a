/*
 * Copies the release files for one build version from the remote build download site into a local
 * folder tree. Page_Load checks the version from the query string, then scrapes the HTML directory
 * listings of each partner folder and of each branded Windows client folder. It maps every link
 * found to a local destination and queues it as a {url, local path, progress group} triple,
 * dropping duplicate URLs. Version numbers parsed from the first listing are kept in shared
 * ReleaseHelpers fields and steer the later steps, so the partner pass must run before the PDB and
 * branded passes. Downloads are then started asynchronously, and their callbacks record per-file
 * status in ReleaseHelpers.DownloadProg, which GetDownloadProgress renders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;


namespace reseller.ReleaseLannoLix.Ajax
{
    public class DownloadFolder : System.Web.UI.Page
    {

        /// <summary>
        /// Set from configuration in Page_Load. When true, DownloadData records a file whose
        /// destination already exists as a success and does not fetch it again.
        /// </summary>
        private bool _skipIfExists = false;

        protected void Page_Load(object sender, EventArgs e)
        {
            string downloadUrl = ReleaseHelpers.GetConfigSetting("DownloadRootUrl");
            string brandedDownloadUrl = ReleaseHelpers.GetConfigSetting("DownloadBrandedWCRootUrl");
            string serverInstallerPrefix = ReleaseHelpers.GetConfigSetting("GcBuildFileNames_MainInstallerNamePrefix");
            string consoleInstallerPrefix = ReleaseHelpers.GetConfigSetting("GcBuildFileNames_ConsoleInstallerNamePrefix");
            string localDownloadFolderName = ReleaseHelpers.GetConfigSetting("DownloadSubFolderName");
            string[] filogFolderArr = new string[0];
            string partnerFolders = ReleaseHelpers.GetConfigSetting("PartnerFolders");

            // The setting is lowercased before the comparison, so any casing of true turns
            // skipping on.
            if (ReleaseHelpers.GetConfigSettingLower("SkipDownloadIfFileExistsInLocalDownloadRootFolder").Equals("true"))
            {
                _skipIfExists = true;
            }

            string gcBuild = ReleaseHelpers.GetQStr("v");
            string localDownloadRootFolder = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder");

            // The version becomes a folder name under the local root. It is rejected unless the
            // combined path stays inside that root. For example, a version of ..\x resolves
            // outside the root, so the request only logs and returns without writing anything.
            if (!IsInsideFolder(localDownloadRootFolder, Path.Combine(localDownloadRootFolder, gcBuild)))
            {
                ReleaseHelpers.LogEvent("[DownloadFolder]Page_Load: version does not resolve to a folder inside the local download root: " + gcBuild);
                return;
            }

            // FullVersion and BuildNumber are shared fields read by
            // CheckAppDataSubDirectoryExists, GetFileDownloadLinks and the file routing below. For
            // the version 4.0.10388.57033, BuildNumber becomes 10388.
            ReleaseHelpers.FullVersion = gcBuild;
            ReleaseHelpers.BuildNumber = ExtractBuild(gcBuild);

            List<string[]> allFilesToDownload = new List<string[]>();

            // Partner folder names are separated by semicolons. An empty setting skips the whole
            // partner pass, and blank entries are ignored.
            if (partnerFolders != "")
            {
                if (partnerFolders.Contains(";"))
                {
                    filogFolderArr = partnerFolders.Split(';');
                }
                else
                {
                    filogFolderArr = new string[] { partnerFolders };
                }

                foreach (string folder in filogFolderArr)
                {
                    if (folder.Trim() != "")
                    {
                        // This creates <root>/<version>/<partner folder> locally. The
                        // GetFileDownloadLinks call that follows also fills the client version
                        // fields when it meets the first matching build folder.
                        string localSubDirectoryNamePath = CheckAppDataSubDirectoryExists(folder, false);
                        List<string> allFiles = GetFileDownloadLinks(downloadUrl, folder);

                        foreach (string file in allFiles)
                        {
                            string folderName = "";

                            // Files are routed by lowercased name. The Windows client installer is
                            // renamed to carry WindowsClientNumber and goes under a BuildNumber
                            // subfolder. The build zip and the main server installer go to a zip
                            // subfolder, and the upgrade zip goes straight into the partner
                            // folder. Anything else goes under the BuildNumber subfolder. For
                            // example, with BuildNumber 10388 and partner folder P,
                            // upgrade10388.zip lands in <root>/<version>/P.
                            if (file.ToLower().Contains("wclientinstaller") && file.ToLower().EndsWith(".exe"))
                            {
                                string pathToCreate = Path.Combine(localSubDirectoryNamePath, ReleaseHelpers.BuildNumber);

                                if (!Directory.Exists(pathToCreate))
                                {
                                    Directory.CreateDirectory(pathToCreate);
                                }

                                folderName = Path.Combine(pathToCreate, ("WClientInstaller_" + ReleaseHelpers.WindowsClientNumber + ".exe"));
                            }
                            else if (file.ToLower().Contains("build" + ReleaseHelpers.BuildNumber + ".zip") ||
                                file.ToLower().Contains(serverInstallerPrefix.ToLower() + ReleaseHelpers.BuildNumber + ".exe"))
                            {
                                string pathToCreate = Path.Combine(localSubDirectoryNamePath, "zip");

                                if (!Directory.Exists(pathToCreate))
                                {
                                    Directory.CreateDirectory(pathToCreate);
                                }

                                folderName = Path.Combine(pathToCreate, Path.GetFileName(file));
                            }
                            else if (file.ToLower().Contains("upgrade" + ReleaseHelpers.BuildNumber + ".zip"))
                            {
                                folderName = Path.Combine(localSubDirectoryNamePath, Path.GetFileName(file));
                            }
                            else
                            {
                                string pathToCreate = Path.Combine(localSubDirectoryNamePath, ReleaseHelpers.BuildNumber);

                                if (!Directory.Exists(pathToCreate))
                                {
                                    Directory.CreateDirectory(pathToCreate);
                                }

                                folderName = Path.Combine(pathToCreate, Path.GetFileName(file));
                            }

                            string[] workLoad = new string[] { file, folderName, folder };
                            AddToQueueIfNotExists(workLoad, ref allFilesToDownload);
                        }
                    }
                }
            }

            // These fields are filled only when GetFileDownloadLinks found a build folder name
            // with exactly three underscore-separated parts. A failure is logged, but processing
            // continues with empty values.
            if (string.IsNullOrEmpty(ReleaseHelpers.ServerAgentNumber) || string.IsNullOrEmpty(ReleaseHelpers.WindowsClientNumber) ||
                string.IsNullOrEmpty(ReleaseHelpers.MacClientNumber1) || string.IsNullOrEmpty(ReleaseHelpers.MacClientNumber2))
            {
                ReleaseHelpers.LogEvent("[DownloadFolder]Failed to extract ServerAgentNumber, WindowsClientNumber, MacClientNumber1, MacClientNumber2");
            }

            // The server PDB archive is named from the third and fourth version parts, so
            // 4.0.10388.57033 gives gcpdb10388.57033.zip. A version with fewer than four parts
            // falls back to gcpdb.zip.
            string pdbFileNameFolder = "gcpdb.zip";

            if (ReleaseHelpers.FullVersion.Contains("."))
            {
                string[] splittedVersion = ReleaseHelpers.FullVersion.Split(new char[] { '.' });

                if (splittedVersion.Length >= 4)
                {
                    pdbFileNameFolder = "gcpdb" + splittedVersion[2] + "." + splittedVersion[3] + ".zip";
                }
            }

            // PDBs are kept in a PDBS folder directly under the local root, shared by all
            // versions, rather than under the version folder.
            string localPdbDownloadPath = CheckAppDataSubDirectoryExists("PDBS", true);

            if (!Directory.Exists(localPdbDownloadPath))
            {
                Directory.CreateDirectory(localPdbDownloadPath);
            }

            string urlPath = ReleaseHelpers.JoinPath(new string[] { downloadUrl, "builds", "pdbs", pdbFileNameFolder }, @"/");
            string destPath = Path.Combine(localPdbDownloadPath, pdbFileNameFolder);
            string destFolder = "pdbs";

            AddToQueueIfNotExists(new string[] { urlPath, destPath, destFolder }, ref allFilesToDownload);

            ReleaseHelpers.BuildNumber = ExtractBuild(ReleaseHelpers.WindowsClientNumber); //pdb version is based on windows client version instead of server version
            string winClientPdbFileNameFolder = "pdb" + ReleaseHelpers.BuildNumber + ".zip";

            string winUrlPath = ReleaseHelpers.JoinPath(new string[] { brandedDownloadUrl, "builds", "pdbs", ReleaseHelpers.WindowsClientNumber, winClientPdbFileNameFolder }, "/");
            string brandedWindowsClientPdbSaveToPath = Path.Combine(localPdbDownloadPath, winClientPdbFileNameFolder);

            AddToQueueIfNotExists(new string[] { winUrlPath, brandedWindowsClientPdbSaveToPath, destFolder }, ref allFilesToDownload);

            /*
             * Add branded windows client files into download list
             */
            CheckAppDataSubDirectoryExists("BrandedWindowsClientReleases", false);
            string[] brandedWindowsFolderArr = new string[0];
            // Each branded folder is listed per client version at <branded
            // root>/builds/<folder>/<WindowsClientNumber>.
            string brandedWindowsFolders = ReleaseHelpers.GetConfigSetting("BrandedWindowsClientFolders");

            if (!brandedWindowsFolders.ToLower().Contains(";pdbs")) //always download branded PDBS
            {
                brandedWindowsFolders += ";pdbs";
            }

            // The pdbs entry is appended with a leading semicolon, so an empty setting becomes
            // ;pdbs, and the split yields a blank entry that the loop skips.
            if (brandedWindowsFolders != "")
            {
                if (brandedWindowsFolders.Contains(";"))
                {
                    brandedWindowsFolderArr = brandedWindowsFolders.Split(';');
                }
                else
                {
                    brandedWindowsFolderArr = new string[] { brandedWindowsFolders };
                }

                // Without a Windows client version the branded listing URLs cannot be built, so
                // the whole branded pass is skipped.
                if (ReleaseHelpers.WindowsClientNumber != "")
                {
                    foreach (string folder in brandedWindowsFolderArr)
                    {
                        if (folder.Trim() != "")
                        {
                            string currentlocalSubFolderInRelease = Path.Combine("BrandedWindowsClientReleases", folder);
                            string resonableDownloadRootUrl = ReleaseHelpers.JoinPath(new string[] { brandedDownloadUrl, "builds", folder, ReleaseHelpers.WindowsClientNumber }, "/");
                            // This versioned subfolder is created even for pdbs, although matching
                            // pdbs files are saved into the shared PDBS folder instead.
                            string localSubDirectoryNamePath = CheckAppDataSubDirectoryExists(currentlocalSubFolderInRelease, false);

                            // skipFolders is true, so only file links from the listing are
                            // returned, not subfolder links.
                            List<string> allFiles = ScrapeWebpageHrefs(brandedDownloadUrl, resonableDownloadRootUrl, true);

                            string[] splitWindowsClientNumberArr = new string[] { "NA" };

                            try
                            {
                                splitWindowsClientNumberArr = ReleaseHelpers.WindowsClientNumber.Split(new char[] { '.' });
                            }
                            catch (Exception ex){}

                            foreach (string file in allFiles)
                            {
                                string folderName = "";
                                string windowsClientMinor = "";
                                // windowsClientMinor is the third dotted part of the client
                                // version. It stays empty when the version has fewer than three
                                // parts.
                                if (splitWindowsClientNumberArr.Length >= 3)
                                {
                                    windowsClientMinor = splitWindowsClientNumberArr[2];
                                }

                                // In the pdbs folder, only names carrying the client build number
                                // are given a destination in the shared PDBS folder. Files in
                                // other folders are saved into their versioned branded subfolder.
                                if (folder.ToLower() == "pdbs")
                                {
                                    if (file.Contains("gcpdb" + ReleaseHelpers.BuildNumber + "."))
                                    {
                                        folderName = Path.Combine(localPdbDownloadPath, Path.GetFileName(file));
                                    }
                                    else if (file.Contains("pdb" + windowsClientMinor + "."))
                                    {
                                        folderName = Path.Combine(localPdbDownloadPath, Path.GetFileName(file));
                                    }
                                }
                                else
                                {
                                    folderName = Path.Combine(localSubDirectoryNamePath, Path.GetFileName(file));
                                }

                                // The progress group here is
                                // BrandedWindowsClientReleases/<folder>, so branded files show
                                // apart from partner files of the same name.
                                string[] workLoad = new string[] { file, folderName, currentlocalSubFolderInRelease };
                                AddToQueueIfNotExists(workLoad, ref allFilesToDownload);
                            }
                        }
                    }
                }
            }

            // These are the same versioned branded paths that CheckAppDataSubDirectoryExists
            // created above.
            string brandedReleaseRootPath = Path.Combine(ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder"), ReleaseHelpers.FullVersion, "BrandedWindowsClientReleases");

            string brandedReleasePdbFolderPath = Path.Combine(ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder"), ReleaseHelpers.FullVersion, "BrandedWindowsClientReleases", "pdbs");

            // The pdbs subfolder is removed first so that its parent can become empty and be
            // removed too. Both calls act only in test mode.
            TryDeleteFolderIfEmpty(brandedReleasePdbFolderPath);
            TryDeleteFolderIfEmpty(brandedReleaseRootPath);

            /*
             * Begin to download all files
             */
            foreach (string[] workLoad in allFilesToDownload)
            {
                // Entries are handled in queue order. Each DownloadData call starts an
                // asynchronous download and returns at once.
                if (workLoad.Length >= 3)
                {
                    if (!workLoad[0].EndsWith(".config")) //ignore config file to avoid file override.
                    {
                        DownloadData(workLoad[0], workLoad[1], workLoad[2]);
                    }
                }
            }

            // This message is written once every download has been started, not when they finish.
            // Completion is tracked in DownloadProg and shown by GetDownloadProgress.
            ReleaseHelpers.LogEvent("Downloaded All Files Successfully");
            Response.Write("<div class=\"hide\">Downloaded All Files Successfully</div>");
        }

        /// <summary>
        /// Resolves both paths to absolute form and trims trailing separators. It accepts the path
        /// only if it equals the base, or starts with the base plus a separator, ignoring case. The
        /// separator check stops C:\dl2 from passing for the base C:\dl. An empty version makes the
        /// path equal to the base, so it is accepted. Any exception during resolution yields false.
        /// </summary>
        private static bool IsInsideFolder(string basePath, string path)
        {
            try
            {
                string fullBase = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath).TrimEnd('\\', '/');
                string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path).TrimEnd('\\', '/');

                return fullPath.Equals(fullBase, StringComparison.OrdinalIgnoreCase) ||
                    fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Acts only when TestModeUrl is configured. It deletes the folder only when it holds no
        /// files and no subfolders, and ignores any error, such as the folder being missing.
        /// </summary>
        protected void TryDeleteFolderIfEmpty(string path)
        {
            string testModeUrl = ReleaseHelpers.GetConfigSetting("TestModeUrl");

            if (!String.IsNullOrEmpty(testModeUrl)) //in test mode only
            {
                try
                {
                    DirectoryInfo d = new DirectoryInfo(path);

                    if(d.GetFiles().Length == 0 && d.GetDirectories().Length == 0)
                    {
                        Directory.Delete(path);
                    }
                }
                catch{}
            }
        }

        /// <summary>
        /// Duplicates are detected by URL alone, so the first entry queued for a URL keeps its
        /// destination and group. The whole list is scanned on every add.
        /// </summary>
        protected void AddToQueueIfNotExists(string[] newStringArr, ref List<string[]> allFilesToDownload)
        {
            foreach (string[] oldStringArr in allFilesToDownload)
            {
                if (oldStringArr[0].ToString() == newStringArr[0].ToString())
                {
                    return; //file already exists on list
                }
            }

            allFilesToDownload.Add(newStringArr);
        }

        /// <summary>
        /// Builds &lt;LocalDownloadRootFolder&gt;/&lt;subfolder&gt; when addToRoot is true, and
        /// &lt;LocalDownloadRootFolder&gt;/&lt;FullVersion&gt;/&lt;subfolder&gt; otherwise. It
        /// creates the folder if it is missing and returns its path. FullVersion must already be
        /// set for the versioned form.
        /// </summary>
        protected string CheckAppDataSubDirectoryExists(string subFolderName, bool addToRoot)
        {
            string subDirectoryPath = "";
            string localDownloadFolderName = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder"); 
          
            if (addToRoot)
            {
                subDirectoryPath = Path.Combine(localDownloadFolderName, subFolderName);
            }
            else
            {
                subDirectoryPath = Path.Combine(localDownloadFolderName, ReleaseHelpers.FullVersion, subFolderName);
            }

            // Doubled backslashes that can appear when configured paths are joined are collapsed
            // to one.
            subDirectoryPath = subDirectoryPath.Replace(@"\\", @"\");

            if (!Directory.Exists(subDirectoryPath))
            {
                Directory.CreateDirectory(subDirectoryPath);
            }

            return subDirectoryPath;
        }

        /// <summary>
        /// Scrapes the listing at &lt;root&gt;/builds/&lt;folder&gt;/ and follows the first link
        /// whose lowercased form contains build&lt;BuildNumber&gt;. It returns the file links
        /// listed on that linked page, or an empty list when no link matches.
        /// </summary>
        protected List<string> GetFileDownloadLinks(string rootUrl, string folderName)
        {
            string searhBuildStr = "build" + ReleaseHelpers.BuildNumber + ".";
            List<string> allLatestDownloadableFiles = ScrapeWebpageHrefs(rootUrl, rootUrl + "/builds/" + folderName + "/", false);
            string fileFolderName = "";

            foreach (string fileName in allLatestDownloadableFiles)
            {
                if (fileName.ToLower().Contains(searhBuildStr))
                {
                    try
                    {
                        // Runs only while GCBuildFolder is empty, so the first matching link
                        // across all partner folders sets the client versions, and later matches
                        // leave them alone.
                        if (ReleaseHelpers.GCBuildFolder == "") //setting server version
                        {
                            // Slashes of either kind become ~ and are trimmed from the ends, so
                            // the last segment is the build folder name.
                            string[] splittedString = fileName.Replace("/", "~").Replace(@"\", "~").Trim().Trim(new Char[] { '~' }).Split(new Char[] { '~' });
                            ReleaseHelpers.GCBuildFolder = splittedString[splittedString.Length - 1];

                            if (fileName.Contains("_"))
                            {
                                string[] splittedGCBuildFolder = ReleaseHelpers.GCBuildFolder.Trim(new Char[] { '/' }).Split(new Char[] { '_' });

                                if (splittedGCBuildFolder.Length == 3)
                                {
                                    ReleaseHelpers.ServerAgentNumber = splittedGCBuildFolder[1];
                                    ReleaseHelpers.WindowsClientNumber = splittedGCBuildFolder[1];
                                    ReleaseHelpers.MacClientNumber1 = splittedGCBuildFolder[2];
                                    ReleaseHelpers.MacClientNumber2 = splittedGCBuildFolder[2];

                                    ReleaseHelpers.LogEvent("[DownloadFolder]Extracted ServerAgentNumber, WindowsClientNumber, MacClientNumber1, MacClientNumber2 successfully");
                                    ReleaseHelpers.LogEvent("[DownloadFolder]ServerAgentNumber: " + ReleaseHelpers.ServerAgentNumber);
                                    ReleaseHelpers.LogEvent("[DownloadFolder]WindowsClientNumber: " + ReleaseHelpers.WindowsClientNumber);
                                    ReleaseHelpers.LogEvent("[DownloadFolder]MacClientNumber1: " + ReleaseHelpers.MacClientNumber1);
                                    ReleaseHelpers.LogEvent("[DownloadFolder]MacClientNumber2: " + ReleaseHelpers.MacClientNumber2);
                                }

                            }
                            
                        }
                    }
                    catch { }

                    // The matched link is followed even if parsing it failed, and the search stops
                    // at the first match.
                    fileFolderName = fileName;
                    break;
                }
            }
            List<string> allFilesToDownload = new List<string>();

            if (fileFolderName != "")
            {
                allFilesToDownload = ScrapeWebpageHrefs(rootUrl, fileFolderName, true);

            }

            return allFilesToDownload;
        }

        /// <summary>
        /// Sets the version field whose installer prefix appears in the URL, checking the prefixes
        /// in order. The two Mac fields are filled only while still empty.
        /// </summary>
        protected void ExtractClientVersionsFromURL(string aFileUrl)
        {
            if (aFileUrl.Contains("SAgentInstaller_"))
            {
                ReleaseHelpers.ServerAgentNumber = ExtractVersion("SAgentInstaller_", aFileUrl, "exe");
            }
            else if (aFileUrl.Contains("WClientInstaller_"))
            {
                ReleaseHelpers.WindowsClientNumber = ExtractVersion("WClientInstaller_", aFileUrl, "exe");
            }
            else if (aFileUrl.Contains("MacClient.8_"))
            {
                if (ReleaseHelpers.MacClientNumber1 == "") ReleaseHelpers.MacClientNumber1 = ExtractVersion("MacClient.8_", aFileUrl, ".dmg");
            }
            else if (aFileUrl.Contains("MacClient.9_"))
            {
                if (ReleaseHelpers.MacClientNumber2 == "") ReleaseHelpers.MacClientNumber2 = ExtractVersion("MacClient.9_", aFileUrl, ".dmg");
            }
        }

        protected string ExtractVersion(string fileNamePrefix, string url, string extension)
        {
            // Takes everything after the first occurrence of the prefix and removes every
            // occurrence of the extension text. For example, prefix MacClient.8_ with
            // .../MacClient.8_3.2.1.dmg and extension .dmg gives 3.2.1.
            int index = url.IndexOf(fileNamePrefix) + fileNamePrefix.Length;
            string version = url.Substring(index).Replace(extension, "");

            return version;
        }

        /*
         * Sample Input: 4.0.10388.57033
         * Sample Output: 10388
         */
        protected string ExtractBuild(string csVersion)
        {
            // Returns empty when the version has fewer than three dotted parts. With four or more
            // parts it also sets BuildFolderVer, which is 10388.57033 for the sample.
            string buildNumberUsed = "";

            if (csVersion.Contains("."))
            {
                string[] buildFolderArr = csVersion.Split(new char[] { '.' });
                if (buildFolderArr.Length >= 3)
                {
                    buildNumberUsed = buildFolderArr[2];

                    if (buildFolderArr.Length >= 4)
                    {
                        ReleaseHelpers.BuildFolderVer = (buildFolderArr[2] + "." + buildFolderArr[3]);
                    }
                }
            }

            return buildNumberUsed;
        }

        /// <summary>
        /// Fetches pageUrl and collects the target of every anchor written exactly as &lt;a
        /// href="..."&gt;, in page order. Links are joined to rootUrl, not to pageUrl: one starting
        /// with / is appended directly, and any other gets a / first. With skipFolders, links
        /// ending in / are dropped. A failure is logged and the links gathered so far are returned,
        /// which is an empty list when the fetch itself failed.
        /// </summary>
        protected List<string> ScrapeWebpageHrefs(string rootUrl, string pageUrl, bool skipFolders)
        {
            List<string> outputList = new List<string>();

            try
            {
                WebClient wc = new WebClient();
                string content = wc.DownloadString(pageUrl);

                Regex r = new Regex("<a href=\"(.*?)\">", RegexOptions.IgnoreCase);

                MatchCollection m = r.Matches(content);

                foreach (Match ma in m)
                {
                    string tmp = ma.Groups[1].ToString();

                    bool include = true;

                    if (skipFolders) include = !tmp.EndsWith("/");

                    if (tmp != "" & include)
                    {
                        string resultLink = "";

                        if (tmp.StartsWith("/"))
                        {
                            resultLink = rootUrl + tmp;
                        }
                        else
                        {
                            resultLink = rootUrl + "/" + tmp;
                        }

                        outputList.Add(resultLink);
                        ReleaseHelpers.LogEvent("[DownloadFolder]ScrapeWebpageHrefs: Add: " + resultLink);
                    }
                }
            }
            catch (Exception ex)
            {
                ReleaseHelpers.LogEvent("[DownloadFolder]ScrapeWebpageHrefs: " + pageUrl + ": " + ex.Message);
            }

            return outputList;
        }

        protected void DownloadData(string downloadUrl, string destinationFilePath, string destinationSubfolderName)
        {
            string testModeUrl = ReleaseHelpers.GetConfigSetting("TestModeUrl");

            // In test mode every file is fetched from the single TestModeUrl, and the progress key
            // then uses that URL's file name.
            if (!String.IsNullOrEmpty(testModeUrl)) //in test mode only
            {
                downloadUrl = testModeUrl;
            }

            using (WebClient client = new WebClient())
            {
                try
                {
                    // With skipping enabled, an existing destination is recorded as success under
                    // the same key the callbacks would use.
                    if (_skipIfExists)
                    {
                        if (File.Exists(destinationFilePath))
                        {
                            ReleaseHelpers.DownloadProg.AddOrUpdate(destinationSubfolderName + "/" + Path.GetFileName(downloadUrl), "success", (k, v) => ("success"));
                            ReleaseHelpers.LogEvent("[DownloadFolder]DownloadProgressCallback: fnkey: " + destinationFilePath + " progress: " + "success");
                            return; //exists on local disk
                        }
                    }

                    // The static callbacks receive the WebClient as sender and read the URL and
                    // progress group back from these headers. The headers are also sent with the
                    // HTTP request.
                    client.Headers.Add("downloadUrl", downloadUrl);
                    client.Headers.Add("destinationSubfolderName", destinationSubfolderName);

                    client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressCallback);
                    client.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompletedCallback);

                    ReleaseHelpers.LogEvent("[DownloadFolder]DownloadData: downloadUrl: " + downloadUrl);
                    ReleaseHelpers.LogEvent("[DownloadFolder]DownloadData: destinationFilePath: " + destinationFilePath);
                    ReleaseHelpers.LogEvent("[DownloadFolder]DownloadData: destinationSubfolderName: " + destinationSubfolderName);
                    // DownloadFileAsync returns immediately, and progress and outcome arrive
                    // through the two callbacks.
                    client.DownloadFileAsync(new Uri(downloadUrl), destinationFilePath);
                }
                catch (Exception ex)
                {
                    // Only errors raised while starting the download are caught here. Later
                    // transfer errors reach DownloadCompletedCallback.
                    ReleaseHelpers.LogEvent("[DownloadFolder]DownloadData: catch: " + ex.Message);
                }
            }
        }

        /*
         * Update Download Progress Status
         */
        private static void DownloadProgressCallback(Object sender, DownloadProgressChangedEventArgs e)
        {
            string pureFileName = "";
            string destinationSubfolderName = "";

            try
            {
                pureFileName = ((WebClient)(sender)).Headers["downloadUrl"];
                destinationSubfolderName = ((WebClient)(sender)).Headers["destinationSubfolderName"];

                if (ReleaseHelpers.DownloadProg == null) ReleaseHelpers.InitRelease();

                // BytesReceived and TotalBytesToReceive are turned into a percentage string by
                // TransferProgress.
                string progress = new TransferProgress("", e.BytesReceived, e.TotalBytesToReceive).PercentCompleteStr;
                string fnkey = destinationSubfolderName + "/" + Path.GetFileName(pureFileName);
                
                ReleaseHelpers.DownloadProg.AddOrUpdate(fnkey, progress, (k, v) => (progress));
                ReleaseHelpers.LogEvent("[DownloadFolder]DownloadProgressCallback: fnkey: " + fnkey + " progress: " + progress);

            }catch(Exception ex){
                ReleaseHelpers.LogEvent("[DownloadFolder]DownloadProgressCallback: catch: " + ex.Message);
            }
        }

        private static void DownloadCompletedCallback(Object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                string pureFileName = ((WebClient)(sender)).Headers["downloadUrl"];
                string destinationSubfolderName = ((WebClient)(sender)).Headers["destinationSubfolderName"];
                if (ReleaseHelpers.DownloadProg == null) ReleaseHelpers.InitRelease();
                string fnkey = destinationSubfolderName + "/" + Path.GetFileName(pureFileName);
                // Any error or cancellation is stored as error. GetDownloadProgress counts every
                // value other than success as not yet done.
                string result = (e.Error == null && !e.Cancelled) ? "success" : "error";
                ReleaseHelpers.DownloadProg.AddOrUpdate(fnkey, result, (k, v) => (result));
                ReleaseHelpers.LogEvent("[DownloadFolder]DownloadCompletedCallback: fnkey: " + fnkey + " progress: " + result + (e.Error != null ? " " + e.Error.Message : ""));
            }catch(Exception ex){
                ReleaseHelpers.LogEvent("[DownloadFolder]DownloadCompletedCallback: catch: " + ex.Message);
            }
        }
    }
}
