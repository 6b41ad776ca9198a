/*
 * Keeps the in-memory state of one cloud-backed file or folder: its attributes, timestamps and
 * permissions, a local cache file filled from the start up to SyncedOffset, and the Dirty,
 * Uploading, NewFile and PendingDelete flags that are persisted through FileSysDB. Reads are
 * served from the local cache when it covers the range. Otherwise they open a cloud stream whose
 * chunks arrive through OnData and are appended to the cache, while the reader polls SyncedOffset.
 * Writes, truncation and renames touch only the cache and the database record. Close then runs
 * CommitToCloud, which turns the accumulated flags into queued sync tasks and change
 * notifications. mLocalCacheFileLock serialises cache-file access and offset updates, and
 * registered handles share mOpeningHandles and the mRef count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using SMBLibrary;
using FileChangeAction = SMBLibrary.FileAction;

namespace PelleNex
{
    /// <summary>
    /// Passes itself to CloudFile.OpenCloudFile in ReadCloudCacheFile. OnData, under the
    /// ReadCloudFile Callbacks region, is the entry point that appends downloaded chunks to the
    /// local cache.
    /// </summary>
    public class CloudFileFCB : CloudFileReaderInterface
    {
        public string CloudFilePath { get; set; }
        /// <summary>
        /// Set by Rename to the path before the rename. While it is non-null, CommitToCloud treats
        /// the close as a rename. A folder rename that is sent to the server at once, or that
        /// fails, clears it again inside Rename.
        /// </summary>
        public string OldCloudFilePath { get; set; }
        /// <summary>
        /// Derived only from the Directory bit of FileAttr, so any assignment to FileAttr (for
        /// example restoring dwFileAttributes from the database) also decides folder handling and
        /// ChangeType.
        /// </summary>
        public bool IsFolder { get { return (FileAttr & FileAttributes.Directory) == FileAttributes.Directory; } }
        public uint State { get; set; }
        /// <summary>
        /// Count of bytes from offset 0 that are present in the local cache file. Reads below it
        /// are served locally, and OnData only accepts a chunk that starts exactly here.
        /// </summary>
        public long SyncedOffset { get; set; }
        /// <summary>
        /// Dirty, Uploading, NewFile and Deleting are used as 0/1 flags. NewFile is set to 1 only
        /// by the constructors when no database record was supplied.
        /// </summary>
        public uint Dirty { get; set; }
        public uint Uploading { get; set; }
        public uint NewFile { get; set; }
        public uint Deleting { get; set; }
        /// <summary>
        /// Set to the cloud's total size when a cloud stream is opened. OnData marks the cache
        /// complete when SyncedOffset reaches this value.
        /// </summary>
        public ulong CloudSize { get; set; }
        public uint Perms { get; set; }
        public ulong Size { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastModifyTime { get; set; }
        public DateTime ChangeTime { get; set; }
        public DateTime AccessTime { get; set; }
        /// <summary>
        /// Time the cache was last filled or refreshed. The constructors start it a year in the
        /// past so every age check treats it as stale until it is set.
        /// </summary>
        public DateTime CacheTime { get; set; }
        public bool PendingDelete { get; set; }
        public FileAttributes FileAttr { get; set; }
        public bool TempFile { get; set; }
        public AccessRight Permission { get; set; }
        /// <summary>
        /// When false, CommitToCloud passes 0 instead of CacheTime ticks to FileSysDB.SyncOnClose.
        /// Every code path that stamps a fresh CacheTime sets it to true.
        /// </summary>
        bool mCacheTimeUpdated = false;
        /// <summary>
        /// Opened lazily by OpenLocalFile and reused for later reads and writes. Rename closes and
        /// clears it so it is reopened under the new path.
        /// </summary>
        LocalCachedFile mCachedFile = null;
        /// <summary>
        /// Created by the first cloud read in ReadCloudCacheFile and closed and cleared in Close.
        /// </summary>
        CloudFile mCloudFile = null;
        /// <summary>
        /// Once a cached folder listing is older than this many seconds (one hour), ListDir fetches
        /// the listing from the cloud again.
        /// </summary>
        private long mDirCacheDurationSeconds = 3600;
        /// <summary>
        /// Static, so one value serves every instance whose path is "/". It starts a day in the
        /// past, so the first root listing always goes to the cloud. UpdateCacheTime and successful
        /// root listings move it forward.
        /// </summary>
        private static DateTime mRootCacheTime = DateTime.Now.AddDays(-1);

        /// <summary>
        /// Guards mCachedFile and mCloudFile creation and the SyncedOffset and Size updates made by
        /// writes, truncation and OnData.
        /// </summary>
        private object mLocalCacheFileLock = new object();


        /// <summary>
        /// Public list of handles open on this item. Register, deregister and
        /// SetFileOpenProcessInfo lock the list itself while using it.
        /// </summary>
        public List<CloudFileHandle> mOpeningHandles = new List<CloudFileHandle>();
        /// <summary>
        /// Starts at 1 for the creator. AddRef and Release change it under lock(this) and return
        /// the new count. This class takes no action when it reaches zero.
        /// </summary>
        public long mRef = 1;

        /// <summary>
        /// Reads the setting on every call. Only a value that bool.Parse reads as true hides
        /// progress. A missing or empty setting gives false, and so does an unparsable one, after
        /// its exception is logged.
        /// </summary>
        private bool HideFileDownloadProgress
        {
            get
            {
                string hide = CSSettings.GetSingleSetting("HideDownloadTrack", "WOSSettings");
                if (!String.IsNullOrEmpty(hide))
                {
                    try
                    {
                        bool hide2 = bool.Parse(hide);
                        if (hide2)
                        {
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        GTrace.TraceW("[FCB][HideFileDownloadProgress] failed: " + ex.ToString());
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Kind reported in FileChangeEntry records, taken from IsFolder at the moment of the call,
        /// so after a rename it reflects the current attributes.
        /// </summary>
        private ChangeEntryType ChangeType
        {
            get
            {
                if (IsFolder)
                    return ChangeEntryType.folder;

                return ChangeEntryType.file;
            }
        }
        

        /// <summary>
        /// Builds an item with no path. The state is PARTIAL and TempFile is true, so
        /// LocalCacheAvailabe is true and reads stay on the local cache. No cache verification
        /// runs.
        /// </summary>
        public CloudFileFCB()
        {
            CreationTime = DateTime.Now;
            LastModifyTime = CreationTime;
            ChangeTime = LastModifyTime;
            AccessTime = LastModifyTime;
            // Backdated by a year so nothing treats this item's cache as fresh.
            CacheTime = DateTime.Now.AddYears(-1);

            SyncedOffset = 0;

            FileAttr = FileAttributes.Normal;

            Dirty = 0;
            Uploading = 0;
            NewFile = 0;
            Deleting = 0;
            CloudSize = 0;
            Perms = 0x78; //0111 1000
            Size = 0;
            State = (uint)CacheState.PARTIAL;
            PendingDelete = false;
            TempFile = true;
            OldCloudFilePath = null;
            Permission = AccessRight.GLAD_PERM_DELETE | AccessRight.GLAD_PERM_LIST | AccessRight.GLAD_PERM_READ | AccessRight.GLAD_PERM_WRITE;
        }
        /// <summary>
        /// A null fileInfo means there is no stored record. The item is then treated as new
        /// (NewFile = 1) and keeps the attr argument. A non-null fileInfo restores the persisted
        /// state, checks it with VerifyLocalCache, and replaces attr with the stored attributes.
        /// </summary>
        public CloudFileFCB(string CloudPath, FileAttributes attr, CloudFileInfo fileInfo)
        {
            CloudFilePath = CloudPath;

            CreationTime = DateTime.Now;
            LastModifyTime = CreationTime;
            State = (uint)CacheState.NOCACHE;

            CacheTime = DateTime.Now.AddYears(-1);
            Permission = AccessRight.GLAD_PERM_DELETE | AccessRight.GLAD_PERM_LIST | AccessRight.GLAD_PERM_READ | AccessRight.GLAD_PERM_WRITE;

            SyncedOffset = 0;

            FileAttr = attr;

            Dirty = 0;
            Uploading = 0;
            NewFile = 0;
            Deleting = 0;
            CloudSize = 0;
            Perms = 0x78; //0111 1000
            Size = 0;
            PendingDelete = false;
            OldCloudFilePath = null;
            if (fileInfo != null)
            {
                // The attr argument is overwritten here, so with a stored record the caller's
                // attributes have no effect.
                FileAttr = (FileAttributes)fileInfo.dwFileAttributes;
                SyncedOffset = (long)fileInfo.SyncedOffset;
                Size = fileInfo.Size;
                // The stored values are Windows FILETIME counts. FromFileTime returns them as
                // local time, and GetFCBInfo converts them back with ToFileTime.
                CreationTime = DateTime.FromFileTime((long)fileInfo.CreationTime);
                LastModifyTime = DateTime.FromFileTime((long)fileInfo.LastModifyTime);

                State = fileInfo.State;
                Dirty = fileInfo.Dirty;
                Uploading = fileInfo.Uploading;
                Deleting = fileInfo.Deleting;
                CloudSize = fileInfo.CloudSize;
                this.Perms = fileInfo.Perms;
                // A stored CacheTime of 0 means never cached, which keeps the backdated default.
                // Non-zero values are UTC ticks written by SyncOnClose. new DateTime(ticks) has
                // Kind Unspecified, which ToLocalTime treats as UTC, so the local time comes back.
                if (fileInfo.CacheTime != 0)
                {
                    this.CacheTime = (new DateTime((long)fileInfo.CacheTime)).ToLocalTime();
                }


                // TempFile must be known before VerifyLocalCache, because that check returns at
                // once for temp items.
                this.TempFile = FileFilters.IsTempFile(CloudFilePath, IsFolder);

                //
                // verify local cache
                VerifyLocalCache();
                //
                GTrace.TraceI("[FCB][open]" + (CloudFilePath + ",restored, State=") + (State.ToString() + ", SyncedOffset=") + SyncedOffset.ToString() + ", Uploading:" + Uploading.ToString() + ", Dirty=" + Dirty.ToString() + ", perms:" + this.Perms.ToString() + ", CacheTime=" + (this.CacheTime).ToLocalTime().ToString() + ", attr:" + this.FileAttr.ToString());
                if (LocalCacheAvailabe)
                {
                    // Only used for the trace line, as the number of seconds since the cache was
                    // stamped.
                    TimeSpan staletime = DateTime.Now - CacheTime;
                    if (IsFolder)
                    {
                        GTrace.TraceI("[FCB][foldercache]" + CloudFilePath + ", stalesec:" + staletime.TotalSeconds.ToString() + ", synced:" + SyncedOffset.ToString() + ", Size:" + Size.ToString() + ",cachetime:" + this.CacheTime.ToLocalTime().ToString());
                    }
                    else
                    {
                        GTrace.TraceI("[FCB][cache]" + CloudFilePath + ", stalesec:" + staletime.TotalSeconds.ToString() + ", synced:" + SyncedOffset.ToString() + ", Size:" + Size.ToString() + ",cachetime:" + this.CacheTime.ToLocalTime().ToString());
                    }
                }
                else
                {
                    if (IsFolder)
                    {
                        GTrace.TraceW("[FCB][foldercache]" + CloudFilePath + ", none");
                    }
                    else
                    {
                        GTrace.TraceW("[FCB][cache]" + CloudFilePath + ", none");
                    }
                }

                // The stored Perms become the Permission flags, which ListDir checks for the LIST
                // right. Without a record the constructor's default rights stay.
                this.Permission = (AccessRight)Perms;
            }
            else
            {
                // With no record there is nothing to verify, and State stays NOCACHE with
                // SyncedOffset 0.
                this.TempFile = FileFilters.IsTempFile(CloudFilePath, IsFolder);

                GTrace.TraceI("[FCB][open]" + CloudFilePath + ", new, State=" + State.ToString() + ", SyncedOffset=" + SyncedOffset.ToString() + ", Uploading:" + Uploading.ToString() + ", Dirty=" + Dirty.ToString());
                // Makes CommitToCloud create the cloud folder or report Added. It also lets
                // CommitDelete drop the item locally without any cloud delete.
                this.NewFile = 1;
                if (IsFolder)
                {
                    GTrace.TraceI("[FCB][foldercache]" + CloudFilePath + ", New");
                }
                else
                {
                    GTrace.TraceI("[FCB][cache]" + CloudFilePath + ", New");
                }
            }
            // ChangeTime and AccessTime are not restored from fileInfo, so both start equal to the
            // last modify time.
            ChangeTime = LastModifyTime;
            AccessTime = LastModifyTime;
        }

        /// <summary>
        /// Same as the constructor above, except there is no attributes argument. When fileInfo is
        /// null the item keeps FileAttributes.Normal and is therefore handled as a new file, never
        /// a folder.
        /// </summary>
        public CloudFileFCB(string CloudPath, CloudFileInfo fileInfo)
        {
            CloudFilePath = CloudPath;

            CreationTime = DateTime.Now;
            LastModifyTime = CreationTime;
            State = (uint)CacheState.NOCACHE;

            CacheTime = DateTime.Now.AddYears(-1);
            Permission = AccessRight.GLAD_PERM_DELETE | AccessRight.GLAD_PERM_LIST | AccessRight.GLAD_PERM_READ | AccessRight.GLAD_PERM_WRITE;

            SyncedOffset = 0;

            // Only kept when fileInfo is null; a stored record replaces it below.
            FileAttr = FileAttributes.Normal;

            Dirty = 0;
            Uploading = 0;
            NewFile = 0;
            Deleting = 0;
            CloudSize = 0;
            Perms = 0x78; //0111 1000
            Size = 0;

            PendingDelete = false;
            OldCloudFilePath = null;
            if (fileInfo != null)
            {
                // Restored attributes decide IsFolder, which the TempFile check and the trace
                // lines below depend on.
                FileAttr = (FileAttributes)fileInfo.dwFileAttributes;
                SyncedOffset = (long)fileInfo.SyncedOffset;
                Size = fileInfo.Size;
                CreationTime = DateTime.FromFileTime((long)fileInfo.CreationTime);
                LastModifyTime = DateTime.FromFileTime((long)fileInfo.LastModifyTime);

                State = fileInfo.State;
                Dirty = fileInfo.Dirty;
                Uploading = fileInfo.Uploading;
                Deleting = fileInfo.Deleting;
                CloudSize = fileInfo.CloudSize;
                this.Perms = fileInfo.Perms;

                // A stored 0 keeps the backdated default. Non-zero values are UTC ticks and are
                // converted back to local time.
                if (fileInfo.CacheTime != 0)
                {
                    this.CacheTime = (new DateTime((long)fileInfo.CacheTime)).ToLocalTime();
                }


                // Computed before VerifyLocalCache because that method skips temp items entirely.
                this.TempFile = FileFilters.IsTempFile(CloudFilePath, IsFolder);

                //
                // verify local cache
                VerifyLocalCache();
                //
                GTrace.TraceI("[FCB][open]" + (CloudFilePath + ",restored, State=") + (State.ToString() + ", SyncedOffset=") + SyncedOffset.ToString() + ", Uploading:" + Uploading.ToString() + ", Dirty=" + Dirty.ToString() + ", perms:" + this.Perms.ToString() + ", CacheTime=" + (this.CacheTime).ToLocalTime().ToString() + ", attr:" + this.FileAttr.ToString());
                if (LocalCacheAvailabe)
                {
                    TimeSpan staletime = DateTime.Now - CacheTime;
                    if (IsFolder)
                    {
                        GTrace.TraceI("[FCB][foldercache]" + CloudFilePath + ", stalesec:" + staletime.TotalSeconds.ToString() + ", synced:" + SyncedOffset.ToString() + ", Size:" + Size.ToString() + ",cachetime:" + this.CacheTime.ToLocalTime().ToString());
                    }
                    else
                    {
                        GTrace.TraceI("[FCB][cache]" + CloudFilePath + ", stalesec:" + staletime.TotalSeconds.ToString() + ", synced:" + SyncedOffset.ToString() + ", Size:" + Size.ToString() + ",cachetime:" + this.CacheTime.ToLocalTime().ToString());
                    }
                }
                else
                {
                    if (IsFolder)
                    {
                        GTrace.TraceW("[FCB][foldercache]" + CloudFilePath + ", none");
                    }
                    else
                    {
                        GTrace.TraceW("[FCB][cache]" + CloudFilePath + ", none");
                    }
                }

                this.Permission = (AccessRight)Perms;
            }
            else
            {
                this.TempFile = FileFilters.IsTempFile(CloudFilePath, IsFolder);

                GTrace.TraceI("[FCB][open]" + CloudFilePath + ", new, State=" + State.ToString() + ", SyncedOffset=" + SyncedOffset.ToString() + ", Uploading:" + Uploading.ToString() + ", Dirty=" + Dirty.ToString());
                // A null record marks a new item, so CommitToCloud later reports it as Added and
                // CommitDelete removes it locally only.
                this.NewFile = 1;
                if (IsFolder)
                {
                    GTrace.TraceI("[FCB][foldercache]" + CloudFilePath + ", New");
                }
                else
                {
                    GTrace.TraceI("[FCB][cache]" + CloudFilePath + ", New");
                }
            }
            ChangeTime = LastModifyTime;
            AccessTime = LastModifyTime;
        }

        /// <summary>
        /// Decides whether a restored cache state can be kept. Temp items are left as they are.
        /// Each reset below sets NOCACHE with SyncedOffset 0 and reports NOCACHE to the badge
        /// monitor. PARTIAL and NOCACHE states are only logged.
        /// </summary>
        void VerifyLocalCache()
        {
            if (TempFile)
            {
                GTrace.TraceW("[FCB][cache]" + CloudFilePath + ",[check]local only");
                return;
            }
            // A freshly built object has no mCloudFile, so a stored LOADING state has no stream
            // feeding it. The cache is discarded, and the next read past it goes to the cloud from
            // offset 0.
            if (State == (uint)CacheState.LOADING)
            {
                GTrace.TraceE("[FCB][cache]" + CloudFilePath + ",[check]expired, reset sycing");
                State = (uint)CacheState.NOCACHE;
                SyncedOffset = 0;
                ClientFileSystem.mBadgeMonitor.AddChange(CloudFilePath, (uint)CacheState.NOCACHE);
            }
            else if (State == (uint)CacheState.CACHED)
            {
                // A CACHED item whose cached length differs from Size cannot be complete. For
                // example, Size 5000 with SyncedOffset 4096 resets the cache.
                if (SyncedOffset != (long)Size)
                {
                    GTrace.TraceE("[FCB][cache]" + CloudFilePath + ",[check]expired, size mismatch:" + DateTime.Now.ToLocalTime().ToString() + "," + CacheTime.ToLocalTime().ToString() + ", " + Size.ToString() + ", " + SyncedOffset.ToString());
                    State = (uint)CacheState.NOCACHE;
                    SyncedOffset = 0;
                    ClientFileSystem.mBadgeMonitor.AddChange(CloudFilePath, (uint)CacheState.NOCACHE);
                }
                else
                {
                    //
                    // if change notification enabled, can handle updates
                    // otherwise, we need to keep the cache refreshed
                    //
                    TimeSpan staletime = DateTime.Now - CacheTime;
                    // With change notifications on, a complete cache is trusted for up to 30 days;
                    // without them, for 2 hours. For example, a cache stamped 3 hours ago is kept
                    // when notifications are on and reset when they are off.
                    if (FileChangeManager.ChangeNotificationEnabled() && staletime.TotalDays < 30)
                    {
                        //
                        // doesn't to verify for change notification enabled
                        //
                        GTrace.TraceI("[FCB][cache]" + CloudFilePath + ",[check]not expired, with change notification:" + staletime.TotalDays.ToString() + " days");
                        return;
                    }
                    //
                    // 2 hours ?
                    if (staletime.TotalHours < 2)
                    {
                        //
                        // doesn't to verify before 2 hours
                        //
                        GTrace.TraceI("[FCB][cache]" + CloudFilePath + ",[check]not expired" + staletime.TotalDays.ToString() + " hours");
                        return;
                    }
                    GTrace.TraceE("[FCB][cache]" + CloudFilePath + ",[check]expired:" + DateTime.Now.ToLocalTime().ToString() + "," + CacheTime.ToLocalTime().ToString());
                    State = (uint)CacheState.NOCACHE;
                    SyncedOffset = 0;
                    ClientFileSystem.mBadgeMonitor.AddChange(CloudFilePath, (uint)CacheState.NOCACHE);
                }
            }
            else
            {
                GTrace.TraceI("[FCB][cache]" + CloudFilePath + ",[check]no cache");
            }
        }

        /// <summary>
        /// True for CACHED or PARTIAL, and also for any Dirty item even in NOCACHE, because local
        /// writes exist only in the cache. ReadFile then serves only from the cache and never
        /// starts a cloud read.
        /// </summary>
        public bool LocalCacheAvailabe
        {
            get
            {
                if (State == (uint)CacheState.CACHED || State == (uint)CacheState.PARTIAL || Dirty == 1)
                {
                    return true;
                }
                return false;
            }
        }


        #region File Handle Mgmt
        /// <summary>
        /// Called when another handle shares this item; returns the count after the increment.
        /// </summary>
        public long AddRef()
        {
            lock (this)
            {
                mRef++;
                return mRef;
            }
        }
        /// <summary>
        /// Returns the count after the decrement; the caller decides what to do at zero.
        /// </summary>
        public long Release()
        {
            lock (this)
            {
                mRef--;
                return mRef;
            }
        }

        /// <summary>
        /// Copies the in-memory state into a database record, storing RecordName as the relative
        /// name from CloudPath.GetRelName. CacheTime, NewFile and the Permission flags are not
        /// copied; Perms is.
        /// </summary>
        public void GetFCBInfo(CloudFileInfo fileInfo)
        {
            fileInfo.RecordName = CloudPath.GetRelName(CloudFilePath);
            fileInfo.dwFileAttributes = (uint)FileAttr;
            fileInfo.SyncedOffset = (ulong)this.SyncedOffset;
            fileInfo.Size = this.Size;
            fileInfo.CreationTime = (ulong)CreationTime.ToFileTime();
            fileInfo.LastModifyTime = (ulong)LastModifyTime.ToFileTime();
            fileInfo.ChangeTime = ChangeTime.ToFileTime();
            fileInfo.LastAccessTime = AccessTime.ToFileTime();

            fileInfo.State = State;
            fileInfo.Dirty = Dirty;
            fileInfo.Uploading = Uploading;
            fileInfo.Deleting = Deleting;
            fileInfo.CloudSize = CloudSize;
            fileInfo.Perms = Perms;

            fileInfo.PendingDelete = this.PendingDelete;
        }
        /// <summary>
        /// Forwards the opening process details to every registered handle. Folders and temp items
        /// are skipped.
        /// </summary>
        public void SetFileOpenProcessInfo(DriveOpenFile dof)
        {
            if (IsFolder || TempFile)
            {
                return;
            }
            lock (this.mOpeningHandles)
            {
                foreach (CloudFileHandle cfh in this.mOpeningHandles)
                {
                    cfh.SetFileOpenProcessInfo(dof);
                }
            }
        }
        /// <summary>
        /// Adds the handle to the list; the list itself is the lock. A handle added twice is stored
        /// twice.
        /// </summary>
        public WOSRESULT RegisterFileHandle(CloudFileHandle cfh)
        {
            lock (this.mOpeningHandles)
            {
                this.mOpeningHandles.Add(cfh);
            }
            return new WOSRESULT(WOSRESULT.WOS_SUCCESS, "");
        }
        /// <summary>
        /// Removing a handle that is not in the list leaves the list unchanged and still reports
        /// success.
        /// </summary>
        public WOSRESULT DeRegisterHandle(CloudFileHandle cfh)
        {
            try
            {
                lock (this.mOpeningHandles)
                {
                    this.mOpeningHandles.Remove(cfh);
                }
                return new WOSRESULT(WOSRESULT.WOS_SUCCESS, "");
            }
            catch (Exception e)
            {
                return new WOSRESULT(WOSRESULT.WOS_FAIL, e.ToString());
            }
        }
        /// <summary>
        /// Closes the cache and cloud files first, then commits the accumulated state, and only
        /// then drops both references. A later access reopens the cache through OpenLocalFile.
        /// </summary>
        public void Close()
        {
            // All file handles have been reset and blocked at app level
            if (mCachedFile != null)
            {
                mCachedFile.Close();
            }
            if (mCloudFile != null)
            {
                mCloudFile.Close();
            }
            // CommitToCloud fills this list, and it is passed to FileChangeManager once, even when
            // it stays empty.
            List<FileChangeEntry> changes = new List<FileChangeEntry>();
            this.CommitToCloud(changes);
            FileChangeManager.OnFileChanges(changes);

            mCloudFile = null;
            mCachedFile = null;
        }

        /// <summary>
        /// Writes a diagnostic block: the item's state, one line per registered handle, then a
        /// separator line.
        /// </summary>
        public void GetFCBString(StringBuilder sb)
        {
            sb.AppendLine(CloudFilePath + "\n State=" + State.ToString() + ", SyncedOffset=" + SyncedOffset.ToString() + ", Uploading:" + Uploading.ToString() + ", Dirty=" + Dirty.ToString() + ", Size=" + Size.ToString() + ", CacheTime=" + this.CacheTime.ToLocalTime().ToString());
            foreach (var handle in this.mOpeningHandles)
            {
                sb.AppendLine("[h]" + handle.HandleId.ToString() + ", Access:" + CloudFileHandleMgr.GetAccessMaskString(handle.DesiredAccessMask) + ", share:" + handle.FileShareAccess.ToString() + ", pos:" + handle.FileAccessPosition.ToString() + "," + handle.ProcInfo);
            }
            sb.AppendLine("-------------------------------------------------------------------------------------------------------------------------------------------------------------------------------");
        }
        #endregion
        #region ReadFile / WriteFile
        /// <summary>
        /// Takes one of three paths. When LocalCacheAvailabe is true, only the cache is read, and
        /// SyncedOffset counts as end of file. When a download is in progress, it first waits for
        /// the download to cover the request. After that, it reads from the partial cache, returns
        /// end of file for temp items, or starts or continues a cloud read.
        /// </summary>
        public WOSRESULT ReadFile(out byte[] data, long offset, int maxCount)
        {
            data = null;
            if (LocalCacheAvailabe == true)
            {
                //
                // cached partially ?
                if (offset < SyncedOffset)
                {
                    GTrace.TraceI("[FCB][ReadFile]" + CloudFilePath + ",szie:" + Size.ToString() + ", cached, offset:" + offset.ToString() + ", syncedoff:" + SyncedOffset.ToString() + ", maxcount:" + maxCount.ToString());
                    //
                    // We may have changed cached file locally on other machine, in this case, our source file is missing
                    if (this.TempFile == false && offset == 0 && LocalCachedFile.IsCacheMissing(CloudFilePath))
                    {
                        this.State = (uint)CacheState.NOCACHE;
                        this.SyncedOffset = 0;
                        ClientFileSystem.mBadgeMonitor.AddChange(CloudFilePath, (uint)CacheState.NOCACHE);
                    }
                    WOSRESULT cachedresult = ReadLocalCacheFile(out data, offset, maxCount);
                    if (cachedresult.Success == true && data != null)
                    {
                        // Detects a read that reaches exactly the end of the file. It only logs;
                        // the result is returned unchanged.
                        if (offset + maxCount > (long)Size)
                        {
                            if (offset + data.Length == (long)Size)
                            {
                                GTrace.TraceI("[FCB][ReadFile]" + CloudFilePath + ",szie:" + Size.ToString() + ", cached, offset:" + offset.ToString() + ", syncedoff:" + SyncedOffset.ToString() + ", maxcount:" + maxCount.ToString() + ",read:" + data.Length.ToString() + ", end of file");
                            }
                        }
                    }
                    return cachedresult;
                }
                // At or past SyncedOffset on the local path, an empty array comes back with
                // WR_END_OF_FILE. A PARTIAL cache therefore looks like a file that ends at
                // SyncedOffset.
                data = new byte[0];
                GTrace.TraceE("[FCB][ReadFile]" + CloudFilePath + ", cached, end of file, offset:" + offset.ToString() + ", syncedoff:" + SyncedOffset.ToString() + ", maxcount:" + maxCount.ToString());
                return WOSRESULT.WR_END_OF_FILE;
            }
            else
            {
                if (State == (uint)CacheState.LOADING && TempFile == false)
                {
                    // The wait target is the end of the request, clamped to Size. For example,
                    // with Size 1000, offset 900 and maxCount 4096, pos is 1000, and the loop
                    // waits until SyncedOffset reaches 1000.
                    ulong pos = (ulong)(offset + maxCount);

                    if (pos > Size)
                    {
                        pos = Size;
                    }
                    DateTime starttime = DateTime.Now;
                    // At most 60 rounds of 500 ms, about 30 seconds. After 7 seconds each round
                    // also sends download progress to the web UI, unless the setting hides it. A
                    // timeout is not an error here; control falls through to the checks below.
                    for (int i = 0; i < 60; i++)
                    {
                        TimeSpan span = DateTime.Now - starttime;
                        if ((HideFileDownloadProgress == false) && (span.TotalMilliseconds >= 7000))
                        {
                            WebUICmdCenter.AddWebUICmd("downprogress", CloudFilePath, string.Format("{0}", new object[] { SyncedOffset }), string.Format("{0}", Size));
                        }
                        if (State != (uint)CacheState.LOADING || pos <= (ulong)SyncedOffset)
                        {
                            GTrace.TraceI("[FCB][ReadFile][wait]" + CloudFilePath + "," + pos.ToString() + "," + SyncedOffset.ToString() + "," + Size.ToString() + ", done");
                            break;
                        }
                        GTrace.TraceW("[FCB][ReadFile][wait]" + CloudFilePath + "," + pos.ToString() + "," + SyncedOffset.ToString() + "," + Size.ToString() + ", wait");
                        try
                        {
                            Thread.Sleep(500);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                //
                // cached partially ?
                if (offset < SyncedOffset)
                {
                    // Clamps the request to what is cached. For example, with SyncedOffset 600,
                    // offset 500 and maxCount 4096, maxCount becomes 100.
                    if (maxCount > SyncedOffset - offset)
                    {
                        maxCount = (int)(SyncedOffset - offset);
                    }
                    GTrace.TraceI("[FCB][ReadFile]" + CloudFilePath + ", partial cached, offset:" + offset.ToString() + ", syncedoff:" + SyncedOffset.ToString() + ", size:" + Size.ToString() + ", State:" + State.ToString() + ", maxcount:" + maxCount.ToString());
                    return ReadLocalCacheFile(out data, offset, maxCount);
                }
                //
                // eof
                if (this.TempFile)
                {
                    GTrace.TraceE("[FCB][ReadFile]" + CloudFilePath + ", cached, end of temp file, offset:" + offset.ToString() + ", syncedoff:" + SyncedOffset.ToString() + ", maxcount:" + maxCount.ToString());
                    return WOSRESULT.WR_END_OF_FILE;
                }
                else
                {
                    GTrace.TraceI("[FCB][ReadFile]" + CloudFilePath + ", from cloud, offset:" + offset.ToString() + ", syncedoff:" + SyncedOffset.ToString() + ", maxcount:" + maxCount.ToString());
                    // Opens the cloud stream on first use and waits for OnData to fill the
                    // requested range.
                    return ReadCloudCacheFile(out data, offset, maxCount);
                }
            }
        }
        /// <summary>
        /// Writes go to the local cache file only; upload is queued later by CommitToCloud on
        /// close. A failed open returns the open result with zero bytes written; a failed write
        /// returns the write result.
        /// </summary>
        public WOSRESULT WriteFile(out int numberOfBytesWritten, long offset, byte[] data)
        {
            // The cache file is opened outside the lock and the write is done inside it.
            // OpenLocalFile itself takes the same lock, so the two steps are not one atomic unit.
            WOSRESULT openresult = OpenLocalFile();
            if (!openresult.Success)
            {
                numberOfBytesWritten = 0;
                GTrace.TraceE("[FCB][WriteFile][failed]open cache file failed:" + CloudFilePath + ", offset=" + offset.ToString() + ", len=" + data.Length.ToString() + ", soff=" + SyncedOffset.ToString() + ", size=" + Size.ToString() + ", csize=" + CloudSize.ToString() + "," + openresult.StatusCode.ToString() + "," + openresult.Reason);
                return openresult;
            }
            lock (this.mLocalCacheFileLock)
            {
                WOSRESULT cachewriteret = mCachedFile.WriteFile(out numberOfBytesWritten, offset, data, -1);
                if (cachewriteret.Success == true)
                {
                    //
                    // don't change the original timestamps if we changed some data in the middle of a file
                    // there is no easy API for user app to get the original timestamp
                    if (offset != 0 && CloudFilePath.EndsWith(".pages") == false && CloudFilePath.EndsWith(".numbers") == false && CloudFilePath.EndsWith(".key") == false)
                    {
                        this.LastModifyTime = DateTime.Now;
                        this.ChangeTime = this.LastModifyTime;
                    }

                    long prevcacheoffset = this.SyncedOffset;

                    // Any successful write marks the item dirty, which makes CommitToCloud queue
                    // an upload on close.
                    this.Dirty = 1;
                    // Size only grows here. For example, writing 100 bytes at offset 950 of a
                    // 1000-byte file makes Size 1050; a shorter write inside the file leaves Size
                    // unchanged.
                    if (offset + numberOfBytesWritten > (long)this.Size)
                    {
                        this.Size = (ulong)offset + (ulong)numberOfBytesWritten;
                    }

                    // A write that starts at SyncedOffset extends the cached prefix by its length.
                    // A write that starts elsewhere moves SyncedOffset to its end when that is
                    // further. For example, with SyncedOffset 100, a write of 200..300 makes it
                    // 300, and the gap counts as cached.
                    if (offset == SyncedOffset)
                    {
                        this.SyncedOffset += numberOfBytesWritten;
                        GTrace.TraceI("[FCB][WriteFile]" + CloudFilePath + ", offset=" + offset.ToString() + ", len=" + data.Length.ToString() + ", wri=" + numberOfBytesWritten.ToString() + ", soff=" + SyncedOffset.ToString() + ", Size=" + this.Size.ToString() + ", Csize=" + this.CloudSize.ToString());
                    }
                    else
                    {
                        if (offset + numberOfBytesWritten > SyncedOffset)
                        {
                            SyncedOffset = offset + numberOfBytesWritten;
                        }
                        GTrace.TraceE("[FCB][WriteFile]" + CloudFilePath + ", offset=" + offset.ToString() + ", len=" + data.Length.ToString() + ", wri=" + numberOfBytesWritten.ToString() + ", soff=" + SyncedOffset.ToString() + ", size=" + Size.ToString() + ", Csize=" + this.CloudSize.ToString() + ",[outband]");
                    }

                    //
                    // cache increased
                    if (SyncedOffset < prevcacheoffset)
                    {
                        this.SyncedOffset = prevcacheoffset;
                    }
                    else if (SyncedOffset != prevcacheoffset)
                    {
                        ClientFileSystem.mCacheMgr.IncreaseCacheSize(SyncedOffset - prevcacheoffset);
                    }

                    return cachewriteret;
                }
                // A failed cache write leaves every counter untouched and is returned after the
                // trace below.
                openresult = cachewriteret;
            }

            GTrace.TraceE("[FCB][WriteFile]" + CloudFilePath + ", offset=" + offset.ToString() + ", len=" + data.Length.ToString() + ", soff=" + SyncedOffset.ToString() + ", size=" + Size.ToString() + ", csize=" + CloudSize.ToString() + "," + openresult.StatusCode.ToString() + "," + openresult.Reason);
            return openresult;
        }
        #endregion
        #region Rename / Delete / Update CacheTime
        /// <summary>
        /// Runs entirely under the cache lock. Names with leading or trailing spaces are rejected
        /// before anything changes. A file rename only moves the cache and updates the record; its
        /// cloud move is left to CommitToCloud through OldCloudFilePath. A folder rename between
        /// two non-temp paths, while nothing is uploading, is sent to the server at once.
        /// </summary>
        public WOSRESULT Rename(string newcloudpath)
        {
            lock (this.mLocalCacheFileLock)
            {
                if (FileFilters.HasLeadingOrTrailingSpaces(newcloudpath))
                {
                    string newfilename = System.IO.Path.GetFileName(newcloudpath.Replace("\uF028", " "));
                    WebUICmdCenter.SysTrayNotify("Rename Failed", "Please remove leading or trailing spaces for: " + newfilename, true);
                    return new WOSRESULT(WOSRESULT.WOS_FAIL, "Invalid name: Please remove leading or trailing spaces");
                }

                // The open cache handle must be released before RenameFileCahe moves the cache to
                // the new path. The next access reopens it under the new path.
                if (mCachedFile != null)
                {
                    mCachedFile.Close();
                    mCachedFile = null;
                }

                if (IsFolder == false)
                {
                    LocalCachedFile.RenameFileCahe(CloudFilePath, newcloudpath);
                }

                OldCloudFilePath = CloudFilePath;
                CloudFilePath = newcloudpath;
                // TempFile follows the new name, so a rename can turn a temp item into a regular
                // one or back.
                TempFile = FileFilters.IsTempFile(CloudFilePath, IsFolder);
                if (IsFolder)
                {
                    //
                    // do we need to do anything locally,should we just change current item ?
                    if (FileFilters.IsTempFile(OldCloudFilePath, IsFolder) == false
                        && FileFilters.IsTempFile(CloudFilePath, IsFolder) == false
                        && Uploading == 0)
                    {
                        GTrace.TraceW("[FCB][folderrename]" + CloudFilePath + ", syncrename, state:" + State.ToString() + ", dirty:" + Dirty.ToString() + ", size:" + Size.ToString() + ", syncedoffset:" + SyncedOffset.ToString() + ", time:" + CacheTime.ToLocalTime().ToString() + ", from:" + OldCloudFilePath);
                        user.Result r;
                        // When the two paths differ only in letter case, the server move is
                        // skipped and counted as a success.
                        if (string.Equals(OldCloudFilePath, CloudFilePath, StringComparison.OrdinalIgnoreCase))
                        {
                            GTrace.TraceI("[FCB][folderrename] Skipping MoveFolder (same path): " + CloudFilePath);
                            r = new user.Result() { Success = true };
                        }
                        else
                        {
                            StorageClient s = new StorageClient();
                            r = s.MoveFolder(OldCloudFilePath, CloudFilePath, false);
                        }
                        // On failure the path is restored, so the application can still find the
                        // item under its old name. Only two reason prefixes produce a tray notice;
                        // every failure returns WOS_FAIL.
                        if (r == null || r.Success == false)
                        {
                            //
                            // restore old to make sure app can still find the item
                            CloudFilePath = OldCloudFilePath;
                            OldCloudFilePath = null;
                            TempFile = FileFilters.IsTempFile(CloudFilePath, IsFolder);
                            //
                            // show error message
                            if (r != null)
                            {
                                if (r.Reason.StartsWith("OPERATION_NOT_ALLOWED"))
                                {
                                    WebUICmdCenter.SysTrayNotify("Rename Failed", "You are not allowed to rename " + CloudFilePath, true);
                                }
                                else if (r.Reason.StartsWith("File is locked"))
                                {
                                    WebUICmdCenter.SysTrayNotify("Rename Failed", "A lock is currently in effect on " + CloudFilePath, true);
                                }
                            }
                            return new WOSRESULT(WOSRESULT.WOS_FAIL, "failed to commit");
                        }

                        //
                        // force update
                        CacheTime = DateTime.Now.AddDays(-1);
                        mCacheTimeUpdated = true;
                        OldCloudFilePath = null;
                    }
                    else
                    {
                        // Reached when either path is temp or the folder is uploading. Two
                        // non-temp paths queue MOVEFOLDER with rename events. Temp to non-temp
                        // queues MKDIR, uploads the temp folder's contents and drops the old
                        // record. Any other combination queues nothing.
                        List<FileChangeEntry> changes = new List<FileChangeEntry>();
                        GTrace.TraceW("[FCB][folderrename]" + CloudFilePath + ", rename, state:" + State.ToString() + ", dirty:" + Dirty.ToString() + ", size:" + Size.ToString() + ", syncedoffset:" + SyncedOffset.ToString() + ", time:" + CacheTime.ToLocalTime().ToString() + ", from:" + OldCloudFilePath);
                        //change rename for local only
                        if (!FileFilters.IsTempFile(OldCloudFilePath, IsFolder) && !FileFilters.IsTempFile(CloudFilePath, IsFolder))
                        {
                            SyncTaskMgr.AddSyncTask("MOVEFOLDER", CloudFilePath, OldCloudFilePath, "");
                                changes.Add(new FileChangeEntry(FileChangeAction.RenamedOldName, OldCloudFilePath, ChangeType));
                                changes.Add(new FileChangeEntry(FileChangeAction.RenamedNewName, CloudFilePath, ChangeType, OldCloudFilePath));
                        }
                        else if (FileFilters.IsTempFile(OldCloudFilePath, IsFolder) && !FileFilters.IsTempFile(CloudFilePath, IsFolder))
                        {
                            SyncTaskMgr.AddSyncTask("MKDIR", CloudFilePath, "", "");
                            CloudFileSystem.UploadLocalTempFolder(CloudFilePath, OldCloudFilePath);
                            FileSysDB.DeleteFileItem(OldCloudFilePath);

                            changes.Add(new FileChangeEntry(FileChangeAction.Added, CloudFilePath, ChangeType));
                        }
                        if (changes.Count != 0)
                        {
                            FileChangeManager.OnFileChanges(changes);
                        }
                    }
                }
                else
                {
                    GTrace.TraceW("[FCB][cache]" + CloudFilePath + ", rename, state:" + State.ToString() + ", dirty:" + Dirty.ToString() + ", size:" + Size.ToString() + ", syncedoffset:" + SyncedOffset.ToString() + ", time:" + CacheTime.ToLocalTime().ToString() + ", from:" + OldCloudFilePath + ", Attr:" + FileAttr.ToString());
                }
                // Every rename clears the Hidden attribute in memory, and the record below stores
                // the cleared value.
                this.FileAttr &= ~FileAttributes.Hidden;

                // Writes the record under the new path and then the cache state. Uploading is
                // copied only when SyncOnClose succeeds.
                FileSysDB.AddOrUpdateFileItem(CloudFilePath, "", (ulong)CreationTime.ToFileTime(), (ulong)LastModifyTime.ToFileTime(), (uint)FileAttr, this.Size, 0, "", 0x78, null, false, false, 1);
                if (FileSysDB.SyncOnClose(CloudFilePath, SyncedOffset, Dirty, State, SyncedOffset, (long)Size, CacheTime.ToUniversalTime().Ticks) == true)
                {
                    FileSysDB.UpdateItemUploading(CloudFilePath, Uploading);
                    return WOSRESULT.WR_SUCCESS;
                }
                else
                {
                    return new WOSRESULT(WOSRESULT.WOS_FAIL, "failed to update file system db" + CloudFilePath);
                }
            }
                    }
        /// <summary>
        /// Only a creation time after 1990 is accepted. Otherwise the current CreationTime is kept
        /// and stored instead. For example, a default DateTime (year 1) leaves CreationTime
        /// unchanged. The other three times are taken as given, and the file attributes are written
        /// from FileAttr.
        /// </summary>
        public WOSRESULT SetFileBasicInfo(FileAttributes attr, DateTime CTime, DateTime ModifyTime, DateTime ChTime, DateTime ATime)
        {
            if (CTime.Year > 1990)
            {
                CreationTime = CTime;
            }
            else
            {
                CTime = CreationTime;
            }
            LastModifyTime = ModifyTime;
            ChangeTime = ChTime;
            AccessTime = ATime;
            if (FileSysDB.SetFileBasicInfo(CloudFilePath, (ulong)CTime.ToFileTime(), (ulong)ModifyTime.ToFileTime(), (uint)FileAttr))
            {
                return WOSRESULT.WR_SUCCESS;
            }
            return new WOSRESULT(WOSRESULT.WOS_FAIL, "failed to commit");
        }
        /// <summary>
        /// Sets the file length to exactly offset, growing or shrinking it, and marks the item
        /// dirty. SyncedOffset is pulled back when the new end is below it. For example, truncating
        /// a fully cached 1000-byte file to 400 makes both Size and SyncedOffset 400.
        /// </summary>
        public WOSRESULT SetEndOfFile(long offset)
        {
                WOSRESULT openresult = OpenLocalFile();
                if (!openresult.Success)
                {
                    GTrace.TraceE("[FCB][setend][failed]open cache file failed:" + CloudFilePath + "," + offset.ToString() + "," + SyncedOffset.ToString() + "," + Size.ToString() + "," + CloudSize.ToString() + "," + openresult.StatusCode.ToString() + "," + openresult.Reason);
                    return openresult;
                }
                lock (this.mLocalCacheFileLock)
                {
                    //
                    // SetAllocation and SetEndOfFile should be the same, the file end is determined by the value set by this method.
                    //
                    long new_size = mCachedFile.SetAllocation(offset);
                    // SetAllocation reports failure as -1, and the state is left unchanged in that
                    // case.
                    if (new_size == -1)
                    {
                        GTrace.TraceE("[FCB][setend][failed]" + CloudFilePath + "," + offset.ToString() + "," + SyncedOffset.ToString() + "," + Size.ToString() + "," + CloudSize.ToString() + "," + openresult.StatusCode.ToString() + "," + openresult.Reason);
                        return new WOSRESULT(WOSRESULT.WOS_FAIL, "failed to set end of file for cache file");
                    }
                    else
                    {
                        Size = (ulong)new_size;
                        Dirty = 1;
                        if (new_size < SyncedOffset)
                        {
                            SyncedOffset = new_size;
                        }
                    }
                }
                return WOSRESULT.WR_SUCCESS;
            }
        /// <summary>
        /// Also updates the shared root timestamp when the path is empty or "/", so ListDir's
        /// 30-minute root check sees the refresh.
        /// </summary>
        public void UpdateCacheTime(DateTime NewCacheTime)
        {
            CacheTime = NewCacheTime;
            mCacheTimeUpdated = true;
            if (string.IsNullOrEmpty(CloudFilePath) || CloudFilePath == "/")
            {
                mRootCacheTime = NewCacheTime;
            }
            if (IsFolder)
            {
                GTrace.TraceW("[FCB][foldercache]" + CloudFilePath + ", uodatecachetime, state:" + State.ToString() + ", dirty:" + Dirty.ToString() + ", size:" + Size.ToString() + ", syncedoffset:" + SyncedOffset.ToString() + ", time:" + CacheTime.ToLocalTime().ToString() + ", from:" + OldCloudFilePath);
            }
            else
            {
                GTrace.TraceW("[FCB][cache]" + CloudFilePath + ", uodatecachetime, state:" + State.ToString() + ", dirty:" + Dirty.ToString() + ", size:" + Size.ToString() + ", syncedoffset:" + SyncedOffset.ToString() + ", time:" + CacheTime.ToLocalTime().ToString() + ", from:" + OldCloudFilePath);
            }
        }
        /// <summary>
        /// Persists the flag immediately rather than waiting for close.
        /// </summary>
        public void UpdateUploadingFlag(uint flag)
        {
            Uploading = flag;
            FileSysDB.UpdateItemUploading(CloudFilePath, Uploading);
        }


        /// <summary>
        /// Win OS explicit method to set file allocation
        /// </summary>
        public WOSRESULT SetAllocationOfFile(long offset)
        {
                WOSRESULT openresult = OpenLocalFile();
                if (!openresult.Success)
                {
                    GTrace.TraceE("[FCB][setalloc][failed]open cache file failed:" + CloudFilePath + "," + offset.ToString() + "," + SyncedOffset.ToString() + "," + Size.ToString() + "," + CloudSize.ToString() + "," + openresult.StatusCode.ToString() + "," + openresult.Reason);
                    return openresult;
                }
                lock (this.mLocalCacheFileLock)
                {
                    long new_size = mCachedFile.SetAllocation(offset);
                    if (new_size == -1)
                    {
                        GTrace.TraceE("[FCB][setalloc][failed]" + CloudFilePath + "," + offset.ToString() + "," + SyncedOffset.ToString() + "," + Size.ToString() + "," + CloudSize.ToString() + "," + openresult.StatusCode.ToString() + "," + openresult.Reason);
                        return new WOSRESULT(WOSRESULT.WOS_FAIL, "failed to set allocation size for cache file");
                    }
                    if (new_size < (long)Size)
                    {
                        Size = (ulong)new_size;
                        Dirty = 1;
                    }
                    if (new_size < SyncedOffset)
                    {
                        SyncedOffset = new_size;
                    }
                }
                return WOSRESULT.WR_SUCCESS;
            }
        /// <summary>
        /// File is pending delete when the handle's reference is dropped
        /// </summary>
        public WOSRESULT SetPendingDelete(bool pd)
        {
            this.PendingDelete = pd;
            return WOSRESULT.WR_SUCCESS;
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Opens the cache file once and reuses it. Later calls succeed without touching the disk
        /// until Close or Rename clears mCachedFile.
        /// </summary>
        WOSRESULT OpenLocalFile()
        {
            lock (this.mLocalCacheFileLock)
            {
                if (mCachedFile != null)
                {
                    return WOSRESULT.WR_SUCCESS;
                }
                return LocalCachedFile.OpenCacheFile(out mCachedFile, CloudFilePath);
            }
        }
        /// <summary>
        /// Reads at most SyncedOffset - offset bytes, so it never returns data beyond the cached
        /// prefix. For example, with offset 0 and SyncedOffset 0 it asks for zero bytes. Exceptions
        /// are logged and returned as a WOSRESULT.
        /// </summary>
        WOSRESULT ReadLocalCacheFile(out byte[] data, long offset, int maxCount)
        {
            GTrace.TraceI("[FCB][r][cache]" + this.CloudFilePath + "," + offset.ToString() + "," + maxCount.ToString() + "," + this.SyncedOffset.ToString() + "," + this.Size.ToString() + "," + CloudSize.ToString());
            data = null;
            try
            {
                WOSRESULT opresult = OpenLocalFile();
                if (!opresult.Success)
                {
                    GTrace.TraceE("[FCB][r][cache][failed]open cache file failed:" + CloudFilePath + "," + offset.ToString() + "," + maxCount.ToString() + "," + this.SyncedOffset.ToString() + "," + this.Size.ToString() + "," + CloudSize.ToString() + "," + opresult.StatusCode.ToString() + "," + opresult.Reason);
                    return opresult;
                }
                lock (this.mLocalCacheFileLock)
                {
                    // The count is clamped again here because callers may pass a maxCount that
                    // reaches past the cached prefix.
                    long bufsize = (long)maxCount;
                    if (bufsize > SyncedOffset - offset)
                    {
                        bufsize = SyncedOffset - offset;
                    }
                    return mCachedFile.ReadFile(out data, offset, (int)bufsize);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FCB][r][cache][ex]" + CloudFilePath + "," + offset.ToString() + "," + maxCount.ToString() + "," + this.SyncedOffset.ToString() + "," + this.Size.ToString() + "," + CloudSize.ToString() + "," + ex.ToString());
                return new WOSRESULT(ex);
            }
        }
        /// <summary>
        /// The first call opens the cloud stream with this object as the data target. It resets
        /// Size and CloudSize to the cloud total, SyncedOffset to 0 and State to LOADING. Every
        /// call then waits for OnData to cache the requested range and reads it from the local
        /// cache.
        /// </summary>
        WOSRESULT ReadCloudCacheFile(out byte[] data, long offset, int maxCount)
        {
            WOSRESULT openresult = WOSRESULT.WR_SUCCESS;
            GTrace.TraceI("[FCB][r][cloud]" + CloudFilePath + ", offset:" + offset.ToString() + ", max-read:" + maxCount.ToString() + ", synced:" + SyncedOffset.ToString() + ", size:" + Size.ToString());

            data = null;
            lock (this.mLocalCacheFileLock)
            {
                if (mCloudFile == null)
                {
                    openresult = CloudFile.OpenCloudFile(CloudFilePath, out mCloudFile, this);
                    if (!openresult.Success)
                    {
                        GTrace.TraceE("[FCB][r][cloud]" + CloudFilePath + " failed to open," + openresult.mErrorCode.ToString() + "," + openresult.Reason);
                        return openresult;
                    }
                    // The cloud total replaces any stored Size, and OnData later compares
                    // SyncedOffset against CloudSize to detect completion.
                    Size = (ulong)mCloudFile.TotalSize;
                    CloudSize = Size;
                    SyncedOffset = 0;
                    State = (uint)CacheState.LOADING;
                }
            }
            long bufsize = maxCount;
            // The request is limited to the bytes left in the file. For example, with Size 1000
            // and offset 1000, bufsize is 0, and WR_END_OF_FILE comes back without waiting.
            if (bufsize > (long)(Size - (ulong)offset))
            {
                bufsize = (long)(Size - (ulong)offset);
            }
            if (bufsize <= 0)
            {
                openresult = WOSRESULT.WR_END_OF_FILE;
                GTrace.TraceE("[FCB][r][cloud]" + CloudFilePath + "[failed][sync]," + offset.ToString() + "," + maxCount.ToString() + "," + SyncedOffset.ToString() + "," + Size.ToString() + "," + openresult.mErrorCode.ToString() + "," + openresult.Reason);
                return openresult;
            }
            // A stream whose status is still unknown is reported as WOS_BAD_STATUS instead of
            // being waited on.
            if (mCloudFile.SyncStatus == CloudFileSyncStatus.unknow)
            {
                openresult = new WOSRESULT(WOSRESULT.WOS_BAD_STATUS, "Not open yet");
                GTrace.TraceE("[FCB][r][cloud]" + CloudFilePath + "[failed][bad status]," + offset.ToString() + "," + maxCount.ToString() + "," + SyncedOffset.ToString() + "," + Size.ToString() + "," + openresult.mErrorCode.ToString() + "," + openresult.Reason);
                return openresult;
            }
            // waittimes * 2 rounds of 500 ms gives 60 polls, about 30 seconds, before the read
            // times out.
            int waittimes = 30;
            int i = 0;
            do
            {
                lock (this.mLocalCacheFileLock)
                {
                    // Checked under the lock so SyncedOffset is compared while OnData is not
                    // updating it.
                    if (this.SyncedOffset >= offset + bufsize)
                    {
                        return ReadLocalCacheFile(out data, offset, (int)bufsize);
                    }
                }
                try
                {
                    Thread.Sleep(500);
                }
                catch (Exception)
                {
                }
            }
            while (++i < waittimes * 2);
            openresult = new WOSRESULT(WOSRESULT.WOS_TIME_OUT, "Timed out");
            GTrace.TraceE("[FCB][r][cloud]" + CloudFilePath + "[failed][timeout]," + offset.ToString() + "," + maxCount.ToString() + "," + SyncedOffset.ToString() + "," + Size.ToString() + "," + openresult.mErrorCode.ToString() + "," + openresult.Reason);
            return openresult;
        }
        #endregion
        #region ReadCloudFile Callbacks
        /// <summary>
        /// Accepts a chunk only when it starts exactly at SyncedOffset; any other chunk is logged
        /// and dropped. SyncedOffset advances by the bytes actually written. On reaching CloudSize
        /// the item becomes CACHED with a fresh CacheTime. Exceptions are logged and not passed
        /// back to the caller.
        /// </summary>
        public void OnData(long offset, byte[] data, int size)
        {
            long prevcacheoffset = SyncedOffset;
            try
            {

                WOSRESULT openresult = OpenLocalFile();
                if (!openresult.Success)
                {
                    GTrace.TraceE("[FCB][cache]" + CloudFilePath + ", ondata, failed to open local" + offset.ToString() + "," + size.ToString() + "," + SyncedOffset.ToString() + "," + Size.ToString() + "," + CloudSize.ToString() + "," + openresult.StatusCode.ToString() + "," + openresult.Reason);
                    return;
                }
                lock (this.mLocalCacheFileLock)
                {
                    if (offset != SyncedOffset)
                    {
                        GTrace.TraceE("[FCB][cache]" + CloudFilePath + ",ondata,outbound offset:" + offset.ToString() + ", synced:" + prevcacheoffset.ToString() + "===>" + SyncedOffset.ToString() + ", data:" + size.ToString() + ", size:" + Size.ToString());
                        return;
                    }

                    int numberOfBytesWritten = 0;
                    openresult = mCachedFile.WriteFile(out numberOfBytesWritten, offset, data, size);
                    if (openresult.Success)
                    {
                        SyncedOffset += numberOfBytesWritten;
                    }

                    // Completion is tested even after a failed write. For example, a 3000-byte
                    // file becomes CACHED on the chunk that brings SyncedOffset from 2048 to 3000.
                    if (SyncedOffset == (long)CloudSize)
                    {
                        CacheTime = DateTime.Now;
                        State = (uint)CacheState.CACHED;
                        mCacheTimeUpdated = true;
                        GTrace.TraceI("[FCB][cache]" + CloudFilePath + "[readfull]synced:" + SyncedOffset.ToString() + ", Size:" + Size.ToString() + ",cachetime:" + this.CacheTime.ToLocalTime().ToString());
                        ClientFileSystem.mBadgeMonitor.AddChange(CloudFilePath, 2u);
                    }
                    else
                    {
                        GTrace.TraceI("[FCB][cache]" + CloudFilePath + ",ondata, offset:" + offset.ToString() + ", synced:" + prevcacheoffset.ToString() + "===>" + SyncedOffset.ToString() + ", data:" + size.ToString() + ", size:" + Size.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FCB][cache]" + CloudFilePath + "," + offset.ToString() + "," + SyncedOffset.ToString() + "," + size.ToString() + "," + ex.ToString());
            }
        }
        #endregion
        #region Sync
        /// <summary>
        /// Pending deletes go to CommitDelete. Folders are handled and return early. For files, a
        /// dirty one gets its metadata stored, an upload queued and an Added, Modified or rename
        /// event. A clean renamed file gets a move, an upload or nothing, depending on which path
        /// is temp. The final block then stores Dirty = 0 and the cache state.
        /// </summary>
        void CommitToCloud(List<FileChangeEntry> changes)
        {
            if (PendingDelete == true)
            {
                CommitDelete(changes);
                return;
            }
            if (IsFolder)
            {
                // Only a new, non-temp folder queues MKDIR. It is marked CACHED with a fresh
                // CacheTime and stored at once, because the folder branch returns before the
                // common storage at the end of the method.
                if (NewFile != 0 && FileFilters.IsTempFile(CloudFilePath, IsFolder) == false)
                {
                    GTrace.TraceI("[FCB][Close]" + CloudFilePath + ", create cloud folder");
                    SyncTaskMgr.AddSyncTask("MKDIR", CloudFilePath, "", "");
                    State = (uint)CacheState.CACHED;
                    long foldercachetimeticks = 0;

                    FileSysDB.CleanupSubitems(CloudFilePath);

                    CacheTime = DateTime.Now;
                    foldercachetimeticks = CacheTime.ToUniversalTime().Ticks;
                    GTrace.TraceI("[FCB][foldercache]" + CloudFilePath + ",created:" + SyncedOffset.ToString() + ", Size:" + Size.ToString() + ",cachetime:" + this.CacheTime.ToLocalTime().ToString());
                    FileSysDB.SyncOnClose(CloudFilePath, SyncedOffset, Dirty, State, SyncedOffset, (long)Size, foldercachetimeticks);
                    ClientFileSystem.mBadgeMonitor.AddChange(CloudFilePath, 2u);
                }
                else
                {
                    GTrace.TraceI("[FCB][Close]" + CloudFilePath + ", newfolder=" + this.NewFile.ToString());
                }
                // A folder that arrived through a rename reports no Added event here, so the
                // rename is not also announced as a creation.
                if (string.IsNullOrEmpty(OldCloudFilePath) == true)
                {
                    //
                    // suppress the first send event for rename operation
                    if (NewFile != 0 && FileFilters.IsTempFile(CloudFilePath, IsFolder) == false)
                    {
                        changes.Add(new FileChangeEntry(FileChangeAction.Added, CloudFilePath, ChangeType));
                    }
                }
                return;
            }
            else
            {
                if (Dirty != 0)
                {
                    // Stores the in-memory timestamps and attributes before the upload is queued.
                    FileSysDB.SetFileBasicInfo(CloudFilePath, (ulong)CreationTime.ToFileTime(), (ulong)LastModifyTime.ToFileTime(), (uint)FileAttr);


                    // Uploading is set and stored even when the checks below queue no PUT.
                    UpdateUploadingFlag(1);

                    // The cache becomes CACHED only when the whole file is present locally; a
                    // partially cached dirty file keeps its state.
                    if (SyncedOffset == (long)Size)
                    {
                        State = (uint)CacheState.CACHED;

                        CacheTime = DateTime.Now;
                        mCacheTimeUpdated = true;
                        GTrace.TraceI("[FCB][cache]" + CloudFilePath + "[dirty]synced:" + SyncedOffset.ToString() + ", Size:" + Size.ToString() + ",cachetime:" + this.CacheTime.ToLocalTime().ToString());
                        ClientFileSystem.mBadgeMonitor.AddChange(CloudFilePath, 2u);
                                            }

                    //
                    // we should always upload the changes once the file is written to
                    // 
                    if (FileFilters.IsTempFile(CloudFilePath, IsFolder) == false
                        && Size != 0 && PendingCheckInMgr.isCheckedOut(CloudFilePath) == false)
                    {
                        string cachefile = LocalCachedFile.GetFileCacheForUpload(CloudFilePath);                        
                        if (string.IsNullOrEmpty(cachefile) == false)
                        {
                            GTrace.TraceI("[FCB][Close][Dirty]" + CloudFilePath + ", State=" + State.ToString() + ", SyncedOffset=" + SyncedOffset.ToString() + ", Uploading:" + Uploading.ToString() + ", Dirty=" + Dirty.ToString() + ", Size=" + Size.ToString());
                            SyncTaskMgr.AddSyncTask("PUT", CloudFilePath, cachefile, this.LastModifyTime.ToUniversalTime().ToString("u"), (long)Size);
                        }
                        else
                        {
                            GTrace.TraceE("[FCB][Close][Dirty]" + CloudFilePath + ", State=" + State.ToString() + ", SyncedOffset=" + SyncedOffset.ToString() + ", Uploading:" + Uploading.ToString() + ", Dirty=" + Dirty.ToString() + ", Size=" + Size.ToString() + ", failed to get cache file");
                        }                        
                    }
                    // For a dirty renamed item, the new path is uploaded by the PUT above and the
                    // old path is deleted, rather than moved on the server.
                    if (string.IsNullOrEmpty(OldCloudFilePath) == false)
                    {
                        GTrace.TraceE("[FCB][Close][Dirty][Renamed]" + OldCloudFilePath + "===>" + CloudFilePath);
                        if (FileFilters.IsTempFile(OldCloudFilePath, IsFolder) == false
                            && FileFilters.IsTempFile(CloudFilePath, IsFolder) == false)
                        {
                            if (IsFolder)
                            {
                                SyncTaskMgr.AddSyncTask("DELETEFOLDER", OldCloudFilePath, "", "");
                            }
                            else
                            {
                                SyncTaskMgr.AddSyncTask("DELETEFILE", OldCloudFilePath, "", "");
                            }
                            changes.Add(new FileChangeEntry(FileChangeAction.RenamedOldName, OldCloudFilePath, ChangeType));
                            changes.Add(new FileChangeEntry(FileChangeAction.RenamedNewName, CloudFilePath, ChangeType, OldCloudFilePath));
                        }
                        else if (FileFilters.IsTempFile(OldCloudFilePath, IsFolder) == true)
                        {
                            FileSysDB.DeleteFileItem(OldCloudFilePath);
                        }
                    }
                    else if (NewFile != 0)
                    {
                        if (TempFile == false)
                        {
                            changes.Add(new FileChangeEntry(FileChangeAction.Added, CloudFilePath, ChangeType));
                        }
                    }
                    else
                    {
                        if (TempFile == false)
                        {
                            changes.Add(new FileChangeEntry(FileChangeAction.Modified, CloudFilePath, ChangeType));
                        }
                    }
                }
                else if (string.IsNullOrEmpty(OldCloudFilePath) == false)
                {
                    bool oldistemp = FileFilters.IsTempFile(OldCloudFilePath, IsFolder);
                    bool newistemp = FileFilters.IsTempFile(CloudFilePath, IsFolder);
                    // The match is case-insensitive. The current path is checked only when the old
                    // path has an extension.
                    if (OldCloudFilePath.EndsWith(".indd", StringComparison.OrdinalIgnoreCase)
                        || CloudFilePath.EndsWith(".indd", StringComparison.OrdinalIgnoreCase))
                    {
                        //
                        // if a dir, then old path ends with indd but filename does not have extension and we already have the contents, so must be temp
                        CloudPath oldpath = new CloudPath(OldCloudFilePath);
                        if (string.IsNullOrEmpty(oldpath.Ext))
                        {
                            oldistemp = true;
                        }
                        else
                        {
                            //
                            // if a dir, then current path ends with indd but filename does not have extension and we already have the contents, so must be temp
                            CloudPath curpath = new CloudPath(CloudFilePath);
                            if (string.IsNullOrEmpty(curpath.Ext))
                            {
                                newistemp = true;
                            }
                        }
                    }
                    //
                    // if adobe Illustrator is saving pdf, we will not upload the change
                    //  pdf file: 292A3A2F.pdf                     
                    if (OldCloudFilePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && CloudFilePath.Contains("ai"))
                    {
                        CloudPath oldpath = new CloudPath(OldCloudFilePath);
                        //
                        // adobe ai high quality 6 digits
                        // .ai8A9955A0D7951224.tmp            
                        newistemp = FileFilters.IsAITemporary(new CloudPath(CloudFilePath).RelName, oldpath.RelName);
                    }
                    // Both paths real: a move task plus a pair of rename events. Old temp and new
                    // real: a create or upload plus an Added event. New temp: only a trace line.
                    if (oldistemp == false && newistemp == false)
                    {
                        //
                        // normal rename
                        GTrace.TraceE("[FCB][Close][Renamed]" + OldCloudFilePath + "===>" + CloudFilePath + ", actul read");
                        FileSysDB.UpdateItemUploading(CloudFilePath, 1);
                        if (IsFolder)
                        {
                            SyncTaskMgr.AddSyncTask("MOVEFOLDER", CloudFilePath, OldCloudFilePath, "");
                        }
                        else
                        {
                            SyncTaskMgr.AddSyncTask("MOVEFILE", CloudFilePath, OldCloudFilePath, "");
                        }
                        changes.Add(new FileChangeEntry(FileChangeAction.RenamedOldName, OldCloudFilePath, ChangeType));
                        changes.Add(new FileChangeEntry(FileChangeAction.RenamedNewName, CloudFilePath, ChangeType, OldCloudFilePath));
                    }
                    else if (oldistemp == true && newistemp == false)
                    {
                        /*                        
                        * if this is visio, we discard a temp file and switch to another one, no upload
                        * if this is MS Word saving a new temp file then switch from a temp file with different time stamp, no upload
                        */
                        GTrace.TraceE("[FCB][Close][Renamed]" + OldCloudFilePath + "===>" + CloudFilePath + ", upload/create");
                        if (IsFolder)
                        {
                            SyncTaskMgr.AddSyncTask("MKDIR", CloudFilePath, OldCloudFilePath, "");
                        }
                        else
                        {
                            // Uploading is stored before the checked-out test, so a checked-out
                            // file is still flagged as uploading even though no PUT is queued.
                            UpdateUploadingFlag(1);
                            if (PendingCheckInMgr.isCheckedOut(CloudFilePath) == false)
                            {
                                string cachefile = LocalCachedFile.GetFileCacheForUpload(CloudFilePath);
                                GTrace.TraceE("[FCB][Close][Renamed][upload]" + CloudFilePath + ", State=" + State.ToString() + ", SyncedOffset=" + SyncedOffset.ToString() + ", Uploading:" + Uploading.ToString() + ", Dirty=" + Dirty.ToString() + ", Size=" + Size.ToString());
                                if (string.IsNullOrEmpty(cachefile) == false && Size != 0)
                                {
                                    SyncTaskMgr.AddSyncTask("PUT", CloudFilePath, cachefile, this.LastModifyTime.ToUniversalTime().ToString("u"), (long)Size);
                                }                                
                            }
                        }
                        changes.Add(new FileChangeEntry(FileChangeAction.Added, CloudFilePath, ChangeType));
                    }
                    else
                    {
                        /*
                         * if this is visio, when we switch from temp file to actual file, we discard the temp file, no upload
                         * 
                         * switch tempfile to another tempfile with same timestamp, due to saving
                         */
                        GTrace.TraceE("[FCB][Close][Renamed]" + OldCloudFilePath + "===>" + CloudFilePath + ", dummy");
                    }
                }
            }
            // Dirty is cleared before storing, so the record always shows 0 after a file commit.
            // The CacheTime ticks stay 0 unless this object stamped a new CacheTime.
            Dirty = 0;
            long cachetimeticks = 0;
            if (mCacheTimeUpdated == true)
            {
                cachetimeticks = CacheTime.ToUniversalTime().Ticks;
            }
            if (FileSysDB.SyncOnClose(CloudFilePath, SyncedOffset, Dirty, State, SyncedOffset, (long)Size, cachetimeticks) == true)
            {
                GTrace.TraceI("[FCB][Close]" + CloudFilePath + ", State=" + State.ToString() + ", SyncedOffset=" + SyncedOffset.ToString() + ", Uploading:" + Uploading.ToString() + ", Dirty=" + Dirty.ToString() + ", Size=" + Size.ToString() + ", CacheTime:" + this.CacheTime.ToLocalTime().ToString());
            }
            else
            {
                GTrace.TraceE("[FCB][Close]" + CloudFilePath + ", State=" + State.ToString() + ", SyncedOffset=" + SyncedOffset.ToString() + ", Uploading:" + Uploading.ToString() + ", Dirty=" + Dirty.ToString() + ", Size=" + Size.ToString() + ", [Failed]");
            }
        }
        /// <summary>
        /// First deletes the cache file object. An item that never reached the cloud is then
        /// removed locally: a temp item, a new item, or one that is uploading with no data. Files
        /// and temp folders stop there, and so does a folder whose queued MKDIR could still be
        /// withdrawn. Any other item is flagged deleting, and a cloud delete is queued.
        /// </summary>
        void CommitDelete(List<FileChangeEntry> changes)
        {
            if (mCachedFile != null)
            {
                mCachedFile.Delete();
            }

            bool istempfile = FileFilters.IsTempFile(CloudFilePath, IsFolder);
            //
            // also remove the file if it is locked and it has not data in the cloud
            //
            if (istempfile || NewFile != 0 || (Uploading != 0 && SyncedOffset == 0 && this.Size == 0))
            {
                GTrace.TraceE("[FCB][Close][Pendingdelete]" + CloudFilePath + ",temp file, State=" + State.ToString() + ", SyncedOffset=" + SyncedOffset.ToString() + ", Uploading:" + Uploading.ToString() + ", Dirty=" + Dirty.ToString() + ", new=" + NewFile.ToString() + ", Size=" + Size.ToString());
                FileSysDB.DeleteFileItem(CloudFilePath);
                LocalCachedFile.RemoveCacheRemains(CloudFilePath);
                if (IsFolder == false || istempfile == true || SyncTaskMgr.FindRemoveSyncTask("MKDIR", CloudFilePath) == true)
                {
                    // removed before creation, skip the rest of the procedues
                    return;
                }
            }
            GTrace.TraceE("[FCB][Close][Pendingdelete]" + CloudFilePath + ",cloud file, State=" + State.ToString() + ", SyncedOffset=" + SyncedOffset.ToString() + ", Uploading:" + Uploading.ToString() + ", Dirty=" + Dirty.ToString() + ", new=" + NewFile.ToString());
            FileSysDB.UpdateItemDeleting(CloudFilePath, 1);
            if (IsFolder)
            {
                SyncTaskMgr.AddSyncTask("DELETEFOLDER", CloudFilePath, "", "");
            }
            else 
            {
                // A checked-out file gets no DELETEFILE task and keeps its cache file, though its
                // record is still flagged deleting.
                if (PendingCheckInMgr.isCheckedOut(CloudFilePath) == false)
                {
                    SyncTaskMgr.AddSyncTask("DELETEFILE", CloudFilePath, "", "");
                    LocalCachedFile.DeleteCacheFile(CloudFilePath, Size, false);
                }
            }
            // Temp items and checked-out files raise no Removed event. A non-temp folder always
            // raises one here.
            if (istempfile == false)
            {
                if (PendingCheckInMgr.isCheckedOut(CloudFilePath) == false)
                {
                    changes.Add(new FileChangeEntry(FileChangeAction.Removed, CloudFilePath, ChangeType));
                }                
            }
        }
        #endregion
        #region ListDir
        /// <summary>
        /// The root uses its own 30-minute rule. Other folders need the LIST right. Pending local
        /// changes force a local-only listing. A folder that is not CACHED, or whose cache is older
        /// than mDirCacheDurationSeconds, is listed from the cloud and restamped. Fresh caches are
        /// listed locally, except paths under "Files shared with me", which use on-demand sync.
        /// </summary>
        public WOSRESULT ListDir(out List<CloudFileInfo> contents)
        {
            if (this.CloudFilePath == "/")
            {
                // For example, a root listing taken 31 minutes ago goes to the cloud. Only a
                // successful listing moves the shared timestamp, so a failure is retried on the
                // next call.
                if ((DateTime.Now - mRootCacheTime).TotalMinutes > 30)
                {
                    GTrace.TraceI("[FCB][List][root][ondemand]" + CloudFilePath);
                    WOSRESULT resu = ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.always_sync_from_cloud);
                    if (resu.Success == true)
                    {
                        mRootCacheTime = DateTime.Now;
                    }
                    return resu;
                }
                else
                {
                    GTrace.TraceI("[FCB][List][root][localonly]" + CloudFilePath);
                    return ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.local_only);
                }                
            }
            // Checked only for non-root folders; the root branch above returns before it.
            if ((this.Permission & AccessRight.GLAD_PERM_LIST) != AccessRight.GLAD_PERM_LIST)
            {
                contents = null;
                GTrace.TraceE("[FCB][List]" + CloudFilePath + ", denined:" + this.Permission.ToString());
                return WOSRESULT.WR_ACCESS_DENINED;
            }

            // Any pending local change (dirty, uploading, or not yet created in the cloud) keeps
            // the listing local-only, ahead of every cache-age check.
            if (this.Dirty != 0 || this.Uploading != 0 || this.NewFile != 0)
            {
                GTrace.TraceI("[FCB][foldercache][List][CacheOnly]" + CloudFilePath + ", Dirty:" + Dirty.ToString() + ", Uploading:" + Uploading.ToString() + ", NewFile:" + NewFile.ToString());
                return ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.local_only);
            }
            if (State != (uint)CacheState.CACHED)
            {
                WOSRESULT resu = ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.always_sync_from_cloud);
                if (resu.Success == true)
                {
                    GTrace.TraceI("[FCB][foldercache[List][notcached]" + CloudFilePath + ", Success");
                    this.State = (uint)CacheState.CACHED;
                    CacheTime = DateTime.Now;
                    this.mCacheTimeUpdated = true;
                    GTrace.TraceI("[FCB][foldercache]" + CloudFilePath + "[dir]synced:" + SyncedOffset.ToString() + ", Size:" + Size.ToString() + ",cachetime:" + this.CacheTime.ToLocalTime().ToString());
                    // Folder records are stored with zero offsets and sizes together with the new
                    // state and the UTC ticks of the fresh CacheTime.
                    FileSysDB.SyncOnClose(CloudFilePath, 0, Dirty, State, 0, 0, CacheTime.ToUniversalTime().Ticks);
                    ClientFileSystem.mBadgeMonitor.AddChange(CloudFilePath, 2u);                    
                }
                else
                {
                    GTrace.TraceE("[FCB][foldercache][List][notcached]" + CloudFilePath + ", failed:" + resu.mErrorCode.ToString() + "," + resu.Reason);
                }
                return resu;
            }
            else
            {
                TimeSpan span = DateTime.Now - CacheTime;
                // For example, a folder listed 3601 seconds ago is fetched from the cloud again,
                // while one listed 3599 seconds ago is served from local records.
                if (span.TotalSeconds > this.mDirCacheDurationSeconds)
                {                    
                    WOSRESULT resu = ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.always_sync_from_cloud);
                    if (resu.Success == true)
                    {
                        GTrace.TraceI("[FCB][List][cacheexpired]" + CloudFilePath + ", success");
                        this.State = (uint)CacheState.CACHED;
                        CacheTime = DateTime.Now;
                        this.mCacheTimeUpdated = true;
                        GTrace.TraceI("[FCB][foldercache]" + CloudFilePath + "[dirlisted]synced:" + SyncedOffset.ToString() + ", Size:" + Size.ToString() + ",cachetime:" + this.CacheTime.ToLocalTime().ToString());
                        FileSysDB.SyncOnClose(CloudFilePath, 0, Dirty, State, 0, 0, CacheTime.ToUniversalTime().Ticks);
                        ClientFileSystem.mBadgeMonitor.AddChange(CloudFilePath, 2u);
                    }
                    else
                    {
                        GTrace.TraceE("[FCB][List][cacheexpired]" + CloudFilePath + ", failed:" + resu.mErrorCode.ToString() + "," + resu.Reason);
                    }
                    return resu;
                }
                else
                {
                    // The prefix is matched case-sensitively, with or without the leading slash.
                    if (CloudFilePath.StartsWith("/Files shared with me") || CloudFilePath.StartsWith("Files shared with me"))
                    {
                        GTrace.TraceI("[FCB][List][shared]" + CloudFilePath);
                        return ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.ondemand_sync);
                    }
                    else
                    {
                        GTrace.TraceI("[FCB][List][cached]" + CloudFilePath);
                        return ClientFileSystem.ListDir(out contents, CloudFilePath, false, ListDirOptions.local_only);
                    }
                }
            }
        }
        #endregion
    }
}
