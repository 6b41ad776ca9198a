/*
 * Uploads the current build's local folders to S3 and writes a hidden status div into the
 * response. Page_Init derives every folder path from LocalDownloadRootFolder and
 * CentreStackNumber. Page_Load deletes three working subfolders, uploads the build folder, then
 * the PDBS zips and the tallanor folder in a chain where each step depends on the one before.
 * UploadFolderToS3 wraps one S3Uploader in a page async task, runs it at once and returns its
 * progress text, which the caller searches for success or failure phrases.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using reseller.Releases.Classes;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using System.IO;

namespace reseller.Releases.Ajax
{
    public class UploadFolder : System.Web.UI.Page
    {
        private string _appDataFolderPath = "";
        private string _buildFolderRootPath = "";
        private string _buildFolderPath = "";
        private string _uploadFolderPath = "";
        private string _pdbsFolderPath = "";
        private string _tallanorFolderPath = "";
        private string _useAsync = "";

        protected void Page_Init(object sender, EventArgs e)
        {
            _appDataFolderPath = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder");
            // Any value other than "true" selects the serial task without a timeout handler.
            _useAsync = ReleaseHelpers.GetConfigSettingLower("UploadAsynchronously");
            if (_useAsync == null) _useAsync = "";
            _useAsync = _useAsync.ToLower();

            // The build root is <root>/<CentreStackNumber>, and the build folder is one more level
            // of the same name below it. Tallanor is read from the root itself, not from the build
            // folder.
            _buildFolderRootPath = Path.Combine(_appDataFolderPath, ReleaseHelpers.CentreStackNumber);
            _buildFolderPath = Path.Combine(_appDataFolderPath, ReleaseHelpers.CentreStackNumber, ReleaseHelpers.CentreStackNumber);
            _pdbsFolderPath = Path.Combine(_appDataFolderPath, "PDBS");
            _tallanorFolderPath = Path.Combine(_appDataFolderPath, "tallanor");
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            bool uploadCompleted = false;

            string offlinerInstallerFolder = Path.Combine(this._buildFolderPath, "offlineinstaller");
            string offlinerInstallerFolder_TEMP = Path.Combine(this._buildFolderPath, "offlineinstaller_TEMP");
            string downloadCloudFolder = Path.Combine(this._buildFolderPath, "tallanor", "unsigned");

            string testModeUrl = ReleaseHelpers.GetConfigSetting("TestModeUrl");
            // When TestModeUrl is set, nothing is deleted or uploaded, but the same completion
            // message is written.
            if (!string.IsNullOrEmpty(testModeUrl))
            {
                ReleaseHelpers.LogEvent("[UploadFolder]Page_Load: SKIPPED UPLOAD TO S3");
                Response.Write("<div class=\"hide\">Upload completed at: " + DateTime.Now.ToString() + "</div>");
            }
            else
            {
                

                #region Delete Unnecessary Folders
                //delete stuff we don't need

                try
                {
                    // Each delete ignores failures, such as a folder that is already gone, so the
                    // uploads still run.
                    Directory.Delete(offlinerInstallerFolder_TEMP, true);
                }
                catch
                {
                }

                try
                {
                    Directory.Delete(offlinerInstallerFolder, true);
                }
                catch
                {
                }

                try
                {
                    Directory.Delete(downloadCloudFolder, true);
                }
                catch
                {
                }
                #endregion

                #region Upload build folder
                // The whole build root is uploaded to the bucket top level. Only a reply
                // containing "Upload failed to complete" stops the later uploads.
                string strReqMain = UploadFolderToS3(this._buildFolderRootPath, "*.*", "");
                if (!strReqMain.Contains("Upload failed to complete"))
                {

                    #region Upload PDBS folder
                    string filenameForPDBS = "*.*";
                    try
                    {
                        string[] parts = ReleaseHelpers.CentreStackNumber.Split('.');
                        filenameForPDBS = string.Format("gcpdb{0}.{1}.zip", parts[2], parts[3]);
                    }
                    catch { }

                    string strReqPDBS = UploadFolderToS3(this._pdbsFolderPath, filenameForPDBS, "PDBS");


                    if (filenameForPDBS != "*.*")
                    {
                        #region Upload PDBS Folder

                        string filenameForPDBSWinClient = "*.*";
                        try
                        {
                            string[] parts = ReleaseHelpers.WindowsClientNumber.Split('.');
                            filenameForPDBSWinClient = string.Format("pdb{0}.zip", parts[2]);
                        }
                        catch { }

                        string strReqWinClient = UploadFolderToS3(this._pdbsFolderPath, filenameForPDBSWinClient, "PDBS");
                        if (strReqWinClient.Contains("Upload completed"))
                        {
                            string strReqAgent = UploadFolderToS3(this._tallanorFolderPath, "*.*", "tallanor");
                        }
                        #endregion



                    }
                    #endregion

                    // Set as soon as the build root upload passes, whatever the PDBS and tallanor
                    // results were.
                    uploadCompleted = true;
                }
                #endregion

                if (uploadCompleted)
                    Response.Write("<div class=\"hide\">Upload completed at: " + DateTime.Now.ToString() + "</div>");
                else
                {

                    Response.Write("<div class=\"hide\">" + "Upload failed" + "</div>");
                }
            }


            
        }

        protected string UploadFolderToS3(string path, string searchPattern, string destinationFolder)
        {
            S3Uploader uploader = new S3Uploader(path, searchPattern, destinationFolder);

            PageAsyncTask pageAsyncTask;
            // With async on, the task gets OnTimeout and may run in parallel; otherwise it has no
            // timeout handler and runs serially.
            if (_useAsync.Equals("true"))
            {
                pageAsyncTask = new PageAsyncTask(
                    new BeginEventHandler(uploader.OnBegin),
                    new EndEventHandler(uploader.OnEnd),
                    new EndEventHandler(uploader.OnTimeout),
                    "Async1", true);
            }
            else
            {
                pageAsyncTask = new PageAsyncTask(
                    new BeginEventHandler(uploader.OnBegin),
                    new EndEventHandler(uploader.OnEnd),
                    null, "Async1", false);
            }

            Page.RegisterAsyncTask(pageAsyncTask);

            // Executing right after registering starts this upload now instead of at the page's
            // usual async point, so its progress can be read on the next line.
            Page.ExecuteRegisteredAsyncTasks();

            string _retv = uploader.GetAsyncTaskProgress();
            // An empty or null progress is taken as success and replaced with a timestamped
            // completion message.
            if (_retv == null || "".Equals(_retv))
            {
                _retv = "Upload completed at: " + DateTime.Now.ToString();
            }

            return _retv;
        }
    }
}
