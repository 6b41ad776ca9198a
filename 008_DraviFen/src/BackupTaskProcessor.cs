/*
 * Turns local file-system events into cloud backup subtasks and runs them on a worker thread.
 * OnChange sorts each watcher event, filters temporary and excluded names, and queues subtasks in
 * mSubTasks, often merging them with entries already queued. CommitPendingTasks moves that queue
 * into the persistent subtask store, mSubTaskMgr. InternalProcessSubTasks then drains the store in
 * windows of order numbers: uploads go to an async handler and every other operation runs inline.
 * WorkerFunc loops on a start event and the schedule and calls ProcessBackup, whose BackupHandler
 * picks seeding, re-seeding or snapshot work from BackupStatus. mSubTasks, mFinishSubTasks and the
 * run counters are shared across threads under separate locks.
 */
using PelleNex;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using user;
using AsyncTaskHandler = PelleNex.AsyncTaskHandler;
using AsyncTaskHandlerInterface = PelleNex.AsyncTaskHandlerInterface;

namespace DraviFen
{
    [DataContract(Namespace = "")]
    public partial class BackupTaskProcessor : BackupTaskProcessorBase, AsyncTaskHandlerInterface
    {
        /// <summary>
        /// Counts the files queued by the seeding scan. It is set to zero at the start of every
        /// seeding pass, so it only reflects the latest scan.
        /// </summary>
        private int mTotalFilesScaned = 0;
        private BackupSet mBackupSet;

        /// <summary>
        /// Guards mSubTasks, the in-memory queue of subtasks not yet committed to mSubTaskMgr.
        /// Every merge method scans and rewrites that queue while holding this lock. C# locks are
        /// re-entrant, so AddSubTask and CommitPendingTasks can take it again from inside those
        /// methods.
        /// </summary>
        private object mPendingSubtaskLock = new object();
        /// <summary>
        /// Guards mFinishSubTasks and its flush to the store. Because of it, the batch swap in
        /// AddFinishedTask and the final flush in ProcessSubTasks cannot interleave and write the
        /// same finished subtask twice.
        /// </summary>
        private object mSubtaskLock = new object();

        /// <summary>
        /// Guards only the swap of the cached mSnapshots reference. EnumerateSnapshots hands out
        /// that same list object without copying it.
        /// </summary>
        private object mSnapshotsLock = new object();

        private BackupClientAPI mBackupClient;
        private BackupSyncSubTask mSubTaskMgr;
        /// <summary>
        /// Created lazily by ProcessSubtasks the first time an upload or restore-file subtask
        /// appears. ProcessSubTasks waits for it to finish only when it already exists.
        /// </summary>
        private AsyncTaskHandler mAsyncHandler;

        /// <summary>
        /// Source of SubtaskId for every subtask built by AddSubTask. It counts up from zero for
        /// each processor instance.
        /// </summary>
        private long mCurrentSubtaskid = 0;
        /// <summary>
        /// Pending queue of subtasks built from file events. AddFileUpdateTask and AddDeleteTask
        /// may replace it with a new filtered list, so always read it through the field while
        /// holding mPendingSubtaskLock.
        /// </summary>
        protected List<GladSubtask> mSubTasks = new List<GladSubtask>();
        /// <summary>
        /// Finished subtasks waiting to have their status written back. AddFinishedTask flushes
        /// them in groups of ten, and ProcessSubTasks flushes whatever is left at the end of each
        /// pass.
        /// </summary>
        protected List<GladSubtask> mFinishSubTasks = new List<GladSubtask>();

        /// <summary>
        /// Cached snapshot list. It stays null until the first successful enumeration and is
        /// replaced, never edited, on each refresh.
        /// </summary>
        public List<Snapshot> mSnapshots = null;
        /// <summary>
        /// An auto-reset event: a successful WaitOne consumes the signal. That is why WorkerFunc's
        /// inner loop sets it again before breaking out, so the outer loop still sees the request.
        /// </summary>
        private AutoResetEvent mStartEvent = new AutoResetEvent(false);
        /// <summary>
        /// End of the current schedule window. It is computed together with NextBackupStartTime by
        /// the Set…RunningTime methods.
        /// </summary>
        private DateTime mNextStopTime = DateTime.Now;

        private Thread mProcessThread;

        /// <summary>
        /// Snapshot name requested through TakeSnapshot. While it is set, DetectFullBackupSetting
        /// leaves FullBackup untouched and CreateSnapshot uses it instead of its own name.
        /// CreateSnapshot clears it when used, and RecordBackupRun clears it after every run.
        /// </summary>
        private string mNextsnapShotName = null;


        //runtime data
        private BackupTaskRun mCurrentTaskRun = null;
        /// <summary>
        /// The previous run, replaced in RecordBackupRun when the current run ends.
        /// </summary>
        private BackupTaskRun mLastTaskRun = null;

        /// <summary>
        /// Each flag comes from a setting that defaults to false. While a flag is false,
        /// IsExcludedExt drops the matching file types: .exe, .iso, backup archives in
        /// mBackupFilter, and VM files in mVMFilter.
        /// </summary>
        private bool mAllowBackupExes;
        private bool mAllowBackupIso;
        private bool mAllowBackupBackup;
        private bool mAllowBackupVM;

        /// <summary>
        /// Once CurrentTaskRun.FailedCount exceeds this value, InternalProcessSubTasks ends the
        /// pass early and returns false.
        /// </summary>
        private long mMaxFailedTask = 1000;
        /// <summary>
        /// LoadFilters fills dictionaries that are declared further down. This still works because
        /// C# runs every field initializer before any constructor body, whatever their order in the
        /// file.
        /// </summary>
        public BackupTaskProcessor(BackupSet bs)
        {
            mBackupSet = bs;
            LoadFilters();


        }

        /// <summary>
        /// Leaves mBackupSet null. SetName, SetId, TargetFolders and the schedule properties all
        /// dereference it, so a set must be assigned before use, as LoadCurrentProcessor does.
        /// </summary>
        public BackupTaskProcessor()
        {
            mBackupSet = null;
            LoadFilters();
        }

        /// <summary>
        /// Extension tables keyed by the extension with its leading dot. OrdinalIgnoreCase makes
        /// ".TMP" match ".tmp". Only ContainsKey is used, so the stored values never matter.
        /// </summary>
        private Dictionary<String, String> mExcludedFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<String, String> mVMFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<String, String> mBackupFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Exact file names without a path, compared ignoring case. Built-in entries are added
        /// first, then entries from the DisablePutList setting.
        /// </summary>
        private Dictionary<string, string> mDisableFileList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Prefix and suffix rules, stored lower-case because IsExcludedFile compares them against
        /// the lower-cased file name.
        /// </summary>
        private List<string> mDisablePre = new List<string>();
        private List<string> mDisableEnd = new List<string>();

        /// <summary>
        /// Base time for the continuous schedule. SetContinousRunningTime adds the backup interval
        /// to this value.
        /// </summary>
        private DateTime mLastCompleteTime = DateTime.Now;
        /// <summary>
        /// Gates ProcessInterBackupTasks against RealTimeSyncInterval. It is reset only by
        /// RecordBackupRun.
        /// </summary>
        private DateTime mLastRealSyncTime = DateTime.Now;
        /// <summary>
        /// Builds every exclusion table from built-in lists plus four settings. The built-in
        /// entries use Add, so a repeated key among them would throw; entries read from settings
        /// are checked with ContainsKey first. It runs once per constructor.
        /// </summary>
        private void LoadFilters()
        {
            mExcludedFilter.Add(@".xlk", @".xlk");
            mExcludedFilter.Add(@".SA~X", @".SA~X");
            mExcludedFilter.Add(@".lck", @".lck");
            mExcludedFilter.Add(@".sza~lock", @".sza~lock");
            mExcludedFilter.Add(@".open", @".open");
            mExcludedFilter.Add(@".pdnbak", @".pdnbak");
            mExcludedFilter.Add(@".crdownload", @".crdownload");
            mExcludedFilter.Add(@".pdnsave", @".pdnsave");
            mExcludedFilter.Add(@".dbl", @".dbl");
            mExcludedFilter.Add(@".$$", @".$$");
            mExcludedFilter.Add(@".tmp", @".tmp");
            mExcludedFilter.Add(@".partial", @".partial");
            mExcludedFilter.Add(@".ds$", @".ds$");
            mExcludedFilter.Add(@".s$$", @".s$$");
            mExcludedFilter.Add(@".laccdb", @".laccdb");
            mExcludedFilter.Add(@".idlk", @".idlk");
            mExcludedFilter.Add(@".vsdx", @".vsdx");
            mVMFilter.Add(@".hdd", @".hdd");
            mVMFilter.Add(@".hds", @".hds");
            mVMFilter.Add(@".pvm", @".pvm");
            mVMFilter.Add(@".pvs", @".pvs");
            mVMFilter.Add(@".vdi", @".vdi");
            mVMFilter.Add(@".vfd", @".vfd");
            mVMFilter.Add(@".vhd", @".vhd");
            mVMFilter.Add(@".vmc", @".vmc");
            mVMFilter.Add(@".vmdk", @".vmdk");
            mVMFilter.Add(@".vmem", @".vmem");
            mVMFilter.Add(@".vmsd", @".vmsd");
            mVMFilter.Add(@".vmsn", @".vmsn");
            mVMFilter.Add(@".vmss", @".vmss");
            mVMFilter.Add(@".vmtm", @".vmtm");
            mVMFilter.Add(@".vmwarevm", @".vmwarevm");
            mVMFilter.Add(@".vmx", @".vmx");
            mVMFilter.Add(@".vmxf", @".vmxf");
            mVMFilter.Add(@".vsv", @".vsv");
            mVMFilter.Add(@".nvram", @".nvram");
            mVMFilter.Add(@".vud", @".xva");
            mBackupFilter.Add(@".bck", @".bck");
            mBackupFilter.Add(@".bkf", @".bkf");
            mBackupFilter.Add(@".rbf", @".rbf");
            mBackupFilter.Add(@".tib", @".tib");

            // DropExcludeList holds bracketed entries. For example, "[.abc] [.xyz]" loses its '['
            // characters to become ".abc] .xyz]", and splitting on ']' and trimming gives ".abc"
            // and ".xyz"; the empty tail is skipped. A non-empty setting replaces the default .ldb
            // and .pst entries, so list them explicitly if they should stay excluded.
            string ExcludeList = WOSSettings.GetString(@"DropExcludeList");
            if (string.IsNullOrEmpty(ExcludeList))
            {
                if (!mExcludedFilter.ContainsKey(@".ldb"))
                {
                    mExcludedFilter.Add(@".ldb", @".ldb");
                }
                if (!mExcludedFilter.ContainsKey(@".pst"))
                {
                    mExcludedFilter.Add(@".pst", @".pst");
                }
            }
            else
            {
                ExcludeList = ExcludeList.Replace(@"[", @"");

                string[] filters = ExcludeList.Split(']');
                foreach (var f in filters)
                {
                    string s = f.Trim();
                    if (!string.IsNullOrEmpty(s))
                    {
                        if (!mExcludedFilter.ContainsKey(s))
                        {
                            mExcludedFilter.Add(s, s);
                        }
                    }
                }
            }

            mDisableFileList.Add("thumbs.db", "thumbs.db");
            mDisableFileList.Add("folder.gif", "folder.gif");
            mDisableFileList.Add("folder.jpg", "folder.jpg");
            mDisableFileList.Add("desktop.ini", "desktop.ini");
            // Colon-separated exact names. For example, "a.txt: b.log" adds "a.txt" and "b.log"
            // after trimming; blank items are skipped.
            string slist = WOSSettings.GetString(@"DisablePutList");

            if (!string.IsNullOrEmpty(slist))
            {
                string[] NameList = slist.Split(':');

                foreach (string s in NameList)
                {
                    string tmp = s.Trim();
                    if (!string.IsNullOrEmpty(tmp))
                    {
                        if (!mDisableFileList.ContainsKey(tmp))
                        {
                            try
                            {
                                mDisableFileList.Add(tmp, s);
                            }
                            catch (Exception ee)
                            { }

                        }



                    }
                }


            }

            // Prefix rules use the same colon format. Each entry is trimmed and lower-cased before
            // it is stored.
            string StrPre = WOSSettings.GetString(@"DisablePutListPre");

            if (!string.IsNullOrEmpty(StrPre))
            {
                string[] NameList = StrPre.Split(':');

                foreach (string s in NameList)
                {
                    string tmp = s.Trim();
                    if (!string.IsNullOrEmpty(tmp))
                    {
                        mDisablePre.Add(tmp.ToLower());

                    }
                }
            }

            // This reads the suffix setting key, so every entry here becomes a suffix rule.
            string StrEnd = WOSSettings.GetString(@"DisablePutListEnd");

            if (!string.IsNullOrEmpty(StrEnd))
            {
                string[] NameList = StrEnd.Split(':');

                foreach (string s in NameList)
                {
                    string tmp = s.Trim();
                    if (!string.IsNullOrEmpty(tmp))
                    {
                        mDisableEnd.Add(tmp.ToLower());

                    }
                }
            }

            // Every flag defaults to false, so executables, ISO images, backup archives and VM
            // files are left out unless a setting turns them on.
            mAllowBackupExes = WOSSettings.GetBoolean(@"AllowBackupExes", false);
            mAllowBackupIso = WOSSettings.GetBoolean("AllowBackupIso", false);
            mAllowBackupBackup = WOSSettings.GetBoolean("AllowBackupBackup", false);
            mAllowBackupVM = WOSSettings.GetBoolean("AllowBackupVM", false);
        }



        /// <summary>
        /// One scheduled or forced run. The full-backup check is skipped when FullBackup is already
        /// true, for example after TakeSnapshot(name, true). RecordBackupRun always runs
        /// afterwards, so every run, whether it succeeded, failed or returned null, becomes the
        /// last run.
        /// </summary>
        private void ProcessBackup()
        {
            CurrentTaskRun.StartProcess();
            InitializeBackupRunParameter();
            if (!mCurrentTaskRun.FullBackup)
            {
                DetectFullBackupSetting();
            }
            Result r = BackupHandler();
            RecordBackupRun(r);
        }

        /// <summary>
        /// Idle-time path taken by WorkerFunc when no run may start. It does nothing while the set
        /// is unconfigured or still seeding. Otherwise it commits queued events and, with real-time
        /// sync on, drains the subtask store between scheduled runs.
        /// </summary>
        private void ProcessInterBackupTasks()
        {
            if (BackupStatus == GladBackupStatus.GBST_NOT_CONFIGURED)
            {
                return;
            }
            if (BackupStatus == GladBackupStatus.seeding)
            {
                return;
            }

            if (BackupStatus == GladBackupStatus.seeding_completed)
            {
                return;
            }

            // The commit happens before the real-time checks, so queued events reach the store
            // even when real-time sync is off or paused.
            CommitPendingTasks();

            if (!RealTimeSync)
            {
                return;
            }

            // With an interval of 10 seconds and a last sync at time t, this returns until t plus
            // 10 s. mLastRealSyncTime changes only in RecordBackupRun, so once the interval has
            // passed, every idle pass processes subtasks.
            if (mLastRealSyncTime.AddSeconds(RealTimeSyncInterval) > DateTime.Now)
            {
                return;
            }
            // AddFinishedTask increments ChangesSinceLastSnapshot once per finished subtask. If
            // the value changed during the passes below, the processor state is saved.
            long originalchange = ChangesSinceLastSnapshot;

            if (IsTaskPaused())
            {
                return;
            }

            if (mCurrentTaskRun == null)
            {
                mCurrentTaskRun = new BackupTaskRun(mBackupSet);
            }
            BackupTaskStatus = GladBackupTaskStatus.GBTT_PROCESSING_TASKS;
            // At most three passes. ProcessSubTasks returns true only when the store reports no
            // subtasks left.
            for (int i1 = 0; i1 < 3; i1++)
            {
                if (ProcessSubTasks())
                {
                    break;
                }
            }


            if (originalchange != ChangesSinceLastSnapshot)
            {
                Save();
            }
            BackupTaskStatus = GladBackupTaskStatus.GBTT_PROCESSING_NONE;
        }
        /// <summary>
        /// Chooses the run's work from BackupStatus. Unconfigured or seeding sets scan everything
        /// and then process the queue. seeding_completed resumes processing without rescanning.
        /// Synced states either re-seed for a full backup or take a snapshot and sync. restore goes
        /// to ProcessRestoreTask. Any other status returns the empty Result.
        /// </summary>
        private Result BackupHandler()
        {

            Result ret = new Result();
            GTrace.TraceI("[Backup][BackupHandler]" + BackupStatus.ToString() + "," + SetName);
            switch (BackupStatus)
            {
                case GladBackupStatus.GBST_NOT_CONFIGURED:
                case GladBackupStatus.seeding:
                    // If the scan fails, the status stays seeding, so the next run starts the scan
                    // again from scratch.
                    ret = CreateInitilSeedingTask();
                    if (ret == null || !ret.Success)
                    {
                        return ret;
                    }

                    return ProcessSeedingTask();
                case GladBackupStatus.seeding_completed:
                    return ProcessSeedingTask();
                case GladBackupStatus.sync_completed:
                case GladBackupStatus.syncing:
                case GladBackupStatus.SNAPSHOT_CREATED:
                    // A full backup, requested by DetectFullBackupSetting or TakeSnapshot, replays
                    // the whole seeding: the store is reset, every target folder is rescanned and
                    // a "Full" snapshot follows.
                    if (mCurrentTaskRun.FullBackup)
                    {
                        //redo seeding
                        ret = CreateInitilSeedingTask();
                        if (ret == null || !ret.Success)
                        {
                            return ret;
                        }

                        return ProcessSeedingTask();
                    }
                    else
                    {
                        // CreateBackupSnapshot returns null when nothing changed since the last
                        // snapshot. In that case the run ends here, and RecordBackupRun receives
                        // the null result.
                        ret = CreateBackupSnapshot();
                        if (ret == null || !ret.Success)
                        {
                            return ret;
                        }
                        // CreateSnapshot has already cleared mNextsnapShotName by this point, so
                        // this returns unless BackupStatus is BACKUPING_DATA.
                        if (BackupStatus != GladBackupStatus.BACKUPING_DATA && string.IsNullOrEmpty(mNextsnapShotName))
                        {
                            //still in the syncup mode
                            return ret;
                        }

                        return ProcessSyncTask();
                    }

                case GladBackupStatus.BACKUPING_DATA:
                    return ProcessSyncTask();
                case GladBackupStatus.restore:
                    return ProcessRestoreTask();
            }
            return ret;
        }
        /// <summary>
        /// Sets the status and, except during a restore, saves both this processor and the current
        /// run. A crash after this call therefore resumes from the new status.
        /// </summary>
        private void UpdateTargetStatus(GladBackupStatus Status)
        {
            BackupStatus = Status;
            if (BackupStatus != GladBackupStatus.restore)
            {
                Save();
                CurrentTaskRun.SaveAsCurrentRun();
            }
        }
        private Result ProcessSyncTask()
        {
            return null;
        }
        /// <summary>
        /// A snapshot is taken only when ChangesSinceLastSnapshot is non-zero. The name is built
        /// from local time in the "u" pattern unless TakeSnapshot queued a name. A queued name
        /// waits for changes, and RecordBackupRun clears it either way.
        /// </summary>
        private Result CreateBackupSnapshot()
        {
            if (ChangesSinceLastSnapshot != 0)
            {
                GTrace.TraceI("[backup][cbs]changes:" + ChangesSinceLastSnapshot.ToString() + "," + SetName);
                return CreateSnapshot("Snapshot - " + DateTime.Now.ToString("u"));
            }
            GTrace.TraceI("[backup][cbs]no chnage," + SetName);

            return null;
        }

        /// <summary>
        /// Ends the run with r, which may be null, and saves it as the last run. It then starts a
        /// fresh current run, restarts the real-time sync interval and drops any unused snapshot
        /// name.
        /// </summary>
        private void RecordBackupRun(Result r)
        {
            CurrentTaskRun.EndProcess(r);
            EnforceRetentionPolicy();

            mLastTaskRun = mCurrentTaskRun;
            mLastTaskRun.SaveAsLastRun();
            mCurrentTaskRun = new BackupTaskRun(mBackupSet);
            mCurrentTaskRun.BackupTaskStatus = GladBackupTaskStatus.GBTT_PROCESSING_NONE;
            mLastRealSyncTime = DateTime.Now;
            mNextsnapShotName = null;
        }

        private void EnforceRetentionPolicy()
        {
        }
        /// <summary>
        /// Does nothing when FullBackupDays is 0 or a named snapshot is pending. Example: with
        /// FullBackupDays 7 and the last full backup 8.5 days ago, 8.5 &gt; 7 sets FullBackup to
        /// true. At exactly 7.0 days it stays false, because the test is strictly greater.
        /// </summary>
        private void DetectFullBackupSetting()
        {
            if (FullBackupDays == 0 || !string.IsNullOrEmpty(mNextsnapShotName))
            {
                return;
            }

            if ((DateTime.Now - LastFullBackupTime).TotalDays > FullBackupDays)
            {
                mCurrentTaskRun.FullBackup = true;
                System.Diagnostics.Trace.WriteLine($"[cshell][Backup] mCurrentTaskRun.FullBackup is true - Now: {DateTime.Now}, LastFullBackupTime: {LastFullBackupTime}");
            }
            else
            {
                mCurrentTaskRun.FullBackup = false;
                System.Diagnostics.Trace.WriteLine($"[cshell][Backup] mCurrentTaskRun.FullBackup is false - Now: {DateTime.Now}, LastFullBackupTime: {LastFullBackupTime}");
            }
        }
        private void InitializeBackupRunParameter()
        {
        }
        /// <summary>
        /// Converts to UTC before formatting, so the "u" pattern (yyyy-MM-dd HH:mm:ssZ) gives a
        /// sortable UTC name.
        /// </summary>
        private string GetSnapshotName()
        {
            return "snapshot_" + DateTime.Now.ToUniversalTime().ToString("u");
        }

        /// <summary>
        /// Runs one upload or restore subtask from start to finish, mirroring the inline branches
        /// of ProcessSubtasks. The names backupfile, backupupdatedfile and backupcreatefile go to
        /// BackupFile; every other name goes to RestoreFile. It registers the task as running,
        /// records the outcome, then unregisters it and queues it for the status flush.
        /// </summary>
        public void HandleSingleTask(GladBackupSubRunningTask gt)
        {
            gt.TotalSize = 0;
            gt.ProgressSize = 0;
            AddRunningTask(gt);
            bool success = false;
            if (gt.TaskName == "backupfile" || gt.TaskName == "backupupdatedfile" || gt.TaskName == "backupcreatefile")
            {
                success = BackupFile(gt);
            }
            else
            {
                success = RestoreFile(gt);
            }
            if (!success)
            {
                gt.Status = SubtaskStatus.failed.ToString();
            }
            else
            {
                // The uploaded byte count is whatever BackupFile or RestoreFile left in
                // ProgressSize after it was zeroed above.
                mCurrentTaskRun.OnSingleFileUploaded(gt.ProgressSize);
                gt.Status = SubtaskStatus.completed.ToString();
            }
            RemoveRunningTask(gt);
            AddFinishedTask(gt.SubTask);
        }

        /// <summary>
        /// Uploads one local file under the cloud path in TaskPara1. A missing file or any
        /// exception ends the upload with only Reason set: FFR_FILE_NOT_FOUND for a missing file,
        /// otherwise the exception message. BackupFile decides which of those failures count as
        /// success.
        /// </summary>
        private Result UploadLocalFileToCloud(LocalFile lf, GladBackupSubRunningTask gsub)
        {
            Result ret = new Result(); ;
            System.IO.FileInfo fi;
            try
            {
                AddProcessAudit(SeedDataAuditType.info, "UploadLocalFileToCloud: " + gsub.TaskPara1 + ", " + gsub.TaskPara2 + ", " + lf.FileSize);
                fi = lf.Info;;
                if (!fi.Exists)
                {
                    ret.Reason = FAILED_REASON.FFR_FILE_NOT_FOUND.ToString();
                    return ret;
                }

                //update record size
                gsub.TotalSize = lf.FileSize;



                using (FileStream fs = lf.FileContent)
                {
                    // Sends the cloud path, the open stream, the length, the last-write time as
                    // UTC text in the "u" pattern, and the file hash. The using block disposes the
                    // stream even if the upload throws.
                    ret = mBackupClient.UploadFileToCloud(gsub, gsub.TaskPara1, fs, fi.Length, fi.LastWriteTime.ToUniversalTime().ToString("u"), lf.FileHash);
                    if (ret != null && ret.Success)
                    {
                        // The cloud modification time is set only after a successful upload, so a
                        // failed upload leaves the cloud timestamp unchanged.
                        mBackupClient.SetLastModified(gsub.TaskPara1, fi.LastWriteTime);
                    }
                }


            }
            catch (FileNotFoundException ee)
            {
                // Reported as FFR_FILE_NOT_FOUND, which BackupFile accepts as success, so a file
                // deleted during the upload does not fail the run.
                ret.Reason = FAILED_REASON.FFR_FILE_NOT_FOUND.ToString();
                return ret;
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
                return ret;
            }





            return ret;
        }

        /// <summary>
        /// A name queued by TakeSnapshot takes precedence over the caller's name and is used only
        /// once. The chosen name is recorded on the current run before the cloud call. A successful
        /// snapshot refreshes the cache so that EnumerateSnapshots shows it.
        /// </summary>
        private Result CreateSnapshot(string SnapshotName)
        {
            if (!string.IsNullOrEmpty(mNextsnapShotName))
            {
                SnapshotName = mNextsnapShotName;
            }
            mNextsnapShotName = null;
            mCurrentTaskRun.SnapshotName = SnapshotName;
            GTrace.TraceI("[backup]create snapshot:" + SnapshotName);
            Result ret = mBackupClient.CreateSnapshot(SnapshotName);

            if (ret != null && ret.Success)
            {
                ForceRefreshSnapshots();
            }
            return ret;

        }

        /// <summary>
        /// Replaces the cache only when enumeration succeeds. After a failure the previous list
        /// stays.
        /// </summary>
        public void ForceRefreshSnapshots()
        {
            EnumSnapshotResult esrr = mBackupClient.EnumerateSnapshots();
            if (esrr == null || !esrr.Success)
            {
                return;
            }
            lock (mSnapshotsLock)
            {
                mSnapshots = esrr.Snapshots;
            }
        }

        /// <summary>
        /// Returns the cached list when there is one; otherwise it fetches and caches. The lock
        /// covers only the reference, so two callers can both fetch, and the later assignment wins.
        /// Returns null when there is no cache and the fetch fails.
        /// </summary>
        public List<Snapshot> EnumerateSnapshots()
        {
            lock (mSnapshotsLock)
            {
                if (mSnapshots != null)
                {

                    return mSnapshots;
                }
            }
            EnumSnapshotResult esrr = mBackupClient.EnumerateSnapshots();
            if (esrr == null || !esrr.Success)
            {
                return null;
            }
            lock (mSnapshotsLock)
            {
                mSnapshots = esrr.Snapshots;
            }
            return esrr.Snapshots;
        }

        public DirResult ListSnapshotDir(string path, string snapshotid = null, string marker = null, int maxkey = 0, bool folderOnly = false)
        {

            return mBackupClient.ListSnapshotDir(path, snapshotid, marker, maxkey, folderOnly);
        }

        /// <summary>
        /// Entry point for watcher events. Relative paths are normalised and the event is routed by
        /// kind; the Full… paths are the local paths used for disk access. Events are dropped
        /// during restore, before configuration and during seeding. The seeding scan queues
        /// everything anyway, while seeding_completed still accepts events.
        /// </summary>
        public void OnChange(WatcherChangeTypes ChangeType, string ChangeTarget, string OldTarget, string FullChangeTarget, string FullOldTarget)
        {
            if (BackupStatus == GladBackupStatus.restore || BackupStatus == GladBackupStatus.GBST_NOT_CONFIGURED || 
                BackupStatus == GladBackupStatus.seeding)
            {
                GTrace.TraceI("[bss][event]ignore bad status:" + ChangeType.ToString() + "," + ChangeTarget + "," + OldTarget + "," + BackupStatus.ToString());
                return;
            }

            // For example, "Docs\Report.txt" becomes "Docs/Report.txt". Queued paths and the
            // "/Recycled/" style checks in IsTempFile all use '/'.
            ChangeTarget = ChangeTarget.Replace(@"\", @"/");

            if (!string.IsNullOrEmpty(OldTarget))
            {
                OldTarget = OldTarget.Replace(@"\", @"/");

            }

            GTrace.TraceI("[bss][origin]" + ChangeType.ToString() + "," + ChangeTarget + "," + OldTarget);
            switch (ChangeType)
            {
                case WatcherChangeTypes.Created:
                    OnFileFolderCreated(ChangeTarget, FullChangeTarget);
                    break;
                case WatcherChangeTypes.Changed:
                    OnFileChanged(ChangeTarget, FullChangeTarget);
                    break;
                case WatcherChangeTypes.Deleted:
                    OnFileFolderDeleted(ChangeTarget, FullChangeTarget);
                    break;
                case WatcherChangeTypes.Renamed:
                    OnFileFolderRenamed(ChangeTarget, OldTarget, FullChangeTarget, FullOldTarget);
                    break;
                // This combined flag value is deliberately ignored.
                case WatcherChangeTypes.Created | WatcherChangeTypes.Deleted:
                    break;
            }
            // Traces the whole pending queue after every event, which shows the result of each
            // merge.
            ShowCurrentTask();
        }

        /// <summary>
        /// The attributes decide between folder and file. A folder is queued and scanned with all
        /// its contents, and a file becomes backupcreatefile. If the item vanished before its
        /// attributes could be read, it is queued as a ghost creation instead.
        /// </summary>
        private void OnFileFolderCreated(string ChangeTarget, string FullChangeTarget)
        {
            try
            {

                FileAttributes FileAttrs = File.GetAttributes(FullChangeTarget);

                //ignore all temp files
                if (IsTempFile(ChangeTarget, (FileAttrs.HasFlag(FileAttributes.Directory))))
                {
                    return;
                }
                if (FileAttrs.HasFlag(FileAttributes.Directory))
                {
                    HandleAddFolder(ChangeTarget, FullChangeTarget);
                }
                else
                {
                    AddSubTask("backupcreatefile", ChangeTarget, FullChangeTarget, "");
                }
            }
            catch (FileNotFoundException FNFEE)
            {
                //local content already does not exist, ignore
                GTrace.TraceI("[bss][event]created item no longer exists:" + ChangeTarget + "," + FullChangeTarget);
                // Because the attributes are unknown here, the temp check runs with IsFolder
                // false.
                if (IsTempFile(ChangeTarget, false))
                {
                    return;
                }
                HandleGhostedCreation(ChangeTarget, FullChangeTarget);
            }
            catch (Exception ee)
            {
                // Other errors are only traced, so the event is lost. File.GetAttributes raises
                // DirectoryNotFoundException, not FileNotFoundException, when a parent folder is
                // missing, and that lands here.
                GTrace.TraceI("[bss][event]rename, excep:" + ChangeTarget + "," + GetStringFromException(ee));
            }
        }

        private void OnFileFolderDeleted(string ChangeTarget, string FullChangeTarget)
        {
            if (IsTempFile(ChangeTarget, false))
            {
                return;
            }
            AddDeleteTask(ChangeTarget, FullChangeTarget);
        }

        /// <summary>
        /// Attributes are read from the new location. If the item is already gone, the rename takes
        /// the ghost path through AddRenameGhostTask. A rename onto a temporary name is ignored.
        /// </summary>
        private void OnFileFolderRenamed(string ChangeTarget, string OldTarget, string FullChangeTarget, string FullOldTarget)
        {
            try
            {
                GTrace.TraceI("[bss][event]rename:" + ChangeTarget + "," + OldTarget + "," + FullChangeTarget + "," + FullOldTarget);

                FileAttributes FileAttrs = File.GetAttributes(FullChangeTarget);

                //ignore all temp files
                if (IsTempFile(ChangeTarget, (FileAttrs.HasFlag(FileAttributes.Directory))))
                {
                    return;
                }


                if (FileAttrs.HasFlag(FileAttributes.Directory))
                {
                    // A folder that only existed under a temporary name has nothing in the cloud
                    // to rename. Only the folder itself is queued here, not its contents, unlike
                    // HandleAddFolder.
                    if (IsTempFile(OldTarget, true))
                    {
                        //need to scan folder
                        AddSubTask("backupcreatedir", ChangeTarget, FullChangeTarget, "");

                    }
                    else
                    {
                        AddRenameFolderTask(ChangeTarget, OldTarget, FullChangeTarget, FullOldTarget);
                    }

                    return;
                }

                // Likewise, a file renamed from a temporary name has no cloud copy to rename, so
                // it is uploaded as an update through the update-merge rules.
                if (!IsTempFile(OldTarget, false))
                {
                    AddRenameFileTask(ChangeTarget, OldTarget, FullChangeTarget, FullOldTarget);
                }
                else
                {
                    AddFileUpdateTask(ChangeTarget, FullChangeTarget);
                }
                return;
            }
            catch (FileNotFoundException FNFEE)
            {
                //local content already does not exist, ignore

                GTrace.TraceI("[bss][event]rename, item no longer exists:" + ChangeTarget + "," + OldTarget);

                if (IsTempFile(ChangeTarget, false))
                {
                    return;
                }

                // The new path no longer exists, so AddRenameGhostTask merges the rename with
                // whatever is queued for the old path.
                AddRenameGhostTask(ChangeTarget, OldTarget, FullChangeTarget, FullOldTarget);
            }
            catch (Exception ee)
            {
                GTrace.TraceI("[bss][event]rename, excep:" + ChangeTarget + "," + OldTarget + GetStringFromException(ee));
            }
        }



        /// <summary>
        /// Content changes to non-temporary files become update subtasks, and changes on folders
        /// are dropped. If the file is gone when its attributes are read, it goes to the
        /// ghost-change handling.
        /// </summary>
        private void OnFileChanged(string ChangeTarget, string FullChangeTarget)
        {
            try
            {
                //ignore all tmp file
                if (IsTempFile(ChangeTarget, false))
                {
                    return;
                }

                // The name check comes first, so temporary files never cost a disk access.
                FileAttributes FileAttrs = File.GetAttributes(FullChangeTarget);

                if (FileAttrs.HasFlag(FileAttributes.Directory))
                {
                    //folder change ignored
                    GTrace.TraceI("[bss][event]folder change ignored:" + FullChangeTarget);
                    return;
                }

                AddFileUpdateTask(ChangeTarget, FullChangeTarget);

                return;
            }
            catch (FileNotFoundException FNFEE)
            {
                //local content already does not exist, ignore

                GTrace.TraceI("[bss][event]changed item no longer exists:" + ChangeTarget + "," + FullChangeTarget);
                if (IsTempFile(ChangeTarget, false))
                {
                    return;
                }
                HandleGhostedFileChange(ChangeTarget, FullChangeTarget);
            }
            catch (Exception ee)
            {
                GTrace.TraceI("[bss][event]changed, excep:" + ChangeTarget + "," + GetStringFromException(ee));
            }
        }

        /// <summary>
        /// The folder subtask is queued before its contents, so in store order the folder is
        /// created before anything inside it.
        /// </summary>
        private void HandleAddFolder(string ChangeTarget, string FullChangeTarget)
        {
            AddSubTask("backupcreatedir", ChangeTarget, FullChangeTarget, "");
            RecurAddFolder(ChangeTarget, FullChangeTarget);
        }

        /// <summary>
        /// Queues every non-temporary entry below LocalRoot, mapping it to cloud paths under
        /// CloudRoot. A missing or access-denied folder counts as success, so one unreadable folder
        /// does not stop the scan. Other listing failures return the listing's own result. Unlike
        /// the seeding scan, no TargetFolder exclusions apply here.
        /// </summary>
        private Result RecurAddFolder(string CloudRoot, string LocalRoot)
        {

            DirResult lde =ClientOSEnv.LocalListDir(LocalRoot, null);
            Result r = new Result();
            if (lde == null)
            {
                GTrace.TraceI("[bss]List dir null result:" + LocalRoot);
                return lde;
            }
            if (!lde.Success)
            {
                if (lde.Reason == FAILED_REASON.FFR_FILE_NOT_FOUND.ToString())
                {
                    GTrace.TraceI("[bss]List dir, not found:" + LocalRoot + "," + lde.Reason);
                    r.Success = true;
                    return r;                    
                }
                if (lde.Reason == FAILED_REASON.FFR_ACCESS_ERROR.ToString())
                {
                    GTrace.TraceI("[bss]List dir, access denied:" + LocalRoot + "," + lde.Reason);
                    AddProcessAudit(SeedDataAuditType.warning, "folder excluded, access denied:" + LocalRoot);
                    r.Success = true;
                    return r;
                }
                GTrace.TraceI("[bss]List dir bad result:" + LocalRoot + "," + lde.Reason);
                return lde;
            }
            //on success
            if (lde.Contents == null || lde.Contents.Count == 0)
            {
                GTrace.TraceI("[bss]List dir empty:" + LocalRoot);
                //empty folder                
                r.Success = true;
                return r;
            }
            foreach (var v in lde.Contents)
            {
                // The local path is joined for this platform, and the cloud path uses '/' relative to CloudRoot.
                string local_path = System.IO.Path.Combine(LocalRoot, v.Key);

                // For example, CloudRoot "Docs" and key "a.txt" give "Docs/a.txt"; an empty
                // CloudRoot gives just "a.txt".
                string cloud_path = (string.IsNullOrEmpty(CloudRoot))?v.Key: (CloudRoot + "/" + v.Key);
                if (v.IsFolder)
                {
                    if (IsTempFile(cloud_path, true))
                    {
                        continue;
                    }
                    AddSubTask("backupcreatedir", cloud_path, local_path, "");
                    // The first failing subfolder stops the scan and returns its result. Subtasks
                    // already queued stay in mSubTasks.
                    r = RecurAddFolder(cloud_path, local_path);
                    if (r == null || !r.Success)
                    {
                        return r;
                    }
                }
                else
                {
                    if (IsTempFile(cloud_path, false))
                    {
                        continue;
                    }
                    AddSubTask("backupfile", cloud_path, local_path, "");
                }
            }
            r.Success = true;
            return r;
        }

        /// <summary>
        /// Scans the queue from newest to oldest for the old name. A ghostcreate under the old name
        /// becomes backupcreatefile under the new name, and a ghostchange becomes a delete of the
        /// old path plus a backupfile of the new one. Otherwise a plain renamefile is queued.
        /// </summary>
        protected void AddRenameFileTask(string ChangeTarget, string OldTarget, string FullChangeTarget, string FullOldTarget)
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count > 0)
                {
                    for (int i = mSubTasks.Count - 1; i >= 0; i--)
                    {
                        GladSubtask gst = mSubTasks[i];
                        // Reaching an entry for the new name first means the item was renamed back
                        // and forth, so the search stops there and no older entry is merged.
                        if (gst.TaskPara1 == ChangeTarget)
                        {
                            //in case of back forth renmae, try to find original create task
                            break;
                        }
                        if (OldTarget == gst.TaskPara1)
                        {
                            //old one is ghost file
                            if (gst.TaskName == "ghostcreate")
                            {
                                //can be merged
                                GTrace.TraceI("[bss][merge]rename ghost create:" + ChangeTarget + "," + OldTarget);
                                mSubTasks.Remove(gst);
                                AddSubTask("backupcreatefile", ChangeTarget, OldTarget, FullChangeTarget);
                                return;
                            }
                            else if (gst.TaskName == "ghostchange")
                            {
                                //can be merged
                                GTrace.TraceI("[bss][merge]rename ghost change:" + ChangeTarget + "," + OldTarget);
                                mSubTasks.Remove(gst);
                                AddSubTask("delete", OldTarget, ChangeTarget, FullChangeTarget);
                                AddSubTask("backupfile", ChangeTarget, OldTarget, FullChangeTarget);
                                return;
                            }
                            break;
                        }
                    }
                }
            }


            // Parameter 1 is the new cloud path and parameter 2 the old one. HandleRenameFile
            // renames parameter 2 to the name part of parameter 1.
            AddSubTask("renamefile", ChangeTarget, OldTarget, FullChangeTarget);

        }

        /// <summary>
        /// Same backwards search as AddRenameFileTask. A queued ghostcreate or backupcreatedir
        /// under the old name means the folder is not in the cloud yet, so it is replaced with a
        /// create under the new name. Otherwise renamefolder is queued.
        /// </summary>
        protected void AddRenameFolderTask(string ChangeTarget, string OldTarget, string FullChangeTarget, string FullOldTarget)
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count > 0)
                {
                    for (int i = mSubTasks.Count - 1; i >= 0; i--)
                    {
                        GladSubtask gst = mSubTasks[i];
                        if (gst.TaskPara1 == ChangeTarget)
                        {
                            //in case of back forth renmae, try to find original create task
                            break;
                        }
                        if (OldTarget == gst.TaskPara1)
                        {
                            //old one is ghost file
                            if (gst.TaskName == "ghostcreate" || gst.TaskName == "backupcreatedir")
                            {
                                //can be merged
                                GTrace.TraceI("[bss][merge]ghost create for rename:" + ChangeTarget + "," + OldTarget);
                                mSubTasks.Remove(gst);
                                AddSubTask("backupcreatedir", ChangeTarget, OldTarget, FullChangeTarget);
                                return;
                            }
                            break;
                        }
                    }
                }
            }

            AddSubTask("renamefolder", ChangeTarget, OldTarget, FullChangeTarget);
        }

        /// <summary>
        /// Rebuilds the queue without older backupfile and delete entries for the same path, then
        /// adds one backupfile. Example: a queue of backupfile X, delete X, renamefile Y, followed
        /// by a change to X, ends as renamefile Y, backupfile X.
        /// </summary>
        private void AddFileUpdateTask(string ChangeTarget, string FullChangeTarget)
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count > 0)
                {
                    List<GladSubtask> NewSubTasks = new List<GladSubtask>();
                    foreach (var v in mSubTasks)
                    {
                        if (v.TaskPara1 != ChangeTarget)
                        {
                            NewSubTasks.Add(v);
                            continue;
                        }
                        if (v.TaskName == "backupfile")
                        {
                            //older uploading request will be deleted by new one
                            GTrace.TraceI("[bss][merge]Add file change, remove old update");
                            continue;
                        }
                        if (v.TaskName == "delete")
                        {
                            //weried case, previous delete mark will be deleted by new create
                            //windows are using create-delete-create to safe guard file content update
                            GTrace.TraceI("[bss][merge]Add file change, remove old delete");
                            continue;
                        }
                        if (v.TaskName == "backupcreatefile")
                        {
                            //already scheduled for upload, no need to add new one
                            GTrace.TraceI("[bss][merge]Add file change, newly create file");
                            // This return discards NewSubTasks, so mSubTasks stays exactly as it
                            // was and the queued create already covers the new content.
                            return;
                        }
                        NewSubTasks.Add(v);
                    }
                    mSubTasks = NewSubTasks;
                }
            }

            AddSubTask("backupfile", ChangeTarget, FullChangeTarget, "");
        }

        /// <summary>
        /// Only the newest queued entry is tested for pair merges. If none applies, older
        /// backupfile, delete and ghostchange entries for this path are dropped and one delete is
        /// queued.
        /// </summary>
        private void AddDeleteTask(string ChangeTarget, string FullChangeTarget)
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count > 0)
                {
                    GladSubtask gs = mSubTasks[mSubTasks.Count - 1];
                    if (gs.TaskName == "backupfile")
                    {
                        //the last one is backup file, can be merged

                        string dpath = CloudPath.GetRelName(ChangeTarget);
                        // A queued upload of another path with the same name part, followed by
                        // this delete, is taken as a move. Both entries become one move subtask.
                        if (CloudPath.GetRelName(gs.TaskPara1) == dpath)
                        {
                            //this is a move, converted to a move
                            if (ChangeTarget != gs.TaskPara1)
                            {
                                GTrace.TraceI("[bss][merge]Add delete, move:" + ChangeTarget + "," + gs.TaskPara1);
                                mSubTasks.Remove(gs);
                                AddSubTask("move", ChangeTarget, gs.TaskPara1, "");   //para1 = new path, para2 = old path
                                return;
                            }
                        }
                    }
                    // A ghost rename to a path that is now deleted has nothing left to do, so both
                    // the rename and the delete disappear.
                    if (gs.TaskName == "ghostrename" && ChangeTarget == gs.TaskPara1)
                    {
                        //ghost rename followed by delete
                        mSubTasks.Remove(gs);
                        GTrace.TraceI("[bss][merge]Add delete, ignore ghost rename:" + ChangeTarget + "," + gs.TaskPara1);
                        return;
                    }
                    if (gs.TaskName == "backupcreatefile" || gs.TaskName == "ghostcreate")
                    {
                        //last one is create file
                        string dpath1 = CloudPath.GetRelName(ChangeTarget);
                        string dpath2 = CloudPath.GetRelName(gs.TaskPara1);
                        if (ChangeTarget != gs.TaskPara1)
                        {
                            if (dpath2 == dpath1)
                            {
                                mSubTasks.Remove(gs);
                                GTrace.TraceI("[bss][merge]Add delete, ignore original:" + ChangeTarget + "," + gs.TaskPara1);
                                //Seems to be a move folder operation in windows explorer
                                AddSubTask(gs.TaskName, ChangeTarget, gs.TaskPara1, "");
                                return;
                            }
                        }
                        else
                        {
                            // A create followed by a delete of the same path cancel out, so
                            // nothing for this path reaches the cloud.
                            mSubTasks.Remove(gs);
                            GTrace.TraceI("[bss][merge]Add delete, ignore all:" + ChangeTarget + "," + gs.TaskPara1);
                            return;
                        }
                    }


                    //keep previous backup, but delete others
                    List<GladSubtask> NewSubTasks = new List<GladSubtask>();
                    foreach (var v in mSubTasks)
                    {
                        if (v.TaskPara1 != ChangeTarget)
                        {
                            NewSubTasks.Add(v);
                            continue;
                        }
                        if (v.TaskName == "backupfile")
                        {
                            //older uploading request will be deleted by delete
                            GTrace.TraceI("[bss][merge]Add delete, ignore old backup file:" + ChangeTarget + "," + gs.TaskPara1);
                            continue;
                        }
                        if (v.TaskName == "delete")
                        {
                            //weried case, multiple deletes
                            GTrace.TraceI("[bss][merge]Add delete, ignore old delete:" + ChangeTarget + "," + gs.TaskPara1);
                            continue;
                        }
                        if (v.TaskName == "ghostchange")
                        {
                            //already ghost file change
                            GTrace.TraceI("[bss][merge]Add delete, ignore old ghost change file:" + ChangeTarget + "," + gs.TaskPara1);
                            continue;
                        }
                        NewSubTasks.Add(v);
                    }
                    mSubTasks = NewSubTasks;
                }
            }
            // Parameter 2 holds the local path. HandleDelete works only from parameter 1, asking
            // the cloud whether it is a file or a folder.
            AddSubTask("delete", ChangeTarget,  FullChangeTarget, "");
        }

        /// <summary>
        /// Handles a rename whose target vanished before it could be read. A newest queued ghost
        /// task for the old path moves to the new path with the same kind. A queued
        /// backupcreatefile becomes ghostcreate and a backupfile becomes ghostchange. With no
        /// match, ghostrename is queued.
        /// </summary>
        protected void AddRenameGhostTask(string ChangeTarget, string OldTarget, string FullChangeTarget, string FullOldTarget)
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count > 0)
                {
                    for (int i = mSubTasks.Count - 1; i >= 0; i--)
                    {
                        var v = mSubTasks[i];
                        if (v.TaskPara1 == OldTarget)
                        {
                            if (v.TaskName == "ghostcreate" || v.TaskName == "ghostchange")
                            {
                                //already ghost file, move to new one
                                GTrace.TraceI("[bss][merge]Add renmae ghost, source task is ghost:" + ChangeTarget + "," + OldTarget + "," + v.TaskPara1);
                                mSubTasks.Remove(v);
                                AddSubTask(v.TaskName, ChangeTarget, OldTarget, FullChangeTarget);
                                return;
                            }
                            else if (v.TaskName == "backupcreatefile")
                            {
                                GTrace.TraceI("[bss][merge]Add renmae ghost, source create file:" + ChangeTarget + "," + OldTarget + "," + v.TaskPara1);
                                mSubTasks.Remove(v);
                                AddSubTask("ghostcreate", ChangeTarget, OldTarget, FullChangeTarget);
                                return;
                            }
                            else if (v.TaskName == "backupfile")
                            {
                                GTrace.TraceI("[bss][merge]Add renmae ghost, source update file:" + ChangeTarget + "," + OldTarget + "," + v.TaskPara1);
                                mSubTasks.Remove(v);
                                AddSubTask("ghostchange", ChangeTarget, OldTarget, FullChangeTarget);
                                return;
                            }
                        }


                    }
                }
            }

            AddSubTask("ghostrename", ChangeTarget, OldTarget, FullChangeTarget);
        }

        /// <summary>
        /// Queues a ghostcreate for an item that disappeared before its attributes could be read.
        /// </summary>
        protected void HandleGhostedCreation(string ChangeTarget, string FullChangeTarget)
        {
            AddSubTask("ghostcreate", ChangeTarget, FullChangeTarget, "");
        }

        /// <summary>
        /// One ghost entry per path is enough. If a ghostcreate or ghostchange is already queued
        /// for this path, the new change is dropped.
        /// </summary>
        protected void HandleGhostedFileChange(string ChangeTarget, string FullChangeTarget)
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count > 0)
                {
                    for (int i = mSubTasks.Count - 1; i >= 0; i--)
                    {
                        var v = mSubTasks[i];
                        if (v.TaskPara1 == ChangeTarget)
                        {
                            if (v.TaskName == "ghostcreate" || v.TaskName == "ghostchange")
                            {
                                //already ghost file, no need to change the ghost implitation
                                //the newer file will be backup by the ghost create task
                                GTrace.TraceI("[bss][merge]Add ghost chnage, ignore old change:" + v.TaskName + "," + ChangeTarget + "," + v.TaskPara1);
                                return;
                            }
                        }
                    }
                }
            }
            AddSubTask("ghostchange", ChangeTarget, FullChangeTarget, "");
        }

        /// <summary>
        /// Trace-only dump of the pending queue, taken under the same lock the merge methods use so
        /// it shows a consistent state.
        /// </summary>
        private void ShowCurrentTask()
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count == 0)
                {
                    GTrace.TraceI("[bss][current][" + SetName + "]empty");
                }
                foreach (var v in mSubTasks)
                {
                    GTrace.TraceI("[bss][current][" + SetName + "]task:" + v.TaskName + "," + v.TaskPara1 + "," + v.TaskPara2);
                }
            }
        }
        /// <summary>
        /// Prefixes every line of the exception text so that multi-line stack traces stay tagged in
        /// the trace output.
        /// </summary>
        private string GetStringFromException(Exception e)
        {
            return e.ToString().Replace("\n", "\n[cshell][exc]");
        }

        /// <summary>
        /// Decides whether a '/'-separated path should be skipped. First come path substrings that
        /// apply to files and folders alike; for example, "Work/Recycled/a.doc" is skipped. Folders
        /// are then decided by IsTempFolder alone. Files go on to the name rules in IsExcludedFile
        /// and the extension rules in IsExcludedExt.
        /// </summary>
        private bool IsTempFile(string File, bool IsFolder)
        {
            // tmp files
            if (File.Contains("sav/Autosave"))
            {
                return true;
            }

            // windows systems
            if (File.Contains("System Volume Information"))
            {
                return true;
            }

            if (File.Contains("/Recycled/"))
            {
                return true;
            }

            // A path containing "/sharelinks/" keeps its files even under "Temporary Internet
            // Files".
            if (File.Contains("Temporary Internet Files") && !File.Contains("/sharelinks/"))
            {
                return true;
            }

            if (IsFolder)
            {
                return IsTempFolder(File);
            }

            CloudPath path = new CloudPath(File);

            if (IsExcludedFile(path))
            {
                return true;
            }
            // With no extension, only names starting with "atmp" are skipped. Every other
            // extensionless name is kept, whatever its length.
            if (string.IsNullOrEmpty(path.Ext))
            {
                //filter out files started with atmp
                if (path.RelName.StartsWith("atmp"))
                {
                    return true;
                }
                else if (path.RelName.Length != 8)
                {
                    return false;
                }
                else
                {
                    try
                    {
                        int.Parse(path.RelName, NumberStyles.HexNumber);
                    }
                    catch (Exception ee)
                    {
                    }
                    return false;
                }
            }

            if (String.Compare(path.Ext, ".docx", true) == 0)
            {
                // A .docx name starting with "~" is skipped; the check on the extension ignores
                // case.
                if (path.RelName.StartsWith(@"~"))
                {
                    return true;
                }
            }
            if (String.Compare(path.Ext, ".ipt", true) == 0)
            {
                //temporary creo solid edge part
                if (File.Contains("/OldVersions/"))
                {
                    return true;
                }
            }
            if (IsExcludedExt(path.Ext))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the name part only. The fixed substring and prefix checks are case-sensitive. The
        /// disable list ignores case through its comparer, and the prefix and suffix rules compare
        /// lower-case text. For example, with prefix "draft" configured, "Draft_v2.txt" lowers to
        /// "draft_v2.txt" and is excluded.
        /// </summary>
        private bool IsExcludedFile(CloudPath cp)
        {
            if (cp.RelName.Contains(@"~salx"))
            {
                return true;
            }
            if (cp.RelName.Contains("~SA~X"))
            {
                return true;
            }
            //Open office, lock file
            if (cp.RelName.StartsWith("~$"))
            {
                return true;
            }
            if (cp.RelName.Contains(@".rdg.new"))
            {
                return true;
            }
            if (cp.RelName.Contains(@".rdg.old"))
            {
                return true;
            }
            if (mDisableFileList.ContainsKey(cp.RelName))
            {
                return true;
            }

            string RelNameLower = cp.RelName.ToLower();
            foreach (string s in mDisablePre)
            {
                if (RelNameLower.StartsWith(s))
                {
                    return true;
                }
            }

            foreach (string s in mDisableEnd)
            {
                if (RelNameLower.EndsWith(s))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the fixed extension rules first, then the table loaded from settings, then the
        /// four type groups guarded by the Allow flags. Example: ".bak" (length 4) passes the
        /// ".bak" rule, while ".bak12345678" (length 12, over 10) is excluded.
        /// </summary>
        private bool IsExcludedExt(string Ext)
        {
            string lExt = Ext.ToLower();

            // The "_tmp" part is tested on the original Ext, so that part is case-sensitive.
            if (lExt.StartsWith("vbm_") && Ext.Contains("_tmp"))
            {
                return true;
            }
            if (lExt.StartsWith(".ind") && Ext.Length > 12)
            {
                return true;
            }
            if (lExt.StartsWith(".bak") && Ext.Length > 10)
            {
                return true;
            }
            if (lExt.StartsWith(".dwl"))
            {
                return true;
            }
            if (lExt.StartsWith(".rgt"))
            {
                return true;
            }

            if (lExt.StartsWith(".wbk"))
            {
                return true;
            }
            if (lExt.StartsWith(".gcd"))
            {
                return true;
            }

            // The raw Ext works for this lookup because the dictionary ignores case.
            if (mExcludedFilter.ContainsKey(Ext))
            {
                return true;
            }

            if (!mAllowBackupExes)
            {
                if (String.Compare(lExt, @".exe") == 0)
                {
                    return true;
                }
            }

            if (!mAllowBackupIso)
            {
                if (String.Compare(lExt, @".iso") == 0)
                {
                    return true;
                }
            }
            if (!mAllowBackupBackup)
            {
                if (mBackupFilter.ContainsKey(lExt))
                {
                    return true;
                }

            }
            if (!mAllowBackupVM)
            {
                if (mVMFilter.ContainsKey(lExt))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsTempFolder(string File)
        {
            return false;
        }





        /// <summary>
        /// One processing pass. It resets the failure count, syncs the run's counters with the
        /// store, drains the store, waits for parallel uploads to finish, flushes finished statuses
        /// and syncs again. It returns true only when GetSubTaskCount reports zero.
        /// </summary>
        public bool ProcessSubTasks()
        {
            long t2;
            long t1 = 0;
            CurrentTaskRun.FailedCount = 0;
            long t4 = mSubTaskMgr.GetSubTaskCount();
            mSubTaskMgr.GetNonPeningTaskStat(out t1, out t1, out t2);
            CurrentTaskRun.SyncWithDB(t4, t2);

            InternalProcessSubTasks();


            //Wait all pending task complete
            if (mAsyncHandler != null)
            {
                // Uploads run on the handler, so their finished statuses arrive only after this
                // wait. Flushing before it would miss them.
                mAsyncHandler.WaitAllDone();
            }

            //flush complete state
            lock (mSubtaskLock)
            {
                if (mFinishSubTasks != null && mFinishSubTasks.Count > 0)
                {
                    // Writes back the remainder of a batch smaller than the ten that
                    // AddFinishedTask flushes on its own, so no status is left only in memory
                    // between passes.
                    mSubTaskMgr.UpdateSubtaskStatus(mFinishSubTasks);
                }
                mFinishSubTasks = new List<GladSubtask>();
            }

            t4 = mSubTaskMgr.GetSubTaskCount();
            mSubTaskMgr.GetNonPeningTaskStat(out t1, out t1, out t2);
            CurrentTaskRun.SyncWithDB(t4, t2);

            if (t4 != 0)
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// These three methods pass straight through to the subtask store for status display and
        /// removal.
        /// </summary>
        public List<SubTask> GetDisplaySubTasks(string Status, long MaxCount)
        {
            return mSubTaskMgr.GetDisplaySubTasks(Status, MaxCount);
        }
        public long GetSubTaskCountByStatus(string Status)
        {

            return mSubTaskMgr.GetSubTaskCountByStatus(Status);
        }

        public bool DeleteSubTask(long Index)
        {
            return mSubTaskMgr.DeleteSubTask(Index);
        }

        /// <summary>
        /// Logs each queued subtask, hands the whole queue to the store, then empties it. Holding
        /// the lock throughout keeps a concurrent event from being added between the hand-off and
        /// the Clear and then lost.
        /// </summary>
        private void CommitPendingTasks()
        {
            lock (mPendingSubtaskLock)
            {
                foreach (var v in mSubTasks)
                {
                    GTrace.TraceI("[bss][commit][" + SetName + "]Add:" + v.TaskName + "," + v.TaskPara1 + "," + v.TaskPara2);
                }

                mSubTaskMgr.AddSubTasks(mSubTasks);
                mSubTasks.Clear();
                GTrace.TraceI("[bss][commit][" + SetName + "]*********************************************");

            }

        }

        /// <summary>
        /// Reads the stored run records for this set. Records that fail to parse are skipped, and
        /// with no stored records the result is an empty list, not null.
        /// </summary>
        public List<BackupTaskRun> GetPastBackupRuns()
        {
            List<NamedValue> nvs = CSSettings.GetUserSettings("backup_task_run-" + mBackupSet.SetId.ToString());
            List<BackupTaskRun> lbtrs = new List<BackupTaskRun>();
            if (nvs == null)
            {
                return lbtrs;
            }
            foreach (var v in nvs)
            {
                try
                {
                    BackupTaskRun r = BackupTaskRun.FromString(mBackupSet, v.Value);
                    lbtrs.Add(r);
                }
                catch (Exception e)
                { }
            }
            return lbtrs;
        }

        /// <summary>
        /// Reads the store's statistics, calls RestartTask, then processes pending subtasks in two
        /// phases. First one block from nStart up to nPending, then windows of order numbers up to
        /// nEnd. It stops early on a pause, an enumeration failure or too many failures. It returns
        /// false whenever any subtask failed.
        /// </summary>
        protected bool InternalProcessSubTasks()
        {

            long nStart = 0;
            long nEnd = 0;
            long nPending = 0;
            long nrunning = 0;
            long nFinished = 0;
            long nFailed = 0;
            mSubTaskMgr.GetTaskStat(SubtaskStatus.pending.ToString(), out nStart, out nEnd, out nrunning);
            mSubTaskMgr.GetNonPeningTaskStat(out nPending, out nPending, out nFailed);

            mSubTaskMgr.RestartTask();

            CurrentTaskRun.FailedCount = 0;
            CurrentTaskRun.SkipCount = 0;
            GTrace.TraceI("[Backup]taskstate" + nStart.ToString() + "," + nEnd.ToString() + "," + nrunning.ToString() + "," + nFinished.ToString() + "," + nPending.ToString() + "," + nFailed.ToString());

            long curOrder = nStart;
            if (nrunning == 0)
            {
                // With nrunning and nFailed both zero, nothing is left to do and the pass reports
                // success without reading any subtasks.
                if (nFailed == 0)
                {
                    return true;//all task processed
                }

                //only failed tasks left, restart all, and get task status
                mSubTaskMgr.RestartTask();
                mSubTaskMgr.GetTaskStat(SubtaskStatus.pending.ToString(), out nStart, out nEnd, out nrunning);
                mSubTaskMgr.GetNonPeningTaskStat(out nPending, out nPending, out nFailed);

                // Only failed subtasks remained. After restarting them, the run's totals are
                // rebased on that retry set, and the pass returns false if the restart yielded
                // nothing to run.
                CurrentTaskRun.SyncWithDB(nrunning + nFailed, nFailed);
                CurrentTaskRun.SkipCount = 0;
                CurrentTaskRun.FailedCount = (int)nFailed;

                GTrace.TraceI("[Backup]taskstate, after restart:" + nStart.ToString() + "," + nEnd.ToString() + "," + nrunning.ToString() + "," + nFinished.ToString() + "," + nPending.ToString() + "," + nFailed.ToString());
                if (nrunning == 0)
                {
                    return false;//all task restarted and not processed
                }
            }

            List<GladSubtask> subtasks = null;
            if (curOrder < nPending)
            {
                subtasks = mSubTaskMgr.GetSubTasks(SubtaskStatus.pending.ToString(), curOrder, nPending);
                if (subtasks == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, "failed to enumerate subtasks:" + curOrder.ToString() + "," + nPending.ToString());
                    return false;
                }
                ProcessSubtasks(subtasks);
                if (mCurrentTaskRun.FailedCount > mMaxFailedTask)
                {
                    return false;
                }
                curOrder = nPending;
            }

            // The window adapts to density. Example: from 0 with step 10, an empty window 0–10
            // doubles the step to 20 and moves to 10. Window 10–30 then returns 3 tasks, fewer
            // than 20/2, so the step halves back to 10 and the next window is 30–40. The step
            // never drops below 10.
            long step = 10;
            while (curOrder < nEnd + 1)
            {
                if (IsTaskPaused())
                {
                    AddProcessAudit(SeedDataAuditType.error, "backup task paused:" + curOrder.ToString());

                    return false;
                }
                long tmpMax = curOrder + step;
                GTrace.TraceI("[Backup]query:" + curOrder.ToString() + " - " + tmpMax.ToString());

                subtasks = mSubTaskMgr.GetSubTasks(SubtaskStatus.pending.ToString(), curOrder, tmpMax);

                if (subtasks == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, "failed to enumerate subtasks:" + curOrder.ToString() + "," + tmpMax.ToString());

                    return false;
                }
                if (subtasks.Count == 0)
                {
                    step *= 2;
                    curOrder = tmpMax;
                    continue;
                }
                if (subtasks.Count < step / 2)
                {
                    step = step / 2;
                }
                if (step < 10)
                { step = 10; }


                ProcessSubtasks(subtasks);

                // Saving after every window limits how much progress a crash can lose.
                UpdateTargetStatus(BackupStatus);
                if (mCurrentTaskRun.FailedCount > mMaxFailedTask)
                {
                    return false;
                }
                curOrder = tmpMax;
            }

            if (mCurrentTaskRun.FailedCount != 0)
            {
                return false;
            }


            return true;


        }

        public void AddRunningTask(GladBackupSubRunningTask st)
        {
            mBackupSet.AddRunningTask(st);

        }

        public void RemoveRunningTask(GladBackupSubRunningTask st)
        {
            mBackupSet.RemoveRunningTask(st);
        }


        /// <summary>
        /// Marks the whole batch running in the store before doing any work. File uploads and
        /// restores are handed to the async handler; every other operation runs inline and is
        /// recorded at once. A pause returns immediately, leaving the rest of the batch marked
        /// running.
        /// </summary>
        private void ProcessSubtasks(List<GladSubtask> subtasks)
        {
            GTrace.TraceI("[backup]Process:" + subtasks.Count.ToString());
            if (subtasks.Count > 0)
            {
                foreach (var v in subtasks)
                {
                    v.Status = SubtaskStatus.running.ToString();
                }
                mSubTaskMgr.UpdateSubtaskStatus(subtasks);
            }
            GTrace.TraceI("[backup]Process, after mark running:" + subtasks.Count.ToString());
            foreach (var v in subtasks)
            {
                GladBackupSubRunningTask gt = new GladBackupSubRunningTask(v);


                if (IsTaskPaused())
                {
                    return;
                }

                gt.TaskId = SetId.ToString();
                GTrace.TraceI("[backup]Proces:" + SetName + ", " + gt.TaskName + ", " + gt.TaskPara1 + ", " + gt.TaskPara2 + ", " + gt.TaskPara3);
                // These names are scheduled in parallel, so their outcomes are recorded later than
                // those of the inline operations.
                if (gt.TaskName == "backupfile" || gt.TaskName == "backupupdatedfile" || gt.TaskName == "restorefile" || gt.TaskName=="backupcreatefile")
                {
                    //backup file data in parallel
                    if (mAsyncHandler == null)
                    {
                        mAsyncHandler = new AsyncTaskHandler(this);
                    }
                    mAsyncHandler.ScheduleTask(gt);
                }
                else
                {
                    //other operation, direct
                    AddRunningTask(gt);

                    // Each inline branch zeroes the sizes and turns the handler's boolean into
                    // completed or failed. Only deletefile also bumps the run's deleted-file
                    // counter.
                    if (gt.TaskName == "createdir" || gt.TaskName == "backupcreatedir")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!HandleMkDir(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "fullpermsbackup")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!HandleFullBackupPerms(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "diffpermsbackup")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!HandleIncrementalBackupPerms(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "deletefile")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!HandleDeleteFile(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            mCurrentTaskRun.OnSingleFileDeleted();
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "deletefolder")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!HandleDeleteFolder(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "delete")
                    {
                        //generic deletion handling
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!HandleDelete(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "renamefile")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!HandleRenameFile(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "renamefolder")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!HandleRenameFolder(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "ghostrename")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!HandleGhostRename(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "ghostcreate")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!HandleGhostCreate(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "ghostchange")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!HandleGhostChange(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "move")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!HandleMove(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "backupfile")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!BackupFile(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            mCurrentTaskRun.OnSingleFileUploaded(gt.ProgressSize);
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }else if (gt.TaskName == "backupupdatedfile")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!BackupFile(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            CurrentTaskRun.OnSingleFileUploaded(gt.ProgressSize);
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "restoreperm")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!RestorePerm(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "restorefile")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!RestoreFile(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            CurrentTaskRun.OnSingleFileUploaded(gt.ProgressSize);
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else if (gt.TaskName == "restorefolder")
                    {
                        gt.TotalSize = 0;
                        gt.ProgressSize = 0;
                        if (!RestoreFolder(gt))
                        {
                            gt.Status = SubtaskStatus.failed.ToString();
                        }
                        else
                        {
                            gt.Status = SubtaskStatus.completed.ToString();
                        }
                    }
                    else
                    {
                        // An unknown task name is marked skipped and reported, not failed, so it
                        // does not count towards mMaxFailedTask.
                        gt.Status = SubtaskStatus.skipped.ToString();
                        AddProcessAudit(SeedDataAuditType.error, "bad command:" + gt.SubtaskId.ToString()
                            + ", " + gt.TaskName + ", " + gt.TaskPara1 + ", " + gt.TaskPara2 + ", " + gt.TaskPara3);
                    }
                    // Every inline subtask, including skipped ones, leaves the running list and
                    // enters the finished batch.
                    RemoveRunningTask(gt);
                    AddFinishedTask(gt.SubTask);
                }
            }
        }
        
        /// <summary>
        /// May be called from upload threads as well as the worker. Failures and skips are counted
        /// on the run first. The subtask then joins the batch, and every tenth addition flushes the
        /// batch under mSubtaskLock.
        /// </summary>
        public void AddFinishedTask(GladSubtask gt)
        {
            if (gt.Status== SubtaskStatus.failed.ToString())
            {
                CurrentTaskRun.OnSingleTaskFailed();
            }
            else if (gt.Status == SubtaskStatus.skipped.ToString())
            {
                CurrentTaskRun.OnSingleTaskSkipped();
            }
            List<GladSubtask> pendings = null;
            lock (mSubtaskLock)
            {
                mFinishSubTasks.Add(gt);
                // Example: the tenth finished subtask swaps the batch out and writes all ten. The
                // eleventh starts a new batch of one.
                if (mFinishSubTasks.Count >= 10)
                {
                    pendings = mFinishSubTasks;
                    mFinishSubTasks = new List<GladSubtask>();
                }
                //explicit lock before handle finished tasks
                if (pendings != null)
                {
                    mSubTaskMgr.UpdateSubtaskStatus(pendings);
                }
            }
            lock (this)
            {
                // Every finished subtask counts, including failed and skipped ones.
                // CreateBackupSnapshot and ProcessInterBackupTasks read the resulting change
                // count.
                CurrentTaskRun.ProcessedCount++;
                //count for snapshot status update
                ChangesSinceLastSnapshot++;

            }
        }

        /// <summary>
        /// Assigns the next SubtaskId, appends the subtask to the pending queue and updates the
        /// run's total. Once the queue holds 100 entries, the queue is committed and the run is
        /// saved, so a large folder scan does not keep everything in memory.
        /// </summary>
        protected void AddSubTask(string TaskName, string TaskPara1, string TaskPara2, string TaskPara3)
        {
            GladSubtask v = new GladSubtask();
            v.TaskId = SetId.ToString();
            v.SubtaskId = mCurrentSubtaskid;
            mCurrentSubtaskid++;
            v.TaskName = TaskName;
            v.TaskPara1 = TaskPara1;
            v.TaskPara2 = TaskPara2;
            v.TaskPara3 = TaskPara3;
            lock (mPendingSubtaskLock)
            {
                mSubTasks.Add(v);
                CurrentTaskRun.OnAddNewTask();
            }
            if (mSubTasks.Count >= 100)
            {
                CommitPendingTasks();
                CurrentTaskRun.SaveAsCurrentRun();
            }
        }


        public string SetName
        {

            get
            {
                return mBackupSet.SetName;
            }
        }
        public Guid SetId
        {
            get
            {
                return mBackupSet.SetId;
            }
        }

        public List<TargetFolder> TargetFolders
        {
            get
            {
                return mBackupSet.TargetFolders;
            }
        }

        /// <summary>
        /// Real-time sync is on when the set has no schedule settings.
        /// </summary>
        public bool RealTimeSync
        {
            get
            {
                if (mBackupSet.ScheduleSettings == null)
                {
                    return true;
                }

                return mBackupSet.ScheduleSettings.RealTimeSync;
            }
        }

        /// <summary>
        /// The value is in seconds, since ProcessInterBackupTasks adds it with AddSeconds. It
        /// defaults to 10 when the set has no schedule settings.
        /// </summary>
        public int RealTimeSyncInterval
        {
            get
            {
                if (mBackupSet.ScheduleSettings == null)
                {
                    return 10;
                }
                return mBackupSet.ScheduleSettings.SyncupInterval;
            }
        }

        /// <summary>
        /// Creates the run on first access under lock(this), so concurrent callers share one
        /// instance.
        /// </summary>
        public BackupTaskRun CurrentTaskRun
        {
            get
            {
                lock (this)
                {
                    if (mCurrentTaskRun == null)
                    {
                        mCurrentTaskRun = new BackupTaskRun(mBackupSet);
                    }
                    return mCurrentTaskRun;
                }
            }
        }

        public BackupTaskRun LastTaskRun
        {
            get
            {
                lock (this)
                {
                    return mLastTaskRun;
                }
            }
        }

        /// <summary>
        /// The task status lives on the current run, so replacing the run in RecordBackupRun also
        /// resets the status.
        /// </summary>
        public GladBackupTaskStatus BackupTaskStatus
        {
            get
            {
                return CurrentTaskRun.BackupTaskStatus;
            }
            set
            {
                CurrentTaskRun.BackupTaskStatus = value;
            }
        }

        protected void AddProcessAudit(SeedDataAuditType type, string trace)
        {
            GTrace.TraceI("[Backup][" + type.ToString() + "][" + SetName + "]" + trace);
        }

        /// <summary>
        /// The pause flag lives on the backup set and is checked between windows and between
        /// subtasks.
        /// </summary>
        private bool IsTaskPaused()
        {
            return mBackupSet.Paused;
        }

        public bool Delete()
        {
            return CSSettings.DeleteCloudUserSetting(SetId.ToString(), "current_backup_info", false);
        }
        /// <summary>
        /// Stores the serialised processor under "current_backup_info" for this set.
        /// LoadCurrentProcessor reads the same key, and Delete removes it.
        /// </summary>
        public bool Save()
        {
            string data = GetString();
            return CSSettings.AddOrUpdateCloudUserSetting(SetId.ToString(), data, "current_backup_info", false);
        }
        /// <summary>
        /// Falls back to a new processor when nothing is stored or the stored text does not
        /// deserialise. A loaded processor is bound to bs.
        /// </summary>
        public static BackupTaskProcessor LoadCurrentProcessor(BackupSet bs)
        {
            string datastr = CSSettings.GetSingleUserSetting(bs.SetId.ToString(), "current_backup_info");
            if (string.IsNullOrEmpty(datastr))
            {
                return new BackupTaskProcessor(bs);
            }
            BackupTaskProcessor ret = BackupTaskProcessorBase.FromString<BackupTaskProcessor>(datastr);
            if (ret == null)
            {
                return new BackupTaskProcessor(bs);
            }
            ret.mBackupSet = bs;
            return ret;
        }

        /// <summary>
        /// Loads the runs and schedule, builds the thread, the subtask store and the cloud client,
        /// then starts the thread last. WorkerFunc uses mSubTaskMgr and mBackupClient right away,
        /// so they must exist before it runs.
        /// </summary>
        public void StartBackupProcessWorker()
        {
            mCurrentTaskRun = BackupTaskRun.GetCurrentTaskRun(mBackupSet);
            mLastTaskRun = BackupTaskRun.GetLastTaskRun(mBackupSet);
            if (mCurrentTaskRun == null)
            {
                mCurrentTaskRun = new BackupTaskRun(mBackupSet);
                mCurrentTaskRun.SaveAsCurrentRun();
            }

            mBackupSet.ScheduleSettings = BackupScheduleSettings.LoadScheduleSettings(mBackupSet);
            ThreadStart startInfo = new ThreadStart(WorkerFunc);
            mProcessThread = new Thread(startInfo); ;


            //initialize task access point
            mSubTaskMgr = new BackupSyncSubTask(SetId.ToString());
            mSubTaskMgr.Initialize();

            mBackupClient = new BackupClientAPI(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, ClientOSEnv.InstanceId, SetId.ToString(), SetName);

            SetNextStartTime();
            mProcessThread.Start();

        }


        /// <summary>
        /// Moves the start time to now and signals the worker. A waiting WorkerFunc wakes at once
        /// and runs ProcessBackup.
        /// </summary>
        public void ForceStart()
        {
            NextBackupStartTime = DateTime.Now;
            mStartEvent.Set();
        }
        /// <summary>
        /// Queues a named snapshot for the next run and wakes the worker. With FullSnapshot true,
        /// ProcessBackup skips the automatic full-backup check and BackupHandler re-seeds before
        /// the snapshot.
        /// </summary>
        public void TakeSnapshot(string SnapshotName, bool FullSnapshot)
        {
            if (mCurrentTaskRun == null)
            {
                mCurrentTaskRun = new BackupTaskRun(mBackupSet);
            }
            mCurrentTaskRun.FullBackup = FullSnapshot;
            mNextsnapShotName = SnapshotName;
            NextBackupStartTime = DateTime.Now;
            mStartEvent.Set();
        }

        /// <summary>
        /// Blocks the worker until the cloud client initialises, retrying every 30 seconds with no
        /// upper limit. No backup work starts before it succeeds.
        /// </summary>
        private void InitializeClient()
        {
            foreach (var v in TargetFolders)
            {
                GTrace.TraceI("[bss][commit][" + SetName + "]Target folder:" + v.TargetFolderRoot);
            }
            while (true)
            {
                Result ret1 = mBackupClient.Initialize();
                if (ret1 == null)
                {
                    GTrace.TraceI("[Backup][clientinit]failed");
                }
                else
                {
                    if (ret1.Success)
                    {
                        break;
                    }
                    GTrace.TraceI("[Backup][clientinit]failed:" + ret1.Reason);
                }

                try
                {
                    Thread.Sleep(30000);
                }
                catch (Exception e)
                { }

            }
        }

        /// <summary>
        /// Worker loop for the backup set. A signalled event runs a backup immediately, and a due
        /// schedule runs one and then holds until the schedule window ends. Otherwise the idle path
        /// processes events between runs. Each turn waits at most 5 seconds.
        /// </summary>
        public void WorkerFunc()
        {
            InitializeClient();
            EnumerateSnapshots();
            while (true)
            {
                BackupTaskStatus = GladBackupTaskStatus.GBTT_PROCESSING_NONE;
                if (mStartEvent.WaitOne(5000))
                {
                    GTrace.TraceI("[Backup]forcestart:" + SetName);
                    ProcessBackup();
                    mLastCompleteTime = DateTime.Now;
                }
                else if (CanStartNow())
                {
                    //seeding or changes
                    ProcessBackup();
                    mLastCompleteTime = DateTime.Now;
                    SetNextStartTime();
                    // Holds the worker after a scheduled run until its window closes, so the same
                    // window does not start a second run. A signal breaks out early.
                    while (true)
                    {
                        if (mStartEvent.WaitOne(5000))
                        {
                            // WaitOne consumed the signal, so it is set again for the outer loop
                            // to act on.
                            mStartEvent.Set();
                            break;
                        }
                        if (CanStop())
                        {
                            GTrace.TraceI("[Backup]Backup stop:[" + mBackupSet.ScheduleSettings.ScheduleType.ToString() + "]" + NextBackupStartTime.ToLocalTime().ToString() + "," + mNextStopTime.ToLocalTime() + "," + DateTime.Now.ToLocalTime().ToString());
                            break;
                        }
                    }
                }
                else
                {
                    GTrace.TraceI("[Backup]can not start:" + SetName);
                    // Between scheduled runs, queued events still get committed and, with
                    // real-time sync on, processed.
                    ProcessInterBackupTasks();
                }

            }
        }

        /// <summary>
        /// First recomputes NextBackupStartTime. Daily, weekly and monthly schedules start when the
        /// current hour and day match it; continuous schedules start once now is past it. Example,
        /// daily with StartTime 2: at 02:15 the computed start is 02:59 today, the hour and day
        /// match, so it starts. At 03:10 the computed start moves to tomorrow, so it does not.
        /// </summary>
        private bool CanStartNow()
        {
            if (mBackupSet.ScheduleSettings == null)
            {
                //no setting
                GTrace.TraceI("[Backup]can not start, no schedule setting:" + SetName);
                return false;
            }
            if (IsTaskPaused())
            {
                GTrace.TraceI("[Backup]can not start, paused:" + SetName);
                return false;
            }
            SetRunningTime(false);
            DateTime now = DateTime.Now.ToLocalTime();
            GTrace.TraceI("[Backup][canstart]" + SetName + "," + mBackupSet.ScheduleSettings.ScheduleType.ToString() + "," + now.ToString() + "," + NextBackupStartTime.ToLocalTime().ToString());
            if (mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettingsBase.Schedule_Daily
               || mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettingsBase.Schedule_Monthly
               || mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettingsBase.Schedule_Weekly)
            {
                //hour and day
                if (now.Hour == NextBackupStartTime.Hour && now.Day == NextBackupStartTime.Day)
                {
                    return true;
                }
            }
            else if (mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettingsBase.Schedule_Continously)
            {
                //continues
                if (now > NextBackupStartTime)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ends the hold after a run. Daily schedules end when the hour changes, and weekly or
        /// monthly ones when the hour or day changes. Continuous schedules end right away, after
        /// recomputing the next start from mLastCompleteTime.
        /// </summary>
        private bool CanStop()
        {
            SetRunningTime(true);
            DateTime now = DateTime.Now.ToLocalTime();
            if (mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettingsBase.Schedule_Daily)
            {
                //hour, just for hour
                if (now.Hour != NextBackupStartTime.Hour)
                {
                    return true;
                }
            }
            else if (mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettingsBase.Schedule_Monthly
               || mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettingsBase.Schedule_Weekly)
            {
                //hour and day
                if (now.Hour != NextBackupStartTime.Hour
                    || now.Day != NextBackupStartTime.Day)
                {
                    return true;
                }
            }
            else if (mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettingsBase.Schedule_Continously)
            {
                return true;
            }
            return false;
        }
        private void SetNextStartTime()
        {
        }
        /// <summary>
        /// Dispatches on the schedule type; other schedule types leave the times unchanged. With
        /// End true, the daily, weekly and monthly variants only log, while the continuous variant
        /// recomputes.
        /// </summary>
        public void SetRunningTime(bool End)
        {
            switch (mBackupSet.ScheduleSettings.ScheduleType)
            {
                case BackupScheduleSettingsBase.Schedule_Daily:
                    SetDailyRunningTime(End);
                    break;
                case BackupScheduleSettingsBase.Schedule_Weekly:
                    SetWeeklyRunningTime(End);
                    break;
                case BackupScheduleSettingsBase.Schedule_Monthly:
                    SetMonthlyRunningTime(End);
                    break;
                case BackupScheduleSettingsBase.Schedule_Continously:
                    SetContinousRunningTime(End);
                    break;
            }
        }

        /// <summary>
        /// The start is minute 59 of hour StartTime today, or tomorrow if that has passed. The stop
        /// is EndTime hours later, wrapping past midnight. Example: StartTime 22 and EndTime 6 give
        /// a start at 22:59 and 24 - 22 + 6 = 8 hours later, a stop at 06:59 the next morning.
        /// </summary>
        private void SetDailyRunningTime(bool End)
        {
            int ST = mBackupSet.ScheduleSettings.StartTime;
            int ET = mBackupSet.ScheduleSettings.EndTime;
            if (End)
            {
                GTrace.TraceI("[Backup][end]Daily Runtime:" + SetName + "," + NextBackupStartTime.ToLocalTime().ToString() + "," + mNextStopTime.ToLocalTime().ToString());
                return;
            }

            DateTime da = DateTime.Now.ToLocalTime();
            DateTime dv = new DateTime(da.Year, da.Month, da.Day, ST, 59, 0, DateTimeKind.Local);

            if (dv < da)
            {
                dv = dv.AddDays(1);
            }
            NextBackupStartTime = dv;
            if (ET > ST)
            {
                mNextStopTime = dv.AddHours(ET - ST);
            }
            else
            {
                mNextStopTime = dv.AddHours(24 - ST + ET);
            }

            GTrace.TraceI("[Backup]Daily Runtime:" + SetName + "," + NextBackupStartTime.ToLocalTime().ToString() + "," + mNextStopTime.ToLocalTime().ToString());
        }

        /// <summary>
        /// Finds the next WeekDay, numbered from Sunday = 0, at minute 59 of hour StartTime.
        /// Example: on a Wednesday (3) with WeekDay 1, 3 &gt; 1 adds 7 - (3 - 1) = 5 days, giving
        /// Monday. On a Monday with the hour already gone, the start moves 7 days on.
        /// </summary>
        private void SetWeeklyRunningTime(bool End)
        {
            int ST = mBackupSet.ScheduleSettings.StartTime;
            int ET = mBackupSet.ScheduleSettings.EndTime;
            int DW = mBackupSet.ScheduleSettings.WeekDay;
            if (End)
            {
                GTrace.TraceI("[Backup][End]Weekly Runtime:" + SetName + "," + NextBackupStartTime.ToLocalTime().ToString() + "," + mNextStopTime.ToLocalTime().ToString());
                return;
            }

            DateTime da = DateTime.Now.ToLocalTime();
            //  Change date to this week
            int day = da.Day;
            //  System day number change from sunday = 0
            if ((int)da.DayOfWeek > DW)
            {
                day += 7 - ((int)da.DayOfWeek - DW);
            }
            else
            {
                day += DW - (int)da.DayOfWeek;
            }

            //  Modify day number and time
            DateTime dv = new DateTime(da.Year, da.Month, da.Day, ST, 59, 0, DateTimeKind.Local).AddDays(day - da.Day);

            //  Change to next week
            if (dv < da)
            {
                // The same weekday whose start time has already passed moves to the following
                // week.
                dv = dv.AddDays(7);
            }

            //  Save start time
            NextBackupStartTime = dv;

            //  Check if backup last multiple days
            if (ET > ST)
            {
                mNextStopTime = dv.AddHours(ET - ST);
            }
            else
            {
                mNextStopTime = dv.AddHours(24 - ST + ET);
            }

            GTrace.TraceI("[Backup]Weekly Runtime:" + SetName + "," + NextBackupStartTime.ToLocalTime().ToString() + "," + mNextStopTime.ToLocalTime().ToString());
        }

        /// <summary>
        /// MonthDay is stored zero-based, hence the +1, and the day is capped at the month's
        /// length. Example: MonthDay 30 gives day 31, and in a 30-day month day 30. The stop time
        /// uses the same wrap rule as the daily schedule.
        /// </summary>
        private void SetMonthlyRunningTime(bool End)
        {
            int ST = mBackupSet.ScheduleSettings.StartTime;
            int ET = mBackupSet.ScheduleSettings.EndTime;
            int MD = mBackupSet.ScheduleSettings.MonthDay + 1;
            if (End)
            {
                GTrace.TraceI("[Backup][end]Monthly Runtime:" + SetName + "," + NextBackupStartTime.ToLocalTime().ToString() + "," + mNextStopTime.ToLocalTime().ToString());
                return;
            }

            DateTime da = DateTime.Now.ToLocalTime();
            DateTime dv = new DateTime(da.Year, da.Month, Math.Min(MD, DateTime.DaysInMonth(da.Year, da.Month)), ST, 59, 0, DateTimeKind.Local);

            if (dv < da)
            {
                // AddMonths keeps the day already chosen, so a capped day stays capped; for
                // example, the 28th of a short month becomes the 28th of the next.
                dv = dv.AddMonths(1);
            }

            NextBackupStartTime = dv;

            if (ET > ST)
            {
                mNextStopTime = dv.AddHours(ET - ST);
            }
            else
            {
                mNextStopTime = dv.AddHours(24 - ST + ET);
            }

            GTrace.TraceI("[Backup]Monthly Runtime:" + SetName + "," + NextBackupStartTime.ToLocalTime().ToString() + "," + mNextStopTime.ToLocalTime().ToString());
        }

        /// <summary>
        /// The next start is mLastCompleteTime plus BackupInterval, in minutes when IntervalType is
        /// 0 and in hours otherwise. The stop is always 2 minutes after the start. Example: a
        /// completion at 10:00 with 30 minutes gives a start at 10:30 and a stop at 10:32.
        /// </summary>
        private void SetContinousRunningTime(bool End)
        {
            int BI = mBackupSet.ScheduleSettings.BackupInterval;
            int IT = mBackupSet.ScheduleSettings.IntervalType;

            if (End)
            {
                if (IT == 0)
                {
                    //  Minutes
                    NextBackupStartTime = mLastCompleteTime.AddMinutes(BI);
                    mNextStopTime = NextBackupStartTime.AddMinutes(2);
                }
                else
                {
                    //  Hours
                    NextBackupStartTime = mLastCompleteTime.AddHours(BI);
                    mNextStopTime = NextBackupStartTime.AddMinutes(2);
                }
            }
            else
            {
                if (IT == 0)
                {
                    //  Minutes
                    NextBackupStartTime = mLastCompleteTime.AddMinutes(BI);
                    mNextStopTime = NextBackupStartTime.AddMinutes(2);
                }
                else
                {
                    //  Hours
                    NextBackupStartTime = mLastCompleteTime.AddHours(BI);
                    mNextStopTime = NextBackupStartTime.AddMinutes(2);
                }
            }

            GTrace.TraceI("[Backup]continoues Runtime:" + SetName + "," + NextBackupStartTime.ToLocalTime().ToString() + "," + mNextStopTime.ToLocalTime().ToString());

        }


    }
}
