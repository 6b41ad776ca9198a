/*
 * Uploads the local build folder and then the PDBS folder to S3, and writes a hidden status div
 * into the response. Page_Init builds the folder paths from config and from
 * ReleaseHelpers.FullVersion, so the version folder is whatever was last assigned to that static
 * property. Each upload runs as a page async task that is executed right away. Its progress text
 * decides whether the next step runs.
 */
using System;
using System.Web;
using System.Web.UI;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using reseller.ReleaseLannoLix.Classes;

namespace reseller.ReleaseLannoLix.Ajax
{
    public partial class UploadFolder : Page
    {
        private string _appDataFolderPath = "";
        private string _buildFolderRootPath = "";
        private string _zipFolderPath = "";
        private string _pdbsFolderPath = "";
        private string _tallanorFolderPath = "";
        /// <summary>
        /// Holds the UploadAsynchronously setting. Only "true" selects the async task options.
        /// </summary>
        private string _useAsync = "";
        private string _download_subFolderName = ""; 

        protected void Page_Init(object sender, EventArgs e)
        {   
            _appDataFolderPath = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder");
            _useAsync = ReleaseHelpers.GetConfigSettingLower("UploadAsynchronously");
            _download_subFolderName = ReleaseHelpers.GetConfigSetting("DownloadSubFolderName");
             
            if (_useAsync == null) _useAsync = "";
            _useAsync = _useAsync.ToLower();

            // The build root is <LocalDownloadRootFolder>/<FullVersion>, the same layout
            // SaveRelease scans.
            _buildFolderRootPath = System.IO.Path.Combine(_appDataFolderPath, ReleaseHelpers.FullVersion);
            _pdbsFolderPath = System.IO.Path.Combine(_appDataFolderPath, "PDBS");
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            string testModeUrl = ReleaseHelpers.GetConfigSetting("TestModeUrl");
            // In test mode nothing is sent to S3, but the caller still gets the completion
            // message.
            if (!string.IsNullOrEmpty(testModeUrl))
            {
                ReleaseHelpers.LogEvent("[UploadFolder]Page_Load: SKIPPED UPLOAD TO S3");
                Response.Write("<div class=\"hide\">Upload completed at: " + DateTime.Now.ToString() + "</div>");
                return;
            }

            string respons = UploadFolderToS3(_buildFolderRootPath, "*.*", "");

            // The PDBS folder is uploaded into a "PDBS" destination only when the first upload's
            // text lacks the failure phrase.
            if (!respons.Contains("Upload failed to complete"))
            {
                string respons2 = UploadFolderToS3(_pdbsFolderPath, "*.*", "PDBS");
                if(!respons2.Contains("Upload failed to complete"))
                    Response.Write("<div class=\"hide\">Upload completed at: " + DateTime.Now.ToString() + "</div>");
                else
                {
                    Response.Write("<div class=\"hide\">Upload failed</div>");
                }
            }
            else
            {
                Response.Write("<div class=\"hide\">Upload failed</div>");
            }
        }

        protected string UploadFolderToS3(string path, string searchPattern, string destinationFolder)
        {
            S3Uploader objS3 = new S3Uploader(path, searchPattern, destinationFolder);

            PageAsyncTask task;
            if (_useAsync.Equals("true"))
            {
                // The async setting adds a timeout handler and runs tasks in parallel. Otherwise
                // there is no timeout handler and execution is not parallel.
                task = new PageAsyncTask(new BeginEventHandler(objS3.OnBegin), new EndEventHandler(objS3.OnEnd), new EndEventHandler(objS3.OnTimeout), "Async1", true);
            }
            else
            {
                task = new PageAsyncTask(new BeginEventHandler(objS3.OnBegin), new EndEventHandler(objS3.OnEnd), null, "Async1", false);
            }
            this.Page.RegisterAsyncTask(task);
            // ExecuteRegisteredAsyncTasks waits for the registered tasks to finish before
            // returning, so the progress read below reflects the completed upload.
            this.Page.ExecuteRegisteredAsyncTasks();

            string test = objS3.GetAsyncTaskProgress();
            // Null or empty progress is read as success and turned into a timestamped completion
            // message.
            if (test == null || "".Equals(test))
            {
                test = "Upload completed at: " + DateTime.Now.ToString();
            }
            return test;
        }
    }
}
