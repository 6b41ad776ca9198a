/*
 * Uploads a local folder tree to an S3 bucket as an ASP.NET asynchronous page task. OnBegin, OnEnd
 * and OnTimeout have the begin, end and timeout handler shapes of a PageAsyncTask. OnBegin runs
 * ExecuteAsyncTask on a background thread through a delegate, and that method uploads every
 * matching file with TransferUtility. Per-file percentages go to the shared
 * ReleaseHelpers.UploadProg map that GetUploadProgress reads. OnEnd or OnTimeout then append the
 * outcome to a status string returned by GetAsyncTaskProgress, so OnBegin must run first.
 */
using System;
using System.IO;
using Amazon.S3;
using Amazon.S3.Transfer;


namespace reseller.ReleaseLannoLix.Classes
{
    public class S3Uploader
    {
        protected delegate void AsyncTaskDelegate();

        /// <summary>
        /// Status text begun by OnBegin and extended by OnEnd or OnTimeout.
        /// </summary>
        private string _taskprogress;

        private AsyncTaskDelegate _dlgt;

        /// <summary>
        /// Set on the upload thread when S3 reports an error, and read by OnEnd on another thread.
        /// </summary>
        private volatile bool _failed;

        /// <summary>
        /// Credentials, bucket name and test-mode flag are read from configuration each time an
        /// instance is created.
        /// </summary>
        private string _awsAccessKeyId = ReleaseHelpers.GetConfigSetting("AwsAccessKeyId");
        private string _awsSecretAccessKey = ReleaseHelpers.GetConfigSetting("AwsSecretAccessKey");
        private string _bucketName = ReleaseHelpers.GetConfigSetting("AwsBucketName");
        private string _uploadToAWSInTestMode = ReleaseHelpers.GetConfigSetting("UploadToAWSInTestMode");

        private string _folderPath = "";
        private string _searchPattern = "*.*";
        private string _destinationFolder = "*.*";

        /// <summary>
        /// destinationFolder becomes the key prefix of every uploaded object. searchPattern filters
        /// files in the folder and in all its subfolders.
        /// </summary>
        public S3Uploader(string fromFolder, string searchPattern, string destinationFolder)
        {
            _folderPath = fromFolder;
            _searchPattern = searchPattern;
            _destinationFolder = destinationFolder;
        }

        public string GetAsyncTaskProgress()
        {
            return _taskprogress;
        }

        public void ExecuteAsyncTask()
        {
            // An empty source folder makes the task do nothing, and OnEnd then reports completion.
            if (_folderPath != "")
            {
                AmazonS3Config s3config = new AmazonS3Config();
                    s3config.UseHttp = true;

                TransferUtility transferUtility = new TransferUtility(new AmazonS3Client(_awsAccessKeyId, _awsSecretAccessKey, s3config));

                try
                {
                    // When UploadToAWSInTestMode is true, in any casing, objects get no canned
                    // ACL. Otherwise they are uploaded as publicly readable.
                    if (_uploadToAWSInTestMode.ToLower() == "true")
                    {
                        TransferUtilityUploadDirectoryRequest uploadRequest = new TransferUtilityUploadDirectoryRequest
                        {
                            BucketName = _bucketName,
                            Directory = _folderPath,
                            SearchPattern = _searchPattern,
                            SearchOption = SearchOption.AllDirectories,
                            KeyPrefix = _destinationFolder
                        };

                        uploadRequest.UploadDirectoryProgressEvent +=
                            new EventHandler<UploadDirectoryProgressArgs>(uploadRequest_UploadPartProgressEvent);

                        transferUtility.UploadDirectory(uploadRequest);
                    }
                    else
                    {
                        TransferUtilityUploadDirectoryRequest uploadRequest = new TransferUtilityUploadDirectoryRequest
                        {
                            BucketName = _bucketName,
                            Directory = _folderPath,
                            SearchPattern = _searchPattern,
                            SearchOption = SearchOption.AllDirectories,
                            CannedACL = S3CannedACL.PublicRead,
                            KeyPrefix = _destinationFolder
                        };

                        uploadRequest.UploadDirectoryProgressEvent +=
                            new EventHandler<UploadDirectoryProgressArgs>(uploadRequest_UploadPartProgressEvent);

                        transferUtility.UploadDirectory(uploadRequest);
                    }
                    
                }
                catch (AmazonS3Exception s3Exception)
                {
                    // Only S3 exceptions are caught. The stored ERROR entry keeps
                    // GetUploadProgress from reporting completion, and _failed makes OnEnd report
                    // failure. Other exceptions escape the task and surface through EndInvoke in
                    // OnEnd.
                    string err = s3Exception.Message + " - " + s3Exception.InnerException;
                    ReleaseHelpers.LogEvent("[S3Uploader]ExecuteAsyncTask ERROR: " + err);

                    ReleaseHelpers.UploadProg.AddOrUpdate("ERROR", "ERROR: " + s3Exception.ToString(), (k, v) => "ERROR");
                    _failed = true;
                }
            }
        }

        public void uploadRequest_UploadPartProgressEvent(object sender, UploadDirectoryProgressArgs e)
        {
            string pureFileName = e.CurrentFile;
            // Progress is keyed by the local path of the file being sent, so each event replaces
            // that file's previous percentage.
            string progress = new TransferProgress("", e.TransferredBytesForCurrentFile, e.TotalNumberOfBytesForCurrentFile).PercentCompleteStr;
            
            if (ReleaseHelpers.UploadProg == null) ReleaseHelpers.InitRelease();
            string fnkey = pureFileName;
            ReleaseHelpers.UploadProg.AddOrUpdate(fnkey, progress, (k, v) => (progress));
            ReleaseHelpers.LogEvent("[S3Uploader]uploadRequest_UploadPartProgressEvent: fnkey: " + fnkey + ",  progress: " + progress);
        }

        public IAsyncResult OnBegin(Object sender, EventArgs e, AsyncCallback cb, Object extraData)
        {
            _taskprogress = "Upload started at: " + System.DateTime.Now + ". ";
            ReleaseHelpers.LogEvent("[S3Uploader]OnBegin: " + _taskprogress);
            // _dlgt is kept for OnEnd. BeginInvoke runs ExecuteAsyncTask on a thread-pool thread
            // and calls cb when it returns.
            _dlgt = new AsyncTaskDelegate(ExecuteAsyncTask);
            return _dlgt.BeginInvoke(cb, extraData);
        }

        public void OnEnd(IAsyncResult ar)
        {
            // Failure is reported only when an S3 exception set _failed.
            _taskprogress += (_failed ? "Upload failed to complete at: " : "Upload completed at: ") + System.DateTime.Now;
            ReleaseHelpers.LogEvent("[S3Uploader]OnEnd: " + _taskprogress);
            // EndInvoke rethrows any exception ExecuteAsyncTask did not catch, after the status
            // text has been updated.
            _dlgt.EndInvoke(ar);
        }

        public void OnTimeout(IAsyncResult ar)
        {
            // Only the status text is changed here. The upload delegate is not ended.
            _taskprogress += "Upload failed to complete because it exceeded the AsyncTimeout parameter.";
            ReleaseHelpers.LogEvent("[S3Uploader]OnTimeout: " + _taskprogress);
        }
    }



}
