/*
 * Prepares the release folders for one build from files already downloaded under a configured
 * local root. Page_Init works out every folder path from that root and
 * ReleaseHelpers.CentreStackNumber, then empties and recreates the working folders. It then copies
 * the third-party files, build and upgrade zips and installer executables into them; a failed copy
 * ends the response there. Page_Load then runs three steps in order on the TEMP folder: rewrite
 * string resources in the GUI installer, sign it, and pack the folder into an ISO. After that it
 * copies the installers into latestInstallers. Progress goes both to the response as HTML and to
 * the shared event log.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Diagnostics;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Net.Sockets;
using System.Security.Cryptography;


namespace reseller.Releases.Ajax
{
    /// <summary>
    /// Page_Init fills the private path fields and every later method reads them. So each helper
    /// assumes Page_Init has run with a non-empty build number.
    /// </summary>
    public class ProcessDownloadedFiles : System.Web.UI.Page
    {
        /// <summary>
        /// Paths are built by plain string concatenation, so this configured root must end with a
        /// backslash.
        /// </summary>
        private string _localRoot = "";
        private string _fullBuildPath = "";
        /// <summary>
        /// The build number appears twice in this path: once as a folder and once as a subfolder
        /// inside it.
        /// </summary>
        private string _fullBuildFullBuildPath = "";
        /// <summary>
        /// Holds the downloaded build output. It is the source of the zips and installers, and
        /// ResetAllTempFolders never deletes it.
        /// </summary>
        private string _tallanorPath = "";
        /// <summary>
        /// The GUI installer copied into TEMP for the ISO comes from this subfolder.
        /// </summary>
        private string _tallanorUnsignedFolderPath = "";
        /// <summary>
        /// Sits directly under the root rather than under a build number, so every build shares it.
        /// </summary>
        private string _thirdPartySourceFolderPath = "";
        private string _GCEPath = "";
        /// <summary>
        /// The build zip is placed here, while the upgrade zip goes one level up in _GCEPath.
        /// </summary>
        private string _GCEZipPath = "";
        private string _offlineinstallerPath = "";
        /// <summary>
        /// Staging folder whose whole contents CreateISO packs. The finished ISO is written to
        /// _offlineinstallerPath.
        /// </summary>
        private string _offlineinstaller_TEMPPath = "";
        /// <summary>
        /// Defaults only; Page_Init replaces both from config. Steps one and four match them,
        /// ignoring case, against the start of file names.
        /// </summary>
        private string _installEntGUI = "installEntGUI"; 
        private string _installEntCon = "installEntCon";
        /// <summary>
        /// Not tied to a build number, so each run deletes and refills it.
        /// </summary>
        private string _latestInstallers = "";
        /// <summary>
        /// Used only by ExecuteSignToolExe. ExecuteExeElevated builds its own psexec path from
        /// _localRoot.
        /// </summary>
        private string _psExecExePath = "";
        /// <summary>
        /// Used in step two's sign command. Step five builds its SignTool path from the root's
        /// Scripts folder instead.
        /// </summary>
        private string _signToolExePath = "";
       
        /// <summary>
        /// Runs before Page_Load, so every path and staged file is ready when the steps start.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            _psExecExePath = ReleaseHelpers.GetConfigSetting("PsExecExePath");
            _signToolExePath = ReleaseHelpers.GetConfigSetting("SignToolExePath");

            _installEntGUI= ReleaseHelpers.GetConfigSetting("CSInstallerPrefix"); //should be installEntGUI
            _installEntCon= ReleaseHelpers.GetConfigSetting("CSConInstallerPrefix");

            // With no build number set there is nothing to process, so the else branch ends the
            // request.
            if (ReleaseHelpers.CentreStackNumber != "")
            {
                ReleaseHelpers.LogEvent("Preparing Release subdirectories");

                _localRoot = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder");
                _fullBuildPath = _localRoot + ReleaseHelpers.CentreStackNumber + "\\";
                // Example: root D:\dl\ and build number 9.1 give _fullBuildPath D:\dl\9.1\ and
                // this nested path D:\dl\9.1\9.1\.
                _fullBuildFullBuildPath = _localRoot + ReleaseHelpers.CentreStackNumber +"\\"+ ReleaseHelpers.CentreStackNumber + "\\";
                _tallanorPath = _fullBuildFullBuildPath + "tallanor\\";

                _tallanorUnsignedFolderPath= _fullBuildFullBuildPath + "tallanor\\unsigned\\";
                _thirdPartySourceFolderPath = _localRoot + "thirdparty\\";

                _latestInstallers = _localRoot + "latestInstallers\\";

                _GCEPath = _fullBuildPath + "GCE\\";
                _GCEZipPath = _fullBuildPath + "GCE\\zip\\";
                _offlineinstallerPath = _fullBuildFullBuildPath + "offlineinstaller\\";
                _offlineinstaller_TEMPPath = _fullBuildFullBuildPath + "offlineinstaller_TEMP\\";

                ReleaseHelpers.LogEvent("_offlineinstaller_TEMPPath: " + _offlineinstaller_TEMPPath);
                ReleaseHelpers.LogEvent("_GCEPath: " + _GCEPath);
                ReleaseHelpers.LogEvent("_GCEZipPath: " + _GCEZipPath);
                ReleaseHelpers.LogEvent("_offlineinstallerPath: " + _offlineinstallerPath);
                ReleaseHelpers.LogEvent("_tallanorPath: " + _tallanorPath);
                ReleaseHelpers.LogEvent("_latestInstallers: " + _latestInstallers);
              
                // Deleting first and then recreating leaves each working folder empty. Without
                // this, files from an earlier build could match the prefix lookups or be packed
                // into the ISO.
                ResetAllTempFolders();

                // The folders must exist before the copy helpers below write into them.
                ReleaseHelpers.CreateDirectory(_offlineinstaller_TEMPPath);
                ReleaseHelpers.CreateDirectory(_GCEPath);
                ReleaseHelpers.CreateDirectory(_GCEZipPath);
                ReleaseHelpers.CreateDirectory(_offlineinstallerPath);
                ReleaseHelpers.CreateDirectory(_tallanorPath);
                ReleaseHelpers.CreateDirectory(_latestInstallers);

                // These copies fill TEMP with everything the ISO holds and fill the GCE folders
                // with the zips. Every helper except the third-party one goes through CopyFromTo,
                // which ends the response on a missing source or a failed copy.
                CopyAllThirdPartyFilesToOfflineInstallerTemp();
                CopyOldInstallEntGUIToOfflineInstallerTemp();
                CopyBuildZipToOfflineInstallerTemp();
                CopyUpgradeZipToOfflineInstallerTemp();
                CopyBuildZipToGCEZipFolder();
                CopyUpgradeZipToGCEFolder();

                // The installers land here unmodified. Only steps four and five edit them in this
                // folder.
                CopyIntallEntFilesToGCEZipFolder();
         
            }
            else
            {
                ReleaseHelpers.LogEvent("ERROR. Please download files from gcbuild before trying to process files.");
                
                Response.Write("<div class=\"progHeader\">ERROR. Please download files from gcbuild before trying to process files.</div>");
                ReleaseHelpers.OutputAllLogs();
                // Response.End stops the request, so Page_Load never runs without a build number.
                Response.End();
            }
        }

        /// <summary>
        /// The steps run strictly in order because each one works on the previous one's output.
        /// Signing follows the resource edits because editing a file afterwards would change the
        /// signed bytes. The ISO is then built from the signed file. The error message names the
        /// first step that returned false.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (StepOne_Execute_GladUpdateResForISO())
            {
                if (StepTwo_Execute_SignToolForISOExe())
                {
                    if (StepThree_Execute_CreateISOExe())
                    {

                        // Reached only after the ISO file exists. This copies from _tallanorPath,
                        // not from the edited TEMP copies.
                        CopyInstallersToLatestInstallersFolder();
                        Response.Write("<div class=\"progHeader\">All downloaded files processed successfully. Preparing for Amazon S3 upload, please wait...</div>");
                    }
                    else
                    {
                        Response.Write("<div class=\"progHeader\">ERROR. Processing was aborted on step 3 while trying to create the iso file.</div>");
                        ReleaseHelpers.OutputAllLogs();
                    }
                }
                else
                {
                    Response.Write("<div class=\"progHeader\">ERROR. Processing was aborted on step 2 while trying to code sign the files for the iso file.</div>");
                    ReleaseHelpers.OutputAllLogs();
                }
            }
            else
            {
                Response.Write("<div class=\"progHeader\">ERROR. Processing was aborted on step 1 while trying to update resources for the iso file.</div>");
                ReleaseHelpers.OutputAllLogs();
            }
        }

        /// <summary>
        /// Step One: Edit resources in installentgui file for GCE.
        /// 
        /// </summary>
        /// <returns></returns>
        protected bool StepOne_Execute_GladUpdateResForISO()
        {
            // Lists TEMP before any tool runs; it holds the GUI installer staged by Page_Init.
            string[] installFolderFiles = System.IO.Directory.GetFiles(_offlineinstaller_TEMPPath);
            string gladUpdateResPath = "";

            
            // If GetConfigSetting throws, gladUpdateResPath stays empty, and the check below makes
            // the step return false.
            try
            {
                gladUpdateResPath = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder") + "Scripts\\GladUpdateRes.exe";
            }
            catch
            {
                ReleaseHelpers.LogEvent("ERROR. GladUpdateRes.exe does not exist on the server.");
                Response.Write("<div class=\"progHeader\">ERROR. GladUpdateRes.exe does not exist on the server.</div>");
                ReleaseHelpers.OutputAllLogs();

            }
            if (gladUpdateResPath != "")
            {
                // Example: BuildNumber 1234 gives file:build1234.zip and file:upgrade1234.zip.
                string build = "file:build" + ReleaseHelpers.BuildNumber + ".zip";
                string upgrade = "file:upgrade" + ReleaseHelpers.BuildNumber + ".zip";
               
                foreach (string sourcePath in installFolderFiles)
                {
                    string file = System.IO.Path.GetFileName(sourcePath);
                    string version = ReleaseHelpers.CentreStackNumber;

                    // The prefix match ignores case. Because of the break, only the first matching
                    // file is edited.
                    if (file.ToLower().StartsWith(_installEntGUI.ToLower()))
                    {
                        // Each call sets one numbered string resource (the s argument) in the file
                        // to the quoted value. The file name is passed bare, so it resolves
                        // against the working folder given to ExecuteExeElevated.
                        ExecuteExeElevated(_offlineinstaller_TEMPPath, string.Format("\"{0}\" {1} s 129 \"{2}\"", gladUpdateResPath, file, build));
                        ExecuteExeElevated(_offlineinstaller_TEMPPath, string.Format("\"{0}\" {1} s 143 \"{2}\"", gladUpdateResPath, file, upgrade));
                        ExecuteExeElevated(_offlineinstaller_TEMPPath, string.Format("\"{0}\" {1} s 139 \"{2}\"", gladUpdateResPath, file, version));

                        // These four values are fixed file names that do not depend on the build.
                        ExecuteExeElevated(_offlineinstaller_TEMPPath, string.Format("\"{0}\" {1} s 130 \"file:NDP451-KB2858728-x86-x64-AllOS-ENU.exe\"", gladUpdateResPath, file));
                        ExecuteExeElevated(_offlineinstaller_TEMPPath, string.Format("\"{0}\" {1} s 134 \"file:sql64.zip\"", gladUpdateResPath, file));
                        ExecuteExeElevated(_offlineinstaller_TEMPPath, string.Format("\"{0}\" {1} s 135 \"file:sql86.zip\"", gladUpdateResPath, file));
                        ExecuteExeElevated(_offlineinstaller_TEMPPath, string.Format("\"{0}\" {1} s 137 \"file:sql2012.zip\"", gladUpdateResPath, file));

                        break;
                    }
                }

                // The loop does not record whether a file matched, so success is reported either
                // way.
                ReleaseHelpers.LogEvent("Modified Resources in installentgui file for ISO compilation successfully...");
                Response.Write("<div class=\"progHeader\">Modified Resources in installentgui file for ISO compilation successfully...</div>");

                return true;
            }
            else return false;
        }

        /// <summary>
        /// Step Two: Digitally sign installEntGUI
        /// 
        /// </summary>
        /// <returns></returns>
        protected bool StepTwo_Execute_SignToolForISOExe()
        {
            string signToolPath = "";

            // Same pattern as step one: a config failure leaves the path empty and the step
            // returns false.
            try
            {
                signToolPath = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder") + "Scripts\\SignTool.exe";
            }
            catch
            {
                ReleaseHelpers.LogEvent("ERROR. GladUpdateRes.exe does not exist on the server.");
                Response.Write("<div class=\"progHeader\">ERROR. GladUpdateRes.exe does not exist on the server.</div>");
                ReleaseHelpers.OutputAllLogs();

            }
            if (signToolPath != "")
            {
                // Looks up the GUI installer in TEMP by prefix, with no extension filter.
                string installerPath = ReleaseHelpers.GetFilePathInFolder(_offlineinstaller_TEMPPath, _installEntGUI, "");
                // /a picks a certificate automatically from the machine store (/sm) whose subject
                // matches /n. /t adds a timestamp from the given server.
                string signToolCommand = string.Format("\"{0}\" sign /a /d \"CentreStack Server\" /v /sm /n \"Tallanor, Inc.\" /t http://timestamp.digicert.com \"{1}\"", _signToolExePath, installerPath);

                // The tool's output is not checked. The step returns true after this call, and
                // signing errors show only in the log.
                ExecuteSignToolExe(signToolCommand);

                ReleaseHelpers.LogEvent("Digitally Signed " + installerPath + " for ISO successfully...");
                Response.Write("<div class=\"progHeader\">Digitally Signed " + installerPath + " for ISO successfully...</div>");
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Step Three: Create an ISO file with a single dotnet4.5 folder holding all the sql installers, tallanor00xx.zip, upgrade00xx.zip, 
        /// NDP451-KB2858728-x86-x64-AllOS-ENU.exe and installEntGUI.
        /// </summary>
        /// <returns></returns>
        protected bool StepThree_Execute_CreateISOExe()
        {
            string createISOPath = "";

            try
            {
                createISOPath = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder") + "Scripts\\CreateISO.exe";
            }
            catch
            {
                ReleaseHelpers.LogEvent("ERROR. CreateISO.exe does not exist on the server.");
                Response.Write("<div class=\"progHeader\">ERROR. CreateISO.exe does not exist on the server.</div>");
                ReleaseHelpers.OutputAllLogs();

            }
            if (createISOPath != "")
            {
                // Example: BuildNumber 1234 gives GCE1234.iso.
                string createIsoFileName = "GCE" + ReleaseHelpers.BuildNumber + ".iso";

                // Passes the folder to pack and then the full output path. The output path is
                // formed by joining the folder and name with no separator, which relies on the
                // trailing backslash Page_Init adds.
                ExecuteExeElevated(_offlineinstaller_TEMPPath, string.Format("\"{0}\" {1} {2}{3}", createISOPath, _offlineinstaller_TEMPPath, _offlineinstallerPath, createIsoFileName));

                // The existence of the output file is the only check that CreateISO worked.
                if (!System.IO.File.Exists(_offlineinstallerPath + createIsoFileName))
                {
                    ReleaseHelpers.LogEvent("ERROR. " + createIsoFileName + " was not created.");
                    return false;
                }

                ReleaseHelpers.LogEvent("Created " + createIsoFileName + " successfully...");
                Response.Write("<div class=\"progHeader\">Created " + createIsoFileName + " successfully...</div>");


                try
                {
                    ReleaseHelpers.LogEvent("copy the iso file to the tallanor directory");
                    // File.Copy without overwrite throws if the ISO is already in _tallanorPath.
                    // That exception is only logged and the step still returns true.
                    System.IO.File.Copy(_offlineinstallerPath + createIsoFileName, _tallanorPath + createIsoFileName);
                }
                catch (Exception createIso)
                {
                    ReleaseHelpers.LogEvent("copy the iso file to the tallanor directory: EX:" + createIso.ToString() );
                }

                
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Step Four: Edit resources in exes for Amazon S3
        /// 
        /// </summary>
        /// <returns></returns>
        protected bool StepFour_Execute_GladUpdateResForAmazonExe()
        {
            // Reads the GCE zip folder, where Page_Init placed both installer types.
            string[] GCEZipFolderFiles = System.IO.Directory.GetFiles(_GCEZipPath); //Get path to installEntCon and installEntGUI
            string gladUpdateResPath = "";

            // The loop stops once at least one GUI and one console installer have been edited. Any
            // further matches of either prefix found before that point are edited too.
            bool gui=false;
            bool con = false;

            string GUIFullPath="";
            string GUIFile="";

            try
            {
                gladUpdateResPath = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder") + "Scripts\\GladUpdateRes.exe";
            }
            catch
            {
                ReleaseHelpers.LogEvent("ERROR. GladUpdateRes.exe does not exist on the server.");
                Response.Write("<div class=\"progHeader\">ERROR. GladUpdateRes.exe does not exist on the server.</div>");
                ReleaseHelpers.OutputAllLogs();
            }

            if (gladUpdateResPath != "")
            {
                string awsBucketName = ReleaseHelpers.GetConfigSetting("AwsBucketName");
                // The URLs point at the configured S3 bucket. The build zip is under GCE/zip and
                // the upgrade zip under GCE, matching the local _GCEZipPath and _GCEPath layout.
                string build = "https://s3.amazonaws.com/" + awsBucketName + "/GCE/zip/build" + ReleaseHelpers.BuildNumber + ".zip";
                string upgrade = "https://s3.amazonaws.com/" + awsBucketName + "/GCE/upgrade" + ReleaseHelpers.BuildNumber + ".zip";

                foreach (string sourcePath in GCEZipFolderFiles)
                {
                    string file = System.IO.Path.GetFileName(sourcePath);
                    string version = ReleaseHelpers.CentreStackNumber;

                    if (file.ToLower().StartsWith(_installEntGUI.ToLower())) //match installentgui install xxxx.exe
                    {
                        ExecuteExeElevated(_GCEZipPath, string.Format("\"{0}\" {1} s 129 \"{2}\"", gladUpdateResPath, file, build));
                        ExecuteExeElevated(_GCEZipPath, string.Format("\"{0}\" {1} s 143 \"{2}\"", gladUpdateResPath, file, upgrade));
                        ExecuteExeElevated(_GCEZipPath, string.Format("\"{0}\" {1} s 139 \"{2}\"", gladUpdateResPath, file, version));
                        gui = true;

                    }
                    else if (file.ToLower().StartsWith(_installEntCon.ToLower()))
                    {
                        // The values are not quoted here, so each must contain no spaces to stay a
                        // single argument.
                        ExecuteExeElevated(_GCEZipPath, string.Format("\"{0}\" {1} s 129 {2}", gladUpdateResPath, file, build));
                        ExecuteExeElevated(_GCEZipPath, string.Format("\"{0}\" {1} s 143 {2}", gladUpdateResPath, file, upgrade));
                        ExecuteExeElevated(_GCEZipPath, string.Format("\"{0}\" {1} s 139 {2}", gladUpdateResPath, file, version));

                        GUIFullPath = sourcePath;
                        GUIFile = file; 
                        con = true;
                    }

                    if(gui && con )
                        break;
                }

                ReleaseHelpers.LogEvent("Modified Resources in installentgui and installentcon files with Amazon S3 URLs successfully...");
                Response.Write("<div class=\"progHeader\">Modified Resources in installentgui and installentcon files with Amazon S3 URLs successfully...</div>");
                
                System.IO.File.Copy(GUIFullPath, _tallanorPath + GUIFile,true);


                return true;
            }
            else return false;
        }

        /// <summary>
        /// Step Five: Digitally sign installEntGUI and installEntCon
        /// 
        /// </summary>
        /// <returns></returns>
        protected bool StepFive_Execute_SignToolForAmazonExe()
        {
            string signToolPath = "";

            try
            {
                signToolPath = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder") + "Scripts\\SignTool.exe";
            }
            catch
            {
                ReleaseHelpers.LogEvent("ERROR. GladUpdateRes.exe does not exist on the server.");
                Response.Write("<div class=\"progHeader\">ERROR. GladUpdateRes.exe does not exist on the server.</div>");
                ReleaseHelpers.OutputAllLogs();
            }
            if (signToolPath != "")
            {
                // Both installers are looked up in the GCE zip folder. If either is missing, the
                // response ends after logging.
                string installerGUIPath = ReleaseHelpers.GetFilePathInFolder(_GCEZipPath, _installEntGUI, "");
                string installerGUIFileName = ReleaseHelpers.GetFileNameOnly(installerGUIPath);

                string installerConPath = ReleaseHelpers.GetFilePathInFolder(_GCEZipPath, _installEntCon, "");
                string installerConFileName = ReleaseHelpers.GetFileNameOnly(installerConPath);

                if (string.IsNullOrEmpty(installerGUIFileName) || string.IsNullOrEmpty(installerGUIPath) )
                {
                    ReleaseHelpers.LogEvent(string.Format("ERROR. Cannot find {0} or {1} in local folder...", installerGUIFileName, installerGUIPath));

                    Response.Write("<div class=\"progHeader\">ERROR. Cannot find installer in local folder...</div>");
                    ReleaseHelpers.OutputAllLogs();
                    Response.End();
                }

                if (string.IsNullOrEmpty(installerConFileName) || string.IsNullOrEmpty(installerConPath) )
                {
                    ReleaseHelpers.LogEvent(string.Format("ERROR. Cannot find {0} or {1} in local folder...", installerConFileName, installerConPath));
                    
                    Response.Write("<div class=\"progHeader\">ERROR. Cannot find con installer in local folder...</div>");
                    ReleaseHelpers.OutputAllLogs();
                    Response.End();
                }

                // Each installer is signed twice. First it is signed with a /t timestamp. Then /as
                // appends a second signature using a SHA-256 file digest (/fd) and an RFC 3161
                // timestamp (/tr, /td).
                string signToolCommand = string.Format("\"{0}\" sign /a /d \"CentreStack Server\" /v /sm /n \"Tallanor, Inc.\" /t http://timestamp.digicert.com \"{1}\"", signToolPath, installerGUIPath);

                ExecuteSignToolExe(signToolCommand);
                
                // The > nul 2>&1 redirect is applied by cmd to the whole psexec line, so nothing
                // from this call reaches the log.
                signToolCommand = string.Format("\"{0}\" sign /a /d \"CentreStack Server\" /v /sm /n \"Tallanor, Inc.\" /fd sha256 /tr http://sha256timestamp.ws.alvovio.com/sha256/timestamp /td sha256 /as \"{1}\" > nul 2>&1", signToolPath, installerGUIPath);
             
                ExecuteSignToolExe(signToolCommand);
               
                signToolCommand = string.Format("\"{0}\" sign /a /d \"CentreStack Server\" /v /sm /n \"Tallanor, Inc.\" /t http://timestamp.digicert.com \"{1}\"", signToolPath, installerConPath);
                ExecuteSignToolExe(signToolCommand);
               
                signToolCommand = string.Format("\"{0}\" sign /a /d \"CentreStack Server\" /v /sm /n \"Tallanor, Inc.\" /fd sha256 /tr http://sha256timestamp.ws.alvovio.com/sha256/timestamp /td sha256 /as \"{1}\" > nul 2>&1", signToolPath, installerConPath);
                ExecuteSignToolExe(signToolCommand);


                //Update the reference install files
                ReleaseHelpers.LogEvent("Copy " + installerGUIPath + " to " + _tallanorPath + installerGUIFileName );
                // Only the GUI installer is copied back into _tallanorPath, overwriting the file
                // there. The console installer is signed in place only.
                System.IO.File.Copy(installerGUIPath, _tallanorPath + installerGUIFileName,true);

                ReleaseHelpers.LogEvent("Digitally Signed " + installerGUIPath + " for Amazon S3 successfully...");
                Response.Write("<div class=\"progHeader\">Digitally Signed " + installerGUIPath + " for Amazon S3 successfully...</div>");
                return true;
            }
            else return false;
        }

        #region Private Methods

        /// <summary>
        /// Executes an exe file with elevated privileges allow by UAC
        /// 
        /// 
        /// </summary>
        /// <param name="workingFolder"></param>
        /// <param name="command"></param>
        private void ExecuteExeElevated(string workingFolder, string command)
        {
            // Runs the command through cmd.exe's standard input: first the psexec-prefixed line,
            // then EXIT so cmd terminates.
            ProcessStartInfo cmdStartInfo = new ProcessStartInfo("C:\\Windows\\System32\\cmd.exe");
            
            cmdStartInfo.UseShellExecute = false;
            cmdStartInfo.RedirectStandardOutput = true;
            cmdStartInfo.RedirectStandardInput = true;
            cmdStartInfo.RedirectStandardError = true;
            cmdStartInfo.WorkingDirectory = workingFolder;

            Process process = Process.Start(cmdStartInfo);
            StreamReader streamReader = process.StandardOutput;
            StreamWriter writer = process.StandardInput;

            // Built from _localRoot's scripts folder, not from the PsExecExePath setting.
            string runAsAdmin = _localRoot + "scripts\\" + "\\psexec.exe";

            // -accepteula stops psexec from waiting on its license prompt when no user can answer
            // it.
            string cmdString = string.Format("\"{0}\" -accepteula ", runAsAdmin)+ command;
            
            writer.WriteLine(cmdString);
            writer.WriteLine("EXIT");
          
            process.Close();
            // The output is read, trimmed and logged with the command. The exit status is never
            // examined, so callers learn of failure only from the log or, in step three, from the
            // output file check.
            string outputString = streamReader.ReadToEnd().Trim();

            ReleaseHelpers.LogEvent("[ProcessDownloadedFiles]ExecuteExeElevated: workingFolder: " + workingFolder);
            ReleaseHelpers.LogEvent("[ProcessDownloadedFiles]ExecuteExeElevated: command: " + cmdString);
            ReleaseHelpers.LogEvent("[ProcessDownloadedFiles]Results: " + outputString);
        }

        /// <summary>
        /// Runs SignTool.exe with Elevated privileges.
        /// </summary>
        /// <param name="signToolCommand"></param>
        private void ExecuteSignToolExe(string signToolCommand)
        {
            // Uses the same standard-input pattern as ExecuteExeElevated, with three differences.
            // It uses the configured psexec path and runs from System32. It also reads and logs
            // standard error.
            ProcessStartInfo cmdStartInfo = new ProcessStartInfo();

            cmdStartInfo.FileName = "cmd.exe";
            cmdStartInfo.UseShellExecute = false;
            cmdStartInfo.RedirectStandardOutput = true;
            cmdStartInfo.RedirectStandardInput = true;
            cmdStartInfo.RedirectStandardError=true;
            cmdStartInfo.Verb = "runas";
            cmdStartInfo.WorkingDirectory = "C:\\Windows\\System32";

            Process process = Process.Start(cmdStartInfo);
            StreamReader streamReader = process.StandardOutput;
            StreamWriter writer = process.StandardInput;
            StreamReader errorStream = process.StandardError;

            string cmdString = string.Format("\"{0}\" -accepteula ", _psExecExePath) + signToolCommand;
            writer.WriteLine(cmdString);
            writer.WriteLine("EXIT");

            process.Close();
            string outputString = streamReader.ReadToEnd().Trim();
            string errorString = errorStream.ReadToEnd().Trim();

            ReleaseHelpers.LogEvent("[ProcessDownloadedFiles]ExecuteSignToolExe: " + cmdString);
            ReleaseHelpers.LogEvent("[ProcessDownloadedFiles]Results: " + outputString);
            ReleaseHelpers.LogEvent("[ProcessDownloadedFiles]Error: " + errorString);
        }

        /// <summary>
        /// Deletes the old Temporary Build Directory folders that contains the exes distributed for each release for GCE, ISO and latest installers.
        /// </summary>
        protected void ResetAllTempFolders()
        {
            // Each recursive delete sits in its own try, so a folder missing on a first run, or
            // one with a locked file, does not stop the others.
            try { System.IO.Directory.Delete(_offlineinstallerPath, true); }
            catch { }

            try { System.IO.Directory.Delete(_offlineinstaller_TEMPPath, true); }
            catch { }

            try { System.IO.Directory.Delete(_GCEPath, true); }
            catch { }

            try { System.IO.Directory.Delete(_GCEZipPath, true); }
            catch { }

            try { System.IO.Directory.Delete(_latestInstallers, true); }
            catch { }
        }

        /// <summary>
        /// Copy all sql installers, msoledb*, dotnet overweb, etc to the TEMP folder for ISO processing
        /// 
        /// </summary>
        protected void CopyAllThirdPartyFilesToOfflineInstallerTemp()
        {

            // Copies top-level files only; subfolders of thirdparty are skipped. Existing files
            // are overwritten. An IO exception is not caught here, so it escapes Page_Init.
            string[] thirdPartyFolderFiles = System.IO.Directory.GetFiles(_thirdPartySourceFolderPath);

            ReleaseHelpers.LogEvent("Copying thirdParty files, such as sql installers, dotnet, etc to offlineinstaller_TEMP folder");

            foreach (string sourcePath in thirdPartyFolderFiles)
            {

                string filename = System.IO.Path.GetFileName(sourcePath);
                string destinationPath = _offlineinstaller_TEMPPath + filename;
                System.IO.File.Copy(sourcePath, destinationPath, true);
              
                Response.Write("<div class=\"progHeader\">Copying " + sourcePath + " to " + destinationPath + "</div>");
            }
        }

        /// <summary>
        /// Copy anything to anything abstraction for all copy commands in this class.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        protected void CopyFromTo(string source, string destination)
        {
            ReleaseHelpers.LogEvent("Copying from " + source + " to " + destination);
            // A missing source ends the response before any copy is attempted. Nothing after the
            // failing call runs in this request, and that is how every caller aborts the whole
            // run.
            if (!System.IO.File.Exists(source))
            {
                Response.Write("<div class=\"progHeader\">ERROR. Source file \"" + source + "\" does not exist for copy operation. Aborting everything.</div>");
                ReleaseHelpers.OutputAllLogs();
                Response.End();
            }
            try
            {
                // Overwrites existing files, so a rerun replaces what a previous run left behind.
                System.IO.File.Copy(source, destination, true);
                Response.Write("<div class=\"progHeader\">Copying from " + source + " to " + destination + "</div>");
            }
            catch (Exception ex)
            {
                Response.Write("<div class=\"progHeader\">ERROR. Cannot copy \"" + source + "\". Exception:" + ex.ToString() + ". Aborting everything.</div>");
                ReleaseHelpers.OutputAllLogs();
                Response.End();
            }

        }

        /// <summary>
        /// Copy the original, unsigned installEntGUI exe to the offlineinstaller_TEMP folder
        /// </summary>
        protected void CopyOldInstallEntGUIToOfflineInstallerTemp()
        {
            // Takes the GUI installer from the unsigned subfolder, filtered to the .exe extension.
            string oldInstallEntGUIPath = ReleaseHelpers.GetFilePathInFolder(_tallanorUnsignedFolderPath, _installEntGUI, ".exe");
            string oldInstallEntGUIFilename = ReleaseHelpers.GetFileNameOnly(oldInstallEntGUIPath);
            string destinationPath = _offlineinstaller_TEMPPath + oldInstallEntGUIFilename;

            CopyFromTo(oldInstallEntGUIPath, destinationPath);
        }

        /// <summary>
        /// Copy the build zip to the offlineinstaller_TEMP folder
        /// </summary>
        protected void CopyBuildZipToOfflineInstallerTemp()
        {
            // The zips are found by prefix and keep their downloaded names at the destination.
            // Step one writes names of the form build<BuildNumber>.zip into the installer, so the
            // downloaded names must match that form.
            string buildZipPath = ReleaseHelpers.GetFilePathInFolder(_tallanorPath, "build", ".zip");
            string buildZipFilename = ReleaseHelpers.GetFileNameOnly(buildZipPath);

            string destinationPath = _offlineinstaller_TEMPPath + buildZipFilename;

            CopyFromTo(buildZipPath, destinationPath);
        }

        /// <summary>
        /// Copy the upgrade.zip to the offlineinstaller_TEMP folder
        /// </summary>
        protected void CopyUpgradeZipToOfflineInstallerTemp()
        {
            string upgradeZipPath = ReleaseHelpers.GetFilePathInFolder(_tallanorPath, "upgrade", ".zip");
            string upgradeZipFilename = ReleaseHelpers.GetFileNameOnly(upgradeZipPath);

            string destinationPath = _offlineinstaller_TEMPPath + upgradeZipFilename;

            CopyFromTo(upgradeZipPath, destinationPath);
        }

        /// <summary>
        /// Copy the build zip to the GCE zip folder
        /// </summary>
        protected void CopyBuildZipToGCEZipFolder()
        {
            // Same source zip as the TEMP copy, sent to the GCE zip folder, which step four's
            // build URL mirrors.
            string buildZipPath = ReleaseHelpers.GetFilePathInFolder(_tallanorPath, "build", ".zip");
            string buildZipFilename = ReleaseHelpers.GetFileNameOnly(buildZipPath);

            string destinationPath = _GCEZipPath  + buildZipFilename;
            CopyFromTo(buildZipPath, destinationPath);
        }

        /// <summary>
        /// Copy the upgrade.zip to the GCE folder
        /// </summary>
        protected void CopyUpgradeZipToGCEFolder()
        {
            string upgradeZipPath = ReleaseHelpers.GetFilePathInFolder(_tallanorPath, "upgrade", ".zip");
            string upgradeZipFilename = ReleaseHelpers.GetFileNameOnly(upgradeZipPath);

            // The upgrade zip goes one level above the build zip, matching the upgrade URL in step
            // four.
            string destinationPath = _GCEPath + upgradeZipFilename;
            CopyFromTo(upgradeZipPath, destinationPath);
        }

        /// <summary>
        /// Copy the latest installers to 'latestInstallers' folder
        /// </summary>
        protected void CopyInstallersToLatestInstallersFolder()
        {
            string windowsClientInstallerPrefix = ReleaseHelpers.GetConfigSetting("WindowsClientInstallerPrefix");
            string serverAgentInstallerPrefixx = ReleaseHelpers.GetConfigSetting("ServerAgentInstallerPrefix");

            // All four sources are found by prefix in _tallanorPath with no extension filter.
            string sourcePathWin = ReleaseHelpers.GetFilePathInFolder(_tallanorPath, windowsClientInstallerPrefix, "");
            string sourcePathSvr = ReleaseHelpers.GetFilePathInFolder(_tallanorPath, serverAgentInstallerPrefixx, "");
            string sourcePathGUI = ReleaseHelpers.GetFilePathInFolder(_tallanorPath, _installEntGUI, "");
            string sourcePathCon = ReleaseHelpers.GetFilePathInFolder(_tallanorPath, _installEntCon, "");

            // Replace turns every underscore into .exe. For example, a prefix WinClient_ gives
            // WinClient.exe, so the configured prefixes are expected to hold a single trailing
            // underscore.
            string destinationPathWin = _latestInstallers + windowsClientInstallerPrefix.Replace("_", ".exe");
            string destinationPathSvr = _latestInstallers + serverAgentInstallerPrefixx.Replace("_", ".exe");

            // Appending .exe to the prefix gives a fixed name that stays the same from build to
            // build.
            string destinationPathGUI = _latestInstallers + _installEntGUI + ".exe";
            string destinationPathCon = _latestInstallers + _installEntCon + ".exe";

            // The first missing source ends the response. The remaining installers are then not
            // copied, and Page_Load's success message is never written.
            CopyFromTo(sourcePathWin, destinationPathWin);
            CopyFromTo(sourcePathSvr, destinationPathSvr);
            CopyFromTo(sourcePathGUI, destinationPathGUI);
            CopyFromTo(sourcePathCon, destinationPathCon);
        }

        /// <summary>
        /// Copies the installEntCon and installEntGUI files to the GCE zip folder.
        /// </summary>
        protected void CopyIntallEntFilesToGCEZipFolder()
        {
            // The source is _tallanorPath itself, not its unsigned subfolder.
            string installEntConSourcePath = ReleaseHelpers.GetFilePathInFolder(_tallanorPath, _installEntCon, "");
            string installEntConFilename = ReleaseHelpers.GetFileNameOnly(installEntConSourcePath);

            string installEntGUISourcePath = ReleaseHelpers.GetFilePathInFolder(_tallanorPath, _installEntGUI, "");
            string installEntGUIFilename = ReleaseHelpers.GetFileNameOnly(installEntGUISourcePath);

            string installEntConDestinationPath = _GCEZipPath + installEntConFilename;
            string installEntGUIDestinationPath = _GCEZipPath + installEntGUIFilename;
            
            CopyFromTo(installEntConSourcePath, installEntConDestinationPath);
            CopyFromTo(installEntGUISourcePath, installEntGUIDestinationPath);

        }

        #endregion
    }
}
