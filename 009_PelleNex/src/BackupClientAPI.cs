/*
 * Opens a device backup session through NamespaceAPIBase and stores the result, whose BackupSvrAP,
 * Token and TargetRoot feed the AccessPoint, Token and ResolvePath overrides of ClientCoreSDKBase.
 * Initialize must succeed before the other calls are useful: until then AccessPoint and Token are
 * null and ResolvePath reads a null session. During Initialize the target root is checked with
 * GetFileInfo and created with CreateFolder if missing. Snapshot calls then post to the backup
 * server, passing TargetRoot as RootPath so each request works on this set's root.
 */
using System;
using user;
using System.Diagnostics;

namespace PelleNex {
    /*Upload class for encapsulate valretix, provides facilities for cs plugin
     */
    public class BackupClientAPI : ClientCoreSDKBase {
        public string mSetId;
        public string mSetName;
        private string mAccessPoint;
        private string mToken;
        public string mInstanceId;

        /// <summary>
        /// Session result; null until Initialize runs, and it may stay null if the session call
        /// returns nothing.
        /// </summary>
        private BackupSessionResult mBSR;
        public BackupClientAPI(string AccessPoint, string Token, string InstanceId, string SetId, string SetName) {
            mAccessPoint = AccessPoint;
            mToken = Token;
            mSetId = SetId;
            mSetName = SetName;
            mInstanceId = InstanceId;
        }
        public Result Initialize() {
            mBSR = NamespaceAPIBase.CreateDeviceBackupSession(mAccessPoint, mToken, mInstanceId, mSetId, mSetName);
            if (mBSR == null) {
                Trace.WriteLine("[cshell][bca]failed to initialze: null");
            }
            else if (!mBSR.Success) {
                Trace.WriteLine("[cshell][bca]failed to initialze:" + mBSR.Reason);
            }
            else {
                Trace.WriteLine("[cshell][bca]" + mBSR.BackupSvrAP + "," + mBSR.TargetRoot);
                //make sure root folder exist
                BasicFileInfo bfi = this.GetFileInfo();
                // A failed lookup is treated the same as a missing folder, so any error here leads
                // to a create attempt.
                if (bfi == null || !bfi.Success || !bfi.FileExist) {
                    //create folder
                    Trace.WriteLine("[cshell][bca]target root not found:" + mBSR.BackupSvrAP + "," + mBSR.TargetRoot);

                    Result R = this.CreateFolder();
                    if (R == null) {
                        Trace.WriteLine("[cshell][bca]failed to create root:" + mBSR.BackupSvrAP + "," + mBSR.TargetRoot);
                    }
                    else if (!R.Success) {
                        Trace.WriteLine("[cshell][bca]failed to create root:" + mBSR.BackupSvrAP + "," + mBSR.TargetRoot + "," + R.Reason);
                    }
                    else{
                        Trace.WriteLine("[cshell][bca]success to create root:" + mBSR.BackupSvrAP + "," + mBSR.TargetRoot);
                    }
                }
                else {
                    Trace.WriteLine("[cshell][bca]root folder already exists:" + mBSR.BackupSvrAP + "," + mBSR.TargetRoot);
                }


            }
            // Returned even when the root folder could not be created; that failure is only
            // traced.
            return mBSR;
        }
        /// <summary>
        /// Initializes lazily; while the session call keeps returning null, every read calls
        /// Initialize again.
        /// </summary>
        public BackupSessionResult BackupSession {
            get {
                if (mBSR == null) {
                    Initialize();
                }
                return mBSR;
            }
        }
        /// <summary>
        /// Comes from the session result, so requests go to the backup server it names rather than
        /// the access point given to the constructor.
        /// </summary>
        public override string AccessPoint {
            get {
                if (mBSR == null)
                    return null;
                return mBSR.BackupSvrAP;
            }
        }
        public override string Token {
            get {
                if (mBSR == null)
                    return null;

                return mBSR.Token;
            }
        }

        /// <summary>
        /// With TargetRoot "/r" and p "a/b.txt" the result is "/r/a/b.txt"; a null or empty p gives
        /// "/r" itself.
        /// </summary>
        public override string ResolvePath(string p) {
            if (string.IsNullOrEmpty(p))
                return mBSR.TargetRoot;
            else
                return mBSR.TargetRoot + "/" + p;
        }
        /// <summary>
        /// Starts from a fresh Result so that on an exception the caller still gets an object, with
        /// Reason holding the message.
        /// </summary>
        public Result CreateSnapshot(string SnapshotName) {
            Result rlt = new Result();
            PostRequest<Result> req = new PostRequest<Result>(AccessPoint, "createsnapshot", "CreateSnapshot");
            req.AddHeader("x-glad-token", Token);
            req.AddPara("RootPath", mBSR.TargetRoot); //tell us the root
            req.AddPara("SnapshotName", SnapshotName);
            try {
                rlt = req.Execute();
            }
            catch (Exception e) {
                rlt.Reason = e.Message;
            }
            return rlt;
        }
        /// <summary>
        /// Same pattern as CreateSnapshot: a failed request returns an empty EnumSnapshotResult
        /// carrying the exception message.
        /// </summary>
        public EnumSnapshotResult EnumerateSnapshots() {
            EnumSnapshotResult rlt = new EnumSnapshotResult();
            PostRequest<EnumSnapshotResult> req = new PostRequest<EnumSnapshotResult>(AccessPoint, "enumsnapshots", "EnumSnapshots");
            req.AddHeader("x-glad-token", Token);
            req.AddPara("RootPath", mBSR.TargetRoot); //tell us the root
            try {
                rlt = req.Execute();
            }
            catch (Exception e) {
                rlt.Reason = e.Message;
            }
            return rlt;
        }
        /// <summary>
        /// Reorders the arguments for ListDir, where the snapshot id comes last; with a null
        /// snapshotid this is a plain directory listing.
        /// </summary>
        public DirResult ListSnapshotDir(string path, string snapshotid=null, string marker = null, int maxkey = 0, bool folderOnly = false) {
            return ListDir(path, marker, maxkey, folderOnly, snapshotid);
        }
    }
}
