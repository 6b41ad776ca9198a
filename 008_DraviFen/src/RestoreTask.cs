/*
 * Runs a persisted, resumable restore of files from a cloud snapshot to local disk. Start creates
 * the audit log, subtask store and client, then starts a background thread that runs WorkerFunc.
 * WorkerFunc initializes the client with retries, then discovers files by walking each RestoreItem
 * and the snapshot directories, queuing "restorefile" subtasks into mSubTaskMgr in batches of 100.
 * It then processes pending subtasks in windows, marking them running and scheduling them on an
 * AsyncTaskHandler built with this object as its callback interface; HandleSingleTask downloads
 * one file. Finished subtasks are written back to the store in groups of 10, and counters change
 * under lock(this). Status and counters are saved as JSON under the TaskId so that Retry can
 * resume from the saved phase; members that use mSubTaskMgr, mRestoreClient or mTaskAudit depend
 * on Start having created them.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using Newtonsoft.Json;

using user;
using PelleNex;
using AsyncTaskHandler = PelleNex.AsyncTaskHandler;
using AsyncTaskHandlerInterface = PelleNex.AsyncTaskHandlerInterface;


namespace DraviFen
{
    /// <summary>
    /// Newtonsoft honours DataContract in opt-in mode, so only DataMember properties are saved;
    /// PendingTaskCount, TaskProgress, TaskFailed, InitClientSucceed and RestoreItemList never
    /// reach the saved JSON.
    /// </summary>
    [DataContract(Namespace = "")]
    public class RestoreTask : AsyncTaskHandlerInterface
    {
        Guid mID;
        Guid mTID;
        string mName = "";

        string mDeviceId = "";
        
        string mSnapshotId = "";
        string mSnapshotname = "";
        bool mPaused = false;
        RestoreExistFileOption mRestoreOption = RestoreExistFileOption.overwrite;
        RestoreLocationType mLocationType = RestoreLocationType.downloads;
        string mOtherLocation = "";

        /// <summary>
        /// The saved phase picks where WorkerFunc starts: none, discovering and discover_failed run
        /// discovery first, while other phases go straight to processing the subtasks already in
        /// the store.
        /// </summary>
        RestoreTaskStaus mTaskStatus = RestoreTaskStaus.none;
        /// <summary>
        /// Starts true, so TaskFailed stays false until a worker fails client setup; it is not
        /// saved, so a reloaded task starts at true again.
        /// </summary>
        bool mInitClientSucceed = true;
        /// <summary>
        /// Grows by each batch that CommitPendingTasks hands to the store, and is the base that
        /// SyncWithDB counts from.
        /// </summary>
        protected int mTotalTaskCount;
        long mFailedCount;
        /// <summary>
        /// Raised once for each finished subtask in AddFinishedTask and overwritten by SyncWithDB;
        /// both writes happen under lock(this).
        /// </summary>
        protected long mProcessedCount;
        long mSkipCount;

        long mTotalSize;
        long mFileCount;
        /// <summary>
        /// Replaced wholesale by LoadRestoreItems; each entry names one file or folder to restore.
        /// </summary>
        List<RestoreItem> mRestoreItemList = new List<RestoreItem>();

        /// <summary>
        /// Shared by concurrent HandleSingleTask calls; every access locks the list object itself.
        /// </summary>
        List<GladBackupSubRunningTask> mRunningTasks = new List<GladBackupSubRunningTask>();
        /// <summary>
        /// Processing stops early once FailedCount goes above this value.
        /// </summary>
        long mMaxFailedTask = 1000;

        Thread mProcessWorker;
        BackupSyncSubTask mSubTaskMgr;
        BackupClientAPI mRestoreClient;

        TaskProcessAudit mTaskAudit;

        /// <summary>
        /// The short JSON keys are the saved format, so renaming one makes previously saved tasks
        /// lose that value on load.
        /// </summary>
        [DataMember, JsonProperty("sn")]
        public string SetName { get => mName; set => mName = value; }
        [DataMember, JsonProperty("si")]
        public Guid SetId { get => mID; set => mID = value; }
        [DataMember, JsonProperty("ti")]
        public Guid TaskId { get => mTID; set => mTID = value; }
        [DataMember, JsonProperty("did")]
        public string DeviceId { get => mDeviceId; set => mDeviceId = value; }
        [DataMember, JsonProperty("snid")]
        public string SnapshotId { get => mSnapshotId; set => mSnapshotId = value; }
        [DataMember, JsonProperty("ssn")]
        public string Snapshotname { get => mSnapshotname; set => mSnapshotname = value; }
        [DataMember, JsonProperty("pau")]
        public bool Paused { get => mPaused; set => mPaused = value; }
        [DataMember, JsonProperty("ro")]
        public RestoreExistFileOption RestoreOption { get => mRestoreOption; set => mRestoreOption = value; }
        [DataMember, JsonProperty("lt")]
        public RestoreLocationType LocationType { get => mLocationType; set => mLocationType = value; }
        [DataMember, JsonProperty("ol")]
        public string OtherLocation { get => mOtherLocation; set => mOtherLocation = value; }

        [DataMember, JsonProperty("tst")]
        public RestoreTaskStaus TaskStatus { get => mTaskStatus; set => mTaskStatus = value; }
        [DataMember, JsonProperty("ttc")]
        public int TotalTaskCount { get => mTotalTaskCount; set => mTotalTaskCount = value; }

        [DataMember, JsonProperty("fac")]
        public long FailedCount { get => mFailedCount; set => mFailedCount = value; }
        [DataMember, JsonProperty("pc")]
        public long ProcessedCount { get => mProcessedCount; set => mProcessedCount = value; }
        /// <summary>
        /// Treats -1 in either counter as unknown and reports 0; with 50 total and 20 processed it
        /// reports 30.
        /// </summary>
        public long PendingTaskCount
        {
            get
            {
                if (mTotalTaskCount == -1 || mProcessedCount == -1)
                {
                    return 0;
                }
                else
                {
                    return mTotalTaskCount - mProcessedCount;
                }
            }
        }
        [DataMember, JsonProperty("skc")]
        public long SkipCount { get => mSkipCount; set => mSkipCount = value; }
        [DataMember, JsonProperty("ts")]
        public long TotalSize { get => mTotalSize; set => mTotalSize = value; }
        [DataMember, JsonProperty("fc")]
        public long FileCount { get => mFileCount; set => mFileCount = value; }

        public bool InitClientSucceed { get => mInitClientSucceed; set => mInitClientSucceed = value; }

        /// <summary>
        /// Whole percentage of processed subtasks: 50 of 200 gives 25, and 250 of 200 is clamped to
        /// 100. A total of 0 returns 0 before the division.
        /// </summary>
        public long TaskProgress
        {
            get
            {
                long total = this.TotalTaskCount;
                long done = this.ProcessedCount;
                if (total == 0)
                {
                    return 0;
                }
                if (done > total)
                {
                    done = total;
                }
                return (int)(((double)done * 100) / total);
            }
            set
            {
            }
        }

        /// <summary>
        /// Retry only proceeds when this is true: client setup failed, or the saved phase is one of
        /// the two failure states.
        /// </summary>
        public bool TaskFailed
        {
            get
            {
                if (!InitClientSucceed)
                {
                    return true;
                }
                if (this.TaskStatus == RestoreTaskStaus.discover_failed)
                {
                    return true;
                }
                if (this.TaskStatus == RestoreTaskStaus.process_failed)
                {
                    return true;
                }
                return false;
            }
        }
        public List<RestoreItem> RestoreItemList => mRestoreItemList;

        /// <summary>
        /// Each new object gets a fresh TaskId; when Newtonsoft loads a saved task it sets the "ti"
        /// value after this runs, so the stored id wins.
        /// </summary>
        public RestoreTask()
        {
            TaskId = System.Guid.NewGuid();
        }

        /// <summary>
        /// Must run before Start, because discovery walks only the items loaded here.
        /// </summary>
        public void Initialize()
        {
            LoadRestoreItems();
        }

        public bool DeleteSubTask(long Index)
        {
            return mSubTaskMgr.DeleteSubTask(Index);
        }
        /// <summary>
        /// Removes every item's own record first, then the task record stored under the
        /// "restore_task" category.
        /// </summary>
        public bool Delete(bool forcesync = false)
        {
            foreach (RestoreItem ri in mRestoreItemList)
            {
                ri.Delete();
            }
            return CSSettings.DeleteCloudUserSetting(this.TaskId.ToString(), "restore_task", forcesync);
        }

        public void PauseRestore()
        {
            this.Paused = true;
        }
        /// <summary>
        /// Clears the pause flag and calls Retry, which starts a worker only when TaskFailed is
        /// true and no earlier worker is still alive; the Result is dropped.
        /// </summary>
        public void PesumeRestore()
        {
            this.Paused = false;
            Retry();
        }
        /// <summary>
        /// Saves each item and then the task itself, passing the same sync flag to both.
        /// </summary>
        public bool Save(bool ForceSyncCloud)
        {
            foreach (RestoreItem ri in mRestoreItemList)
            {
                ri.Save(ForceSyncCloud);
            }
            return SaveTask(ForceSyncCloud);
        }
        public bool SaveTask(bool ForceSyncCloud)
        {
            string val = GetString();
            return CSSettings.AddOrUpdateCloudUserSetting(TaskId.ToString(), val, "restore_task", ForceSyncCloud);
        }
        /// <summary>
        /// The store keys items as "restore_item-" plus the TaskId. An entry that fails to parse is
        /// traced and skipped, so one bad record does not block the others; each loaded item gets
        /// the task id back as mRTaskId.
        /// </summary>
        public void LoadRestoreItems()
        {
            List<NamedValue> val = CSSettings.GetUserSettings("restore_item-" + TaskId.ToString());
            
            mRestoreItemList = new List<RestoreItem>();
            if (val == null || val.Count == 0)
            {
                GTrace.TraceI("[restore][rt]load, no restore items:" + TaskId.ToString());
                return;
            }
            foreach (NamedValue nv in val)
            {
                try
                {
                    RestoreItem si = RestoreItem.FromString<RestoreItem>(nv.Value);
                    si.mRTaskId = TaskId.ToString();
                    mRestoreItemList.Add(si);
                }
                catch (Exception e)
                {
                    GTrace.TraceI("[restore][rt]load, ex:" + e.ToString());
                    continue;
                }
            }
            GTrace.TraceI("[restore][rt]load:"+this.SetName+","+this.Snapshotname+"," + mRestoreItemList.Count.ToString());
        }

        /// <summary>
        /// DefaultValueHandling.Ignore leaves out false, 0, null, empty Guid and zero enum values,
        /// so on load those members keep their field initializers. A result longer than 5000
        /// characters is compressed and marked with a "GZIP" prefix.
        /// </summary>
        public string GetString()
        {
            string val = Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings()
            {
                DefaultValueHandling = DefaultValueHandling.Ignore
            });
            if (val.Length > 5000)
            {
                val = "GZIP" + StringCompressor.ZipToString(val);
            }
            return val;
        }
        /// <summary>
        /// A plain JSON object starts with "{" and never with "GZIP", so only compressed text takes
        /// the branch that strips the 4-character prefix and unzips.
        /// </summary>
        public static T FromString<T>(string s)
        {
            if (s.StartsWith("GZIP"))
            {
                s = StringCompressor.UnzipFromString(s.Substring(4));
            }
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(s);
        }

        public List<SubTask> GetDisplayPendingSubTasks(string Status,long MaxCount)
        {
            return mSubTaskMgr.GetDisplaySubTasks(Status, MaxCount);
        }
        public long GetSubTaskCountByStatus(string Status)
        {
            return mSubTaskMgr.GetSubTaskCountByStatus(Status);
        }
        public List<TaskProcessAuditEntrty> GetAuditTrace(long TraceTimeTick, int MaxEntry)
        {
            return mTaskAudit.GetAuditTrace(TraceTimeTick, MaxEntry);
        }

        /// <summary>
        /// The audit log is created before anything else so that later warnings and errors reach
        /// it. A task that is already completed returns before the store and client exist, which
        /// leaves mSubTaskMgr and mRestoreClient null.
        /// </summary>
        public void Start()
        {
            AuditI("start", this.SetName + "," + this.Snapshotname);
            mTaskAudit = new TaskProcessAudit(TaskId.ToString());
            mTaskAudit.Initialize();

            if (TaskStatus == RestoreTaskStaus.completed)
            {
                AuditI("Completed", this.SetName + "," + this.Snapshotname);
                return;
            }
            mSubTaskMgr  = new BackupSyncSubTask(TaskId.ToString());
            mSubTaskMgr.Initialize();

            // The client is only constructed here; WorkerFunc's InitializeClient makes the network
            // setup calls.
            mRestoreClient = new BackupClientAPI(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, DeviceId, SetId.ToString(), SetName);

            ThreadStart ts = new ThreadStart(this.WorkerFunc);
            mProcessWorker = new Thread(ts);
            mProcessWorker.Start();
        }

        /// <summary>
        /// Returns a Result that reports success only when a new worker thread started.
        /// discover_failed clears stored and pending subtasks and resets counters so discovery
        /// starts over, while process_failed resumes processing. A client setup failure alone keeps
        /// the saved phase.
        /// </summary>
        public Result Retry()
        {
            Result rt = new Result();
            AuditI("Retry", SetName + "," + Snapshotname + "," + this.TaskStatus.ToString());
            if (this.TaskFailed == false)
            {
                AuditE("Retry", SetName + "," + Snapshotname + ", bad status:" + this.TaskStatus.ToString());
                rt.Reason = "Bad state";
                return rt;
            }            
            
            if (this.TaskStatus == RestoreTaskStaus.discover_failed)
            {
                mSubTaskMgr.ResetSubtasks();
                lock (this.mPendingSubtaskLock)
                {
                    this.mSubTasks.Clear();
                }
                TotalTaskCount = 0;
                FailedCount = 0;
                SkipCount = 0;
                ProcessedCount = 0;
                TaskStatus = RestoreTaskStaus.discovering;
            }
            else if (TaskStatus == RestoreTaskStaus.process_failed)
            {
                TaskStatus = RestoreTaskStaus.processing;
            }
            else if (!InitClientSucceed)
            {
                // A client init failure keeps the saved phase, and the worker resumes from it.
            }
            else
            {
                AuditE("Retry", SetName + "," + Snapshotname + ", bad status:" + this.TaskStatus.ToString());
                rt.Reason = "Bad state";
                return rt;
            }
            // The new phase is saved before the thread starts, so a reload during the run still
            // sees it.
            this.SaveTask(false);
            try
            {
                // A worker that is still alive makes Retry refuse; a finished thread is dropped
                // and replaced.
                if (mProcessWorker != null)
                {
                    if (mProcessWorker.IsAlive)
                    {
                        AuditE("Retry", SetName + "," + Snapshotname + ",still processing:" + this.TaskStatus.ToString());
                        rt.Reason = "Still processing";
                        return rt;
                    }
                    else
                    {
                        mProcessWorker = null;
                    }
                }
                ThreadStart ts = new ThreadStart(this.WorkerFunc);
                mProcessWorker = new Thread(ts);
                mProcessWorker.Start();
                rt.Success = true;
            }
            catch (System.Exception)
            {
            }
            return rt;
        }
        /// <summary>
        /// The status changes at the end are saved with a forced sync; a client setup failure
        /// returns without changing or saving TaskStatus.
        /// </summary>
        private void WorkerFunc()
        {
            //1. Initialize ClientAPI
            if (!InitializeClient())
            {
                AuditE("Worker", SetName + "," + Snapshotname + ", storage client failed to initilaize");
                mInitClientSucceed = false;
                return;
            }
            mInitClientSucceed = true;
            if (TaskStatus == RestoreTaskStaus.none || this.TaskStatus == RestoreTaskStaus.discovering || TaskStatus == RestoreTaskStaus.discover_failed)
            {
                if (DiscoverFilesToRestore() == false)
                {
                    AuditE("Discover", SetName + "," + Snapshotname + ", failed to discover");
                    this.TaskStatus = RestoreTaskStaus.discover_failed;
                    this.SaveTask(true);
                    return;
                }
            }
            // Discovery success falls through to processing in the same run, and processing's
            // result alone decides between completed and process_failed.
            if (ProcessRestoreTasks() == false)
            {
                this.TaskStatus = RestoreTaskStaus.process_failed;
            }
            else
            {
                this.TaskStatus = RestoreTaskStaus.completed;
            }
            this.SaveTask(true);
        }

        /// <summary>
        /// Any item that fails aborts discovery and returns false. Batches already committed stay
        /// in the store, and Retry's discover_failed branch resets them. The final
        /// CommitPendingTasks flushes the last batch of fewer than 100.
        /// </summary>
        private bool DiscoverFilesToRestore()
        {
            TaskStatus = RestoreTaskStaus.discovering;
            
            foreach (RestoreItem ri in mRestoreItemList)
            {
                string localrel = GetRestoreItemLocalRoot(ri);
                if (string.IsNullOrEmpty(localrel))
                {
                    AuditE("Discover", "[item][folder]" + ri.ItemPath + ", invalid local path");
                    return false;
                }
                // A file item's local root is the destination path of the file itself, and it gets
                // one subtask with an empty timestamp, so RestoreFile leaves that file's
                // modification time alone.
                if (!ri.IsFolder)
                {
                    AuditI("Discover", "[item][file]" + ri.ItemPath + "," + localrel);
                    LocalOSFileSys.EnsureLocalDirExists(localrel, true);
                    AddSubTask("restorefile", ri.ItemPath, localrel, "");
                }
                else
                {
                    if (!RestoreItemRecur(ri, ri.ItemPath, GetRestoreItemLocalRoot(ri)))
                    {
                        AuditE("Discover", "[item][folder]" + ri.ItemPath + "," + localrel);
                        return false;
                    }
                }
            }
            CommitPendingTasks();
            return true;
        }
        /// <summary>
        /// Depth-first walk of one snapshot folder. Cloud paths are joined with "/", while local
        /// paths use Path.Combine; for example, CloudRel "docs" and key "a.txt" give "docs/a.txt"
        /// and LocalRel plus "a.txt". An excluded folder returns true so that its siblings are
        /// still walked.
        /// </summary>
        private bool RestoreItemRecur(RestoreItem ri, string CloudRel,string LocalRel)
        {
            if (string.IsNullOrEmpty(LocalRel))
            {
                AuditE("Discover", "[item][baddest]"+ri.ItemPath+","+ri.IsFolder+","+CloudRel+","+LocalRel);
                return false;
            }
            if (ri.IsExcluded(CloudRel))
            {
                AuditW("Discover", "[item][excluded]" + ri.ItemPath + "," + ri.IsFolder+"," + CloudRel + "," + LocalRel);
                return true;
            }
            AuditI("Discover", "[item]" + ri.ItemPath + "," + ri.IsFolder + "," + CloudRel + "," + LocalRel);
            LocalOSFileSys.EnsureLocalDirExists(LocalRel, false);

            // A null result and an unsuccessful result are both treated as a failed listing, which
            // fails the whole item.
            DirResult dr = mRestoreClient.ListSnapshotDir(CloudRel, SnapshotId, null, 0, false);
            if (dr == null)
            {
                AuditE("Discover", "[item][dir]failed:" + ri.ItemPath + "," + ri.IsFolder + "," + CloudRel + "," + LocalRel);
                return false;
            }
            if (!dr.Success)
            {
                AuditE("Discover", "[item][dir]failed:" + ri.ItemPath + "," + ri.IsFolder + "," + CloudRel + "," + LocalRel +","+dr.Reason);
                return false;
            }
            foreach (FileNode ff in dr.Contents)
            {
                string fromrel = CloudRel + "/" + ff.Key;
                string torel = System.IO.Path.Combine(LocalRel, ff.Key);
                // Skips entries whose key would leave LocalRel, such as a key containing ".." or a
                // rooted key, because Path.Combine returns a rooted second argument unchanged.
                if (!IsPathUnderFolder(LocalRel, torel))
                {
                    AuditW("Discover", "[item][badname]" + ri.ItemPath + "," + ri.IsFolder + "," + fromrel + "," + torel);
                    continue;
                }
                if (ff.IsFolder)
                {
                    if (!RestoreItemRecur(ri, fromrel, torel))
                    {
                        AuditE("Discover", "[item]failed:" + ri.ItemPath + "," + ri.IsFolder + "," + fromrel + "," + torel);
                        return false;
                    }
                }
                else
                {
                    // Folders are checked for exclusion on entry to the recursion, and files are
                    // checked here one by one.
                    if (ri.IsExcluded(fromrel))
                    {
                        AuditW("Discover", "[item][excluded]" + ri.ItemPath + "," + ri.IsFolder + "," + fromrel + "," + torel);
                        continue;
                    }
                    AddSubTask("restorefile", fromrel, torel, ff.LastModified);
                }
            }
            return true;
        }

        /// <summary>
        /// Both paths are made absolute, and the parent gets exactly one trailing separator, so
        /// "C:\r" does not match "C:\rx\f" but does match "C:\r\f". The child must be strictly
        /// longer, so the folder itself fails. The comparison ignores case, and any path that
        /// GetFullPath rejects counts as outside.
        /// </summary>
        private static bool IsPathUnderFolder(string Folder, string ChildPath)
        {
            try
            {
                string parent = Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string child = Path.GetFullPath(ChildPath);
                return child.Length > parent.Length && child.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The final result depends only on the store's count after the run, where zero means
        /// success. ProcessedCount is synced from the store before and after the run.
        /// </summary>
        private bool ProcessRestoreTasks()
        {
            TaskStatus = RestoreTaskStaus.processing;
            long total = 0;
            long done = 0;
            this.FailedCount = 0;
            long ValidCount = mSubTaskMgr.GetSubTaskCount();
            mSubTaskMgr.GetNonPeningTaskStat(out total, out total, out done);
            this.SyncWithDB(ValidCount, done);
            InternalProcessSubTasks();
            // Waits until every scheduled download has finished, so the flush below sees all
            // finished subtasks.
            if (mAsyncHandler != null)
            {
                mAsyncHandler.WaitAllDone();
            }
            // Writes the last buffered subtasks (fewer than 10) under the same lock
            // AddFinishedTask uses, then starts a fresh buffer.
            lock (this.mSubtaskLock)
            {
                if (this.mFinishSubTasks != null && this.mFinishSubTasks.Count > 0)
                {
                    this.mSubTaskMgr.UpdateSubtaskStatus(this.mFinishSubTasks);
                }
                this.mFinishSubTasks = new  List<GladSubtask> ();
            }
            ValidCount = mSubTaskMgr.GetSubTaskCount();
            mSubTaskMgr.GetNonPeningTaskStat(out total, out total, out done);
            this.SyncWithDB(ValidCount, done);
            if (ValidCount != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the store's counts, calls RestartTask and zeroes FailedCount and SkipCount, then
        /// runs pending subtasks in id windows. Each non-empty window is followed by a Save(false)
        /// checkpoint. The method returns false on pause, on a failed query, on more than
        /// mMaxFailedTask failures, or if any subtask failed.
        /// </summary>
        protected bool InternalProcessSubTasks()
        {
            long pending = 0;
            long running = 0;
            long failed = 0;
            long completed = 0;
            long finalProcessed = 0;
            long finalTotalTask = 0;
            this.mSubTaskMgr.GetTaskStat(SubtaskStatus.pending.ToString(), out pending, out running, out failed);

            mSubTaskMgr.GetNonPeningTaskStat(out finalTotalTask, out finalTotalTask, out finalProcessed);
            mSubTaskMgr.RestartTask();
            this.FailedCount = 0;
            this.SkipCount = 0;

            AuditI("Taskstate", pending.ToString() + "," + running.ToString() + "," + failed.ToString() + "," + completed.ToString() + "," + finalTotalTask.ToString() + "," + finalProcessed.ToString());

            long minId = pending;

            if (failed == 0)
            {
                if (finalProcessed == 0)
                {
                    return true;
                }
                else
                {
                    mSubTaskMgr.RestartTask();
                    this.mSubTaskMgr.GetTaskStat(SubtaskStatus.pending.ToString(), out pending, out running, out failed);
                    mSubTaskMgr.GetNonPeningTaskStat(out finalTotalTask, out finalTotalTask, out finalProcessed);
                    // Recomputes ProcessedCount from the recounted figures and copies
                    // finalProcessed into FailedCount.
                    SyncWithDB(failed + finalProcessed, finalProcessed);
                    this.SkipCount = 0;
                    this.FailedCount = (int)finalProcessed;

                    AuditI("taskstate", "after restart:" + pending.ToString() + "," + running.ToString() + "," + failed.ToString() + "," + completed.ToString() + "," + finalTotalTask.ToString() + "," + finalProcessed.ToString());
                    if (failed == 0)
                    {
                        return false;
                    }
                }
            }

            List<GladSubtask> cs =null;
            // One query covers the whole range from minId up to finalTotalTask before the windowed
            // loop starts.
            if (minId < finalTotalTask)
            {
                cs = mSubTaskMgr.GetSubTasks(SubtaskStatus.pending.ToString(), minId, finalTotalTask);
                if (cs == null)
                {
                    this.AuditE("Process", "failed to enumerate subtasks:" + minId.ToString() + "," + finalTotalTask.ToString());
                    return false;
                }
                ProcessSubtasks(cs);
                if (FailedCount > mMaxFailedTask)
                {
                    this.AuditE("Process", "too many failed task:" + FailedCount.ToString() + "," + mMaxFailedTask.ToString());
                    return false;
                }
                minId = finalTotalTask;
            }
            // The window size adapts between queries. An empty window doubles it (10 to 20 to 40),
            // and a window less than half full halves it but never below 10; for example, 3
            // results from a window of 10 halve it to 5, which is raised back to 10.
            int MinGetCount = 10;
            long maxId;
            while (minId < running + 1)
            {
                // The pause flag is checked before each window, so a pause takes effect at the
                // next query.
                if (this.Paused)
                {
                    AuditW("Process", "task paused:" + minId.ToString());
                    return false;
                }
                maxId = minId + MinGetCount;
                AuditI("Process", "query:" + minId.ToString() + " - " + maxId);

                cs = mSubTaskMgr.GetSubTasks(SubtaskStatus.pending.ToString(), minId, maxId);
                if (cs == null)
                {
                    this.AuditE("Process", "failed to enumerate subtasks:" + minId.ToString() + "," + maxId.ToString());
                    return false;
                }
                if (cs.Count == 0)
                {
                    MinGetCount *= 2;
                }
                else
                {
                    if (cs.Count < MinGetCount / 2)
                    {
                        MinGetCount /= 2;
                    }
                    if (MinGetCount < 10)
                    {
                        MinGetCount = 10;
                    }
                    ProcessSubtasks(cs);
                    this.Save(false);
                    if (FailedCount > mMaxFailedTask)
                    {
                        return false;
                    }
                }
                minId = maxId;
            }
            if (FailedCount != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The whole batch is marked running in the store with one update before any of it is
        /// scheduled. The async handler is created on first use and reused for later batches. A
        /// pause stops scheduling the rest of the batch.
        /// </summary>
        private void ProcessSubtasks(List<GladSubtask> subtasks)
        {
            AuditI("Process", "Batch size:" + subtasks.Count);
            if (subtasks.Count != 0)
            {
                foreach (GladSubtask gt in subtasks)
                {
                    gt.Status = SubtaskStatus.running.ToString();
                }
                mSubTaskMgr.UpdateSubtaskStatus(subtasks);
            }
            AuditI("Process", "after mark running:" + subtasks.Count);

            foreach (GladSubtask gt in subtasks)
            {
                GladBackupSubRunningTask rt = new GladBackupSubRunningTask(gt);
                if (Paused)
                {
                    return;
                }
                rt.TaskId = SetId.ToString();

                AuditI("Proces", SetName + ", " + rt.TaskName + ", " + rt.TaskPara1 + ", " + rt.TaskPara2 + ", " + rt.TaskPara3);                
                if (mAsyncHandler == null)
                {
                    mAsyncHandler = new AsyncTaskHandler(this);
                }
                mAsyncHandler.ScheduleTask(rt);
            }
        }

        /// <summary>
        /// Can run for several subtasks at once, so it touches shared state only through the locked
        /// helpers. The task is listed as running for the length of the download, and its status is
        /// set before AddFinishedTask counts it.
        /// </summary>
        public void HandleSingleTask(GladBackupSubRunningTask gt)
        {
            gt.TotalSize = 0;
            gt.ProgressSize = 0;
            AddRunningTask(gt);
            if (!RestoreFile(gt))
            {
                gt.Status = SubtaskStatus.failed.ToString();
            }
            else
            {
                // ProgressSize was reset to 0 above, so the size added is whatever the download
                // recorded on gt.
                OnSingleFileRestored(gt.ProgressSize);
                gt.Status = SubtaskStatus.completed.ToString();
            }
            RemoveRunningTask(gt);
            AddFinishedTask(gt.SubTask);
        }
        /// <summary>
        /// TaskPara1 is the cloud path, TaskPara2 the local destination and TaskPara3 the
        /// modification time text. A file skipped because it already exists returns true and so
        /// counts as completed.
        /// </summary>
        private bool RestoreFile(GladBackupSubRunningTask gt)
        {
            string localpath = GetRestoreFileDstPath(gt.TaskPara2);
            if (string.IsNullOrEmpty(localpath))
            {
                AuditW("file", "[skipexist]"+gt.TaskPara1+"===>"+gt.TaskPara2);
                return true;
            }
            AuditI("file", gt.TaskPara1 + "===>" + localpath);
            user.Result rt = mRestoreClient.DownloadFileFromCloud(gt, gt.TaskPara1, localpath, SnapshotId);
            if (rt == null)
            {
                AuditE("file", "failed:" + gt.TaskPara1 + "===>" + localpath);
                return false;
            }
            if (!rt.Success)
            {
                AuditE("file", "failed:" + gt.TaskPara1 + "===>" + localpath + "," + rt.Reason);
                return false;
            }

            // A bad timestamp or a failed time update is ignored; the file stays restored and the
            // task still succeeds.
            if (!string.IsNullOrEmpty(gt.TaskPara3))
            {
                try
                {
                    DateTime dt = DateTime.Parse(gt.TaskPara3);
                    System.IO.File.SetLastWriteTime(localpath, dt);
                }
                catch (System.Exception)
                {
                    
                }
            }
            return true;
        }

        /// <summary>
        /// Finished subtasks are buffered. When the buffer reaches 10, it is swapped for a new list
        /// under the lock and written to the store outside the lock, so other threads are not held
        /// up by the store write. For example, 25 finishes give two writes of 10 and leave 5 for
        /// ProcessRestoreTasks to flush.
        /// </summary>
        public void AddFinishedTask(GladSubtask gt)
        {
            if (gt.Status == SubtaskStatus.failed.ToString())
            {
                OnSingleTaskFailed();
            }
            else if (gt.Status == SubtaskStatus.skipped.ToString())
            {
                OnSingleTaskSkipped();
            }
            List<GladSubtask> taskstoupdate = null;
            lock (this.mSubtaskLock)
            {
                mFinishSubTasks.Add(gt);
                if (mFinishSubTasks.Count >= 10)
                {
                    taskstoupdate = mFinishSubTasks;
                    mFinishSubTasks = new List<GladSubtask>();
                }
            }
            if (taskstoupdate != null)
            {
                mSubTaskMgr.UpdateSubtaskStatus(taskstoupdate);
            }
            lock (this)
            {
                this.mProcessedCount++;
            }
        }

        public virtual void AddRunningTask(GladBackupSubRunningTask st)
        {
            lock (mRunningTasks)
            {
                mRunningTasks.Add(st);
            }
        }
        public virtual void RemoveRunningTask(GladBackupSubRunningTask st)
        {
            lock (mRunningTasks)
            {
                mRunningTasks.Remove(st);
            }
        }
        /// <summary>
        /// Returns a copy made under the lock, so callers can walk it while downloads add and
        /// remove entries.
        /// </summary>
        public List<GladBackupSubRunningTask> GetRunningTasks()
        {
            List<GladBackupSubRunningTask> mtasks = new List<GladBackupSubRunningTask>();
            lock (mRunningTasks)
            {
                foreach (GladBackupSubRunningTask gt in mRunningTasks)
                {
                    mtasks.Add(gt);
                }
            }
            return mtasks;
        }
        /// <summary>
        /// Desktop and downloads build a path under that folder from the trimmed ItemPath. Original
        /// uses the item's OriginalPath, and other sends every item to the same OtherLocation. If
        /// building the path throws, the ItemPath set at the start is returned, and an empty result
        /// makes discovery fail.
        /// </summary>
        private string GetRestoreItemLocalRoot(RestoreItem ri)
        {
            string lroot = ri.ItemPath;
            try
            {
                switch (this.LocationType)
                {
                    case RestoreLocationType.desktop:
                        lroot = LocalOSFileSys.BuildLocalPath(LocalOSFileSys.DesktopFolder, ri.ItemPath.Trim(), true, false);
                        break;
                    case RestoreLocationType.downloads:
                        lroot = LocalOSFileSys.BuildLocalPath(LocalOSFileSys.DownloadFolder, ri.ItemPath.Trim(), true, false);
                        break;
                    case RestoreLocationType.original:
                        lroot = ri.OriginalPath;
                        break;
                    case RestoreLocationType.other:
                        lroot = this.OtherLocation;
                        break;
                }
            }catch(System.Exception e)
            {
                GTrace.TraceException("[restore][Localroot]" + ri.ItemPath, e);
            }
            GTrace.TraceI("[restore][Localroot]" + ri.ItemPath + "," + lroot);
            return lroot;
        }
        /// <summary>
        /// A missing file keeps its path. For an existing file, skip returns null, which
        /// RestoreFile treats as done; rename_new returns another name from GetDupFileName;
        /// rename_old renames the existing file away and reuses the path. Any other option
        /// overwrites.
        /// </summary>
        private string GetRestoreFileDstPath(string LocalPath)
        {
            if (!LocalOSFileSys.FileExists(LocalPath))
            {
                return LocalPath;
            }
            switch (this.RestoreOption)
            {
                case RestoreExistFileOption.skip:
                    return null;
                case RestoreExistFileOption.overwrite:
                    return LocalPath;
                case RestoreExistFileOption.rename_new:
                    return LocalOSFileSys.GetDupFileName(LocalPath);
                case RestoreExistFileOption.rename_old:
                    LocalOSFileSys.RenameToDupfile(LocalPath);
                    return LocalPath;
            }
            return LocalPath;
        }

        /// <summary>
        /// Ids come from a counter that starts at 1 and is not saved, so each new instance numbers
        /// its subtasks from 1 again. Reaching 100 pending subtasks flushes them to the store.
        /// </summary>
        protected void AddSubTask(string TaskName, string TaskPara1, string TaskPara2, string TaskPara3)
        {
            GladSubtask sub_task = new GladSubtask();

            sub_task.TaskId = this.SetId.ToString();
            sub_task.SubtaskId = mCurrentSubtaskid++;
            sub_task.TaskName = TaskName;
            sub_task.TaskPara1 = TaskPara1;
            sub_task.TaskPara2 = TaskPara2;
            sub_task.TaskPara3 = TaskPara3;
            lock (this.mPendingSubtaskLock)
            {
                this.mSubTasks.Add(sub_task);
            }
            if (this.mSubTasks.Count >= 100)
            {
                this.CommitPendingTasks();
            }
        }
        /// <summary>
        /// Adds the batch size to TotalTaskCount, hands the batch to the store, clears it and saves
        /// the task, so the saved total tracks what the store holds. For example, 250 files give
        /// commits of 100, 100 and 50 and a total of 250.
        /// </summary>
        private void CommitPendingTasks()
        {
            lock (this.mPendingSubtaskLock)
            {
                foreach (GladSubtask gt in mSubTasks)
                {
                    GTrace.TraceI("[restore][commit][" + this.SetName+ "]Add:" + gt.TaskName + "," + gt.TaskPara1 + "," + gt.TaskPara2);
                }
                this.TotalTaskCount += this.mSubTasks.Count;
                this.mSubTaskMgr.AddSubTasks(this.mSubTasks);
                this.mSubTasks.Clear();
                this.SaveTask(false);
                GTrace.TraceI("[bss][restore][" + this.SetName + "]*********************************************");
            }
        }

        /// <summary>
        /// Makes up to 6 attempts and sleeps 5 seconds after each failure, the last one included,
        /// so a total failure takes at least 30 seconds plus the calls themselves.
        /// </summary>
        private bool InitializeClient()
        {
            //let's retry  a few times
            for (int i = 0; i <6;i++)
            {
                user.Result rt = mRestoreClient.Initialize();
                if (rt == null)
                {
                    GTrace.TraceI("[restore][clientinit]failed");
                }
                else if (!rt.Success)
                {
                    GTrace.TraceI("[restore][clientinit]failed:" + rt.Reason);
                }
                else
                {
                    return true;
                }
                try
                {
                    Thread.Sleep(5000);
                }catch(System.Exception)
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Derives progress from the store's figures: a TotalTaskCount of 250, a CurrentTotal of 40
        /// and a CurrentDone of 10 give a ProcessedCount of 220. It uses the same lock as the
        /// per-task counters.
        /// </summary>
        public void SyncWithDB(long CurrentTotal, long CurrentDone)
        {
            lock(this){
                GTrace.TraceI("[restore][syncwitdb]"+this.TotalTaskCount.ToString()+","+CurrentTotal.ToString()+","+CurrentDone.ToString());
                this.mProcessedCount = this.TotalTaskCount - CurrentTotal + CurrentDone;
            }
        }

        private long mCurrentSubtaskid = 1;
        /// <summary>
        /// Guards mSubTasks, the discovery batch not yet committed; mSubtaskLock guards
        /// mFinishSubTasks.
        /// </summary>
        private object mPendingSubtaskLock = new object();
        private object mSubtaskLock = new object();

        protected List<GladSubtask> mSubTasks = new List<GladSubtask>();
        protected List<GladSubtask> mFinishSubTasks = new List<GladSubtask>();
        
        /// <summary>
        /// Created on the first ProcessSubtasks call and reused for later runs on this object.
        /// </summary>
        AsyncTaskHandler mAsyncHandler;
        /// <summary>
        /// Writes only to the trace log, never to mTaskAudit.
        /// </summary>
        protected void AddProcessAudit(SeedDataAuditType type, string trace)
        {
            GTrace.TraceI("[restore][" + type.ToString() + "][" + this.SetName+ "]" + trace);
        }
        /// <summary>
        /// The failure, skip and restored-file counters share lock(this) with AddFinishedTask and
        /// SyncWithDB.
        /// </summary>
        public void OnSingleTaskFailed()
        {
            lock (this)
            {
                this.mFailedCount++;
            }
        }
        public void OnSingleTaskSkipped()
        {
            lock (this)
            {
                this.mSkipCount++;
            }
        }
        public void OnSingleFileRestored(long size)
        {
            lock (this)
            {
                this.mFileCount++;
                this.mTotalSize += size;
            }
        }

        /// <summary>
        /// Informational messages go only to the trace log; warnings and errors also go to
        /// mTaskAudit once Start has created it.
        /// </summary>
        private void AuditI(string Subject, string Trace)
        {
            GTrace.TraceI("[restore][" + Subject + "]" + Trace);
        }
        private void AuditW(string Subject, string Trace)
        {
            GTrace.TraceW("[restore][" + Subject + "]" + Trace);
            if (mTaskAudit != null)
            {
                mTaskAudit.AuditW(Subject, Trace);
            }
        }
        private void AuditE(string Subject, string Trace)
        {
            GTrace.TraceE("[restore][" + Subject + "]" + Trace);
            if (mTaskAudit != null)
            {
                mTaskAudit.AuditE(Subject, Trace);
            }
        }
    }
}
