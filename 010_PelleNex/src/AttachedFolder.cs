/*
 * Keeps one local directory and one cloud folder in step by turning changes on either side into
 * named sync tasks, which are queued on a DropSyncTaskMgr. Start builds two path prefixes and
 * creates the task manager. It then subscribes to cloud change batches and to local folder events,
 * and starts a worker thread that runs a one-time merge scan when the status asks for it. Local
 * events arrive through OnChange and are mapped to cloud paths with GetCloudPath. Cloud batches
 * arrive through OnChanges and are mapped back with GetLocalPath, which rejects paths that would
 * resolve outside the local folder. The folder settings are saved as JSON keyed by the cloud
 * folder, and Stop removes the subscriptions and shuts the task manager down.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using SMBLibrary.Authentication.GSSAPI;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using FileChangeAction = SMBLibrary.FileAction;
using user;

namespace PelleNex
{
    /// <summary>
    /// Json.NET treats a [DataContract] class as opt-in, so only the four [DataMember] properties
    /// are written by GetString and read back by FromString, under the short names "st", "cf", "lf"
    /// and "type".
    /// </summary>
    [DataContract(Namespace = "")]
    public class AttachedFolder : FileSystemChangeSubscriberInterface, FolderChangeSubscriberInterface
    {
        /// <summary>
        /// Status controls WorkerFunc: a value of 0 or init_sync_scan starts a merge scan.
        /// InitialScan then sets it to on_demand_sync or init_sync_scan_failed and saves it.
        /// </summary>
        private AttachedFolderStatus mStatus;
        [DataMember] [JsonProperty("st")]
        public AttachedFolderStatus Status
        {
            get { return mStatus; }
            set { mStatus = value; }
        }

        private string mLocalFolder = "";
        private string mCloudFolder = "";
        /// <summary>
        /// Start builds this from LocalFolder plus exactly one trailing separator, so "C:\Data"
        /// becomes "C:\Data\". The trailing separator stops an event for "C:\Data2\x" from passing
        /// OnChange's prefix check.
        /// </summary>
        private string mRootFilter = "";
        /// <summary>
        /// Start builds this as "/" + CloudFolder + "/". Both "docs" and "docs/" give "/docs/".
        /// OnChanges and GetLocalPath drop any cloud path that does not begin with it.
        /// </summary>
        private string mCloudRootFilter = "";
        private bool mEnd = false;
        private EventWaitHandle mNotifyEvent = null;
        private Thread mWorkerThread = null;
        /// <summary>
        /// Start creates the task manager and Stop sets it back to null. AddSyncTask and FlushTask
        /// do nothing while it is null, so no task is queued before Start or after Stop.
        /// </summary>
        private DropSyncTaskMgr mTaskMgr = null;

        [DataMember] [JsonProperty("cf")]
        public string CloudFolder
        {
            get { return mCloudFolder; }
            set { mCloudFolder = value; }
        }

        [DataMember] [JsonProperty("lf")]
        public string LocalFolder
        {
            get { return mLocalFolder; }
            set { mLocalFolder = value; }
        }

        private user.GladLinkedFolderType mType;

        [DataMember] [JsonProperty("type")]
        public user.GladLinkedFolderType Type
        {
            get { return mType; }
            set { mType = value; }
        }

        /// <summary>
        /// Separators are normalized for the running OS and surrounding whitespace is trimmed. On
        /// Windows, " D:/Work/Docs " becomes "D:\Work\Docs"; on LINUX and mac, backslashes become
        /// "/". The cloud folder is stored exactly as given.
        /// </summary>
        public AttachedFolder(string lf, string cf, user.GladLinkedFolderType t)
        {
            if(ClientOSEnv.ClientEnvType == EnvOSType.LINUX || ClientOSEnv.ClientEnvType == EnvOSType.mac)
            {
                LocalFolder = lf.Replace("\\", "/").Trim();
            }
            else
            {
                LocalFolder = lf.Replace("/", "\\").Trim();
            }
            CloudFolder = cf;
            Type = t;
        }

        /// <summary>
        /// The flag is read and written under lock(this). This makes Start and Stop idempotent: a
        /// second Start only logs and returns, and a Stop without a prior Start does the same.
        /// </summary>
        private bool mStarted = false;
        public void Start()
        {
            try
            {
                lock (this)
                {
                    if (mStarted)
                    {
                        GTrace.TraceI("[AttachedFolder]["+this.CloudFolder+"]["+this.LocalFolder + "]["+this.Status+"]"+"already Start");
                        return;
                    }
                    mStarted = true;
                }
                GTrace.TraceI("[AttachedFolder][" + this.CloudFolder + "][" + this.LocalFolder + "][" + this.Status + "]" + "Start");
                if (LocalFolder.EndsWith(LocalOSFileSys.PathSeperator))
                {
                    mRootFilter = LocalFolder;
                }
                else
                {
                    mRootFilter = LocalFolder + LocalOSFileSys.PathSeperator;
                }

                // The cloud prefix is formed by prepending "/", so CloudFolder is treated as a
                // relative path. GetCloudPath and MergeScanLocalStorage handle it the same way.
                if (CloudFolder.EndsWith("/"))
                {
                    mCloudRootFilter = "/" + CloudFolder;
                }
                else
                {
                    mCloudRootFilter = "/" + CloudFolder + "/";
                }

                // The task manager must exist before the subscriptions. An event that arrives
                // right after Subscribe would otherwise reach AddSyncTask while mTaskMgr is still
                // null, and it would be dropped.
                mTaskMgr = new DropSyncTaskMgr();

                FileChangeManager.Subscribe(this);

                FolderChangeMonitorMgr.SubscribeToFolderChange(LocalFolder, this);

                //start worker thread
                mNotifyEvent = new EventWaitHandle(false, EventResetMode.AutoReset, null);

                // The initial scan runs on its own thread, so Start returns while the scan is
                // still going. Local and cloud events can therefore queue tasks on mTaskMgr at the
                // same time as the scan.
                ThreadStart tmpStart = new ThreadStart(WorkerFunc);
                mWorkerThread = new Thread(tmpStart);
                mWorkerThread.Start();
            }
            catch (Exception ex)
            {
            }
        }

        public void Stop()
        {
            lock (this)
            {
                if (!mStarted)
                {
                    GTrace.TraceI("[AttachedFolder][" + this.CloudFolder + "][" + this.LocalFolder + "][" + this.Status + "]" + "no started");
                    return;
                }
                mStarted = false;
            }
            // Both subscriptions are removed before the worker is joined and the manager is
            // stopped, so no new events reach AddSyncTask while shutdown is in progress.
            mEnd = true;
            FolderChangeMonitorMgr.UnsubscribeFolderChange(this);

            FileChangeManager.Unsubscribe(this);

            GTrace.TraceI("[AttachedFolder][" + this.CloudFolder + "][" + this.LocalFolder + "][" + this.Status + "]" + "Stop");

            // Join waits for an initial scan that is still running, so that scan's AddSyncTask
            // calls finish before the task manager is stopped. WorkerFunc sets mWorkerThread to
            // null when it ends; after that, no join takes place.
            if (mWorkerThread != null)
            {
                mNotifyEvent.Set();
                mWorkerThread.Join();
            }

            if(mTaskMgr != null)
            {
                mTaskMgr.StopMonitor();
                mTaskMgr = null;
            }

        }

        public bool Delete()
        {
            // Settings are keyed only by the cloud folder inside the "attached_folders" section.
            // Two instances attached to the same cloud folder share one entry, and the later Save
            // replaces the earlier one.
            CSSettings.DeleteUserSetting(mCloudFolder, "attached_folders");
            return true;
        }

        public bool Save()
        {
            string s = GetString();
            return CSSettings.AddOrUpdateUserSetting(mCloudFolder, s, "attached_folders");
        }

        public static AttachedFolder FromString(string s)
        {
            return FromString<AttachedFolder>(s);
        }

        /// <summary>
        /// Writes indented JSON and omits default values, so a Status of 0 and null strings are not
        /// written at all. If the text is longer than 5000 characters, it is compressed and
        /// prefixed with the four characters "GZIP", which FromString checks for.
        /// </summary>
        public string GetString()
        {
            string strs = JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
            if(strs.Length > 5000)
            {
                strs = "GZIP" + StringCompressor.ZipToString(strs);
            }
            return strs;
        }

        /// <summary>
        /// The "GZIP" prefix is removed and the rest is decompressed before parsing; any other
        /// input is parsed as plain JSON. A property missing from the JSON keeps its default value,
        /// so a Status omitted as 0 comes back as 0 and triggers a scan on the next start.
        /// </summary>
        public static T FromString<T>(string s)
        {
            if (s.StartsWith("GZIP"))
            {
                s = s.Substring(4);
                s = StringCompressor.UnzipFromString(s);
            }
            return JsonConvert.DeserializeObject<T>(s);

        }

        #region onchange_cloud_begin

        /// <summary>
        /// The meaning of each parameter depends on TaskName. As used in this class, PUT and
        /// DOWNLOAD take the cloud path then the local path. MOVEFILE and MOVEFOLDER take the new
        /// cloud path then the old one, and the LOCAL rename, move and copy tasks take the new
        /// local path then the old one. MKDIR and the DELETE tasks take only a cloud path. Returns
        /// false when the folder is not started; otherwise it returns the manager's result.
        /// </summary>
        public bool AddSyncTask(
            string TaskName,
            string Para1,
            string Para2 = "",
            string Para3 = "",
            long Size = 0)
        {
            if(mTaskMgr == null)
            {
                return false;
            }

            SubTask st = new SubTask();

            st.TaskName = TaskName;
            st.Para1 = Para1;
            st.Para2 = Para2;
            st.Para3 = Para3;
            st.TotalSize = Size;
            st.CreateTime = DateTime.Now;
            st.TaskState = (int)SyncTaskStatus.Pending;
            st.Reason = "";
            return mTaskMgr.AddSyncTask(st);
        }

        /// <summary>
        /// OnChanges calls this once per cloud batch. The scans call it after each pass, so queued
        /// tasks are handed to the manager in groups rather than one at a time.
        /// </summary>
        public void FlushTask()
        {
            if (mTaskMgr == null)
            {
                return;
            }
            mTaskMgr.Flush();
        }

    #endregion

        #region FolderChangeSubscriberInterface
        public string MonitorRootFolder
        {
            get { return LocalFolder; }
        }

        public void OnChange(WatcherChangeTypes type, string ChangeTarget, string OldTarget)
        {
            // The root folder itself, such as "C:\Data" with no trailing separator, fails this
            // check, so events about the root are ignored. Any change type other than the four
            // handled below is also ignored.
            if (!ChangeTarget.StartsWith(mRootFilter))
                return;

            GTrace.TraceI("[AttachedFolder][" + LocalFolder + "][LocalChange]" + type.ToString()+","+ChangeTarget);

            switch (type)
            {
                case WatcherChangeTypes.Created:
                    OnAdd(ChangeTarget);
                    break;
                case WatcherChangeTypes.Changed:
                    OnChanged(ChangeTarget);
                    break;
                case WatcherChangeTypes.Deleted:
                    OnDeleted(ChangeTarget);
                    break;
                case WatcherChangeTypes.Renamed:
                    OnRenamed(ChangeTarget, OldTarget);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The temp-name test runs with isFolder false because the item's type is not yet known. If
        /// the item disappears before GetAttributes runs, that call throws; the exception is logged
        /// and nothing is queued.
        /// </summary>
        private void OnAdd(string Target)
        {
            try
            {

                if (FileFilters.IsTempFile(Target, false))
                {
                    GTrace.TraceW("[AttachedFolder][change]["+this.CloudFolder+"][add]" + Target + ", is temp name, no process");
                    return;
                }

                FileAttributes f = File.GetAttributes(Target);
                if (f.HasFlag(FileAttributes.Directory))
                {
                    OnAddFolder(Target);
                }
                else
                {
                    OnAddFile(Target);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][add]" + Target + ", ex:" + ex.ToString());
            }
        }

        /// <summary>
        /// MKDIR is queued ahead of the scan, so the folder task comes before anything the scan
        /// adds. The scan queues PUT for files already inside the new folder, plus MKDIR and a
        /// recursive scan for each subfolder.
        /// </summary>
        private void OnAddFolder(string Target)
        {
            try
            {
                string tmpCloudPath = GetCloudPath(Target);
                
                AddSyncTask("MKDIR", tmpCloudPath);

                user.Result rst = ScanLocalStorage(Target, tmpCloudPath);
                if (rst == null || !rst.Success)
                {
                    GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][change][addfolder]" + tmpCloudPath + "," + Target + ", failed: " + rst.Reason);
                }
                GTrace.AuditI("[AttachedFolder][" + this.CloudFolder + "][change][addfolder]" + tmpCloudPath + "," + Target + ", successful");
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][change][addfolder]" + Target + ", ex:" + ex.ToString());
            }
        }

        private void OnAddFile(string Target)
        {
            try
            {
                string tmpCloudPath = GetCloudPath(Target);
                
                // The file size is read now and passed as the task's TotalSize. If the file has
                // been removed in the meantime, Length throws FileNotFoundException, which is
                // caught below.
                FileInfo fi = new FileInfo(Target);
                GTrace.AuditI("[AttachedFolder][" + this.CloudFolder + "][change][addfile]" + tmpCloudPath + "," + Target + "," + fi.Length.ToString());
                AddSyncTask("PUT", tmpCloudPath, Target, "", fi.Length);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][change][addfile]" + Target + ",ex:" + ex.ToString());
            }
        }

        /// <summary>
        /// Reached for both files and folders. For a path that is a directory, FileInfo.Length
        /// throws, so a Changed event on a folder ends in the catch block and queues nothing.
        /// </summary>
        private void OnChanged(string Target)
        {
            try
            {
                string tmpCloudPath = GetCloudPath(Target);
                if (FileFilters.IsTempFile(tmpCloudPath, false))
                {
                    GTrace.TraceW("[AttachedFolder][" + this.CloudFolder + "][change][update]" + tmpCloudPath + "," + Target + ", temp");
                    return;
                }
                
                FileInfo fi = new FileInfo(Target);
                GTrace.AuditI("[AttachedFolder][" + this.CloudFolder + "][change][update]" + tmpCloudPath + "," + Target + "," + fi.Length.ToString());
                AddSyncTask("PUT", tmpCloudPath, Target, "", fi.Length);
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[AttachedFolder][" + this.CloudFolder + "][change][update]" + Target + ", ex:" + ex.ToString());
            }
        }

        /// <summary>
        /// The local item is already gone, so its type cannot be read from disk. The cloud metadata
        /// from GetFileInfo decides between DELETEFOLDER and DELETEFILE. If the cloud has no
        /// record, nothing is queued.
        /// </summary>
        private void OnDeleted(string Target)
        {
            try
            {
                string tmpCloudPath = GetCloudPath(Target);
                if (FileFilters.IsTempFile(tmpCloudPath, false))
                {
                    GTrace.TraceW("[AttachedFolder][" + this.CloudFolder + "][change]delete  :" + tmpCloudPath + "," + Target + ", temp");
                    return;
                }
                
                CloudFileInfo ci = GetFileInfo(tmpCloudPath);
                if (ci == null)
                {
                    GTrace.AuditW("[AttachedFolder][" + this.CloudFolder + "][change]delete  :" + tmpCloudPath + "," + Target + ", not found");
                    return;
                }
                GTrace.AuditI("[AttachedFolder][" + this.CloudFolder + "][change]delete:" + tmpCloudPath + "," + Target);
                if (ci.IsFolder)
                {
                    AddSyncTask("DELETEFOLDER", tmpCloudPath);
                }
                else
                {
                    AddSyncTask("DELETEFILE", tmpCloudPath);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][change]delete:" + Target + ", ex:" + ex.ToString());
            }
        }

        /// <summary>
        /// The type is read from the new path because the old path no longer exists. For example,
        /// renaming "C:\Data\a.txt" to "C:\Data\b.txt" with CloudFolder "docs" queues MOVEFILE
        /// "/docs/b.txt", "/docs/a.txt". If either name is a temp name, no move is queued; for
        /// files, write access is also granted on the new path.
        /// </summary>
        private void OnRenamed(string Target, string OldTarget)
        {
            try
            {
                string tmpCloudpath = GetCloudPath(Target);
                string tmpOldCloudPath = GetCloudPath(OldTarget);
                FileAttributes f = File.GetAttributes(Target);
                if (f.HasFlag(FileAttributes.Directory))
                {
                    if (FileFilters.IsTempFile(tmpCloudpath, true) || FileFilters.IsTempFile(tmpOldCloudPath, true))
                    {
                        GTrace.TraceW("[AttachedFolder][" + this.CloudFolder + "][change][renamefolder]" + tmpOldCloudPath + "===>" + tmpCloudpath + ", is temp name, no process");
                    }
                    else
                    {
                        GTrace.AuditI("[AttachedFolder][" + this.CloudFolder + "][change][renamefolder]" + tmpOldCloudPath + "===>" + tmpCloudpath);
                        AddSyncTask("MOVEFOLDER", tmpCloudpath, tmpOldCloudPath);
                    }
                }
                else
                {
                    if (FileFilters.IsTempFile(tmpCloudpath, false) || FileFilters.IsTempFile(tmpOldCloudPath, false))
                    {
                        ClientOSEnv.OSEnv.LocalFileSystem.GrantWriteAccess(Target);
                        GTrace.TraceW("[AttachedFolder][" + this.CloudFolder + "][change][renamefile]" + tmpOldCloudPath + "===>" + tmpCloudpath + ", is temp name, no process");
                    }
                    else
                    {
                        GTrace.AuditI("[AttachedFolder][" + this.CloudFolder + "][change][renamefile]" + tmpOldCloudPath + "===>" + tmpCloudpath);
                        AddSyncTask("MOVEFILE", tmpCloudpath, tmpOldCloudPath);
                    }                   
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][change][rename]" + OldTarget + "===>" + Target);
            }
        }

        /// <summary>
        /// LocalPath must begin with LocalFolder, which OnChange's prefix check guarantees.
        /// Example: with LocalFolder "C:\Data" and CloudFolder "docs", "C:\Data\a\b.txt" is cut to
        /// "\a\b.txt", then becomes "/a/b.txt", then "docs/a/b.txt", and finally gains a leading
        /// slash to give "/docs/a/b.txt".
        /// </summary>
        private string GetCloudPath(string LocalPath)
        {
            string tmpCloudPath = LocalPath.Substring(this.LocalFolder.Length).Replace(LocalOSFileSys.PathSeperator.ToString(), "/");
            if (tmpCloudPath.StartsWith("/"))
            {
                tmpCloudPath = this.CloudFolder + tmpCloudPath;
            }
            else
            {
                tmpCloudPath = this.CloudFolder + "/" + tmpCloudPath;
            }

            if (tmpCloudPath.StartsWith("/"))
            {
                return tmpCloudPath;
            }
            return "/" + tmpCloudPath;
        }

        // Return null if not found.
        public CloudFileInfo GetFileInfo(string fullPath)
        {
            // Looks in the local database first. On a miss, it refreshes the parent folder's
            // listing from the cloud and looks up the path again. The result of the refresh is not
            // checked; only the second lookup decides whether null is returned.
            CloudFileInfo ret = FileSysDB.GetCloudFileInfo(fullPath);
            if (ret != null)
            {
                return ret;
            }

            string folder = CloudPath.GetContainer(fullPath);
            List<CloudFileInfo> cfis = null;

            CloudFileSystem.SyncFolderList(out cfis, folder, true);

            return FileSysDB.GetCloudFileInfo(fullPath);
        }

        #endregion FolderChangeSubscriberInterface

#region cloudchange
        /*Handl changed file
        maybe existing: if local modified, ignore       
        */
        public void OnChanges(List<FileChangeEntry> changes)
        {
            // Each entry outside the cloud prefix is logged and skipped. Modified entries and
            // Added files are both downloaded. Removed entries are split by file or folder, Added
            // folders are created locally, and RenamedNewName is split by CloudAction into
            // move-contents, copy-contents or a plain rename. Any other action is only logged.
            foreach (var l in changes)
            {
                if (!l.FullPath.StartsWith(mCloudRootFilter))
                {
                    GTrace.TraceE("[AttachedFolder][CloudChange][" + this.CloudFolder + "]" + l.Action.ToString() + "," + l.FullPath + ", not mychange:"+ mCloudRootFilter);
                    continue;
                }

                if (l.Action == FileChangeAction.Modified)
                {
                    OnCloudFileModified(l);
                }
                else if (l.Action == FileChangeAction.Removed)
                {
                    if (l.Type == ChangeEntryType.file)
                    {
                        OnCloudFileDeleted(l);
                    }
                    else
                    {
                        OnCloudFolderDeleted(l);
                    }
                }
                else if (l.Action == FileChangeAction.Added)
                {
                    if (l.Type == ChangeEntryType.file)
                    {
                        OnCloudFileModified(l);
                    }
                    else
                    {
                        OnCloudFolderCreated(l);
                    }
                }
                else if (l.Action == FileChangeAction.RenamedNewName)
                {
                    if(l.CloudAction == CloudChangeAction.movefolderfiles)
                    {
                        OnCloudMoveFolderFiles(l);
                    }
                    else if (l.CloudAction == CloudChangeAction.copyfolderfiles)
                    {
                        OnCloudCopyFolderFiles(l);
                    }
                    else
                    {
                        OnCloudRenamed(l);
                    }
                }
                else
                {
                    GTrace.AuditW("[AttachedFolder][CloudChange][" + this.CloudFolder + "]" + l.Action.ToString() + "," + l.FullPath);
                }
            }

            // One flush after the whole batch hands every task from this batch to the manager
            // together.
            FlushTask();
        }
#endregion

#region private_cloudchange

        /// <summary>
        /// Used only in log text. It treats a ChangeId as DateTime ticks and formats that instant
        /// as a local date string.
        /// </summary>
        private string GetTicksTimeString(long ticks)
        {
            DateTime dt = new DateTime(ticks);
            DateTime ret = dt.ToUniversalTime();
            ret = ret.ToLocalTime();
            return ret.ToString();
        }

        /// <summary>
        /// Also handles Added files. A non-null entry from RecentItemsTable for this path and
        /// ChangeId is logged as a newer local change, and the download is skipped so the local
        /// copy is not overwritten.
        /// </summary>
        private void OnCloudFileModified(FileChangeEntry fce)
        {
            string LocalPath = GetLocalPath(fce.FullPath);
            if (LocalPath == null)
            {
                GTrace.AuditW("[AttachedFolder][handle][" + this.CloudFolder + "][CloudUpdate]" + fce.FullPath + ", outside local folder");
                return;
            }
            RecentChangeItem ri = RecentItemsTable.GetFileLastChange(fce.FullPath, fce.ChangeId);
            if (ri != null)
            {
                GTrace.AuditW("[AttachedFolder][handle][" + this.CloudFolder+"][CloudUpdate]" + fce.FullPath + "==>" + LocalPath + ", local newer:"+this.GetTicksTimeString(fce.ChangeId)+","+ this.GetTicksTimeString(ri.ChangeId));
                return;
            }
            GTrace.AuditI("[AttachedFolder][handle][" + this.CloudFolder + "][CloudUpdate]" + fce.FullPath + "==>" + LocalPath+","+ this.GetTicksTimeString(fce.ChangeId));
            AddSyncTask("DOWNLOAD", fce.FullPath, LocalPath);
        }

        /// <summary>
        /// The same recent-change check as for updates keeps a cloud delete from removing a file
        /// that has a newer local change. The queued task is keyed by the local path.
        /// </summary>
        private void OnCloudFileDeleted(FileChangeEntry fce)
        {
            string LocalPath = GetLocalPath(fce.FullPath);
            if (LocalPath == null)
            {
                GTrace.AuditW("[AttachedFolder][handle][" + this.CloudFolder + "][CloudDeleteFile]" + fce.FullPath + ", outside local folder");
                return;
            }
            RecentChangeItem ri = RecentItemsTable.GetFileLastChange(fce.FullPath, fce.ChangeId);
            if (ri != null)
            {
                GTrace.AuditW("[AttachedFolder][handle][" + this.CloudFolder+ "][CloudDeleteFile]" + fce.FullPath + "," + LocalPath + ", local newer:" + this.GetTicksTimeString(fce.ChangeId) + "," + this.GetTicksTimeString(ri.ChangeId));
                return;
            }
            GTrace.AuditI("[AttachedFolder][handle][" + this.CloudFolder + "][CloudDeleteFile]" + fce.FullPath + "," + LocalPath);
            AddSyncTask("LOCALDELETE", LocalPath, ","); 
        }

        /// <summary>
        /// Unlike file deletes, folder deletes are not checked against RecentItemsTable. Any folder
        /// that maps inside the local folder is queued for local removal.
        /// </summary>
        private void OnCloudFolderDeleted(FileChangeEntry fce)
        {
            string LocalPath = GetLocalPath(fce.FullPath);
            if (LocalPath == null)
            {
                GTrace.AuditW("[AttachedFolder][handle][" + this.CloudFolder + "][CloudDeleteFolder]" + fce.FullPath + ", outside local folder");
                return;
            }
            GTrace.AuditI("[AttachedFolder][handle][" + this.CloudFolder + "][CloudDeleteFolder]" + fce.FullPath + "," + LocalPath);
            AddSyncTask("LOCALDELETEFOLDER", LocalPath, ","); 
        }

        private void OnCloudFolderCreated(FileChangeEntry fce)
        {
            string LocalPath = GetLocalPath(fce.FullPath);
            if (LocalPath == null)
            {
                GTrace.AuditW("[AttachedFolder][handle][" + this.CloudFolder + "][CloudCreateFolder]" + fce.FullPath + ", outside local folder");
                return;
            }
            GTrace.AuditI("[AttachedFolder][handle][" + this.CloudFolder + "][CloudCreateFolder]" + fce.FullPath + "," + LocalPath);
            AddSyncTask("LOCALCREATEFOLDER", LocalPath);
        }

        /// <summary>
        /// Both the old and the new path must map inside the local folder. If either does not, the
        /// whole move is skipped; it is not turned into a delete or a create.
        /// </summary>
        private void OnCloudMoveFolderFiles(FileChangeEntry fce)
        {
            string LocalPath = GetLocalPath(fce.FullPath);
            string LocalOldPath = GetLocalPath(fce.OldPath);
            if (LocalPath == null || LocalOldPath == null)
            {
                GTrace.AuditW("[AttachedFolder][handle][" + this.CloudFolder + "][CloudMoveFolderFiles]" + fce.OldPath + "===>" + fce.FullPath + ", outside local folder");
                return;
            }
            GTrace.AuditI("[AttachedFolder][handle][" + this.CloudFolder + "][CloudMoveFolderFiles]" + LocalOldPath + "===>" + LocalPath);
            AddSyncTask("LOCALMOVEFOLDERFILES", LocalPath, LocalOldPath);
        }

        /// <summary>
        /// Follows the same rule as moves: the copy is queued only when both the source and the
        /// target map inside the local folder.
        /// </summary>
        private void OnCloudCopyFolderFiles(FileChangeEntry fce)
        {
            string LocalPath = GetLocalPath(fce.FullPath);
            string LocalOldPath = GetLocalPath(fce.OldPath);
            if (LocalPath == null || LocalOldPath == null)
            {
                GTrace.AuditW("[AttachedFolder][handle][" + this.CloudFolder + "][CloudCopyFolderFiles]" + fce.OldPath + "===>" + fce.FullPath + ", outside local folder");
                return;
            }
            GTrace.AuditI("[AttachedFolder][handle][" + this.CloudFolder + "][CloudCopyFolderFiles]" + LocalOldPath + "===>" + LocalPath);
            AddSyncTask("LOCALCOPYFOLDERFILES", LocalPath, LocalOldPath);
        }

        /// <summary>
        /// The type is read from the old local path, since the item has not yet been renamed
        /// locally. If that path does not exist, GetAttributes throws, the exception is logged, and
        /// nothing is queued. The recent-change check applies only to files and is keyed on the new
        /// cloud path.
        /// </summary>
        private void OnCloudRenamed(FileChangeEntry fce)
        {
            string LocalPath = GetLocalPath(fce.FullPath);
            string LocalOldPath = GetLocalPath(fce.OldPath);
            if (LocalPath == null || LocalOldPath == null)
            {
                GTrace.AuditW("[AttachedFolder][handle][" + this.CloudFolder + "][CloudRename]" + fce.OldPath + "===>" + fce.FullPath + ", outside local folder");
                return;
            }
            try
            {
                FileAttributes f = File.GetAttributes(LocalOldPath);
                if (f.HasFlag(FileAttributes.Directory))
                {
                    GTrace.AuditI("[AttachedFolder][handle][" + this.CloudFolder + "][CloudRenameFolder]" + LocalOldPath + "===>" + LocalPath);
                    AddSyncTask("LOCALRENAMEFOLDER", LocalPath, LocalOldPath);
                }
                else
                {
                    RecentChangeItem ri = RecentItemsTable.GetFileLastChange(fce.FullPath, fce.ChangeId);
                    if (ri != null)
                    {
                        GTrace.AuditW("[AttachedFolder][handle][" + this.CloudFolder + "][CloudRenameFile]" + LocalOldPath + "===>" + LocalPath + ", local newer:" + this.GetTicksTimeString(fce.ChangeId) + "," + this.GetTicksTimeString(ri.ChangeId));
                        return;
                    }

                    GTrace.AuditI("[AttachedFolder][handle][" + this.CloudFolder + "][CloudRenameFile]" + LocalOldPath + "===>" + LocalPath);
                    AddSyncTask("LOCALRENAMEFILE", LocalPath, LocalOldPath); 
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[AttachedFolder][handle][" + this.CloudFolder + "][CloudRename]" + LocalOldPath + "===>" + LocalPath + "," + ex.ToString());
            }
        }
        /// <summary>
        /// Returns null for empty input or for paths outside the cloud prefix; the prefix itself
        /// maps to LocalFolder. Example: with mCloudRootFilter "/docs/" and LocalFolder "C:\Data",
        /// "/docs/a/b.txt" gives "C:\Data\a/b.txt". "/docs" without a trailing slash does not match
        /// the prefix and returns null.
        /// </summary>
        private string GetLocalPath(string CloudPath)
        {
            if (string.IsNullOrEmpty(CloudPath))
                return null;
            if (!CloudPath.StartsWith(this.mCloudRootFilter))
                return null;

            string RelativePath = CloudPath.Substring(this.mCloudRootFilter.Length);
            if (string.IsNullOrEmpty(RelativePath))
                return this.LocalFolder;
            // The relative part keeps its "/" separators in the returned string. On Windows,
            // Path.GetFullPath inside IsWithinLocalFolder treats them as separators during the
            // check.
            string ret = this.LocalFolder+ LocalOSFileSys.PathSeperator + RelativePath;
            // Segments such as ".." are resolved before the comparison. For example, "/docs/../x"
            // would give "C:\Data\../x", which resolves to "C:\x" and is rejected with null.
            if (!IsWithinLocalFolder(ret))
                return null;
            return ret;
        }

        //Path.TrimEndingDirectorySeparator of newer frameworks; a root such as "/" keeps its separator
        private static string TrimEndingDirectorySeparator(string path)
        {
            return path.Length > 1 && path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path.Substring(0, path.Length - 1) : path;
        }

        /// <summary>
        /// Both paths are made absolute. An empty LocalFolder resolves to the current directory.
        /// Any exception from GetFullPath, such as one caused by invalid characters, is treated as
        /// "outside" and returns false.
        /// </summary>
        private bool IsWithinLocalFolder(string path)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(this.LocalFolder) ? "." : this.LocalFolder);
                string full = Path.GetFullPath(path);
                // Names are compared case-sensitively only on LINUX. On mac and all other systems,
                // case is ignored.
                StringComparison cmp = ClientOSEnv.ClientEnvType == EnvOSType.LINUX ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                root = TrimEndingDirectorySeparator(root);
                if (string.Equals(TrimEndingDirectorySeparator(full), root, cmp))
                    return true;
                // The root is accepted on its own, or as a prefix followed by a separator. This
                // keeps "C:\Data2\x" from counting as inside "C:\Data".
                return full.StartsWith(root + Path.DirectorySeparatorChar, cmp);
            }
            catch (Exception)
            {
                return false;
            }
        }

#endregion

        #region Scan
        /// <summary>
        /// Runs the merge scan only when the status is init_sync_scan or 0 (unset, for example
        /// because it was omitted from the saved JSON). A folder already in on_demand_sync or
        /// init_sync_scan_failed is not scanned again. When the method ends, mWorkerThread is set
        /// to null so that Stop skips the join.
        /// </summary>
        private void WorkerFunc()
        {
            if (this.Status == AttachedFolderStatus.init_sync_scan || this.Status == 0)
            {
                InitialScan();
            }

            mWorkerThread = null;
        }

        /// <summary>
        /// The new status is saved right away. After a successful scan the saved on_demand_sync
        /// prevents a rescan on later starts; after a failure the saved init_sync_scan_failed does
        /// the same.
        /// </summary>
        private void InitialScan()
        {
            try
            {
                user.Result rst = MergeScanLocalStorage(LocalFolder, CloudFolder);
                if (rst == null || !rst.Success)
                {
                    this.Status = AttachedFolderStatus.init_sync_scan_failed;
                    GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "] init Scan failed");
                }
                else
                {
                    this.Status = AttachedFolderStatus.on_demand_sync;
                    GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "] init Scan done");
                }
                Save();

            }
            catch (Exception ex)
            {
                GTrace.TraceException("[AttachedFolder][" + this.CloudFolder + "]", ex);
            }
        }

        /// <summary>
        /// Compares one level of the local and cloud trees and recurses into folders. LocalBase is
        /// a local path and CloudBase is a cloud path without a leading slash, extended with "/" +
        /// name at each level. The method returns at the first failing subtree.
        /// </summary>
        private user.Result MergeScanLocalStorage(string LocalBase, string CloudBase)
        {
            user.Result rst = new user.Result();

            List<CloudFileInfo> clouds = null;
            var f = CloudFileSystem.SyncFolderList(out clouds, "/" + CloudBase);
            if (f.Success == false)
            {
                GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "][" + LocalBase + "] check cloud failed");
                rst.Reason = "Failed to load cloud folder:" + f.Reason;
                return rst;
            }
            // A successful call with no listing is treated as an empty cloud folder, so only local
            // content is uploaded.
            if (clouds == null)
            {
                GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "][" + LocalBase + "] no cloud content, local only");
                return ScanLocalStorage(LocalBase, CloudBase);
            }
            // Cloud names are matched to local names without regard to case. If two cloud entries
            // differ only in case, Add throws for the second one, the exception is swallowed, and
            // only the first entry is kept.
            Dictionary<string, CloudFileInfo> cloundDic = new Dictionary<string, CloudFileInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in clouds)
            {
                try
                {
                    GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "][" + LocalBase + "] add cloud: " + l.RecordName);
                    cloundDic.Add(l.RecordName, l);
                }
                catch (Exception ex)
                {

                }
            }
            user.DirResult dt = ClientOSEnv.LocalListDir(LocalBase, null);
            if (dt == null)
            {
                GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "][" + LocalBase + "] MergeScanLocalStorage failed");
                return dt;
            }
            if (!dt.Success)
            {
                // A listing that fails with NO_CONTENT is treated as an empty local folder, so
                // every cloud entry at this level still gets downloaded.
                if (dt.Reason == user.FAILED_REASON.NO_CONTENT.ToString())
                {
                    dt.Contents = new List<user.FileNode>();
                }
                else
                {
                    GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "][" + LocalBase + "] MergeScanLocalStorage failed:" + dt.Reason);
                    return dt;
                }
            }
            // merge local first
            foreach (var f1 in dt.Contents)
            {
                var p1 = LocalBase + LocalOSFileSys.PathSeperator + f1.Key;
                var p2 = CloudBase + "/" + f1.Key;
                if (FileFilters.IsTempFile(p1, f1.IsFolder))
                {
                    continue;
                }
                
                if (f1.IsFolder)
                {
                    // A folder present on both sides is removed from the dictionary and merged
                    // recursively. A local-only folder gets MKDIR plus a full upload scan.
                    if (cloundDic.ContainsKey(f1.Key))
                    {
                        try
                        {
                            cloundDic.Remove(f1.Key);
                        }
                        catch (Exception ex)
                        {

                        }
                        user.Result r1 = MergeScanLocalStorage(p1, p2);
                        if (r1 == null || !r1.Success)
                        {
                            return r1;
                        }
                    }
                    else
                    {
                        AddSyncTask("MKDIR", p2);
                        user.Result r1 = ScanLocalStorage(p1, p2);
                        if (r1 == null || !r1.Success)
                        {
                            return r1;
                        }
                    }
                }
                else
                {
                    // A local file missing from the cloud is uploaded. A file present on both
                    // sides is only removed from the dictionary: no transfer is queued, and sizes
                    // and times are not compared.
                    if (!cloundDic.ContainsKey(f1.Key))
                    {
                        AddSyncTask("PUT", p2, p1, "", f1.Size);
                    }
                    else
                    {
                        try
                        {
                            cloundDic.Remove(f1.Key);
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                }
            }

            // The uploads from the local pass are flushed before any downloads are queued.
            this.FlushTask();

            
            // Whatever is left in the dictionary exists only in the cloud. Folders are fetched
            // with ScanCloudStorage and files are queued for download.
            foreach (var l in cloundDic.Values)
            {
                string p1 = LocalBase + LocalOSFileSys.PathSeperator + l.RecordName;
                string p2 = CloudBase + "/" + l.RecordName;
                // A cloud name that would resolve outside the local folder, such as one containing
                // "..", is logged and skipped.
                if (!IsWithinLocalFolder(p1))
                {
                    GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "][" + LocalBase + "] outside local folder:" + l.RecordName);
                    continue;
                }
                
                if (l.IsFolder)
                {
                    GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "][" + LocalBase + "] cloud only folder:" + l.RecordName);
                    user.Result r1 = ScanCloudStorage(p1, p2);
                    if (r1 == null || !r1.Success)
                    {
                        GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "][" + LocalBase + "] failed to scan:" + l.RecordName);
                        return r1;
                    }
                }
                else
                {
                    //download to local storage
                    AddSyncTask("DOWNLOAD", p2, p1, "", (long)l.Size);
                }
            }
            this.FlushTask();

            rst.Success = true;
            return rst;
        }

        /// <summary>
        /// Uploads one local folder in two passes. The first pass queues PUT for every non-temp
        /// file and flushes. The second pass queues MKDIR for each subfolder and recurses into it,
        /// so a folder's files are handed over before its subfolders are created.
        /// </summary>
        private user.Result ScanLocalStorage(string LocalBase, string CloudBase)
        {
            user.DirResult dt = ClientOSEnv.LocalListDir(LocalBase, null);
            if (dt == null)
            {
                // Returns null when the listing itself returns null; every caller in this class
                // treats a null result as a failure.
                GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "][" + LocalBase + "]Scan failed");
                return dt;
            }

            if (!dt.Success)
            {
                // NO_CONTENT is reported as success, with no tasks, so an empty folder does not
                // abort the surrounding scan.
                if (dt.Reason == user.FAILED_REASON.NO_CONTENT.ToString())
                {
                    dt.Success = true;
                }
                else
                {
                    GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "][" + LocalBase + "]Scan failed:" + dt.Reason);
                }

                return dt;
            }
            if (dt.Contents == null || dt.Contents.Count == 0)
            {
                GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "][" + LocalBase + "]empty folder");
                dt.Success = true;
                return dt;
            }

            foreach (var l in dt.Contents)
            {
                string p1 = LocalBase + LocalOSFileSys.PathSeperator + l.Key;
                string p2 = CloudBase + "/" + l.Key;
                if (FileFilters.IsTempFile(p1, l.IsFolder))
                    continue;
                if (l.IsFolder)
                {
                    continue;
                }
                AddSyncTask("PUT", p2, p1, "", l.Size);
                
                
            }

            this.FlushTask();

            foreach (var l in dt.Contents)
            {
                string p1 = LocalBase + LocalOSFileSys.PathSeperator + l.Key;
                string p2 = CloudBase + "/" + l.Key;
                if (FileFilters.IsTempFile(p1, l.IsFolder))
                    continue;
                if (l.IsFolder)
                {
                    AddSyncTask("MKDIR", p2);

                    user.Result r1 = ScanLocalStorage(p1, p2);
                    if (r1 == null || !r1.Success)
                    {
                        return r1;
                    }
                }

            }

            // On completion this returns the listing result itself, whose Success is already true
            // because the failure branches returned earlier.
            return dt;
        }




        /// <summary>
        /// Mirrors a cloud-only folder to disk by creating the local directory and queuing DOWNLOAD
        /// for each file, recursing into subfolders. It does not flush; MergeScanLocalStorage
        /// flushes after its cloud pass.
        /// </summary>
        private user.Result ScanCloudStorage(string LocalBase, string CloudBase)
        {
            user.Result rst = new user.Result();

            // The local directory is created before the listing, so even an empty cloud folder
            // appears locally.
            LocalOSFileSys.EnsureLocalDirExists(LocalBase, false);
            List<CloudFileInfo> cfis = null;
            var a = CloudFileSystem.SyncFolderList(out cfis, "/" + CloudBase);
            if (a.Success == false)
            {
                GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "][" + LocalBase + "] ScanCloudStorage failed");

                rst.Reason = "Failed to scan cloud folder:" + a.Reason;
                return rst;
            }
            // A null listing is treated as empty, so the folder is still created and counted as a
            // success.
            foreach (var l in cfis ?? new List<CloudFileInfo>())
            {
                string p1 = LocalBase + LocalOSFileSys.PathSeperator + l.RecordName;
                string p2 = CloudBase + "/" + l.RecordName;
                // The same containment check as in the merge pass keeps cloud names from creating
                // or writing files outside the local folder.
                if (!IsWithinLocalFolder(p1))
                {
                    GTrace.TraceE("[AttachedFolder][" + this.CloudFolder + "][" + LocalFolder + "][" + LocalBase + "] outside local folder:" + l.RecordName);
                    continue;
                }
                if (l.IsFolder)
                {
                    user.Result r1 = ScanCloudStorage(p1, p2);
                    if (r1 == null || !r1.Success)
                    {
                        return r1;
                    }
                    
                }
                else
                {
                    //download to local storage
                    AddSyncTask("DOWNLOAD", p2, p1, "", (long)l.Size);
                }

            }
            
            rst.Success = true;
            return rst;
        }

        #endregion

        
    }
}
