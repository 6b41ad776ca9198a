/*
 * Defines the persisted data for backup sets: schedule settings, processor state and per-run
 * statistics, each written as indented JSON under short keys, with strings over 5000 characters
 * gzipped behind a "GZIP" marker. BackupSet ties one set's target folders, optional schedule
 * settings and a BackupTaskProcessor together. It saves itself and its children to cloud user
 * settings and exposes display strings and progress figures read from the processor's last and
 * current runs. The expected order is FromString, which also loads the target folders, then
 * Initialize, which subscribes folder monitors and starts the worker. Most display properties
 * dereference the processor, so they need Initialize to have run first.
 */
using PelleNex;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using user;

namespace DraviFen
{
    /// <summary>
    /// Because the class carries DataContract, Json.NET serializes only the DataMember properties,
    /// each under its JsonProperty name. The setters store any int without range checks.
    /// </summary>
    [DataContract(Namespace = "")]
    public class BackupScheduleSettingsBase
    {
        [DataMember]
        [JsonProperty("st")]
        public int ScheduleType { get { return mScheduleType; } 
            set
            {
                mScheduleType= value;
            } 
        }
        /// <summary>
        /// No JsonProperty here, so the JSON key is the property name "BackupSetId"; a new object
        /// starts with an empty string.
        /// </summary>
        [DataMember]
        public string BackupSetId { 
            get 
            { 
                return mBackupSetId; 
            }
            set
            {
                mBackupSetId = value;
            }
        }
        /// <summary>
        /// Values for ScheduleType, 0 to 3; IntervalType uses its own pair of constants starting
        /// again at 0.
        /// </summary>
        public const int Schedule_Daily = 0;
        public const int Schedule_Weekly = 1;
        public const int Schedule_Monthly = 2;
        public const int Schedule_Continously = 3;
        public const int IntervalType_Minutes = 0;
        /// <summary>
        /// Any value other than IntervalType_Minutes is read as hours (BackupTaskProcessor.SetContinousRunningTime).
        /// </summary>
        public const int IntervalType_Hours = 1;

        /// <summary>
        /// These initializers are what a freshly constructed object carries, for example
        /// BackupInterval 10 with IntervalType 0, which is IntervalType_Minutes.
        /// </summary>
        private int mScheduleType = 0;
        private int mWeekDay = 0;
        private int mMonthDay = 0;
        private int mStartTime = 19;
        private int mEndTime = 23;
        private int mBackupInterval = 10;
        private int mIntervalType = 0;
        private bool mRealTimeSync = true;
        private int mSyncupInterval = 10;
        private string mBackupSetId = "";

        [DataMember]
        [JsonProperty("wkd")]
        public int WeekDay { get { return mWeekDay; }
            set
            {
                mWeekDay= value;
            }
        }
        [DataMember]
        [JsonProperty("mhd")]
        public int MonthDay { get { return mMonthDay; } 
            set
            {
                mMonthDay= value;
            }
        }
        [DataMember]
        [JsonProperty("stt")]
        public int StartTime { get { return mStartTime; } 
            set
            {
                mStartTime= value;
            }
        }
        [DataMember]
        [JsonProperty("edt")]
        public int EndTime { get { return mEndTime; } 
            set
            {
                mEndTime= value;
            }
        }
        [DataMember]
        [JsonProperty("bpi")]
        public int BackupInterval { get { return mBackupInterval; } 
            set
            {
                mBackupInterval= value;
            }
        }
        [DataMember]
        [JsonProperty("ilt")]
        public int IntervalType { get { return mIntervalType; } 
            set
            {
                mIntervalType= value;
            }
        }
        [DataMember]
        [JsonProperty("rts")]
        public bool RealTimeSync { get { return mRealTimeSync; } 
            set
            {
                mRealTimeSync= value;
            }
        }
        [DataMember]
        [JsonProperty("spi")]
        public int SyncupInterval { get { return mSyncupInterval; } 
            set
            {
                mSyncupInterval= value;
            }
        }
        public String GetString()
        {
            // All values are written to the JSON, because several fields start from non-default
            // initial values and a missing key would read back as that initial value.
            String s = JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Include });
            // Strings over 5000 characters are compressed behind a four-character marker: a
            // 4000-character JSON is returned unchanged, while a 6000-character one becomes "GZIP"
            // plus the compressed text. Indented JSON of an object begins with "{", so plain
            // output never starts with the marker.
            if (s.Length > 5000)
            {
                s = "GZIP" + StringCompressor.ZipToString(s);
            }
            return s;
        }
        /// <summary>
        /// Reverses GetString: drops the four marker characters, unzips, then lets Json.NET build a
        /// T. Being generic lets callers name the concrete type to create. Unmarked strings are
        /// deserialized directly.
        /// </summary>
        public static T FromString<T>(String s)
        {
            if (s.StartsWith("GZIP"))
            {
                s = StringCompressor.UnzipFromString(s.Substring(4));
            }
            return JsonConvert.DeserializeObject<T>(s);
        }
    }
    /// <summary>
    /// Serialized state of one backup processor, stored with the same marker and gzip scheme as the
    /// schedule settings.
    /// </summary>
    [DataContract(Namespace = "")]
    public class BackupTaskProcessorBase
    {
        private user.GladBackupStatus mBackupStatus = user.GladBackupStatus.GBST_NOT_CONFIGURED;
        private int mFullBackupDays = 0;
        /// <summary>
        /// DateTime.Now initializers mean that a new object, or one read from JSON lacking these
        /// keys, holds its own construction time.
        /// </summary>
        private DateTime mLastFullBackupTime = DateTime.Now;
        private DateTime mNextStartTime = DateTime.Now;
        private long mChangesSinceLastSnapshot = 0;

        [DataMember]
        [JsonProperty("gbs")]
        public user.GladBackupStatus BackupStatus { get { return mBackupStatus; } 
            set
            {
                mBackupStatus= value;
            }
        }
        [DataMember]
        [JsonProperty("fbd")]
        public int FullBackupDays { get { return mFullBackupDays; } 
            set
            {
                mFullBackupDays= value;
            }
        }
        [DataMember]
        [JsonProperty("lfbt")]
        public DateTime LastFullBackupTime { get { return mLastFullBackupTime; } 
            set
            {
                mLastFullBackupTime= value;
            }
        }

        [DataMember]
        [JsonProperty("nbsst")]
        public DateTime NextBackupStartTime { get { return mNextStartTime; } 
            set
            {
                mNextStartTime= value;
            }
        }
        [DataMember]
        [JsonProperty("csls")]
        public long ChangesSinceLastSnapshot { get { return mChangesSinceLastSnapshot; } 
            set
            {
                mChangesSinceLastSnapshot= value;
            }
        }
        public String GetString()
        {
            // Unlike the schedule settings, this uses DefaultValueHandling.Ignore: any property
            // equal to its type default (0, false, null, default DateTime) is left out. On
            // reading, that property keeps its field initializer instead.
            String s = JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
            if (s.Length > 5000)
            {
                s = "GZIP" + StringCompressor.ZipToString(s);
            }
            return s;
        }
        public static T FromString<T>(String s)
        {
            if (s.StartsWith("GZIP"))
            {
                s = StringCompressor.UnzipFromString(s.Substring(4));
            }
            return JsonConvert.DeserializeObject<T>(s);
        }
    }
    /// <summary>
    /// Statistics for a single backup run. Worker threads update them through the On* helpers,
    /// which lock on the instance itself.
    /// </summary>
    [DataContract(Namespace = "")]
    public class BackupTaskRunBase
    {
        private String mTaskRunId = "";
        private String mSnapshotName = "";
        private DateTime mStartTime = DateTime.Now;
        private DateTime mEndTime = DateTime.Now;
        private Boolean mFullBackup = false;
        private user.GladBackupTaskStatus mRunStatus = user.GladBackupTaskStatus.unknown;
        private long mFileCount = 0;
        private long mDeleteCount = 0;
        private long mFolderCount = 0;
        private long mSkipCount = 0;
        private long mTotalSize = 0;
        private String mCurrentStatus = "";
        private long mFailedCount = 0;
        /// <summary>
        /// Protected so derived run types can adjust them directly. A ProcessedCount of -1 marks a
        /// count not yet known, which PendingTaskCount passes on as -1.
        /// </summary>
        protected int mTotalTaskCount = 0;
        protected long mProcessedCount = -1;

        [DataMember]
        [JsonProperty("trid")]
        public String TaskRunId { get { return mTaskRunId; } 
            set
            {
                mTaskRunId= value;
            }
        }
        [DataMember]
        [JsonProperty("ssn")]
        public String SnapshotName { get { return mSnapshotName; } 
            set
            {
                mSnapshotName= value;
            }
        }
        /// <summary>
        /// The key "st" also appears in the schedule settings with another meaning; keys only need
        /// to be unique within one class.
        /// </summary>
        [DataMember]
        [JsonProperty("st")]
        public DateTime StartTime { get { return mStartTime; } 
            set
            {
                mStartTime= value;
            }
        }
        [DataMember]
        [JsonProperty("et")]
        public DateTime EndTime { get { return mEndTime; } 
            set
            {
                mEndTime= value;
            }
        }
        [DataMember]
        [JsonProperty("fb")]
        public Boolean FullBackup { get { return mFullBackup; } 
            set
            {
                mFullBackup= value;
            }
        }
        [DataMember]
        [JsonProperty("rs")]
        public user.GladBackupTaskStatus BackupTaskStatus { get { return mRunStatus; } 
            set
            {
                mRunStatus= value;
            }
        }
        [DataMember]
        [JsonProperty("fc")]
        public long FileCount { get { return mFileCount; } 
            set
            {
                mFileCount= value;
            }
        }
        [DataMember]
        [JsonProperty("dc")]
        public long DeleteCount{ get { return mDeleteCount; } 
            set
            {
                mDeleteCount= value;
            }
        }
        [DataMember]
        [JsonProperty("foc")]
        public long FolderCount { get { return mFolderCount; } 
            set
            {
                mFolderCount= value;
            }
        }
        [DataMember]
        [JsonProperty("skc")]
        public long SkipCount { get { return mSkipCount; } 
            set
            {
                mSkipCount= value;
            }
        }
        [DataMember]
        [JsonProperty("ts")]
        public long TotalSize { get { return mTotalSize; } 
            set
            {
                mTotalSize= value;
            }
        }
        [DataMember]
        [JsonProperty("cs")]
        public String CurrentStatus { get { return mCurrentStatus; } 
            set
            {
                mCurrentStatus= value;
            }
        }
        [DataMember]
        [JsonProperty("fac")]
        public long FailedCount { get { return mFailedCount; } 
            set
            {
                mFailedCount= value;
            }
        }
        [DataMember]
        [JsonProperty("ttc")]
        public int TotalTaskCount { get { return mTotalTaskCount; }
            set
            {
                mTotalTaskCount= value;
            }
        }
        [DataMember]
        [JsonProperty("pc")]
        public long ProcessedCount { get { return mProcessedCount; }
            set
            {
                mProcessedCount= value;
            }
        }
        /// <summary>
        /// Computed and not a DataMember, so it is never serialized. If either count is -1 the
        /// result is -1; otherwise, for example, 50 total and 20 processed gives 30 pending.
        /// </summary>
        public long PendingTaskCount { get 
            {
                if(mTotalTaskCount==-1 || mProcessedCount==-1)
                {
                    return -1;
                }
                return mTotalTaskCount - mProcessedCount;
            }
        }
        /// <summary>
        /// Each On* helper increments under the instance lock so concurrent reports are not lost in
        /// a read-modify-write race. The plain property setters take no lock.
        /// </summary>
        public void OnSingleTaskFailed()
        {
            lock (this)
            {
                this.FailedCount++;
            }
        }
        public void OnSingleTaskSkipped()
        {
            lock (this)
            {
                this.SkipCount++;
            }
        }
        public void OnSingleFileDeleted()
        {
            lock (this)
            {
                this.DeleteCount++;
            }
        }
        /// <summary>
        /// Count and size change under one lock, so a reader taking the same lock sees them agree;
        /// uploads of 1024 and 2048 bytes give FileCount 2 and TotalSize 3072.
        /// </summary>
        public void OnSingleFileUploaded(long size)
        {
            lock (this)
            {
                this.FileCount++;
                this.TotalSize += size;
            }
        }
        /// <summary>
        /// Tasks counted in mTotalTaskCount but not in CurrentTotal are treated as processed, plus
        /// the CurrentDone among those still present. For example, total 100, CurrentTotal 40 and
        /// CurrentDone 10 give ProcessedCount 70.
        /// </summary>
        public void SyncWithDB(long CurrentTotal, long CurrentDone)
        {
            lock (this)
            {
               // Logged before the update, so the trace shows the run total that the calculation
               // will use.
               PelleNex.GTrace.TraceI("[br][syncwitdb]"+ mTotalTaskCount.ToString()+","+CurrentTotal.ToString()+","+CurrentDone.ToString());
                
                this.ProcessedCount = this.mTotalTaskCount - CurrentTotal + CurrentDone;
            }
        }
        /// <summary>
        /// Each queued task raises the total, so PendingTaskCount grows by one per call.
        /// </summary>
        public void OnAddNewTask()
        {
            lock (this)
            {
                this.mTotalTaskCount++;
            }
        }
        /// <summary>
        /// Zeroes the task, processed, failed and skipped counts, which makes PendingTaskCount 0
        /// rather than -1. FileCount, DeleteCount, FolderCount, TotalSize and the times keep their
        /// values.
        /// </summary>
        public void Reset()
        {
            mTotalTaskCount = 0;
            mProcessedCount = 0;
            FailedCount = 0;
            SkipCount = 0;
            PelleNex.GTrace.TraceI("[br][Reset]" + mTotalTaskCount.ToString());
        }
        public String GetString()
        {
            // Same Ignore rule as the processor state: values equal to their type default are
            // omitted and read back as the field initializer.
            String s = JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });
            if (s.Length > 5000)
            {
                s = "GZIP" + StringCompressor.ZipToString(s);
            }
            return s;
        }
        public static T FromString<T>(String s)
        {
            if (s.StartsWith("GZIP"))
            {
                s = StringCompressor.UnzipFromString(s.Substring(4));
            }
            return JsonConvert.DeserializeObject<T>(s);
        }
    }

    /// <summary>
    /// One backup set as seen by the client. It holds its target folders and schedule settings,
    /// delegates run data and sub-task queries to its processor, and persists itself under
    /// "cloud_backup_sets".
    /// </summary>
    [DataContract(Namespace = "")]
    public class BackupSet:GladBackupSetBase
    {
        /// <summary>
        /// The processor stays null until Initialize; Delete and Save work without it, but most
        /// display properties do not check for null.
        /// </summary>
        private BackupScheduleSettings mScheduleSettings = null;
        private BackupTaskProcessor mBackupProcessor = null;

        /// <summary>
        /// Only renames the in-memory set and always reports success; SaveSet or Save must follow
        /// for the new name to persist.
        /// </summary>
        public virtual user.Result SetSetName(string NewName)
        {
            user.Result result = new user.Result();
            this.SetName = NewName;
            result.Success = true;
            return result;
        }
        public virtual string IconColor { get { return MMCStyleBase.StyleContext.IconColor; } }
        public virtual string BtnColor { get { return MMCStyleBase.StyleContext.BtnColor; } }
        public virtual string HightLightBorderColor { get { return MMCStyleBase.StyleContext.HightLightBorderColor; } }
        /// <summary>
        /// Relative time of the processor's last full backup; needs Initialize to have set
        /// mBackupProcessor.
        /// </summary>
        public string LastFullBackupTime
        {
            get
            {
                return CommonUtilsShared.GetRelativeTimeString(mBackupProcessor.LastFullBackupTime);
            }
        }
        /// <summary>
        /// Returns an empty string when no run has finished yet; the same rule holds for
        /// LastBackupDuration, FileCount, BackupSize and DeletdCount.
        /// </summary>
        public virtual string LastBackupTime
        {
            get
            {
                if (this.mBackupProcessor.LastTaskRun == null)
                {
                    return "";
                }
                return CommonUtilsShared.GetRelativeTimeString(mBackupProcessor.LastTaskRun.StartTime);
            }
        }
        /// <summary>
        /// A paused set shows the literal "Paused" in place of the scheduled time.
        /// </summary>
        public virtual string NextBackupTime
        {
            get {
                if (Paused)
                    return "Paused";
                return CommonUtilsShared.GetRelativeFutureTimeString(mBackupProcessor.NextBackupStartTime);
            }
        }
        public virtual string LastBackupDuration
        {
            get {
                if (this.mBackupProcessor.LastTaskRun == null)
                {
                    return "";
                }
                return CommonUtilsShared.GetRelativeTimeDuration(mBackupProcessor.LastTaskRun.StartTime, mBackupProcessor.LastTaskRun.EndTime);
            }
        }
        /// <summary>
        /// May be null, in which case Delete and Save skip the schedule step.
        /// </summary>
        public virtual BackupScheduleSettings ScheduleSettings
        {
            get { return mScheduleSettings; }
            set
            {
                mScheduleSettings = value;
            }
        }
        public virtual string FileCount
        {
            get
            {
                if (this.mBackupProcessor.LastTaskRun == null)
                {
                    return "";
                }
                return mBackupProcessor.LastTaskRun.FileCount.ToString()??"";
            }
        }

        /// <summary>
        /// Percentage of the current run's tasks processed, 0 when no run is active or no tasks are
        /// counted. Total 200 and Done 50 give 25.
        /// </summary>
        public virtual long TaskProgress
        {
            get {
                BackupTaskRun btrun = this.mBackupProcessor.CurrentTaskRun;
                if(btrun == null)
                {
                    return 0;
                }
                long Total = btrun.TotalTaskCount;
                long Done = btrun.ProcessedCount;
                if (Total == 0)
                    return 0;
                // Clamping keeps the figure at most 100 when ProcessedCount runs ahead of
                // TotalTaskCount, for example 210 of 200.
                if (Done > Total)
                        Done = Total;
                return (int)((100.0 * Done) / Total);
            }
            set {
            }
        }
        public virtual string BackupSize {
            get
            {
                if (this.mBackupProcessor.LastTaskRun == null)
                {
                    return "";
                }
                return CommonUtilsShared.FormatBytes(mBackupProcessor.LastTaskRun.TotalSize);
            }
        }
        public virtual string DeletdCount
        {
            get
            {
                if (this.mBackupProcessor.LastTaskRun == null)
                {
                    return "";
                }
                return mBackupProcessor.LastTaskRun.DeleteCount.ToString() ?? "";
            }
        }

        /// <summary>
        /// These three report 0 when no run is active; while a run is active ProcessedCount passes
        /// through the run's value, including -1.
        /// </summary>
        public virtual int TotalTaskCount { get {
                BackupTaskRun btrun = this.mBackupProcessor.CurrentTaskRun;
                if (btrun == null)
                {
                    return 0;
                }
                return btrun.TotalTaskCount;
            } }

        public virtual Int64 ProcessedCount { get
            {
                BackupTaskRun btrun = this.mBackupProcessor.CurrentTaskRun;
                if (btrun == null)
                {
                    return 0;
                }
                return btrun.ProcessedCount;
            } }
        public virtual Int64 FailedTaskCount {
			get {
				if(mBackupProcessor.CurrentTaskRun!=null)
					return mBackupProcessor.CurrentTaskRun.FailedCount;
				return 0;
			}
		}
		
        /// <summary>
        /// The setter replaces the list reference without saving or resubscribing folder monitors.
        /// </summary>
        public virtual List<TargetFolder> TargetFolders
        {
            get { return mTargetFolders; }
            set
            {
                mTargetFolders = value;
            }
        }
		
		public BackupTaskProcessor TaskProcessor { get { return mBackupProcessor; } }
        /// <summary>
        /// Passes straight to the processor; the defaults leave snapshot, marker and page size for
        /// it to interpret.
        /// </summary>
        public virtual user.DirResult ListSnapshotDir(String path, String snapshotid = null, String marker = null,int maxkey = 0, Boolean folderOnly = false)
        {
            return mBackupProcessor.ListSnapshotDir(path, snapshotid, marker, maxkey, folderOnly);
        }

        /// <summary>
        /// Starts as an empty list so loops work before LoadTargetFolder, which replaces it when
        /// stored folders exist.
        /// </summary>
        private System.Collections.Generic.List<TargetFolder> mTargetFolders = new System.Collections.Generic.List<TargetFolder>();
        /// <summary>
        /// Shared by worker threads; every access locks on the list object itself.
        /// </summary>
        List<PelleNex.GladBackupSubRunningTask> mRunningTasks = new List<PelleNex.GladBackupSubRunningTask>();

        /// <summary>
        /// Both constructors stamp DeviceId with this machine's ClientOSEnv.InstanceId.
        /// </summary>
        public BackupSet()
        {
            this.DeviceId = ClientOSEnv.InstanceId;
        }

        public BackupSet(string Name, Guid Id)
        {
            SetName = Name;
            SetId = Id;
            this.DeviceId = ClientOSEnv.InstanceId;
        }
        /// <summary>
        /// Deletes each target folder and the schedule settings, then the set's own entry keyed by
        /// SetId; only that final removal decides the return value.
        /// </summary>
        public bool Delete()
        {
            foreach (var c in this.mTargetFolders)
            {
                c.Delete();
            }
            if(ScheduleSettings!=null)
            {
                ScheduleSettings.Delete();
            }
            return CSSettings.DeleteCloudUserSetting(SetId.ToString(), "cloud_backup_sets",false);
        }
        /// <summary>
        /// Children are saved before the set itself, each with the same ForceSyncCloud flag; the
        /// result is that of SaveSet alone.
        /// </summary>
        public bool Save(bool ForceSyncCloud)
        {
            foreach (var c in this.mTargetFolders)
            {
                c.Save(ForceSyncCloud);
            }
            if (ScheduleSettings != null)
            {
                ScheduleSettings.Save(ForceSyncCloud);
            }
            return SaveSet(ForceSyncCloud);
        }
        /// <summary>
        /// Writes only this set's JSON, keyed by SetId in "cloud_backup_sets"; target folders and
        /// schedule settings are not touched.
        /// </summary>
        public bool SaveSet(bool ForceSyncCloud)
        {
            string s = this.GetString();
            return CSSettings.AddOrUpdateCloudUserSetting(SetId.ToString(), s, "cloud_backup_sets", ForceSyncCloud);
        }
        /// <summary>
        /// Order matters: monitors are subscribed from the current mTargetFolders, so folders must
        /// already be loaded, and the processor is created before its worker starts. Always returns
        /// true.
        /// </summary>
        public bool Initialize()
        {
            SubscribeToFolderChanges();
            this.mBackupProcessor = BackupTaskProcessor.LoadCurrentProcessor(this);

            mBackupProcessor.StartBackupProcessWorker();
            return true;
        }
        /// <summary>
        /// A paused set is resumed first, which also saves it without forcing a cloud sync; the
        /// start request is skipped before Initialize.
        /// </summary>
        public virtual void ForceStart()
        {
            if (Paused)
            {
                Resume(false);
            }
            if (mBackupProcessor != null)
            {
                mBackupProcessor.ForceStart();
            }
        }
        /// <summary>
        /// Pause and Resume only flip the flag and persist the set record; they do not call the
        /// processor.
        /// </summary>
        public virtual void Pause(Boolean ForceSyncCloud=false)
        {
            this.Paused = true;
            SaveSet(ForceSyncCloud);
        }
        public virtual void Resume(Boolean ForceSyncCloud=false)
        {
            this.Paused = false;
            SaveSet(ForceSyncCloud);
        }
        /// <summary>
        /// Like ForceStart, this resumes a paused set before handing the snapshot request to the
        /// processor.
        /// </summary>
        public virtual void TakeSnapshot(String SnapshotName, Boolean FullSnapshot)
        {
            if(Paused)
            {
                Resume(false);
            }
            if(mBackupProcessor!=null)
            {
                mBackupProcessor.TakeSnapshot(SnapshotName, FullSnapshot);
            }
        }
        /// <summary>
        /// Duplicates are matched case-insensitively against OriginalTargetFolderRoot after
        /// normalizing; nothing is saved here, so Save must follow to persist the new folder.
        /// </summary>
        public void AddIncludePath(String p)
        {
            // Collapses doubled backslashes and trims spaces, so " C:\\Data " compares as
            // "C:\Data".
            String p1 = p.Trim().Replace("\\\\", "\\");
            foreach(var tfe in this.mTargetFolders)
            {
                if(string.Compare(tfe.OriginalTargetFolderRoot,p1,true)==0)
                {
                    GTrace.TraceI("[BackupMgrBase]Add target folder, already exists:" + p);
                    return;
                }
            }
            GTrace.TraceI("[BackupMgrBase]Add target folder:" + p);
            var newTFolder = new TargetFolder(p,this);
            mTargetFolders.Add(newTFolder);
            GTrace.TraceI("[BackupMgrBase]Add target folder:" + p + "," + mTargetFolders.Count.ToString());
        }
        /// <summary>
        /// Logs each folder with its exclusions and adds it, then saves the whole set once at the
        /// end rather than once per folder.
        /// </summary>
        public virtual void AddTargetFolders(List<TargetFolder> tfs, Boolean ForceSync = false)
        {
            GTrace.TraceI("[BackupMgrBase][atf]" + tfs.Count.ToString());
            foreach (var v in tfs)
            {
                GTrace.TraceI("[BackupMgrBase][atf]+++++++++" + v.OriginalTargetFolderRoot + "," + v.TargetFolderRoot + "," + v.DisplayName);
                if (v.ExcludedFolderList != null)
                {
                    foreach (var e in v.ExcludedFolderList)
                    {
                        GTrace.TraceI("[BackupMgrBase][atf]" + e.FolderName);
                    }
                }
                GTrace.TraceI("[BackupMgrBase][atf]---------");
                AddTargetFolder(v);
            }
            this.Save(ForceSync);
        }
        /// <summary>
        /// Removes the first folder whose TargetFolderRoot matches case-insensitively and deletes
        /// its stored data; the set record itself is not saved.
        /// </summary>
        public virtual void DeleteTargetFolder(TargetFolder tf1)
        {
            foreach(var tfe in this.mTargetFolders)
            {
                if(string.Compare(tfe.TargetFolderRoot,tf1.TargetFolderRoot,true)==0)
                {
                    this.mTargetFolders.Remove(tfe);
                    tfe.Delete();
                    // Returning straight after Remove matters, because continuing a foreach over a
                    // modified List throws InvalidOperationException.
                    return;
                }
            }
        }
        /// <summary>
        /// Silently ignores a folder whose TargetFolderRoot is already present; only newly added
        /// folders get ForceSync.
        /// </summary>
        void AddTargetFolder(TargetFolder tf1)
        {
            foreach (var tfe in this.mTargetFolders)
            {
                if (string.Compare(tfe.TargetFolderRoot, tf1.TargetFolderRoot, true) == 0)
                {
                    return;
                }
            }
            this.mTargetFolders.Add(tf1);
            tf1.ForceSync();
        }
        /// <summary>
        /// Returns null if the base deserialization gives null; otherwise fills mTargetFolders from
        /// their separate settings entries.
        /// </summary>
        public static BackupSet FromString(String s)
        {
            BackupSet s1 = GladBackupSetBase.FromString<BackupSet>(s);
            if (s1 != null)
            {
                s1.LoadTargetFolder();
            }
            return s1;
        }
        /// <summary>
        /// Reads the entries stored under "backup_set_targets-" plus SetId. If there are none, the
        /// current list is kept.
        /// </summary>
        public void LoadTargetFolder()
        {
            var us1 = CSSettings.GetUserSettings("backup_set_targets-" + this.SetId.ToString());
            if (us1 == null || us1.Count == 0)
            {
                return;
            }
            GTrace.TraceI("[BackupMgrBase][loadtarget]" + this.SetId.ToString());
            // The list is rebuilt rather than appended to, so calling this again does not
            // duplicate folders.
            this.mTargetFolders = new List<TargetFolder>();
            foreach (var v1 in us1)
            {
                
                var cc = TargetFolder.FromString(this,v1.Value);
                // Entries that fail to parse or lack an original root are dropped without a trace
                // entry.
                if (cc != null && !String.IsNullOrEmpty(cc.OriginalTargetFolderRoot))
                {
                    GTrace.TraceI("[BackupMgrBase][loadtarget]" + cc.OriginalTargetFolderRoot);
                    this.mTargetFolders.Add(cc);
                }
            }
        }
        /// <summary>
        /// These query methods pass through to the processor and need Initialize to have run.
        /// </summary>
        public virtual List<SubTask> GetDisplayPendingSubTasks(string Status,Int64 MaxCount)
        {
            return this.mBackupProcessor.GetDisplaySubTasks(Status,MaxCount);
        }
        public virtual Int64 GetSubTaskCountByStatus(string Status)
        {
            return this.mBackupProcessor.GetSubTaskCountByStatus(Status);
        }
        public Boolean DeleteSubTask(Int64 Index)
        {
            return this.mBackupProcessor.DeleteSubTask(Index);
        }
        public virtual List<BackupTaskRun> GetPastBackupRuns()
        {
            return this.mBackupProcessor.GetPastBackupRuns();
        }

        /// <summary>
        /// Only folders with a non-empty MonitorRootFolder are watched, each folder object
        /// receiving its own change notices.
        /// </summary>
        private void SubscribeToFolderChanges()
        {
            foreach (var ns1 in this.mTargetFolders)
            {
                if (!String.IsNullOrEmpty(ns1.MonitorRootFolder))
                {
                    try
                    {
                        FolderChangeMonitorMgr.SubscribeToFolderChange(ns1.MonitorRootFolder, ns1);
                    }
                    catch (Exception e)
                    {
                        // A failure is traced and the loop goes on, so one folder that cannot be
                        // watched does not stop the others.
                        GTrace.TraceException("[SubscribeToFolderChanges]Failed to monitor:" + ns1.MonitorRootFolder, e);
                    }
                }
            }
        }
        public void OnChange(WatcherChangeTypes ChangeType, string ChangeTarget, string OldTarget)
        {
            
        }
        /// <summary>
        /// Exact, case-insensitive match on TargetFolderRoot only: with root "C:\Data", the path
        /// "C:\Data\Docs" gives false.
        /// </summary>
        public Boolean IsIncludedAsTargetFolder(string RealPath)
        {
            foreach (var v in this.mTargetFolders)
            {
                if(string.Compare(v.TargetFolderRoot,RealPath,true)==0)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// List access is serialized on the list's own lock, so tasks can be added and removed from
        /// several threads.
        /// </summary>
        public virtual void AddRunningTask(GladBackupSubRunningTask st)
        {
            lock (this.mRunningTasks)
            {
                try
                {
                    this.mRunningTasks.Add(st);
                }
                catch (Exception)
                {

                }
            }
        }
        /// <summary>
        /// List.Remove returns false when the task is absent, so removing a task twice has no
        /// further effect.
        /// </summary>
        public virtual void RemoveRunningTask(GladBackupSubRunningTask st)
        {
            lock (this.mRunningTasks)
            {
                try
                {
                    this.mRunningTasks.Remove(st);
                }
                catch (Exception)
                {

                }
            }
        }
        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate it freely while tasks keep
        /// being added or removed.
        /// </summary>
        public virtual List<GladBackupSubRunningTask> GetRuningTasks()
        {
            List<GladBackupSubRunningTask> nRunningTasks = new List<GladBackupSubRunningTask>();
            lock (this.mRunningTasks)
            {
                foreach (var st in this.mRunningTasks)
                {
                    nRunningTasks.Add(st);
                }
            }
            return nRunningTasks;
        }
       
        
    }
}
