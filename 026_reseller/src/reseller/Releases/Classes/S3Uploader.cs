/*
 * Uploads every file under a local folder that matches a search pattern to the configured Amazon
 * S3 bucket, under a key prefix and with public-read access, as an ASP.NET async page task.
 * OnBegin writes a start message and runs ExecuteAsyncTask through a delegate's BeginInvoke. OnEnd
 * or OnTimeout then appends the outcome to that same progress string, which GetAsyncTaskProgress
 * returns. While the transfer runs, the progress handler writes each current file's percentage
 * into the shared ReleaseHelpers.UploadProg map. An S3 failure adds an ERROR entry to that map and
 * sets the _failed flag that OnEnd reads.
 */
namespace reseller.Releases.Classes
{
    using Amazon.S3;
    using Amazon.S3.Model;
    using Amazon.S3.Transfer;
    using reseller.Releases;
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Web;

    public class S3Uploader
    {
        /// <summary>
        /// The credentials and bucket name are read from configuration as each instance is created,
        /// before the constructor body runs.
        /// </summary>
        private string _awsAccessKeyId = ReleaseHelpers.GetConfigSetting("AwsAccessKeyId");
        private string _awsSecretAccessKey = ReleaseHelpers.GetConfigSetting("AwsSecretAccessKey");
        private string _bucketName = ReleaseHelpers.GetConfigSetting("AwsBucketName");
        private string _folderPath = "";
        private string _searchPattern = "*.*";
        private string _destinationFolder = "*.*";
        /// <summary>
        /// Human-readable status text built up across OnBegin, OnEnd and OnTimeout; it stays null
        /// until OnBegin runs.
        /// </summary>
        private string _taskprogress;
        /// <summary>
        /// Keeps the delegate started in OnBegin so that OnEnd can call EndInvoke on the same
        /// instance.
        /// </summary>
        private AsyncTaskDelegate _dlgt;
        /// <summary>
        /// Written by ExecuteAsyncTask on the background thread and read by OnEnd, which may run on
        /// another thread, hence volatile.
        /// </summary>
        private volatile bool _failed;

        // constructor
        public S3Uploader(string fromFolder, string searchPattern, string destinationFolder)
        {
            this._folderPath = fromFolder;
            this._searchPattern = searchPattern;
            this._destinationFolder = destinationFolder;
        }

        // async getter the custom async task progress
        public string GetAsyncTaskProgress()
        {
            return this._taskprogress;
        }

        // Custom Async Methods ========================================

        // custom async task
        protected delegate void AsyncTaskDelegate();
        public void ExecuteAsyncTask()
        {
            // An empty source folder makes the task do nothing; _failed stays false, so OnEnd
            // reports a completed upload.
            if (this._folderPath != "")
            {

                try
                {
                    TransferUtility directoryTransferUtility =
                        new TransferUtility(new AmazonS3Client(this._awsAccessKeyId, this._awsSecretAccessKey));

                    // AllDirectories also uploads files in subfolders, and KeyPrefix becomes the
                    // leading part of each object key.
                    TransferUtilityUploadDirectoryRequest uploadDirectoryRequest =
                    new TransferUtilityUploadDirectoryRequest
                    {
                        BucketName = this._bucketName,
                        Directory = this._folderPath,
                        SearchPattern = this._searchPattern,
                        SearchOption = SearchOption.AllDirectories,
                        CannedACL = S3CannedACL.PublicRead,
                        KeyPrefix = this._destinationFolder
                    };

                    // add event handler
                    uploadDirectoryRequest.UploadDirectoryProgressEvent += 
                        uploadRequest_UploadPartProgressEvent;

                    // This call blocks until the whole directory has been sent, and progress
                    // events are raised while it runs.
                    directoryTransferUtility.UploadDirectory(uploadDirectoryRequest);

                }
                catch (AmazonS3Exception ex)
                {
                    // Only AmazonS3Exception is handled here: the message is logged and an ERROR
                    // key is written to the shared map, where readers of UploadProg can see the
                    // failure.
                    var emsg = ex.Message + " - " + ex.InnerException;
                    this._failed = true;

                    ReleaseHelpers.LogEvent("[S3Uploader]ExecuteAsyncTask catch: " + emsg);
                    ReleaseHelpers.UploadProg.AddOrUpdate("ERROR", "ERROR", (k, v) => "ERROR");
                }
            }
        }

        // Set event handler:
        public void uploadRequest_UploadPartProgressEvent(object sender,
            UploadDirectoryProgressArgs e)
        {
            var curfile = e.CurrentFile;

            // The percentage covers the current file only, not the whole directory, and comes from
            // the bytes sent so far against that file's total size.
            var t = new TransferProgress(""
                , e.TransferredBytesForCurrentFile
                , e.TotalNumberOfBytesForCurrentFile);

            string progress = t.PercentCompleteStr;
            if (ReleaseHelpers.UploadProg == null) ReleaseHelpers.InitRelease();

            var fnkey = curfile;
            // Entries are keyed by file path, so each file keeps one entry that is overwritten as
            // it advances. For example, a file at 50 of 200 bytes stores whatever
            // PercentCompleteStr gives for 25 percent.
            ReleaseHelpers.UploadProg.AddOrUpdate(fnkey, progress, (k,v) => progress);

            ReleaseHelpers.LogEvent("[S3Uploader]uploadRequest_UploadPartProgressEvent: fnkey: " 
                + fnkey + ",  progress: " + progress);
        }

        // Start Async Method... these are set to variables that are later spooled for action
        public IAsyncResult OnBegin(object sender, EventArgs e, AsyncCallback cb, Object extraData)
        {
            this._taskprogress = "Upload started at: " + DateTime.Now + ". ";

            ReleaseHelpers.LogEvent("[S3Uploader]OnBegin: " + this._taskprogress);


            // Call custom async task after page is loaded
            this._dlgt = new AsyncTaskDelegate(this.ExecuteAsyncTask);
            // BeginInvoke runs ExecuteAsyncTask on a thread-pool thread and passes cb along, so
            // the caller is notified when the task finishes.
            return this._dlgt.BeginInvoke(cb, extraData);
        }

        // End Async Method and compile info for the next async action
        public void OnEnd(IAsyncResult ar)
        {
            this._taskprogress += (this._failed ? "Upload failed to complete at: " : "Upload completed at: ") + DateTime.Now;
            ReleaseHelpers.LogEvent("[S3Uploader]OnEnd: " + this._taskprogress);
            // EndInvoke completes the delegate call, and any exception from ExecuteAsyncTask other
            // than AmazonS3Exception is rethrown here.
            this._dlgt.EndInvoke(ar);
        }

        // This will happen if something fails
        public void OnTimeout(IAsyncResult ar)
        {
            // This only appends a timeout note to the progress text; _failed is left unchanged.
            this._taskprogress += "Upload failed to complete because it exceeded the AsyncTimeout parameter.";
            ReleaseHelpers.LogEvent("[S3Uploader]OnTimeout: " + this._taskprogress);
        }
    }
}
