using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using VelteZo;

namespace user
{
    /// <summary>
    /// Base of the backup targets (team folders and devices). A run seeds the target the first
    /// time, later collects the changes since the last run, copies them as subtasks (stored in
    /// xaf_SubTasks under the target id) to the target's depot on the backup server and takes a
    /// snapshot there. A pending "RestoreItems" request (task_info setting "snapshot\nitems") makes
    /// the run a restore instead. The target's state is kept in its backup_target_settings.
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class GladBackupTarget : AsyncTaskHandlerInterface
    {
        public const string SettingTag = "backup_target_settings";

        public Guid TargetId { get; set; }
        public string TargetName { get; set; }
        public Guid TargetDomainId { get; set; }
        public string DepotName { get; set; }
        public long LastProcessedChangeId { get; set; }
        /// <summary>
        /// Retention: how many snapshots to keep (0 keeps all) and the age in days below which a
        /// snapshot is never removed.
        /// </summary>
        public int BackupSnapshotCount { get; set; }
        public int BackupSnapshotDays { get; set; }

        public bool LastRunStatus { get; set; }
        public string LastRunTaskType { get; set; }
        public string StartTime { get; set; }
        public string Duration { get; set; }

        public long FileCount { get { return m_BackupFileCount; } }
        public long BackupSize { get { return m_BackupSize; } }
        public string DisplayBackupSize { get { return TallanorCloudDiag.FormatBytes(m_BackupSize); } }
        public long TotalTaskCount { get { return m_TotalTaskCount; } }
        public long ProcessedCount { get { return m_ProcessedCount; } }
        public long FailedTaskCount { get { return m_FailedTaskCount; } }
        public long SkippedTaskCount { get { return m_SkippedTaskCount; } }

        protected GladBackupClient m_BackupClient = null;
        /// <summary>
        /// The depot folder on the backup server; GetRealPath maps source paths below it.
        /// </summary>
        protected string m_TargetRoot = null;
        protected AsyncTaskHandler m_AsyncHandler = null;
        protected List<GladSubtask> m_SubTasks = new List<GladSubtask>();
        protected List<GladSubtask> m_FinishSubTasks = new List<GladSubtask>();
        protected List<GladSubtask> m_RunningTask = new List<GladSubtask>();
        protected object m_SubtaskLock = new object();
        protected long m_SubtaskId = 0;

        protected long m_TotalTaskCount = 0;
        protected long m_ProcessedCount = 0;
        protected long m_FailedTaskCount = 0;
        protected long m_SkippedTaskCount = 0;
        protected long m_TotalFailedTask = 0;

        protected int m_SnapshotIndex = 0;
        protected long m_BackupFileCount = 0;
        protected long m_BackupSize = 0;
        protected long m_DeletedFile = 0;
        protected bool m_PermChanged = false;

        /// <summary>
        /// Restore: the snapshot to read from and the base64 list of "kind|path" lines ("*" when
        /// the restore subtasks are already stored).
        /// </summary>
        protected string m_SnapshotId = null;
        protected string m_RestoreItems = null;
        protected WcfClientLibStorage BSClient = null;

        /// <summary>
        /// A second backup-server client on the same snapshot, for lookups while BSClient lists.
        /// </summary>
        protected WcfClientLibStorage DupBSClient
        {
            get
            {
                if (BSClient == null)
                    return null;
                WcfClientLibStorage client = new WcfClientLibStorage();
                client.UserEndPoint = BSClient.UserEndPoint;
                client.x_glad_token = BSClient.x_glad_token;
                client.x_glad_snapshotid = m_SnapshotId;
                return client;
            }
        }

        protected GladBackupTarget()
        {
        }

        protected abstract BasicFileInfo GetSourceFileInfo(string Uri);
        protected abstract void AddFolder(string Uri);
        protected abstract DownloadResult CreateDownloadSession(string Uri);
        protected abstract string GetRealPath(string path);
        protected abstract Result DecodeParameter();
        protected abstract Result ProcessRestoreTask();
        protected abstract bool RestoreFolder(GladSubtask gt);
        protected abstract bool RestorePerm(GladSubtask gt);
        protected abstract bool RestoreFile(GladSubtask gt);

        /// <summary>
        /// Loads the stored state of the target.
        /// </summary>
        public virtual bool LoadFromDB()
        {
            List<NamedValue> settings = ClusterSettings.GetUserSettings(TargetId, SettingTag);
            if (settings == null)
                return false;

            BackupSnapshotCount = ClusterSettings.GetIntValue("BackupSnapshotCount", 0, "backup_settings");
            BackupSnapshotDays = ClusterSettings.GetIntValue("BackupSnapshotDays", 0, "backup_settings");
            foreach (NamedValue nv in settings)
            {
                long l;
                int i;
                if (nv.Name == "LastProcessedChangeId" && long.TryParse(nv.Value, out l))
                    LastProcessedChangeId = l;
                else if (nv.Name == "DepotName")
                    DepotName = nv.Value;
                else if (nv.Name == "SnapshotIndex" && int.TryParse(nv.Value, out i))
                    m_SnapshotIndex = i;
                else if (nv.Name == "BackupSnapshotCount" && int.TryParse(nv.Value, out i))
                    BackupSnapshotCount = i;
                else if (nv.Name == "BackupSnapshotDays" && int.TryParse(nv.Value, out i))
                    BackupSnapshotDays = i;
            }
            return true;
        }

        /// <summary>
        /// Removes snapshots beyond the retention count; targets without snapshot control keep all.
        /// </summary>
        public virtual void EnforceRetentionPolicy()
        {
        }

        public void UpdateTargetStatus(GladBackupStatus Status)
        {
            ClusterSettings.AddOrUpdateUserSetting(TargetId, "Status", Status.ToString(), SettingTag);
        }

        /// <summary>
        /// The counters of the current run: total, processed, failed and skipped subtasks.
        /// </summary>
        public string GetCurrentStatusStastic()
        {
            return m_TotalTaskCount + "," + m_ProcessedCount + "," + m_FailedTaskCount + "," + m_SkippedTaskCount;
        }

        /// <summary>
        /// One line per running subtask: action, path, bytes done and total bytes.
        /// </summary>
        public string GetCurrentStatus()
        {
            StringBuilder sb = new StringBuilder();
            lock (m_RunningTask)
            {
                foreach (GladSubtask st in m_RunningTask)
                    sb.AppendLine(st.TaskName + "," + st.TaskPara1 + "," + st.ProgressSize + "," + st.TotalSize);
            }
            return sb.ToString();
        }

        public void AddProcessAudit(SeedDataAuditType type, string trace)
        {
            Trace.WriteLine("[Backup][" + type + "]" + TargetName + ":" + trace);
        }

        protected void SetTaskProgress()
        {
            BackgroudTaskMgr.SetTaskProgress(TargetId.ToString(), m_TotalTaskCount, m_ProcessedCount, m_FailedTaskCount, m_SkippedTaskCount);
        }

        /// <summary>
        /// Files whose names mark them as temporary or system files are not backed up.
        /// </summary>
        protected bool CanBackup(string Name)
        {
            if (string.IsNullOrEmpty(Name))
                return false;
            string leaf = Name.Substring(Name.LastIndexOf('/') + 1).ToLower();
            if (leaf.StartsWith("~$") || leaf.StartsWith(".~") || leaf.EndsWith(".tmp"))
                return false;
            return leaf != "thumbs.db" && leaf != "desktop.ini" && leaf != ".ds_store";
        }

        /// <summary>
        /// Queues a subtask; every 100 are stored at once.
        /// </summary>
        protected void AddSubTask(string TaskName, string TaskPara1, string TaskPara2, string TaskPara3)
        {
            GladSubtask gt = new GladSubtask();
            gt.TaskId = TargetId.ToString();
            gt.SubtaskId = m_SubtaskId++;
            gt.TaskName = TaskName;
            gt.TaskPara1 = TaskPara1;
            gt.TaskPara2 = TaskPara2;
            gt.TaskPara3 = TaskPara3;
            m_SubTasks.Add(gt);
            m_TotalTaskCount++;

            if (m_SubTasks.Count >= 100)
            {
                GladDBSubTaskMgr.AddSubTasks(m_SubTasks);
                m_SubTasks.Clear();
            }
        }

        /// <summary>
        /// Starts a seeding: earlier subtasks and counters are dropped.
        /// </summary>
        protected virtual Result CreateInitilSeedingTask()
        {
            GladDBSubTaskMgr.ResetSubtasks(TargetId.ToString());
            m_SubTasks.Clear();
            m_SubtaskId = 0;
            m_TotalTaskCount = 0;
            m_SnapshotIndex = 0;
            UpdateTargetStatus(GladBackupStatus.seeding_createtask);
            Result ret = new Result();
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// Starts collecting the changes for a new snapshot.
        /// </summary>
        protected virtual Result CreateBackupSnapshot()
        {
            m_SubTasks.Clear();
            m_PermChanged = false;
            m_SubtaskId = 0;
            UpdateTargetStatus(GladBackupStatus.syncing_createtask);
            Result ret = new Result();
            ret.Success = true;
            return ret;
        }

        public virtual Result StartBackupProcess(Guid ProcessId, string SnapshotName)
        {
            DateTime start = DateTime.Now;
            StartTime = start.ToUniversalTime().ToString("u");
            LastRunStatus = false;
            m_TotalTaskCount = m_ProcessedCount = m_FailedTaskCount = m_SkippedTaskCount = 0;
            m_BackupFileCount = m_BackupSize = m_DeletedFile = 0;
            m_SnapshotName = SnapshotName;

            Result ret = new Result();
            try
            {
                if (!LoadFromDB())
                {
                    ret.Reason = "Failed to load backup target";
                    return ret;
                }

                ret = DecodeParameter();
                if (ret == null || !ret.Success)
                    return ret;

                ret = BackupHandler();
                LastRunStatus = ret != null && ret.Success;
                return ret;
            }
            catch (Exception e)
            {
                AddProcessAudit(SeedDataAuditType.error, "backup failed:" + e.Message);
                ret = new Result();
                ret.Reason = e.Message;
                return ret;
            }
            finally
            {
                TimeSpan ts = DateTime.Now - start;
                Duration = ts.TotalMinutes < 1 ? ts.Seconds + " Second(s) " : (ts.TotalMinutes < 60 ? ts.Minutes + " Minute(s) " : (int)ts.TotalHours + " Hours ");
                ClusterSettings.AddOrUpdateUserSetting(TargetId, "LastRun", StartTime + "\n" + LastRunStatus + "\n" + LastRunTaskType, SettingTag);
            }
        }

        string m_SnapshotName = null;

        /// <summary>
        /// Restore when one is requested, otherwise seed (first run), finish the subtasks left by
        /// an earlier run, or back up the changes; then take the snapshot.
        /// </summary>
        protected virtual Result BackupHandler()
        {
            string restore = ClusterSettings.GetSingleUserSetting(TargetId, "RestoreItems", "task_info");
            if (!string.IsNullOrEmpty(restore))
            {
                int idx = restore.IndexOf('\n');
                m_SnapshotId = idx == -1 ? restore : restore.Substring(0, idx);
                m_RestoreItems = idx == -1 ? "*" : restore.Substring(idx + 1);
                LastRunTaskType = "Restore";
                if (m_RestoreItems == "*")
                    GladDBSubTaskMgr.RestartTask(TargetId.ToString());
                UpdateTargetStatus(GladBackupStatus.restore);
                Result rr = ProcessRestoreTask();
                UpdateTargetStatus(GladBackupStatus.sync_completed);
                return rr;
            }

            Result ret;
            long left = GladDBSubTaskMgr.GetSubTaskCount(TargetId.ToString());
            if (string.IsNullOrEmpty(ClusterSettings.GetSingleUserSetting(TargetId, "LastProcessedChangeId", SettingTag)))
            {
                LastRunTaskType = "Seeding";
                ret = CreateInitilSeedingTask();
            }
            else if (left > 0)
            {
                LastRunTaskType = "Resume";
                GladDBSubTaskMgr.RestartTask(TargetId.ToString());
                m_TotalTaskCount = left;
                ret = new Result();
                ret.Success = true;
            }
            else
            {
                LastRunTaskType = "Backup";
                ret = CreateBackupSnapshot();
            }

            if (ret == null || !ret.Success)
                return ret;

            // Nothing queued means nothing changed: no snapshot is taken.
            if (GladDBSubTaskMgr.GetSubTaskCount(TargetId.ToString()) == 0)
            {
                UpdateTargetStatus(GladBackupStatus.sync_completed);
                return ret;
            }

            UpdateTargetStatus(GladBackupStatus.syncing);
            InternalProcessSubTasks();
            FinishSubTasks();

            ret = new Result();
            if (GladDBSubTaskMgr.GetSubTaskCount(TargetId.ToString()) != 0)
            {
                ret.Reason = "Failed to back up " + m_FailedTaskCount + " item(s)";
                return ret;
            }

            string snapshot = string.IsNullOrEmpty(m_SnapshotName) ? DateTime.Now.ToUniversalTime().ToString("u") : m_SnapshotName;
            Result sr = m_BackupClient.CreateSnapshot(m_TargetRoot, snapshot);
            // A depot storage without snapshots (a file server) keeps the current state only, as the client's backups.
            if (sr == null || !(sr.Success || sr.Reason == FAILED_REASON.Storage_Type_Unsupported.ToString()))
            {
                ret.Reason = "Failed to create snapshot:" + (sr == null ? "" : sr.Reason);
                return ret;
            }

            ClusterSettings.AddOrUpdateUserSetting(TargetId, "SnapshotIndex", "" + m_SnapshotIndex, SettingTag);
            UpdateTargetStatus(GladBackupStatus.sync_completed);
            EnforceRetentionPolicy();

            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// Hands every pending subtask of the target to the async handler, in SubtaskId order.
        /// Returns false when the backup was paused before all were handed over.
        /// </summary>
        protected bool InternalProcessSubTasks()
        {
            string pending = SubtaskStatus.pending.ToString();
            long min, max, total;
            GladDBSubTaskMgr.GetTaskStat(TargetId.ToString(), pending, out min, out max, out total);
            if (total == 0)
                return true;

            for (long start = min; start <= max; start += 500)
            {
                if (GladBackupMgr.IsTaskPaused())
                    return false;

                List<GladSubtask> list = GladDBSubTaskMgr.GetSubTasks(TargetId.ToString(), pending, start, start + 500);
                if (list == null)
                    continue;
                foreach (GladSubtask st in list)
                    m_AsyncHandler.ScheduleTask(st);
            }
            return true;
        }

        void FinishSubTasks()
        {
            m_AsyncHandler.WaitAllDone();
            lock (m_SubtaskLock)
            {
                GladDBSubTaskMgr.UpdateSubtaskStatus(m_FinishSubTasks);
                m_FinishSubTasks = new List<GladSubtask>();
            }
            SetTaskProgress();
        }

        /// <summary>
        /// Runs one subtask on a worker thread of the async handler. A handled subtask is removed
        /// from the store; a failed one stays as failed and is retried by the next run.
        /// </summary>
        public virtual void HandleSingleTask(GladSubtask subTask)
        {
            lock (m_RunningTask)
                m_RunningTask.Add(subTask);

            bool ok = false;
            try
            {
                ok = HandleSubTask(subTask);
            }
            catch (Exception e)
            {
                subTask.Note = e.Message;
                AddProcessAudit(SeedDataAuditType.error, subTask.TaskName + "," + subTask.TaskPara1 + "," + e.Message);
            }

            lock (m_RunningTask)
                m_RunningTask.Remove(subTask);

            lock (m_SubtaskLock)
            {
                m_ProcessedCount++;
                if (ok)
                {
                    subTask.Status = SubtaskStatus.completed.ToString();
                }
                else
                {
                    subTask.Status = SubtaskStatus.failed.ToString();
                    m_FailedTaskCount++;
                    m_TotalFailedTask++;
                }
                m_FinishSubTasks.Add(subTask);
                if (m_FinishSubTasks.Count >= 100)
                {
                    GladDBSubTaskMgr.UpdateSubtaskStatus(m_FinishSubTasks);
                    m_FinishSubTasks = new List<GladSubtask>();
                    SetTaskProgress();
                }
            }
        }

        bool HandleSubTask(GladSubtask gt)
        {
            Result r;
            switch (gt.TaskName)
            {
                case "createdir":
                    r = m_BackupClient.CreateServerFolder(GetRealPath(gt.TaskPara1));
                    return r != null && (r.Success || r.Reason == FAILED_REASON.OBJ_EXIST.ToString());
                case "backupfile":
                case "backupupdatedfile":
                case "movefile":
                    return BackupFile(gt);
                case "deletefile":
                    r = m_BackupClient.DeleteServerFile(GetRealPath(gt.TaskPara1));
                    if (r != null && r.Success)
                        lock (m_SubtaskLock) m_DeletedFile++;
                    return r != null && r.Success;
                case "deletefolder":
                    r = m_BackupClient.DeleteServerFolder(GetRealPath(gt.TaskPara1));
                    return r != null && r.Success;
                case "rename":
                    r = m_BackupClient.RenameServerItem(GetRealPath(gt.TaskPara1), gt.TaskPara2);
                    return r != null && r.Success;
                case "fullpermsbackup":
                case "diffpermsbackup":
                    return BackupPerms(gt);
                case "restorefile":
                    return RestoreFile(gt);
                case "restorefolder":
                    return RestoreFolder(gt);
                case "restoreperm":
                    return RestorePerm(gt);
            }
            AddProcessAudit(SeedDataAuditType.warning, "unknown subtask:" + gt.TaskName);
            return false;
        }

        /// <summary>
        /// Copies one source file into the depot; TaskPara2 carries its last-modified time. A file
        /// removed since it was queued counts as skipped.
        /// </summary>
        bool BackupFile(GladSubtask gt)
        {
            DownloadResult dr = CreateDownloadSession(gt.TaskPara1);
            if (dr == null)
                return false;
            if (!dr.Success)
            {
                if (dr.Reason == FAILED_REASON.NOT_FOUND.ToString())
                {
                    lock (m_SubtaskLock) m_SkippedTaskCount++;
                    return true;
                }
                AddProcessAudit(SeedDataAuditType.error, "failed to read source:" + gt.TaskPara1 + "," + dr.Reason);
                return false;
            }

            if (string.IsNullOrEmpty(gt.TaskPara2))
            {
                BasicFileInfo bfi = GetSourceFileInfo(gt.TaskPara1);
                if (bfi != null && bfi.Success && bfi.FileExist)
                    gt.TaskPara2 = bfi.LastModified;
            }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(dr.Url);
            req.Method = "GET";
            req.AllowReadStreamBuffering = false;
            if (dr.Meta != null)
            {
                foreach (NamedValue nv in dr.Meta)
                {
                    if (!string.IsNullOrEmpty(nv.Value))
                        req.Headers[nv.Name] = nv.Value;
                }
            }

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream src = resp.GetResponseStream())
            {
                long size = resp.ContentLength;
                Result r = m_BackupClient.UploadFileStreamToServer(gt, GetRealPath(gt.TaskPara1), src, size, gt.TaskPara2);
                if (r == null || !r.Success)
                {
                    AddProcessAudit(SeedDataAuditType.error, "failed to back up:" + gt.TaskPara1 + "," + (r == null ? "" : r.Reason));
                    return false;
                }
                lock (m_SubtaskLock)
                {
                    m_BackupFileCount++;
                    m_BackupSize += size;
                }
            }
            return true;
        }

        /// <summary>
        /// Stores the folder permissions at or below TaskPara1 in the depot's $$settings/perms, one
        /// "name\tvalue" line each, as RestorePerm reads them.
        /// </summary>
        bool BackupPerms(GladSubtask gt)
        {
            string folder = gt.TaskPara1.TrimStart('/');
            StringBuilder sb = new StringBuilder();
            List<NamedValue> acls = ClusterSettings.GetUserSettings(TargetDomainId, "folder_acls");
            if (acls != null)
            {
                foreach (NamedValue nv in acls)
                {
                    string name = nv.Name.TrimStart('/');
                    if (name == folder || name.StartsWith(folder + "/"))
                        sb.Append(nv.Name + "\t" + nv.Value + "\n");
                }
            }

            m_BackupClient.CreateServerFolder(m_TargetRoot + "/$$settings");
            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
            using (MemoryStream ms = new MemoryStream(data))
            {
                Result r = m_BackupClient.UploadFileStreamToServer(gt, m_TargetRoot + "/$$settings/perms", ms, data.Length, null);
                return r != null && r.Success;
            }
        }

        /// <summary>
        /// Opens a file of the restore snapshot on the backup server.
        /// </summary>
        protected Stream GetRestoreSourceFileStream(string Path, out WebResponse Response, out long Size, out string FinalUri)
        {
            Response = null;
            Size = 0;
            FinalUri = null;

            WcfClientLibStorage client = BSClient;
            if (client == null)
            {
                Result rt = GladBackupMgr.AcquireTenantBackupToken(TargetDomainId);
                if (rt == null || !rt.Success)
                    return null;
                client = new WcfClientLibStorage();
                client.UserEndPoint = GladBackupMgr.BackupAP + "/namespace/n.svc/";
                client.x_glad_token = rt.Context;
            }
            client.x_glad_snapshotid = m_SnapshotId;

            DownloadResult dr = client.Storage_CreateDownloadSession(Path);
            if (dr == null || !dr.Success)
            {
                AddProcessAudit(SeedDataAuditType.error, "failed to open restore source:" + Path + "," + (dr == null ? "" : dr.Reason));
                return null;
            }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(dr.Url);
            req.Method = "GET";
            req.AllowReadStreamBuffering = false;
            if (dr.Meta != null)
            {
                foreach (NamedValue nv in dr.Meta)
                {
                    if (!string.IsNullOrEmpty(nv.Value))
                        req.Headers[nv.Name] = nv.Value;
                }
            }
            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
            Response = resp;
            Size = resp.ContentLength;
            FinalUri = dr.Url;
            return resp.GetResponseStream();
        }
    }
}
