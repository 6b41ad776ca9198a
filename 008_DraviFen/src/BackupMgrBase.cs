/*
 * Keeps the in-memory list of backup sets and serves the string-parameter requests that read and
 * change them, each answered with a Result. BaseInitalize must run first: it loads every set
 * stored in user settings under TagCloudBackupSets, and most requests then find their set through
 * GetBackupSetById on that list. Requests mostly split a newline-separated parameter, and some
 * first decode it from base64 UTF-8. They then call into the matching BackupSet, serialize any
 * data with Json.NET into Result.Context, and turn any exception into Result.Reason. Restore
 * requests go unchanged to RestoreManager, and subclasses hook in through the virtual OnBackupSet*
 * methods and the two factory methods.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;

using PelleNex;
using user;
using Newtonsoft.Json;

namespace DraviFen
{
    public class BackupMgrBase : BackupMgrInterface
    {
		/// <summary>
		/// Settings key under which CSSettings holds one NamedValue per stored backup set;
		/// InternalGetAllBackupSets reads every entry under it.
		/// </summary>
		public const string TagCloudBackupSets = "cloud_backup_sets";
        public const string TagCurrentBackupInfo = "current_backup_info";
        public const string TagtBackupSetScheduleSettings = "backup_schedule_settings";
        public const string TagBackupSetInfo = "backup_set_info";
        public const string TagBackupSetTargetFolders = "backup_set_targets";
        public const string TagBackupSetTaskRun = "backup_task_run";
        public const string TagBackupSetLastTaskRun = "backup_task_run_last";
        public const string TagBackupSetCurrentTaskRun = "backup_task_run_current";
        public const string TagRestoreTask = "restore_task";
        public const string TagRestoreItem = "restore_item";

        /// <summary>
        /// Name given to the default set that GetDefaultBackupSet creates when storage holds no set
        /// flagged as default.
        /// </summary>
        public const string LeagcyBackupSetName = "Default Backup Set";

        /// <summary>
        /// Guards mBackupSets. It is held while the list is replaced, added to, removed from,
        /// serialized or searched. Objects returned by GetBackupSetById are then used outside the
        /// lock.
        /// </summary>
        private Object mBackupSetsLock = new Object();
        /// <summary>
        /// Null until BaseInitalize runs. GetAllBackupSetsString checks for null, but
        /// GetBackupSetById iterates the list directly, so the lookups need initialization first.
        /// </summary>
        private List<BackupSet> mBackupSets;

        /// <summary>
        /// Replaces the whole list with a fresh load from settings and calls Initialize on each set
        /// while the lock is held. It returns the same list instance the manager keeps, not a copy.
        /// </summary>
        public List<BackupSet> BaseInitalize()
        {
            GTrace.TraceI("[BackupMgrBase][init]");
			lock (mBackupSetsLock) {
				mBackupSets = InternalGetAllBackupSets();
				// A missing settings entry makes InternalGetAllBackupSets return null; an empty
				// list is used instead, so later lookups iterate an empty list.
				if (mBackupSets == null) {
                    mBackupSets = new List<BackupSet>();
                }
				GTrace.TraceI("[BackupMgrBase][init]" + mBackupSets.Count);
				foreach (BackupSet bs in mBackupSets) {
					bs.Initialize();
				}
			}
            return mBackupSets;
        }

        /// <summary>
        /// Builds BackupSet objects from the stored settings without touching mBackupSets, and
        /// returns null only when the settings key is absent. Each entry goes through the virtual
        /// deserializer, so subclasses control the concrete type, and then loads its target
        /// folders.
        /// </summary>
        private List<BackupSet> InternalGetAllBackupSets()
        {
            List<NamedValue> nvsCloudStorage = CSSettings.GetUserSettings(TagCloudBackupSets);
            if (nvsCloudStorage == null) {
                return null;
            }
            GTrace.TraceI("[BackupMgr]nvs count:" + nvsCloudStorage.Count);

            // Convert
            List<BackupSet> bss = new List<BackupSet>();
            foreach (NamedValue nv in nvsCloudStorage) {
                // A per-entry try means one entry that fails to deserialize or load is traced and
                // skipped, and the remaining sets still load.
                try {
                    GTrace.TraceI("[BackupMgr]nv:" + nv.Name + "," + nv.Value);
                    BackupSet bs = DeselizedBackupSetFromString(nv.Value);
                    if (bs != null) {
                        bs.LoadTargetFolder();
                        bss.Add(bs);
                    }
                } catch (System.Exception e) {
                    // Newlines in the exception text are replaced with "[cshell]" so the whole
                    // stack trace stays on one trace line.
                    GTrace.TraceI("[BackupMgr]nv:" + nv.Name + "," + e.ToString().Replace("\n", "[cshell]"));
                }
            }
            return bss;
        }

        /// <summary>
        /// Reads storage again on every call rather than using mBackupSets, so the set it returns
        /// may be a different object from the one in the in-memory list. It returns the first set
        /// flagged DefaultBackupSet.
        /// </summary>
        public BackupSet GetDefaultBackupSet()
        {
            List<BackupSet> bss = InternalGetAllBackupSets();
            if (bss != null && bss.Count != 0) {
                foreach (BackupSet bs in bss) {
                    if (bs.DefaultBackupSet) {
                        return bs;
                    }
                }
            }

            // Create a new default backupset
            return CreateBackupSet(LeagcyBackupSetName, Guid.NewGuid(), true);
        }

        /// <summary>
        /// Moves an old newline-separated list of include paths into the default set. For example,
        /// "C:\a\n\n D:\b \n" adds "C:\a" and "D:\b", because entries are trimmed and blank ones
        /// skipped. Exceptions are traced and not rethrown.
        /// </summary>
        public virtual void MigrateLegacySettings(GSettingRecord gsr)
        {
            GTrace.TraceI("[BackupMgr][setting] migrate tagert:" + gsr.Name + "," + gsr.Value);
            try {
                BackupSet bs = GetDefaultBackupSet();
                // An empty legacy value means no paths were configured, so the default set is
                // deleted instead of being saved with no paths.
                if (string.IsNullOrEmpty(gsr.Value)) {
                    bs.Delete();
                    return;
                }

                string[] dirs = gsr.Value.Split('\n');
                foreach (string f in dirs) {
                    string trimmed = f.Trim();
                    if (!string.IsNullOrEmpty(trimmed)) {
                        bs.AddIncludePath(trimmed);
                    }
                }
                bs.Save(false);
            } catch (System.Exception e) {
                GTrace.TraceI("[BackupMgr][setting] migrate tagert excep:" + e.ToString().Replace("\n", "[cshell]"));
            }
        }

        public virtual void OnBackupSetAdded(BackupSet bs)
        {
        }

        public virtual void OnBackupSetPaused(BackupSet bs)
        {
        }

        public virtual void OnBackupSetChanged(BackupSet bs)
        {
        }

        public virtual void OnBackupSetDeleted(BackupSet bs)
        {
        }

        public virtual void OnBackupSetResumed(BackupSet bs)
        {
        }

        /// <summary>
        /// Save runs before Initialize and the list insert. If saving throws, the set is never
        /// initialized or listed, and the exception reaches the caller.
        /// </summary>
        public virtual void AddBackupSet(BackupSet bs)
        {
            lock (mBackupSetsLock) {
                bs.Save(false);
                bs.Initialize();
                mBackupSets.Add(bs);
            }
        }

        /// <summary>
        /// The set leaves the in-memory list before Delete runs, so it is gone from lookups even if
        /// Delete throws.
        /// </summary>
        public virtual void DeleteBackupSet(BackupSet bs)
        {
            lock (mBackupSetsLock) {
                mBackupSets.Remove(bs);
                bs.Delete();
            }
        }

        //////////////////////////////////////////////////////////////////////////////////////
        /// Child objects should override the following 2 functions
        public virtual BackupSet DeselizedBackupSetFromString(string BSString)
        {
            return GladBackupSetBase.FromString<BackupSet>(BSString);
        }

        /// <summary>
        /// Factory used for the generated default set; a subclass overrides it to return its own
        /// BackupSet type with the same flags.
        /// </summary>
        public virtual BackupSet CreateBackupSet(string Name, Guid Id, bool DefaultBs)
        {
            return new BackupSet(Name, Id) { DefaultBackupSet = DefaultBs };
        }

        /// <summary>
        /// Context holds the JSON array of every listed set, using the short property names
        /// declared on GladBackupSetBase.
        /// </summary>
        public Result GetAllBackupSetsString()
        {
            Result result = new Result();
            try
            {
                if (mBackupSets == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }
                // Serializing under the lock keeps AddBackupSet and DeleteBackupSet from changing
                // the list while Json.NET enumerates it.
                lock (mBackupSetsLock) {
                    result.Context = JsonConvert.SerializeObject(mBackupSets, Formatting.None);
                }
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr]GetAllBS", e);
            }
            return result;
        }

        /// <summary>
        /// Para needs exactly six newline-separated fields: set id, three strings passed through,
        /// an int and a bool. For example, "id\na\nb\nc\n0\nfalse" has six fields. A field that
        /// int.Parse or bool.Parse rejects ends in the catch, with the exception text as Reason.
        /// </summary>
        public Result ListSnapshotDir(string Para)
        {
            Result result = new Result();
            try
            {
                string[] paras = Para.Split('\n');
                if (paras.Length != 6)
                {
                    result.Reason = "Bad parameter";
                    return result;
                }

                BackupSet bs = GetBackupSetById(paras[0]);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                DirResult dirResult = bs.ListSnapshotDir(paras[1], paras[2], paras[3], int.Parse(paras[4]), bool.Parse(paras[5]));
                // A null listing becomes an empty DirResult, so a successful call always carries a
                // JSON object.
                if (dirResult == null)
                    dirResult = new DirResult();

                result.Context = JsonConvert.SerializeObject(dirResult, Formatting.None);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr][ListSnapshotDir]", e);
            }
            return result;
        }

        /// <summary>
        /// Return a list of BackupTaskRun in JSON format
        /// </summary>
        public Result GetPastBackupRuns(string SetId)
        {
            Result result = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                List<BackupTaskRun> backupTaskRuns = bs.GetPastBackupRuns();
                // A null run list is sent as "[]" instead of "null", and the same substitution
                // appears in the other list queries below.
                if (backupTaskRuns == null)
                    backupTaskRuns = new List<BackupTaskRun>();
                result.Context = JsonConvert.SerializeObject(backupTaskRuns, Formatting.None);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr][GetPastBackupRuns]", e);
            }
            return result;
        }

        /// <summary>
        /// Lists every restore task known to RestoreManager as JSON and needs no backup-set lookup.
        /// </summary>
        public Result GetRestoreTasks()
        {
            Result result = new Result();
            try
            {
                List<RestoreTask> restoreTasks = RestoreManager.GetRestoreTasks();
                if (restoreTasks == null)
                    restoreTasks = new List<RestoreTask>();
                result.Context = JsonConvert.SerializeObject(restoreTasks, Formatting.None);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr][GetPastBackupRuns]", e);
            }
            return result;
        }

        /// <summary>
        /// Para needs exactly three fields: set id, a string passed through, and a value parsed
        /// with long.Parse.
        /// </summary>
        public Result GetDisplayPendingSubTasks(string Para)
        {
            Result result = new Result();
            try
            {
                string[] paras = Para.Split('\n');
                if (paras.Length != 3)
                {
                    result.Reason = "Bad parameter";
                    return result;
                }

                BackupSet bs = GetBackupSetById(paras[0]);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                List<SubTask> subTasks = bs.GetDisplayPendingSubTasks(paras[1], long.Parse(paras[2]));
                if (subTasks == null)
                    subTasks = new List<SubTask>();
                result.Context = JsonConvert.SerializeObject(subTasks, Formatting.None);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr][GetDisplayPendingSubTasks]", e);
            }

            return result;
        }

        /// <summary>
        /// Para needs exactly two fields: set id and a status string. Context holds the count as
        /// decimal text, for example "12".
        /// </summary>
        public Result GetSubTaskCountByStatus(string Para)
        {
            Result result = new Result();
            try
            {
                string[] paras = Para.Split('\n');
                if (paras.Length != 2)
                {
                    result.Reason = "Bad parameter";
                    return result;
                }

                BackupSet bs = GetBackupSetById(paras[0]);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                long count = bs.GetSubTaskCountByStatus(paras[1]);
                result.Context = count.ToString();
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr][GetDisplayPendingSubTasks]", e);
            }

            return result;
        }

        /// <summary>
        /// Each restore query from here on hands Para unchanged to RestoreManager, which parses it
        /// and builds the Result itself.
        /// </summary>
        public Result GetRestorePendingSubTasks(string Para)
        {
            return RestoreManager.GetRestorePendingSubTasks(Para);
        }

        public Result GetRestoreRunningTasks(string Para)
        {
            return RestoreManager.GetRestoreRunningTasks(Para);
        }

        public Result GetRestoreSubTaskCountByStatus(string Para)
        {
            return RestoreManager.GetRestoreSubTaskCountByStatus(Para);
        }

        public Result GetRestoreTask(string Para)
        {
            return RestoreManager.GetRestoreTask(Para);
        }

        public Result GetRestoreTaskItems(string Para)
        {
            return RestoreManager.GetRestoreTaskItems(Para);
        }

        /// <summary>
        /// Snapshots come from the set's TaskProcessor and are sent as a JSON array, empty when the
        /// processor returns null.
        /// </summary>
        public Result GetSnapshots(string SetId)
        {
            Result result = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                List<Snapshot> sss = bs.TaskProcessor.EnumerateSnapshots();
                if (sss == null)
                    sss = new List<Snapshot>();
                result.Context = JsonConvert.SerializeObject(sss);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr][GetSnapshots]", e);
            }
            return result;
        }

        /// <summary>
        /// Lists snapshots for the device described by Para's three fields, which are passed with
        /// the client environment's access point and session token. A new BackupClientAPI is built
        /// on every call. Initialize has to succeed before EnumerateSnapshots is called.
        /// </summary>
        public Result GetDeviceSnapshots(string Para)
        {
            Result result = new Result();
            try
            {
                string[] paras = Para.Split('\n');
                if (paras.Length != 3)
                {
                    result.Reason = "Bad parameter";
                    return result;
                }

                BackupClientAPI BClientAPI = new BackupClientAPI(ClientOSEnv.AccessPoint,
                    ClientOSEnv.SessionToken, paras[0], paras[1], paras[2]);
                Result initResult = BClientAPI.Initialize();
                // A null reply and a failed reply are told apart: only a failed reply adds its own
                // Reason after the colon.
                if (initResult == null)
                {
                    result.Reason = "Failed to retrieve snapshot list";
                    return result;
                }
                if (!initResult.Success)
                {
                    result.Reason = "Failed to retrieve snapshot list:" + initResult.Reason;
                    return result;
                }


                EnumSnapshotResult esr = BClientAPI.EnumerateSnapshots();
                if (esr == null)
                {
                    result.Reason = "Failed to retrieve snapshot list";
                    return result;
                }
                if (!esr.Success)
                {
                    result.Reason = "Failed to retrieve snapshot list:" + esr.Reason;
                    return result;
                }

                List<Snapshot> sss = esr.Snapshots;
                if (sss == null)
                    sss = new List<Snapshot>();
                result.Context = JsonConvert.SerializeObject(sss);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr][GetDeviceSnapshots]", e);
            }
            return result;
        }

        /// <summary>
        /// Para needs five fields. The first three identify the device exactly as in
        /// GetDeviceSnapshots, and fields four and five are passed to ListSnapshotDir with null, 0
        /// and false.
        /// </summary>
        public Result ListDeviceSnapshotDir(string Para)
        {
            Result result = new Result();
            try
            {
                string[] paras = Para.Split('\n');
                if (paras.Length != 5)
                {
                    result.Reason = "Bad parameter";
                    return result;
                }

                BackupClientAPI BClientAPI = new BackupClientAPI(ClientOSEnv.AccessPoint,
                    ClientOSEnv.SessionToken, paras[0], paras[1], paras[2]);
                Result initResult = BClientAPI.Initialize();
                if (initResult == null)
                {
                    result.Reason = "Failed to connect to backup depot";
                    return result;
                }
                if (!initResult.Success)
                {
                    result.Reason = "Failed to connect to backup depot:" + initResult.Reason;
                    return result;
                }

                DirResult dirResult = BClientAPI.ListSnapshotDir(paras[3], paras[4], null, 0, /*Encrypted*/false);
                // A null listing still returns Success true. The failure travels only as the
                // GLAD_CANT_LIST_DIR Reason inside the serialized DirResult, so callers must read
                // Context to see it.
                if (dirResult == null)
                {
                    dirResult = new DirResult();
                    dirResult.Reason = FAILED_REASON.GLAD_CANT_LIST_DIR.ToString();
                }

                result.Context = JsonConvert.SerializeObject(dirResult, Formatting.None);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr][GetDeviceSnapshots]", e);
            }
            return result;
        }

        public Result GetBackupSetStatus(string SetId)
        {
            Result result = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                // A BackupSetStatus is built from the live set on each call and serialized;
                // nothing about it is cached here.
                BackupSetStatus bsstatus = new BackupSetStatus(bs);

                result.Context = JsonConvert.SerializeObject(bsstatus, Formatting.None);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr][GetBackupSetStatus]", e);
            }
            return result;
        }

        public Result SetBackupSetName(string SetId, string Name)
        {
            Result result = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                // The Result from SetSetName is returned as is, so its Success and Reason decide
                // the outcome. If SetSetName throws, the original failed Result is returned
                // instead.
                result = bs.SetSetName(Name);
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr][GetBackupSetStatus]", e);
            }
            return result;
        }

		/// <summary>
		/// Para is a serialized BackupScheduleSettings whose BackupSetId picks the set. Its nine
		/// schedule fields are copied onto the set's existing settings object, not swapped in, so
		/// that object keeps its place in the set. The fields are saved whether or not any value
		/// differs, and no OnBackupSet* hook is called.
		/// </summary>
		public Result SaveBackupSetScheduleSettings(string Para)
        {
            Result result = new Result();
            try
            {
                BackupScheduleSettings uiset = BackupScheduleSettings.FromString(Para);
                BackupSet bs = GetBackupSetById(uiset.BackupSetId);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                BackupScheduleSettings bgSets = bs.ScheduleSettings;
                bgSets.ScheduleType = uiset.ScheduleType;
                bgSets.WeekDay = uiset.WeekDay;
                bgSets.MonthDay = uiset.MonthDay;
                bgSets.StartTime = uiset.StartTime;
                bgSets.EndTime = uiset.EndTime;
                bgSets.BackupInterval = uiset.BackupInterval;
                bgSets.IntervalType = uiset.IntervalType;
				bgSets.RealTimeSync = uiset.RealTimeSync;
				bgSets.SyncupInterval = uiset.SyncupInterval;
                bgSets.Save(false);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr][SaveBackupSetScheduleSettings]", e);
            }

            return result;
        }

        public Result GetBackupSetScheduleSettings(string SetId)
        {
            Result result = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                // A set without schedule settings is reported as GLAD_OBJECT_IS_NULL instead of
                // serializing null.
                if (bs.ScheduleSettings == null)
                {
                    result.Reason = FAILED_REASON.GLAD_OBJECT_IS_NULL.ToString();
                    return result;
                }

                result.Context = JsonConvert.SerializeObject(bs.ScheduleSettings, Formatting.None);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr][GetBackupSetScheduleSettings]", e);
            }

            return result;
        }

        public Result GetBackupSetTargetFolders(string SetId)
        {
            Result result = new Result();
            try {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null) {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                List<TargetFolder> tfs = bs.TargetFolders;
                if (tfs == null)
                    tfs = new List<TargetFolder>();
                result.Context = JsonConvert.SerializeObject(tfs, Formatting.None);
                result.Success = true;
            } catch (System.Exception e) {
                result.Reason = e.ToString();
                GTrace.TraceException("[BackupMgr][GetBackupSetTargetFolders]", e);
            }
            return result;
        }

        /// <summary>
        /// Trims the id and compares it case-insensitively with Guid.ToString(), which gives the
        /// hyphenated lowercase form. For example, " 0F8FAD5B-D9CB-469F-A165-70867728950E " matches
        /// the set whose id prints as "0f8fad5b-d9cb-469f-a165-70867728950e". It returns the first
        /// match or null after a linear scan under the lock.
        /// </summary>
        public BackupSet GetBackupSetById(string SetId)
        {
            SetId = SetId.Trim();
            lock (mBackupSetsLock) {
                foreach (BackupSet bs in mBackupSets) {
                    if (string.Compare(bs.SetId.ToString(), SetId, true) == 0) {
                        return bs;
                    }
                }
            }
            return null;
        }

        public Result PauseBackupSet(string SetId)
        {
            Result result = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                // The pause is saved first; OnBackupSetPaused runs only if Pause returns without
                // throwing.
                bs.Pause(/*DoSave*/true);
                OnBackupSetPaused(bs);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                result.Success = false;
            }
            return result;
        }

        public Result ResumeBackupSet(string SetId)
        {
            Result result = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                // Mirrors PauseBackupSet: the resume is saved, then OnBackupSetResumed runs only
                // if Resume succeeds.
                bs.Resume(/*DoSave*/true);
                OnBackupSetResumed(bs);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                result.Success = false;
            }
            return result;
        }

        /// <summary>
        /// Para needs three fields: set id, a string passed to TakeSnapshot, and a force flag.
        /// </summary>
        public Result AddSnapshot(string Para)
        {
            Result result = new Result();
            try 
            {
                string[] paras = Para.Split('\n');
                if (paras.Length != 3) 
                {
                    result.Reason = "Bad parameter";
                    return result;
                }

                // The flag is parsed before the set is looked up, so a malformed flag fails
                // through the catch even when the id is unknown.
                bool ForceStart = bool.Parse(paras[2]);
                BackupSet bs = GetBackupSetById(paras[0]);
                if (bs == null) 
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                bs.TakeSnapshot(paras[1], ForceStart);
                result.Success = true;
            } 
            catch (Exception e) 
            {
                result.Reason = e.ToString();
                result.Success = false;
            }
            return result;
        }

        public Result ForceStartBackupSet(string SetId)
        {
            Result result = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                bs.ForceStart();
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                result.Success = false;
            }
            return result;
        }

        public Result DeleteBackupSet(string SetId)
        {
            Result result = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                // Goes through the object overload, which drops the set from the list under the
                // lock and then deletes it.
                DeleteBackupSet(bs);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                result.Success = false;
            }
            return result;
        }

        /// <summary>
        /// Context is "0" when the set is paused and "1|" followed by NextBackupTime when it is
        /// idle. While the processor runs, it is "2|" followed by progress and counts, such as
        /// "2|40|Total Changes:10&amp;nbsp;&amp;nbsp;Changes
        /// Processed:4&amp;nbsp;&amp;nbsp;Failed:0".
        /// </summary>
        public Result PollBackupSetRun(string SetId)
        {
            Result result = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                // Paused is checked first, so a paused set reports "0" whatever status its task
                // processor shows.
                if (bs.Paused)
                {
                    result.Context = "0";
                }
                else if (bs.TaskProcessor.BackupTaskStatus == GladBackupTaskStatus.running)
                {
                    // This text is HTML-formatted for display, and &nbsp; separates the counts.
                    result.Context = "2|" + bs.TaskProgress + "|Total Changes:" + bs.TotalTaskCount
                        + "&nbsp;&nbsp;Changes Processed:" + bs.ProcessedCount
                        + "&nbsp;&nbsp;Failed:" + bs.FailedTaskCount;
                }
                else
                {
                    result.Context = "1|" + bs.NextBackupTime;
                }
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                result.Success = false;
            }
            return result;
        }

        /// <summary>
        /// Para is base64 of UTF-8 text. Line one is a serialized BackupSet, line two its schedule
        /// settings, and each further non-empty line one serialized TargetFolder. An invalid base64
        /// string throws inside the try and comes back as a failed Result.
        /// </summary>
        public Result AddNewBackupSet(string Para)
        {
            Result result = new Result();
            try
            {
                byte[] convertedData = Convert.FromBase64String(Para);
                string CmdStr = Encoding.UTF8.GetString(convertedData);
                string[] cmds = CmdStr.Split('\n');
                if (cmds.Length < 2)
                {
                    result.Reason = "Bad backup set configuration";
                    return result;
                }
                BackupSet bs = DeselizedBackupSetFromString(cmds[0]);
                BackupScheduleSettings bsset = BackupScheduleSettings.FromString(cmds[1]);

                // The device id in the incoming text is replaced with this client's instance id.
                bs.DeviceId = ClientCtrl.InstanceId;
                bs.ScheduleSettings = bsset;
                // Schedule settings and target folders are linked back to the new set before
                // saving, and the set's folder list is rebuilt only from lines two onward.
                bsset.TargetBackupSet = bs;
                bs.TargetFolders = new List<TargetFolder>();

                // Add TargetFolders
                if (cmds.Length > 2)
                {
                    for (int i = 2; i < cmds.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(cmds[i]))
                        {
                            TargetFolder tf = TargetFolder.FromString<TargetFolder>(cmds[i]);
                            if (tf != null)
                            {
                                // DecodeParameter runs on each parsed folder before it is
                                // attached. Lines that parse to null are skipped without failing
                                // the request.
                                tf.DecodeParameter();
                                tf.TargetBackupSet = bs;
                                bs.TargetFolders.Add(tf);
                            }
                        }
                    }
                }

                // insert new backupset and save to db
                AddBackupSet(bs);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                result.Success = false;
            }
            return result;
        }

        /// <summary>
        /// Para is base64 UTF-8 text: line one is the set id, and each later non-empty line is a
        /// serialized TargetFolder to add.
        /// </summary>
        public Result AddTargetFolder(string Para)
        {
            Result result = new Result();
            try
            {
                byte[] convertedData = Convert.FromBase64String(Para);
                string CmdStr = Encoding.UTF8.GetString(convertedData);
                string[] cmds = CmdStr.Split('\n');
                if (cmds.Length < 2)
                {
                    result.Reason = "Bad backup set configuration";
                    return result;
                }

                BackupSet bs = GetBackupSetById(cmds[0]);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                List<TargetFolder> tfs = new List<TargetFolder>();
                for (int i = 1; i < cmds.Length; i++)
                {
                    if (!string.IsNullOrEmpty(cmds[i]))
                    {
                        TargetFolder tf = TargetFolder.FromString<TargetFolder>(cmds[i]);
                        if (tf != null)
                        {
                            tf.TargetBackupSet = bs;
                            tf.DecodeParameter();
                            tfs.Add(tf);
                        }
                    }
                }

                // Save the whole lot to disk
                bs.AddTargetFolders(tfs, true);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                result.Success = false;
            }

            return result;
        }

        /// <summary>
        /// Same base64 layout as AddTargetFolder, but only ExcludedFolderList is copied. It goes
        /// onto the existing folder whose OriginalTargetFolderRoot matches, by a case-sensitive
        /// comparison, and each matched folder is saved on its own. Incoming folders with no match
        /// are ignored, and the request still succeeds.
        /// </summary>
        public Result EditTargetFolder(string Para)
        {
            Result result = new Result();
            try 
            {
                byte[] convertedData = Convert.FromBase64String(Para);
                string CmdStr = Encoding.UTF8.GetString(convertedData);
                string[] cmds = CmdStr.Split('\n');
                if (cmds.Length < 2) 
                {
                    result.Reason = "Bad backup set configuration";
                    return result;
                }

                BackupSet bs = GetBackupSetById(cmds[0]);
                if (bs == null) 
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                for (int i = 1; i < cmds.Length; i++) 
                {
                    if (!string.IsNullOrEmpty(cmds[i])) 
                    {
                        TargetFolder tf = TargetFolder.FromString<TargetFolder>(cmds[i]);
                        if (tf != null)
                        {
                            // Set exclusion list
                            foreach (TargetFolder tg in bs.TargetFolders) 
                            {
                                if (string.Compare(tf.OriginalTargetFolderRoot, tg.OriginalTargetFolderRoot) == 0) 
                                {
                                    tg.ExcludedFolderList = tf.ExcludedFolderList;
                                    tg.Save(true);
                                    break;
                                }
                            }
                        }
                    }
                }

                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                result.Success = false;
            }

            return result;
        }

        /// <summary>
        /// Unlike the add and edit calls, Para here is plain text with exactly two fields: set id
        /// and the OriginalTargetFolderRoot to remove.
        /// </summary>
        public Result DeleteTargetFolder(string Para)
        {
            Result result = new Result();
            try
            {
                string[] cmds = Para.Split('\n');
                if (cmds.Length != 2)
                {
                    result.Reason = "Bad backup set configuration";
                    return result;
                }

                BackupSet bs = GetBackupSetById(cmds[0]);
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                // Only the first folder with a matching root is deleted, and the loop stops right
                // after. No match still returns Success true.
                foreach (TargetFolder tg in bs.TargetFolders)
                {
                    if (string.Compare(cmds[1], tg.OriginalTargetFolderRoot) == 0)
                    {
                        bs.DeleteTargetFolder(tg);
                        break;
                    }
                }
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                result.Success = false;
            }
            return result;
        }

        /// <summary>
        /// Uses the same base64 layout as AddNewBackupSet, but the first line supplies only the set
        /// id and the new name, and the second line the schedule settings.
        /// </summary>
        public Result EditBackupSet(string Para)
        {
            Result result = new Result();
            try
            {
                byte[] convertedData = Convert.FromBase64String(Para);
                string CmdStr = Encoding.UTF8.GetString(convertedData);
                string[] cmds = CmdStr.Split('\n');
                if (cmds.Length < 2)
                {
                    result.Reason = "Bad backup set configuration";
                    return result;
                }

                BackupSet tbs = DeselizedBackupSetFromString(cmds[0]);
                BackupScheduleSettings tbsset = BackupScheduleSettings.FromString(cmds[1]);

                BackupSet bs = GetBackupSetById(tbs.SetId.ToString());
                if (bs == null)
                {
                    result.Reason = FAILED_REASON.GLAD_CANT_FIND_BS.ToString();
                    return result;
                }

                bool Changed = false;
                // Update the set name
                if (string.Compare(bs.SetName, tbs.SetName) != 0)
                {
                    bs.SetSetName(tbs.SetName);
                    bs.SaveSet(true);
                    Changed = true;
                }

                // Update the schedule settings
                BackupScheduleSettings bsset = bs.ScheduleSettings;
                try
                {
                    // Each schedule field is compared and copied one at a time, so the settings
                    // are saved and the change hook fires only when some value really differs. For
                    // example, if only WeekDay differs, ChangedSet becomes true, the settings are
                    // saved once, and OnBackupSetChanged runs.
                    bool ChangedSet = false;
                    if (bsset.ScheduleType != tbsset.ScheduleType)
                    {
                        bsset.ScheduleType = tbsset.ScheduleType;
                        ChangedSet = true;
                    }
                    if (bsset.WeekDay != tbsset.WeekDay)
                    {
                        bsset.WeekDay = tbsset.WeekDay;
                        ChangedSet = true;
                    }
                    if (bsset.MonthDay != tbsset.MonthDay)
                    {
                        bsset.MonthDay = tbsset.MonthDay;
                        ChangedSet = true;
                    }
                    if (bsset.StartTime != tbsset.StartTime)
                    {
                        bsset.StartTime = tbsset.StartTime;
                        ChangedSet = true;
                    }
                    if (bsset.EndTime != tbsset.EndTime)
                    {
                        bsset.EndTime = tbsset.EndTime;
                        ChangedSet = true;
                    }
                    if (bsset.BackupInterval != tbsset.BackupInterval)
                    {
                        bsset.BackupInterval = tbsset.BackupInterval;
                        ChangedSet = true;
                    }
                    if (bsset.IntervalType != tbsset.IntervalType)
                    {
                        bsset.IntervalType = tbsset.IntervalType;
                        ChangedSet = true;
                    }
                    if (bsset.RealTimeSync != tbsset.RealTimeSync)
                    {
                        bsset.RealTimeSync = tbsset.RealTimeSync;
                        ChangedSet = true;
                    }
                    if (bsset.SyncupInterval != tbsset.SyncupInterval)
                    {
                        bsset.SyncupInterval = tbsset.SyncupInterval;
                        ChangedSet = true;
                    }
                    if (ChangedSet)
                    {
                        Changed = true;
                        bsset.Save(true);
                    }
                }
                catch (System.Exception e)
                {
                    // A failure while updating the schedule returns only the exception message,
                    // without a stack trace. By then a new set name may already be saved, and
                    // OnBackupSetChanged is skipped.
                    result.Reason = e.Message;
                    return result;
                }
				if (Changed) {
					OnBackupSetChanged(bs);
				}
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.ToString();
                result.Success = false;
            }
            return result;
        }

        /// <summary>
        /// The remaining restore operations forward their argument unchanged to RestoreManager and
        /// return its Result.
        /// </summary>
        public Result AddRestoreTask(string Para)
        {
            return RestoreManager.AddRestoreTask(Para);
        }

        public Result PollRestoreTaskStatus(string TaskId)
        {
            return RestoreManager.PollRestoreTaskStatus(TaskId);
        }

        public Result GetRestoreAudit(string RestoreTaskId)
        {
            return RestoreManager.GetRestoreAudit(RestoreTaskId);
        }

        public Result DeleteRestoreTask(string TaskId)
        {
            return RestoreManager.DeleteRestoreTask(TaskId);
        }

        public Result RetryRestoreTask(string TaskId)
        {
            return RestoreManager.RetryRestoreTask(TaskId);
        }

        public Result GetRestoreAuditEx(string Para)
        {
            return RestoreManager.GetRestoreAuditEx(Para);
        }
    }
}
