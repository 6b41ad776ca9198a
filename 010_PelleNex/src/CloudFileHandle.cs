/*
 * Represents one open handle on a cloud file or folder, wrapping a shared CloudFileFCB with
 * per-handle state: a process-wide unique id, time markers derived from that id, the last access
 * position, the requested access and share modes, owner process details and an optional directory
 * change subscriber. Most operations return a 0xDEADFA01 result when FCB is null and otherwise
 * forward to the FCB. Reads and writes also advance the handle's own position. NotifyChange
 * creates the subscriber on first use, and Close releases it under the same lock.
 */
using System;
using SMBLibrary;

namespace PelleNex
{
    public class CloudFileHandle
    {
        /// <summary>
        /// Shared id counter for all handles, guarded by mHandleIDLock; it is incremented before
        /// being returned, so the first handle gets 0x100 (256).
        /// </summary>
        private static long mCurrentHandleId = 0xff;
        private static Object mHandleIDLock = new Object();

        public string CloudFilePath
        {
            get
            {
                if (FCB == null)
                {
                    return null;
                }
                return FCB.CloudFilePath;
            }

        }
        /// <summary>
        /// A handle with no FCB reports itself as a folder.
        /// </summary>
        public bool IsFolder
        {
            get
            {
                if (FCB == null)
                {
                    return true;
                }
                return FCB.IsFolder;
            }
        }

        public long HandleId { get; set; }

        public uint OwnerProcessId { get; set; }
        public string OwnerProcessName { get; set; }



        public AccessMask DesiredAccessMask { get; set; }


        public ShareAccess FileShareAccess { get; set; }


        public SecurityContext SecContext { get; set; }


        public long FileAccessPosition { get; set; }


        public CloudFileFCB FCB
        {
            get; set;
        }
        /// <summary>
        /// Both markers are filled by SetTimeMakr from HandleId. MarkFileTimeUnix is matched
        /// against an open file's serial number in SetFileOpenProcessInfo, and MarkFileTime is
        /// reported as LastAccessTime by FileInfo.
        /// </summary>
        public long MarkFileTimeUnix;
        public long MarkFileTime;

        /// <summary>
        /// Builds a fresh CloudFileInfo on each read. The FCB fills it first, then the handle
        /// overwrites position and last access time, so those two fields describe this handle
        /// rather than the shared FCB.
        /// </summary>
        public CloudFileInfo FileInfo
        {
            get
            {
                CloudFileInfo info = new CloudFileInfo();
                if (this.FCB != null)
                {
                    FCB.GetFCBInfo(info);
                }
                info.FileAccessPosition = FileAccessPosition;
                info.LastAccessTime = MarkFileTime;
                return info;
            }
        }

        public string ProcInfo
        {
            get
            {
                return $"[{OwnerProcessId}][{OwnerProcessName}][{HandleId}][{MarkFileTimeUnix}]";
            }
        }

        #region CTORS
        public CloudFileHandle()
        {
            FCB = null;
            FileAccessPosition = 0;

            OwnerProcessId = 0;
            OwnerProcessName = "xxxx";

            DesiredAccessMask = AccessMask.GENERIC_ALL;
            FileShareAccess = 0;
            SecContext = null;
            // The id must be assigned before SetTimeMakr, because the time markers are derived
            // from HandleId.
            HandleId = GetHandleId();
            SetTimeMakr();
        }



        public CloudFileHandle(CloudFileFCB fcb, AccessMask desiredAccess, ShareAccess shareAccess, SecurityContext sc, string ProcessName)
        {
            FCB = fcb;

            FileAccessPosition = 0;
            OwnerProcessId = 0;
            OwnerProcessName = "xxxx";
            DesiredAccessMask = desiredAccess;
            FileShareAccess = shareAccess;
            SecContext = sc;
            // Same order as the default constructor: the id comes first, then the markers derived
            // from it.
            HandleId = GetHandleId();
            SetTimeMakr();
        }

        #endregion
        void SetTimeMakr()
        {
            ClientOSEnv.GetTimeMarkerFromHandleId(HandleId, out MarkFileTime, out MarkFileTimeUnix);
        }

        bool mProcChecked = false;
        /// <summary>
        /// Records the owner process at most once, and only for a regular non-temp file whose
        /// serial number equals this handle's MarkFileTimeUnix. mProcChecked is set only after a
        /// match, so a call with a non-matching entry leaves the handle open to a later matching
        /// one.
        /// </summary>
        public void SetFileOpenProcessInfo(DriveOpenFile dof)
        {
            if (FCB.IsFolder || FCB.TempFile)
            {
                return;
            }
            if (mProcChecked)
            {
                return;
            }

            if ((long)dof.FileSerialNumber != MarkFileTimeUnix)
            {
                return;
            }
            mProcChecked = true;

            this.OwnerProcessId = (uint)dof.ProcessId;
            this.OwnerProcessName = dof.ProcessName;
            GTrace.TraceI("[h][procinfo]" + CloudFilePath + ", " + OwnerProcessId + "," + OwnerProcessName);
        }

        private DirectoryChangeSubscriber mDirChangeSubscriber = null;

        /// <summary>
        /// Locks on this, the same lock NotifyChange uses when it creates the subscriber, so
        /// closing cannot interleave with that creation.
        /// </summary>
        public void Close()
        {
            lock (this)
            {
                if (mDirChangeSubscriber != null)
                {
                    DirectoryChangeSubscriber.CloseDirectoryChangeSubscriber(mDirChangeSubscriber);
                }

            }

        }

        public WOSRESULT ReadFile(out byte[] data, long offset, int maxCount)
        {
            data = null;
            if (FCB == null)
            {
                GTrace.TraceI("[h][readfile]null fcb" + this.ProcInfo);
                return new WOSRESULT(0xDEADFA01, "null fcb");
            }
            WOSRESULT wr = FCB.ReadFile(out data, offset, maxCount);
            // On success the position moves to the end of the bytes returned, e.g. offset 4096
            // with 1000 bytes read gives 5096. A null buffer leaves the position unchanged.
            if (wr.Success && data != null)
            {
                FileAccessPosition = offset + data.Length;
            }
            return wr;
        }

        public WOSRESULT WriteFile(out int numberOfBytesWritten, long offset, byte[] data)
        {
            numberOfBytesWritten = 0;
            if (FCB == null)
            {
                GTrace.TraceI("[h][writefile]null fcb" + this.ProcInfo);
                return new WOSRESULT(0xDEADFA01, "null fcb");
            }
            WOSRESULT wr = this.FCB.WriteFile(out numberOfBytesWritten, offset, data);
            // A write that reports zero bytes leaves the position where it was.
            if (wr.Success && numberOfBytesWritten != 0)
            {
                FileAccessPosition = offset + numberOfBytesWritten;
            }
            return wr;
        }
        #region methods

        public WOSRESULT Rename(string newname, bool ReplaceIfExists)
        {

            if (FCB == null)
            {
                GTrace.TraceI("[h][Rename]null fcb" + this.ProcInfo);
                return new WOSRESULT(0xDEADFA01, "null fcb");
            }


            String newpath = newname;
            String oldpath = CloudFilePath;
            // Looks up the destination path to learn whether something already occupies it.
            CloudFileInfo info = FileSysDB.GetCloudFileInfo(newpath, false);
            // A rename that only changes letter case, e.g. "a.txt" to "A.txt", is logged and skips
            // the already-exists check, since the lookup would find the item being renamed.
            if (oldpath.Equals(newpath, System.StringComparison.OrdinalIgnoreCase) && (!oldpath.Equals(newpath)))
            {
                GTrace.TraceE("[h][Rename] same name but diff case: " + oldpath + " ===> " + newpath);
            }
            else if (info != null && (!ReplaceIfExists))
            {
                return new WOSRESULT(WOSRESULT.WOS_ALREADY_EXIST, "file already exists:" + newpath);
            }
            // A different-name rename onto an existing item proceeds here only when
            // ReplaceIfExists is true.
            WOSRESULT wr = FCB.Rename(newpath);
            // After a successful rename, the old path is flagged as deleting (1) and the new path
            // is cleared (0).
            if (wr.Success)
            {
                FileSysDB.UpdateItemDeleting(oldpath, 1);
                FileSysDB.UpdateItemDeleting(newpath, 0);
            }
            return wr;
        }

        public WOSRESULT SetFileBasicInfo(FileAttributes attr, DateTime CreateTime, DateTime ModifyTime, DateTime ChangeTime, DateTime AccessTime)
        {
            if (FCB == null)
            {
                GTrace.TraceI("[h][SetFileBasicInfo]null fcb" + this.ProcInfo);
                return new WOSRESULT(0xDEADFA01, "null fcb");
            }
            return this.FCB.SetFileBasicInfo(attr, CreateTime, ModifyTime, ChangeTime, AccessTime);
        }

        public WOSRESULT SetEndOfFile(long offset)
        {
            if (FCB == null)
            {
                GTrace.TraceI("[h][SetEndOfFile]null fcb" + this.ProcInfo);
                return new WOSRESULT(0xDEADFA01, "null fcb");
            }
            return this.FCB.SetEndOfFile(offset);
        }

        public WOSRESULT SetAllocationOfFile(long offset)
        {
            if (FCB == null)
            {
                GTrace.TraceI("[h][setalloc]null fcb" + this.ProcInfo);
                return new WOSRESULT(0xDEADFA01, "null fcb");
            }

            return this.FCB.SetAllocationOfFile(offset);
        }

        public WOSRESULT SetPendingDelete(bool PendingDelete)
        {
            if (FCB == null)
            {
                GTrace.TraceI("[h][setalloc]null fcb" + this.ProcInfo);
                return new WOSRESULT(0xDEADFA01, "null fcb");
            }

            return this.FCB.SetPendingDelete(PendingDelete);
        }

        public WOSRESULT NotifyChange(out object ioRequest, NotifyChangeFilter completionFilter, bool watchTree, int outputBufferSize, OnNotifyChangeCompleted onNotifyChangeCompleted, object context)
        {
            ioRequest = null;
            if (FCB == null)
            {
                GTrace.TraceI("[h][NotifyChange]null fcb" + this.ProcInfo);
                return new WOSRESULT(0xDEADFA01, "null fcb");
            }

            // The lock ensures a handle creates at most one subscriber. The filter, tree flag and
            // buffer size of the first call are used to open it, while every call passes its own
            // values to ChangRequest.
            lock (this)
            {
                if (this.mDirChangeSubscriber == null)
                {
                    this.mDirChangeSubscriber = DirectoryChangeSubscriber.OpenDirectoryChangeSubscriber(CloudFilePath, outputBufferSize, completionFilter, watchTree);
                }
            }

            // Called outside the lock and returns at once; the returned handle is given back as
            // ioRequest for the caller to track the pending notification.
            NotifyChangeHandle ntfHandle = this.mDirChangeSubscriber.ChangRequest(completionFilter, watchTree, outputBufferSize, onNotifyChangeCompleted, context);
            ioRequest = ntfHandle;
            return WOSRESULT.WR_SUCCESS;
        }



        #endregion

        #region util
        /// <summary>
        /// Locking makes the increment and the read happen together, so concurrent constructors
        /// never receive the same id.
        /// </summary>
        private static long GetHandleId()
        {
            lock (mHandleIDLock)
            {
                mCurrentHandleId++;
                return mCurrentHandleId;
            }
        }
        #endregion
    }
}
