/*
 * Backs up the files of one client device, kept in a folder for that user and host under the
 * device backup root, and restores them from backup snapshots. The constructor fills the identity
 * fields from the device's database record. DecodeParameter then sets up the backup client, target
 * root, admin token and source folder, which the seeding, snapshot and restore steps all read.
 * Initial seeding turns the whole folder tree into subtasks, and each later snapshot turns the
 * change-log entries newer than LastProcessedChangeId into subtasks. Restore lists a snapshot on
 * the backup server as restore subtasks and writes each file back through an HTTP upload session,
 * a file-server ticket or a chunked upload session. Retention deletes the oldest device snapshots
 * beyond the configured count.
 */
using System;
using System.IO;
using System.Data;
using System.Net;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Text;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
namespace user
{
    /// <summary>
    /// Data contract with an empty XML namespace. Only members marked DataMember are serialized.
    /// The DataContractSerializer writes members without an Order first, then the ordered ones by
    /// Order value, so DomainId (Order 0) follows the five unordered properties.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "")]

    public class GladDeviceBackupTarget : GladBackupTarget
    {
        #region serialization fied
        /// <summary>
        /// Set from the PId argument of the loading constructor; nothing else in this class reads
        /// it.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]public string ProfileId { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]public string ProfileDisplayName { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]public string StartBackupTime { get; set; }
        [System.Runtime.Serialization.DataMemberAttribute]public string TenantDisplayName{ get; set; }
        /// <summary>
        /// The loading constructor sets this to the device id's default Guid text, the same value
        /// as TargetId.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute]public string BackupTeamFolderId { get; set; }
        /// <summary>
        /// Must hold Guid text: the constructor, GetClient, HandleCopyLargeFile, GetBackupSvrClient
        /// and CreateInitilSeedingTask all pass it to new Guid, which throws FormatException on
        /// anything else.
        /// </summary>
        string m_DomainId; [System.Runtime.Serialization.DataMemberAttribute(Order=0)]public string DomainId { get { return m_DomainId; } set { m_DomainId = value; } }
        string m_UserId; [System.Runtime.Serialization.DataMemberAttribute(Order = 1)]public string UserId { get { return m_UserId; } set { m_UserId = value; } }
        string m_UserEmail; [System.Runtime.Serialization.DataMemberAttribute(Order = 2)]public string UserEmail { get { return m_UserEmail; } set { m_UserEmail = value; } }
        string m_DeviceType; [System.Runtime.Serialization.DataMemberAttribute(Order = 3)]public string DeviceType { get { return m_DeviceType; } set { m_DeviceType = value; } }
        /// <summary>
        /// HostName is the last segment of LocalLocation, part of the depot name built in
        /// CreateInitilSeedingTask, and the TargetName used in audits.
        /// </summary>
        string m_HostName; [System.Runtime.Serialization.DataMemberAttribute(Order = 4)]public string HostName { get { return m_HostName; } set { m_HostName = value; } }
        string m_OsVer; [System.Runtime.Serialization.DataMemberAttribute(Order = 5)]public string OsVer { get { return m_OsVer; } set { m_OsVer = value; } }
        string m_ClientVer; [System.Runtime.Serialization.DataMemberAttribute(Order = 6)]public string ClientVer { get { return m_ClientVer; } set { m_ClientVer = value; } }
        /// <summary>
        /// Guid text used to read the device capability, create the depot, look up the target
        /// folder and list or delete device snapshots, so an invalid value fails each of those
        /// steps.
        /// </summary>
        string m_InstanceId; [System.Runtime.Serialization.DataMemberAttribute(Order = 8)]public string InstanceId { get { return m_InstanceId; } set { m_InstanceId = value; } }
        string m_Status; [System.Runtime.Serialization.DataMemberAttribute(Order = 9)]public string Status { get { return m_Status; } set { m_Status = value; } }
        string m_LastLogin; [System.Runtime.Serialization.DataMemberAttribute(Order = 11)]public string LastLogin { get { return m_LastLogin; } set { m_LastLogin = value; } }
        /// <summary>
        /// Backed by m_LastReport, which starts as an empty string rather than null.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order = 11)]public string LastReport { get { return m_LastReport; } set { m_LastReport = value; } }
        [System.Runtime.Serialization.DataMemberAttribute(Order = 12)]public int SyncStatus { get { return m_SyncStatus; } set { m_SyncStatus = value; } }
        /// <summary>
        /// Starts false and becomes true only in SetDeviceCap; nothing in this class sets it back
        /// to false.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(Order = 12)]public bool DeviceSupportBackup{ get { return m_DeviceSupportBackup; } set { m_DeviceSupportBackup = value; } }
        #endregion
        /// <summary>
        /// Built on every read from the root name, UserId and HostName. With root R, user U and
        /// host H it returns "R/U/H". ProcessChanges strips one leading slash from this value
        /// before matching change paths against it.
        /// </summary>
        public string LocalLocation { get { return GladBackupMgr.DevBackupRootName + "/" + UserId + "/" + HostName; } }
        int m_SyncStatus = 0;
        string m_LastReport = "";
        bool m_DeviceSupportBackup = false;

        /// <summary>
        /// Stays null until DecodeParameter runs. GetClient and HandleCopyLargeFile send it as the
        /// caller's identity.
        /// </summary>
        string m_TenantAdminToken = null;
        /// <summary>
        /// DecodeParameter sets this to LocalLocation. Change paths, restore paths and the seeding
        /// scan are all rooted at it.
        /// </summary>
        string m_Folder = null;
        /// <summary>
        /// DecodeParameter always resets this to null. GetClient and the path helpers therefore
        /// take their branches for an empty storage config.
        /// </summary>
        string m_StorageConfig = null;
        //for serialization
        public GladDeviceBackupTarget()
        {
        }
        /// <summary>
        /// Loads a target for an existing device record and throws if no record is found. Only this
        /// constructor creates m_AsyncHandler, which ProcessRestoreTasks needs. The parameterless
        /// constructor does not, so a deserialized instance has no handler.
        /// </summary>
        public GladDeviceBackupTarget(Guid Id, string PId)
        {
            TargetId = Id;
            // Guid.ToString() gives lowercase text without braces. The second lookup tries the
            // braced uppercase form, for example "{1B4E...}" instead of "1b4e...", so records
            // stored in either form are found.
            GladDBDeviceNode dev = GladDBDevices.GetDevice(Id.ToString());
            if (dev == null)
                dev = GladDBDevices.GetDevice("{" + Id.ToString().ToUpper() + "}");
            if (dev == null)
                throw new Exception("failed to load device");

            ProfileId = PId;
            // Identity fields are copied from the device record. DomainId and InstanceId must hold
            // Guid text for the steps below and for later parsing.
            HostName =  dev.HostName;
            DomainId = dev.DomainId;
            ClientVer = dev.ClientVer;
            DeviceType = dev.DeviceType;
            InstanceId = dev.InstanceId;
            OsVer = dev.OsVer;
            UserEmail = dev.UserEmail;
            UserId = dev.UserId;

            BackupTeamFolderId = Id.ToString();

            // Throws FormatException when the device record's DomainId is not Guid text, which
            // aborts construction after the other fields have been set.
            TargetDomainId = new Guid(DomainId);
            TargetName = HostName;
            // Runs after InstanceId is set, because the capability lookup is keyed on it.
            SetDeviceCap();

            // ProcessRestoreTasks waits on this handler for asynchronous subtask work to finish.
            m_AsyncHandler = new AsyncTaskHandler(this);
        }
        /// <summary>
        /// Reads the "DeviceCap" setting in the "device_info" group for this device instance and
        /// turns on backup support when it equals "backup", ignoring case. Any exception, including
        /// an InstanceId that is not Guid text, is swallowed and leaves the flag as it was.
        /// </summary>
        public void SetDeviceCap()
        {
            try
            {


                string ability = ClusterSettings.GetSingleUserSetting(new Guid(InstanceId), "DeviceCap", "device_info");

                if (!string.IsNullOrEmpty(ability) && string.Compare(ability, "backup", true) == 0)
                {
                    DeviceSupportBackup = true;
                }
            }
            catch (Exception)
            {
            }
        }
        //when the task is loaded from mysql db
        public override bool LoadFromDB()
        {
            // Adds nothing to the base load; it returns the base result.
            if (!base.LoadFromDB())
                return false;

            return true;
        }
        /// <summary>
        /// Deletes the oldest device snapshots beyond the kept count. A BackupSnapshotCount of zero
        /// means no count limit, so the method returns before listing any snapshots.
        /// </summary>
        public override void EnforceRetentionPolicy()
        {
            Trace.WriteLine("[backup][device]EnforceRetentionPolicy:" + TargetName + "," + BackupSnapshotCount);
            if (BackupSnapshotCount == 0)
                return ;
            Trace.WriteLine("[backup][device]EnforceRetentionPolicy:" + TargetName + "," + BackupSnapshotCount);

            // Snapshots are listed by device instance, not by target id. A null or failed listing
            // only adds a warning audit and stops.
            EnumSnapshotResult esr = GladBackupMgr.EnumDeviceSnapshots(InstanceId);
            if (esr == null || esr.Success == false)
            {
                AddProcessAudit(SeedDataAuditType.warning, "Enforce retention policy, failed:" + TargetName+", failed to retrieve snapshot list");
                return;
            }

            if (esr.Snapshots == null || esr.Snapshots.Count == 0)
            {
                AddProcessAudit(SeedDataAuditType.warning, "Enforce retention policy, no snapshots:" + TargetName);
                return;
            }


            // Keeps one snapshot more than BackupSnapshotCount. With a count of 5, the limit is 6,
            // and nothing is deleted until there are 7 or more snapshots.
            int SnapshotLimit = BackupSnapshotCount+1;

          
            // When the count is within the limit, this is logged as a warning even though nothing
            // is wrong.
            if (esr.Snapshots.Count <= SnapshotLimit)
            {
                AddProcessAudit(SeedDataAuditType.warning, "Enforce retention policy, no need:" + TargetName);
                return;
            }

            Trace.WriteLine("[backup][device]EnforceRetentionPolicy:" + TargetName + "," + SnapshotLimit + "," +esr.Snapshots.Count   );
         
            // Keyed on creation ticks, so the list is ordered by creation time. A plain SortedList
            // throws ArgumentException on equal keys; the comparer passed here decides how two
            // snapshots with the same tick are placed.
            SortedList<long, Snapshot> snsorted = new SortedList<long, Snapshot>(new user.DuplicateKeyComparerEx<long>());

            foreach (Snapshot ss in esr.Snapshots)
            {
                snsorted.Add(ss.CreateTime.Ticks, ss);
            }

            // Any exception, whether from indexing or from a delete call, ends the loop silently;
            // later candidates stay and no audit is written.
            try
            {
                int SSCount = 0;
                // Walks from the start of the ascending list, i.e. the oldest snapshot first, for
                // (total - limit) steps; with 9 snapshots and a limit of 6 it examines the three
                // oldest. Snapshots younger than BackupSnapshotDays are skipped but still use up a
                // step.
                while (SSCount < esr.Snapshots.Count - SnapshotLimit)
                {
                    // Values is indexed by position, so SSCount doubles as the position in
                    // creation order.
                    Snapshot ss = snsorted.Values[SSCount];

                    // A BackupSnapshotDays of zero turns off the age check, so every candidate in
                    // the loop range is deleted.
                    if( BackupSnapshotDays != 0)
                    {
                        // With BackupSnapshotDays 30, a candidate created 10 days ago is kept and
                        // one created 40 days ago falls through to deletion.
                        if( (DateTime.Now - ss.CreateTime).TotalDays <= BackupSnapshotDays)
                        {
                            SSCount++;
                            continue; //no need to delete;
                        }
                    }
               

                    Trace.WriteLine("[backup][device]EnforceRetentionPolicy:" + TargetName + "," + SnapshotLimit + "," + snsorted.Values.Count + "," + SSCount + "," + ss.SnapshotId);
                    // The delete result is not checked. The loop moves on whether or not the
                    // snapshot was removed.
                    GladBackupMgr.DeleteDeviceSnapshot(InstanceId, ss.SnapshotId);
                    SSCount++;
                }
            }
            catch (Exception )
            {
            }
        }
        /// <summary>
        /// Creates the backup depot when DepotName is empty, runs the base seeding, then lists
        /// every file and folder under m_Folder as subtasks and records the change-log cursor. If
        /// depot creation fails, its result is returned and nothing else runs.
        /// </summary>
        protected override Result CreateInitilSeedingTask()
        {
            if (string.IsNullOrEmpty(DepotName))
            {
                // The depot name joins host and instance, for example host "pc" and instance id X
                // give "pc_X".
                Result ret = GladBackupMgr.CreateBackupDepot(new Guid(DomainId), new Guid(InstanceId), HostName+"_"+InstanceId);
                if (ret == null || ret.Success == false)
                        return ret;
            }

            // The base result is discarded; only the depot and scan results decide what this
            // method returns.
            base.CreateInitilSeedingTask();

            VelteZo.WcfClientLibStorage client = GetClient();

            // LastProcessedChangeId is set before the scan from the first logged change, or to the
            // seeding time (ids are ticks) when none is logged, so changes made while the full copy
            // is queued are picked up by the first snapshot.
            LastProcessedChangeId = DateTime.Now.Ticks;

            // Reads the change log from id 0 up to now for this target. The first entry's
            // ChangeId, if any, replaces the tick-based default.
            List<FenraTra> gfcent = m_BackupClient.GetChanges(0, DateTime.Now, TargetId.ToString());
            if (gfcent != null && gfcent.Count > 0)
                LastProcessedChangeId = gfcent[0].ChangeId;

            // Fills m_SubTasks through AddSubTask with a createdir task for each folder and a
            // backupfile task for each file accepted by CanBackup.
            Result ret2 = RecurScanFolderForInitilaSeeding(client, m_Folder);

            if (ret2 != null && ret2.Success == true)
            {
                DateTime CurrTime = DateTime.Now;
                if (LastProcessedChangeId != 0)
                    CurrTime = new DateTime(LastProcessedChangeId);

                // Subtasks are written to the database only after the whole scan succeeded, so a
                // failed scan persists no partial task list.
                GladDBSubTaskMgr.AddSubTasks(m_SubTasks);

                // Stores the cursor under "LastProcessedChangeId" in "backup_target_settings" so
                // the next snapshot starts from it.
                ClusterSettings.AddOrUpdateUserSetting(TargetId, "LastProcessedChangeId", "" + LastProcessedChangeId, "backup_target_settings");
                UpdateTargetStatus(GladBackupStatus.TASK_CREATED);
                AddProcessAudit(SeedDataAuditType.info, "seeding task created: " + HostName);

                SetTaskProgress();
            }

        

            // On a failed scan, the status is not updated and the returned result carries the
            // listing failure reason.
            return ret2;
        }
        /// <summary>
        /// Builds an incremental snapshot from change-log entries between LastProcessedChangeId and
        /// the time this call starts. The resulting subtasks are persisted, the cursor is advanced
        /// and saved, and the target is marked SNAPSHOT_CREATED.
        /// </summary>
        protected override Result CreateBackupSnapshot()
        {
            base.CreateBackupSnapshot();
            Result ret = new Result();


            // Fixing the upper bound here means changes logged while this snapshot runs are left
            // for the next one.
            DateTime CurrTime = DateTime.Now; //record the snapshot start time

            long ChangeLogCount = 0;

            DateTime endDate = new DateTime(LastProcessedChangeId);
            // Each pass asks for entries after the current cursor. ProcessChanges raises
            // LastProcessedChangeId to the highest ChangeId in the batch, so the next pass starts
            // after it. An empty or null batch ends the loop.
            while (true)
            {
                List<FenraTra> gfcent = m_BackupClient.GetChanges(LastProcessedChangeId, CurrTime, TargetId.ToString());
                if (gfcent == null || gfcent.Count == 0)
                {
                    break;
                }
                ChangeLogCount += gfcent.Count;
                AddProcessAudit(SeedDataAuditType.info, "CreateBackupSnapshot," + TargetName + "," + LastProcessedChangeId + ", total changes:" + gfcent.Count);
                ProcessChanges(gfcent);
            }
            // With no changes, the method reports success without persisting tasks, advancing the
            // cursor, bumping the snapshot index or changing the target status.
            if (ChangeLogCount == 0 )
            {
                AddProcessAudit(SeedDataAuditType.info, "CreateBackupSnapshot, no changes:" + TargetName + "," + LastProcessedChangeId);
                ret.Success = true;
                return ret;
            }
            AddProcessAudit(SeedDataAuditType.info, "CreateBackupSnapshot:" + TargetName + "," + LastProcessedChangeId);
            // Saves the snapshot start time in UTC using the "u" format, which looks like
            // "yyyy-MM-dd HH:mm:ssZ".
            ClusterSettings.AddOrUpdateUserSetting(TargetId, "CurrentStartTime", CurrTime.ToUniversalTime().ToString("u"), "backup_target_settings");

            // Change ids are ticks. Raising the cursor to the start tick means the next snapshot
            // does not re-read entries up to this snapshot's start, even if the last entry was
            // older.
            if (LastProcessedChangeId < CurrTime.Ticks)
                LastProcessedChangeId = CurrTime.Ticks;

            GladDBSubTaskMgr.AddSubTasks(m_SubTasks);
            // Cleared after saving so these subtasks are not persisted again with the next
            // snapshot's tasks.
            m_SubTasks.Clear();


            ret.Success = true;
            m_SnapshotIndex++;

            // Per-snapshot counters restart at zero for the next snapshot.
            m_BackupFileCount = 0;
            m_BackupSize = 0;
            m_DeletedFile = 0;

            // The cursor is saved only after the subtasks are stored, so a failure before this
            // point repeats the same changes next time.
            ClusterSettings.AddOrUpdateUserSetting(TargetId, "LastProcessedChangeId", "" + LastProcessedChangeId, "backup_target_settings");


            UpdateTargetStatus(GladBackupStatus.SNAPSHOT_CREATED);
            return ret;
        }
        /// <summary>
        /// Turns raw change-log entries into subtasks for this device's folder. Each matching
        /// entry's ResolvedFileName is rewritten in place to a path the storage client understands,
        /// and it is then sent to a handler by action name.
        /// </summary>
        void ProcessChanges(List<FenraTra> changes)
        {

            // The change log's paths carry no leading slash, so one is removed from LocalLocation
            // before matching. With LocalLocation "R/U/H", LocLength is 5.
            string TrimmedLoc = this.LocalLocation;
            if (TrimmedLoc.StartsWith("/"))
                TrimmedLoc = TrimmedLoc.Substring(1);
            int LocLength = TrimmedLoc.Length;

            foreach (FenraTra ent in changes)
            {
                // The cursor advances for every entry, including entries for other devices that
                // are skipped below. This keeps the fetch loop in CreateBackupSnapshot moving
                // forward.
                if (ent.ChangeId > LastProcessedChangeId)
                    LastProcessedChangeId = ent.ChangeId;

                // The match must be the folder itself or a path under it followed by "/", so
                // "R/U/H2/x" does not count as under "R/U/H".
                if (!ent.ResolvedFileName.StartsWith(TrimmedLoc + "/") && ent.ResolvedFileName != TrimmedLoc)
                    continue;

                AddProcessAudit(SeedDataAuditType.info, "CreateBackupSnapshot, process change:" + TargetName + "," + ent.ChangeId + ", " + ent.Action+","+ent.ResolvedFileName);

                // Strips the folder prefix: "R/U/H/docs/a.txt" becomes "/docs/a.txt", and the next
                // step removes the slash to give "docs/a.txt".
                ent.ResolvedFileName = ent.ResolvedFileName.Substring(LocLength);

                if (ent.ResolvedFileName.StartsWith("/"))
                    ent.ResolvedFileName = ent.ResolvedFileName.Substring(1);

               
                if (!string.IsNullOrEmpty(m_Folder) && m_Folder.StartsWith("EC598600-9C74-4D65-887B-6ECB75A80A17"))
                    ent.ResolvedFileName = m_Folder + "/" + ent.ResolvedFileName;

                // With no storage config, which is the state DecodeParameter leaves, the path is
                // rebuilt under m_Folder. "docs/a.txt" becomes "R/U/H/docs/a.txt".
                if (string.IsNullOrEmpty(m_StorageConfig))
                    ent.ResolvedFileName = m_Folder + "/" + ent.ResolvedFileName;


                // Action names must match exactly and are case-sensitive. Unknown actions are
                // ignored, and "setperm" only sets m_PermChanged without adding a subtask.
                switch (ent.Action)
                {
                    case "updatefile":
                        HandleUpdateFile(ent);
                        break;
                    case "deletefile":
                        HandleDeleteFile(ent);
                        break;
                    case "deletefolder":
                        HandleDeleteFolder(ent);
                        break;
                    case "createdir":
                        HandleCreateFolder(ent);
                        break;
                    case "restore":
                        HandleRestore(ent);
                        break;
                    case "rename":
                        HandleRename(ent);
                        break;
                    case "movefile":
                        HandleMoveFile(ent);
                        break;
                    case "movefolderfilesex":
                        HandleMoveFolderFiles(ent);
                        break;
                    case "copyfolderfilesex":
                        HandleCopyFolderFiles(ent);
                        break;
                    case "setperm":
                        m_PermChanged = true;
                        break;
                }

            }
        }
        /// <summary>
        /// Looks the file up through a fresh storage client built from the current token and
        /// config.
        /// </summary>
        protected override BasicFileInfo GetSourceFileInfo(string Uri)
        {
            return GetClient().Storage_GetBasicFileInfo(Uri);
        }
        /// <summary>
        /// Adds a folder by scanning it recursively into subtasks, exactly as initial seeding does;
        /// the scan result is not returned.
        /// </summary>
        protected override void AddFolder(string Uri)
        {
            RecurScanFolderForInitilaSeeding(GetClient(), Uri);
        }
        /// <summary>
        /// Returns a null or successful session unchanged. On failure, it checks whether the file
        /// still exists, and if not, sets Reason to NOT_FOUND so callers can tell a removed file
        /// from other errors.
        /// </summary>
        protected override DownloadResult CreateDownloadSession(string Uri)
        {
            DownloadResult dwret = GetClient().Storage_CreateDownloadSession(Uri);
            if (dwret == null || dwret.Success)
                return dwret;
            //in case the file is removed during backup
            BasicFileInfo bfi = GetClient().Storage_GetBasicFileInfo(Uri);
            if (bfi == null)
                return dwret;

            if (!bfi.FileExist)
                dwret.Reason = FAILED_REASON.NOT_FOUND.ToString();

            return dwret;
        }
        /// <summary>
        /// Maps a source storage path to its place under m_TargetRoot, the target folder
        /// DecodeParameter obtained for this device instance.
        /// </summary>
        protected override string GetRealPath(string path)
        {
            if (path.StartsWith("EC598600-9C74-4D65-887B-6ECB75A80A17"))
                path = path.Substring(74);
            // An empty path maps to an empty string, not to the target root itself.
            if (string.IsNullOrEmpty(path))
                return "";
            if (string.IsNullOrEmpty(m_StorageConfig))
            {
                // Replace removes every occurrence of the folder prefix, not only the leading one.
                // With m_Folder "R/U/H", "R/U/H/docs/a.txt" maps to m_TargetRoot + "/docs/a.txt".
                path = path.Replace(m_Folder + "/","");
              
            }
            return m_TargetRoot + "/" + path;
        }
        /// <summary>
        /// Lists a container page by page using the Marker continuation value. Each folder gets a
        /// createdir subtask and is scanned in full before the rest of the page. The first failed
        /// listing at any depth ends the whole scan with Success false and a Reason naming the
        /// folder that failed.
        /// </summary>
        Result RecurScanFolderForInitilaSeeding(VelteZo.WcfClientLibStorage client, string Container)
        {
            Result Final = new Result();
            AddProcessAudit(SeedDataAuditType.info, "Scan folder for seeding:" + Container);
            string Marker = null;
            while (true)
            {
                DirResult dir2 = client.Storage_Dir(Container, Marker, 0, false);
                if (dir2 == null)
                {
                    Final.Reason = "Failed to list dir:" + Container;
                    return Final;
                }
                if (dir2.Success == false)
                {
                    Final.Reason = "Failed to list dir:" + Container + "," + dir2.Reason;
                    return Final;
                }

                Marker = dir2.Marker;

                foreach (FileNode child in dir2.Contents)
                {
                    string Uri;
                    // An empty container is the storage root, so child keys are used as they are,
                    // without a leading slash.
                    if (string.IsNullOrEmpty(Container))
                        Uri = child.Key;
                    else
                        Uri = Container + "/" + child.Key;



                    if (child.IsFolder)
                    {
                        AddSubTask("createdir", Uri, "", "");
                        // Final is replaced by the child's result, and it is set to Success again
                        // only after this level's last page.
                        Final = RecurScanFolderForInitilaSeeding(client, Uri);
                        if (Final == null || Final.Success == false)
                            return Final;
                    }
                    else
                    {
                        if( CanBackup(child.Key))
                            AddSubTask("backupfile", Uri, child.LastModified, "");
                        AddProcessAudit(SeedDataAuditType.info, "add file seeding task:" + Uri);
                    }
                }

                // An empty marker means this was the last page.
                if (string.IsNullOrEmpty(Marker))
                    break;
            }

            Final.Success = true;
            return Final;

        }
        /// <summary>
        /// Prepares the state every later step reads: the backup client and its tenant token, the
        /// target root for this device instance, the domain admin ticket, the storage config and
        /// the source folder. Failure to get a token is reported as a PERMISSION reason, and a
        /// missing target root as its own reason.
        /// </summary>
        protected override Result DecodeParameter()
        {
            Result ret = new Result();
            m_BackupClient = new GladBackupClient(TargetDomainId);
            Result rt = m_BackupClient.AcquireTenantBackupToken();
            if (rt == null || rt.Success == false)
            {
                ret.Reason = FAILED_REASON.PERMISSION.ToString();
                return ret;
            }


            // An empty or null target folder stops preparation before the admin token and folder
            // are set.
            m_TargetRoot = m_BackupClient.GetTargetFolderForTeamFolder(new Guid(InstanceId));
            if (string.IsNullOrEmpty(m_TargetRoot))
            {
                ret.Reason = "Failed to get target folder";
                return ret;
            }

            // The domain admin id is looked up by DomainId and must be Guid text, or new Guid
            // throws out of this method.
            m_TenantAdminToken = AccessTicket.GetIdentityTicket(0, new Guid(GladCloudDomain.GetDomainAdminId(DomainId)));
         
            m_StorageConfig = null;
            m_Folder = LocalLocation;

            ret.Success = true;
            return ret;
        }
        /// <summary>
        /// Returns a new client on every call. With an empty storage config, it talks to the local
        /// namespace server with the tenant admin token in x_glad_token; otherwise it is built from
        /// the token, config and domain.
        /// </summary>
        VelteZo.WcfClientLibStorage GetClient()
        {
            if (string.IsNullOrEmpty(m_StorageConfig))
            {
                VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();
                client.UserEndPoint = LoadBalancer.LocalNamespaceServer;
                client.x_glad_token = m_TenantAdminToken;
                return client;
            }

            return new VelteZo.WcfClientLibStorage(m_TenantAdminToken, m_StorageConfig, new Guid(DomainId));
        }

        /// <summary>
        /// Requests a fresh tenant backup token on each call and returns null if that fails. The
        /// client's endpoint is the backup access point followed by "/namespace/n.svc/".
        /// </summary>
        VelteZo.WcfClientLibStorage GetBackupSvrClient()
        {
            Result rt = GladBackupMgr.AcquireTenantBackupToken(new Guid(DomainId));
            if (rt == null || rt.Success == false)
                return null;

            VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();
            client.UserEndPoint = GladBackupMgr.BackupAP + "/namespace/n.svc/";
            client.x_glad_token = rt.Context;
            return client;
        }

        /// <summary>
        /// Queues a backupupdatedfile subtask for paths CanBackup accepts. The fourth parameter is
        /// AccessTicket.GetSha1Hash of the path.
        /// </summary>
        void HandleUpdateFile(FenraTra gfc)
        {
            if (CanBackup(gfc.ResolvedFileName))
            {
                string LastModified = "";
                BasicFileInfo bfi = GetClient().Storage_GetBasicFileInfo(gfc.ResolvedFileName);
                if (bfi != null && bfi.Success && bfi.FileExist)
                    LastModified = bfi.LastModified;
                AddSubTask("backupupdatedfile", gfc.ResolvedFileName, "", AccessTicket.GetSha1Hash(gfc.ResolvedFileName));
            }
        }
        void HandleDeleteFile(FenraTra gfc)
        {

            // Deletions are queued for every path, without the CanBackup filter used for updates.
            AddSubTask("deletefile", gfc.ResolvedFileName, "", AccessTicket.GetSha1Hash(gfc.ResolvedFileName));
        }
        void HandleDeleteFolder(FenraTra gfc)
        {
            AddSubTask("deletefolder", gfc.ResolvedFileName, "", AccessTicket.GetSha1Hash(gfc.ResolvedFileName));
        }
        void HandleCreateFolder(FenraTra gfc)
        {
            AddSubTask("createdir", gfc.ResolvedFileName, "", AccessTicket.GetSha1Hash(gfc.ResolvedFileName));
        }
        /// <summary>
        /// A restore event is treated like an update: the current file is backed up again if
        /// CanBackup accepts it.
        /// </summary>
        void HandleRestore(FenraTra gfc)
        {
            if (CanBackup(gfc.ResolvedFileName))
                AddSubTask("backupupdatedfile", gfc.ResolvedFileName, "", AccessTicket.GetSha1Hash(gfc.ResolvedFileName));
        }
        /// <summary>
        /// Builds a rename subtask from the old full path and the new leaf name. For example,
        /// ResolvedFileName "R/U/H/docs/new.txt" with Trace "abold.txt" gives old path
        /// "R/U/H/docs/old.txt" and new name "new.txt". Substring(2) throws when Trace is shorter
        /// than two characters.
        /// </summary>
        void HandleRename(FenraTra gfc)
        {
            string NewFileName = gfc.ResolvedFileName;
            string OrigFilename = gfc.Trace.Substring(2);
            int SepIdx = NewFileName.LastIndexOf('/');
            // With no slash in the new path, the old name stays as it is and the new name is the
            // whole path.
            if (SepIdx != -1)
            {
                OrigFilename = NewFileName.Substring(0, SepIdx + 1) + OrigFilename;
                NewFileName = NewFileName.Substring(SepIdx + 1);
            }
        
            AddSubTask("rename", OrigFilename, NewFileName, AccessTicket.GetSha1Hash(OrigFilename));
        }
        void HandleMoveFile(FenraTra gfc)
        {
            AddSubTask("movefile", gfc.ResolvedFileName, "", AccessTicket.GetSha1Hash(gfc.ResolvedFileName));
        }
        /// <summary>
        /// A folder move is handled by re-listing the destination folder and queueing its files; no
        /// move subtask is created.
        /// </summary>
        void HandleMoveFolderFiles(FenraTra gfc)
        {
            ReSyncFolderFiles(gfc.ResolvedFileName);
        }
        void HandleCopyFolderFiles(FenraTra gfc)
        {
            ReSyncFolderFiles(gfc.ResolvedFileName);//to re-sync the files that just been added for the new folder created
        }
        /// <summary>
        /// Queues a backupupdatedfile subtask for each file directly in the container, across all
        /// pages. Subfolders are not entered, and callers ignore the returned result.
        /// </summary>
        Result ReSyncFolderFiles(string Container)
        {
            Result Final = new Result();
            VelteZo.WcfClientLibStorage client = GetClient();
            AddProcessAudit(SeedDataAuditType.info, "ReSyncFolderFiles:" + Container);

            string Marker = null;
            while (true)
            {
                DirResult dir2 = client.Storage_Dir(Container, Marker, 0, false);
                if (dir2 == null)
                {
                    Final.Reason = "Failed to list dir:" + Container;
                    return Final;
                }
                if (dir2.Success == false)
                {
                    Final.Reason = "Failed to list dir:" + Container + "," + dir2.Reason;
                    return Final;
                }

                Marker = dir2.Marker;

                foreach (FileNode child in dir2.Contents)
                {


                    if (child.IsFolder)
                    {
                    }
                    else
                    {
                        string Uri;
                        if (string.IsNullOrEmpty(Container))
                            Uri = child.Key;
                        else
                            Uri = Container + "/" + child.Key;
         

                        // The listing's LastModified goes in the second parameter, and
                        // AccessTicket.GetSha1Hash of the path in the third.
                        AddSubTask("backupupdatedfile", Uri, child.LastModified, AccessTicket.GetSha1Hash(Uri));
                        AddProcessAudit(SeedDataAuditType.info, "add file seeding task:" + Uri);
                    }
                }

                if (string.IsNullOrEmpty(Marker))
                    break;
            }

            Final.Success = true;
            return Final;
        }

        /// <summary>
        /// Connects to the backup server for the selected snapshot, requires a depot name, builds
        /// restore subtasks, then runs them. The "RestoreItems" setting is written for the length
        /// of the run and deleted afterwards, whatever the outcome.
        /// </summary>
        protected override Result ProcessRestoreTask()
        {
            BSClient = GetBackupSvrClient();
            if (BSClient == null)
            {
                Result ret = new Result();
                ret.Reason = "Failed to connect to backup server";
                return ret;
            }
            // The snapshot id travels on the client, so later directory listings read that
            // snapshot's contents.
            BSClient.x_glad_snapshotid = m_SnapshotId;

            if (string.IsNullOrEmpty(DepotName))
            {
                Result ret = new Result();
                ret.Reason = "Failed to get backup depot name";
                return ret;
            }
            Result rret = CreateRestoreTasks();
            if (rret == null || rret.Success == false)
                return rret;

            // The stored value is the snapshot id, a newline, then "*".
            ClusterSettings.AddOrUpdateUserSetting(TargetId, "RestoreItems", m_SnapshotId + "\n" + "*", "task_info");
            rret = ProcessRestoreTasks();
            ClusterSettings.DeleteUserSetting(TargetId, "RestoreItems", "task_info", null);

            if (rret == null || rret.Success == false)
                return rret;

            return rret;
        }
        /// <summary>
        /// Maps a backup-server path to a local storage path by swapping the depot name for
        /// m_Folder. With no storage config, depot D and folder "R/U/H", "D/docs/a.txt" becomes
        /// "R/U/H/docs/a.txt" and "D" becomes "R/U/H". Replace swaps every occurrence of the depot
        /// name.
        /// </summary>
        string GetLocalUriFromBSUri(string bsUri)
        {
            //EC598600-9C74-4D65-887B-6ECB75A80A17/Documents/MyTab.docx
            if (string.IsNullOrEmpty(m_StorageConfig))
            {
                if (bsUri.Contains("/"))
                    return bsUri.Replace(DepotName + "/", m_Folder + "/");
                else
                    return bsUri.Replace(DepotName, m_Folder);
            }
            else
            {
                if (m_Folder.StartsWith("EC598600-9C74-4D65-887B-6ECB75A80A17") )
                {
                    string udir = bsUri.Replace(DepotName + "/", m_Folder + "/");

                    if (udir.StartsWith("/"))
                        return udir.Substring(1);
                    else
                        return udir;
                }
                else
                    return bsUri.Replace(DepotName + "/", "");
            }
        }
        /// <summary>
        /// Creates the restored folder. A folder that already exists (OBJ_EXIST) counts as success;
        /// a null result or any other failure returns false.
        /// </summary>
        protected override bool RestoreFolder(GladSubtask gt)
        {
            VelteZo.WcfClientLibStorage client = GetClient();

            string udir = GetLocalUriFromBSUri(gt.TaskPara1);

            Result ret = client.Storage_MkDir(udir);
            if (ret == null)
                return false;
            if (ret.Success)
                return true;

            if (ret.Reason == FAILED_REASON.OBJ_EXIST.ToString())
                return true;

            //bad things did happens
            return false;
        }
        /// <summary>
        /// Permission restore always reports failure. CreateRestoreTasks does not queue permission
        /// items.
        /// </summary>
        protected override bool RestorePerm(GladSubtask gt)
        {
            return false;
        }
        /// <summary>
        /// Restores one file from the snapshot to its local path and then sets its last-modified
        /// time. It uses the chunked session for files over 20 MiB or when the session gives no
        /// URL, a direct file-server write when the URL names the file server upload handler, and
        /// an HTTP PUT or POST otherwise. It returns false on any failure, after auditing it.
        /// </summary>
        protected override bool RestoreFile(GladSubtask gt)
        {

            VelteZo.WcfClientLibStorage client = GetClient();

            string uri = GetLocalUriFromBSUri(gt.TaskPara1);


            // The time comes from TaskPara2 when present. Otherwise it is read from the backup
            // server, and if that lookup fails or throws, the current time is kept. DateTime.Parse
            // on TaskPara2 uses the current culture and throws on bad text, outside any try.
            DateTime sourceLastModified = DateTime.Now;
            if (!string.IsNullOrEmpty(gt.TaskPara2))
                sourceLastModified = DateTime.Parse(gt.TaskPara2);
            else
            {
                //try to get the LastModified again from the bs server, because we are unable to generate LastModified from dir
                try
                {
                    BasicFileInfo sfileInfo = DupBSClient.Storage_GetBasicFileInfo(gt.TaskPara1);
                    if(sfileInfo != null && sfileInfo.Success && sfileInfo.FileExist)
                          sourceLastModified = DateTime.Parse(sfileInfo.LastModified);
                }
                catch (Exception)
                {
                }

            }
            AddProcessAudit(SeedDataAuditType.verbose, "Restore file:" + gt.TaskPara1);


            WebResponse getresp = null;
            Stream SrcStream = null;
            long SrcSize = 0;
            WebResponse putresp = null;
            string versionId = null;
            try
            {
                // Opens the snapshot file for reading and returns its size and version id. A null
                // stream ends the restore with false.
                SrcStream = GetRestoreSourceFileStream(gt.TaskPara1, out getresp, out SrcSize, out versionId);
                if (SrcStream == null)
                {
                    AddProcessAudit(SeedDataAuditType.verbose, "Restore file:" + gt.TaskPara1);
                    return false;
                }

                // Files over 20 MiB (20971520 bytes) try the chunked session first; if that fails,
                // control falls through to the single-stream upload with the source stream opened
                // again from the start.
                if (SrcSize > 20971520)
                {
                    if (HandleCopyLargeFile(gt, uri, sourceLastModified, SrcStream, SrcSize))
                    {
                        client.Storage_SetLastModified(uri, sourceLastModified);
                        return true;
                    }
                    SrcStream.Close();
                    if (getresp != null)
                        getresp.Close();
                    SrcStream = GetRestoreSourceFileStream(gt.TaskPara1, out getresp, out SrcSize, out versionId);
                    if (SrcStream == null)
                        return false;
                }


                // The size is sent with the upload-session request.
                client.x_glad_size = "" + SrcSize;


                UploadResult ur = client.Storage_CreateUploadSession(uri, null);

                if (ur == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, "GetDstStream, failed to get upload session:" + uri);
                    return false;
                }
                if (ur.Success == false)
                {
                    AddProcessAudit(SeedDataAuditType.error, "GetDstStream, failed to get upload session:" + uri + ", " + ur.Reason);
                    return false;
                }

                // The URL and token are taken from the session's parameters by case-insensitive
                // name. ur.Url is the fallback when no "url" parameter is present.
                string url = "";
                string token = null;
                foreach (NamedValue nv in ur.Para)
                {
                    if (string.Compare(nv.Name, "url", true) == 0)
                    {
                        url = nv.Value;
                    }
                    else if (string.Compare(nv.Name, "x-glad-token", true) == 0)
                    {
                        token = nv.Value;
                    }
                }

                if (string.IsNullOrEmpty(url))
                {
                    url = ur.Url;
                }

                // Without any upload URL, the chunked session is tried whatever the file size.
                if (string.IsNullOrEmpty(url))
                {
                    if (HandleCopyLargeFile(gt, uri, sourceLastModified, SrcStream, SrcSize))
                    {
                        client.Storage_SetLastModified(uri, sourceLastModified);
                        return true;
                    }

                    AddProcessAudit(SeedDataAuditType.error, "RestoreFile, no upload url:" + uri);
                    return false;
                }

                //we use file server diect copy trick here
                if (ur.Url != null)
                {
                    // When the upload URL points at the file server's own upload handler, the file
                    // is written straight to disk through the ticket in "t=" instead of over HTTP.
                    // This path returns false when the upload fails, after logging the error.
                    if (-1 != ur.Url.IndexOf("storage/filesvr.up"))
                    {
                        // The ticket is everything after the first "t=" to the end of the URL. In
                        // ".../storage/filesvr.up?t=ABC", the ticket is "ABC".
                        int ticketIdx = ur.Url.IndexOf("t=");
                        if (ticketIdx != -1)
                        {
                            string ticket = ur.Url.Substring(ticketIdx + 2);
                            FAILED_REASON uploadRet = UploadFilebyTicket(gt, ticket, SrcStream, SrcSize);
                            if (uploadRet != FAILED_REASON.SUCCESS)
                            {
                                AddProcessAudit(SeedDataAuditType.error, gt.TaskName + " MigrateTenantStorageData, file:" + uri + ", file sys upload failed:" + uploadRet);
                            }
                            else
                            {
                                client.Storage_SetLastModified(uri, sourceLastModified);
                                client.FireChangeNotification(FileSysOperationType.PUTUP.ToString(), uri, "" + SrcSize);//for preview purpose;
                            }

                            return uploadRet == FAILED_REASON.SUCCESS;
                        }
                    }
                }
                // The timeout is 3600000 * 24 ms, which is 24 hours. With write buffering off and
                // ContentLength set, the body streams out without being held in memory.
                HttpWebRequest putreq = (HttpWebRequest)WebRequest.Create(url);
                putreq.Timeout = 3600000 * 24;
                putreq.ContentType = "";
                putreq.AllowWriteStreamBuffering = false;
                putreq.Method = "PUT";
                // PUT is the default method, and POST is used only when the session asks for it.
                if (ur.Method == "POST")
                {
                    putreq.Method = ur.Method;

                }
                putreq.ContentLength = SrcSize;

                // Meta entries with an empty or "null" value remove that header. Entries with a
                // value either go to the matching SharePoint auth helper or set the header.
                // Content-Type and User-Agent are set through properties because HttpWebRequest
                // rejects them in its Headers collection.
                if (ur.Meta != null)
                {
                    foreach (NamedValue nv in ur.Meta)
                    {
                        if (string.IsNullOrEmpty(nv.Value) || string.Compare(nv.Value, "null", true) == 0)
                        {
                            if (string.Compare(nv.Name, "Content-Type", true) == 0)
                                putreq.ContentType = "";
                            else
                            {
                                try
                                {
                                    // Removing a restricted header throws ArgumentException; that
                                    // is ignored so the other entries still apply.
                                    putreq.Headers.Remove(nv.Name);
                                }
                                catch (Exception) { }
                            }
                        }
                        else
                        {
                            if (string.Compare(nv.Name, "SharePointTicket", true) == 0)
                                SharePointClient.AuthExRequest(putreq, nv.Value);
                            else if (string.Compare(nv.Name, "SharePointOnlineTicket", true) == 0)
                                SharePointOnlineClient.AuthExRequest(putreq, nv.Value);

                            else if (string.Compare(nv.Name, "Content-Type", true) == 0)
                            {
                                putreq.ContentType = nv.Value;
                            }
                            else if (string.Compare(nv.Name, "User-Agent", true) == 0)
                            {
                                putreq.UserAgent = nv.Value;
                            }
                            else
                                putreq.Headers[nv.Name] = nv.Value;
                        }

                    }
                }



                // Applied after the meta headers, so this token replaces any x-glad-token value
                // that came from them.
                if (!string.IsNullOrEmpty(token))
                    putreq.Headers["x-glad-token"] = token;

                using (Stream PutStrem = putreq.GetRequestStream())
                {
                    // CopyStream writes exactly SrcSize bytes, which matches the declared
                    // ContentLength.
                    CopyStream(gt, SrcStream, PutStrem, SrcSize);
                }


                // GetResponse throws WebException for error statuses, which is handled by the
                // catch below.
                putresp = putreq.GetResponse();
                if (putresp != null)
                {
                    putresp.Close();
                    putresp.Dispose();
                    putresp = null;
                }

                client.Storage_SetLastModified(uri, sourceLastModified);
                client.FireChangeNotification(FileSysOperationType.PUTUP.ToString(), uri, "" + SrcSize);//for preview purpose;
            }
            catch (WebException ex)
            {
                // The server's error body is read for the trace. When ex.Response is null, as
                // after a timeout, the resulting exception is caught and audited instead.
                System.Diagnostics.Trace.WriteLine(gt.TaskName + " [PutUp]Ex:" + ex.Message + "\n" + ex.StackTrace);

                try
                {
                    using (Stream ps = ex.Response.GetResponseStream())
                    {
                        using (StreamReader sr = new StreamReader(ps))
                        {
                            string SvrErr = sr.ReadToEnd();


                            System.Diagnostics.Trace.WriteLine(gt.TaskName + " [PutUp]Ex:" + ex.Message + "\n" + ex.StackTrace + "\n" + SvrErr);

                        }
                        ps.Close();
                    }
                }
                catch (Exception ex2)
                {
                    AddProcessAudit(SeedDataAuditType.error, gt.TaskName + " RestoreFile, failed to uploa file stream:" + uri + "," + ex2.Message);
                }
                return false;
            }

            catch (Exception ex)
            {
                AddProcessAudit(SeedDataAuditType.error, gt.TaskName + " RestoreFile, failed to uploa file stream:" + uri + "," + ex.Message);
                return false;
            }
            finally
            {
                // Runs on every path, including the early returns, so the source stream and both
                // responses are always closed.
                if (SrcStream != null)
                {
                    SrcStream.Close();
                    SrcStream.Dispose();
                }
                if (getresp != null)
                {
                    getresp.Close();
                    getresp.Dispose();
                }
                if (putresp != null)
                {
                    putresp.Close();
                    putresp.Dispose();
                }
            }

            // Reached only after the HTTP upload succeeded and the time and change notification
            // were sent.
            return true;

        }

        /// <summary>
        /// Adds nothing to the base start-up; the arguments are passed straight through.
        /// </summary>
        public override Result StartBackupProcess(Guid ProcessId, string SnapshotName)
        {
            return base.StartBackupProcess(ProcessId, SnapshotName);
        }

        /// <summary>
        /// Adds nothing to the base handler.
        /// </summary>
        protected override Result BackupHandler()
        {            
                return base.BackupHandler();            
        }
        /// <summary>
        /// Runs the queued subtasks, waits for the asynchronous ones, and then writes finished
        /// statuses and progress. It reports success only when the database holds no subtasks left
        /// for this target.
        /// </summary>
        Result ProcessRestoreTasks()
        {

            Result Final = new Result();
            m_TotalFailedTask = 0;

            bool working = InternalProcessSubTasks();


            m_AsyncHandler.WaitAllDone();

            // Finished subtasks are flushed and the list replaced under m_SubtaskLock, so a
            // handler that is still adding to it does not race the swap.
            lock (m_SubtaskLock)
            {
                if (m_FinishSubTasks != null && m_FinishSubTasks.Count > 0)
                    GladDBSubTaskMgr.UpdateSubtaskStatus(m_FinishSubTasks);
                m_FinishSubTasks = new List<GladSubtask>();
            }

            BackgroudTaskMgr.SetTaskProgress(TargetId.ToString(), m_TotalTaskCount, m_ProcessedCount, m_FailedTaskCount, m_SkippedTaskCount);

            // Remaining subtasks mean the restore did not finish. Final then has Success false and
            // no Reason.
            if (GladDBSubTaskMgr.GetSubTaskCount(TargetId.ToString()) != 0)
            {
              
                return Final;
            }

            Final.Success = true;

            return Final;
        }
        /// <summary>
        /// Turns the encoded restore selection into subtasks. An empty selection or "*" returns
        /// success without creating tasks. Otherwise the value is Base64 of UTF-8 text with one
        /// "kind|path" entry per line. For example, "false|D/docs/a.txt" followed by a line
        /// "true|D/photos" queues one file and a recursive restore of D/photos.
        /// </summary>
        Result CreateRestoreTasks()
        {
            Result Final = new Result();
            if (string.IsNullOrEmpty(m_RestoreItems) || string.Compare(m_RestoreItems, "*") == 0)
            {
                Final.Success = true;
                return Final;
            }
            // Existing subtasks for this target are reset before the new selection is queued.
            GladDBSubTaskMgr.ResetSubtasks(TargetId.ToString());

            // Convert.FromBase64String throws FormatException on text that is not Base64, and that
            // exception leaves this method.
            byte[] encIdsUTF8 = Convert.FromBase64String(m_RestoreItems);
            string Decoded = Encoding.UTF8.GetString(encIdsUTF8);

            string[] items = Decoded.Split('\n');
            foreach (string itemStr in items)
            {
                string[] itemParts = itemStr.Split('|');
                // Entries that do not have exactly one "|" are only audited and skipped.
                if (itemParts.Length != 2)
                {
                    AddProcessAudit(SeedDataAuditType.info, "ignore bad restore items:" + itemStr);
                    continue;
                }
                if (string.Compare(itemParts[0], "perm", true) == 0)
                {
                    continue;//right now there is not permissions
                }
                if (string.Compare(itemParts[0], "false", true) == 0)
                {
                    AddProcessAudit(SeedDataAuditType.info, "add restore files task:" + itemParts[1]);
                    AddSubTask("restorefile", itemParts[1], "", "");
                    continue;
                }

         

                // Any kind other than "perm" or "false" is treated as a folder. A failed folder
                // listing returns immediately.
                Final = CreateFolderRestoreTask(itemParts[1]);
                if (Final == null || Final.Success == false)
                    return Final;			
            

            }         

            // Subtasks are stored in the database only after every entry was handled.
            GladDBSubTaskMgr.AddSubTasks(m_SubTasks);
            m_SubTasks.Clear();
            Final.Success = true;
            return Final;
        }

        /// <summary>
        /// Queues a restorefolder subtask ahead of the folder's contents. It then lists the folder
        /// in the snapshot page by page, recursing into subfolders and queueing a restorefile
        /// subtask with the listing's LastModified for each file.
        /// </summary>
        Result CreateFolderRestoreTask(string FolderPath)
        {
            Result Final = new Result();

            AddSubTask("restorefolder", FolderPath, "", "");
            string Marker = null;
            while (true)
            {
                // The snapshot id is set again before every listing, so recursive calls and later
                // pages all read the same snapshot.
                BSClient.x_glad_snapshotid = m_SnapshotId;

                DirResult dir = BSClient.Storage_Dir(FolderPath, Marker, 0, false);
                if (dir == null)
                {
                    Final.Reason = "Failed to enumerate files to restore:" + FolderPath;
                    return Final;
                }

                if (dir.Success == false)
                {
                    Final.Reason = "Failed to enumerate files to restore:" + FolderPath;
                    return Final;
                }
                Marker = dir.Marker;

                foreach (FileNode child in dir.Contents)
                {

                    // Entries named "$$settings" are never queued for restore.
                    if (child.Key == "$$settings")
                        continue;//do not restore setting file


                    if (child.IsFolder)
                    {
                        Final = CreateFolderRestoreTask(FolderPath + "/" + child.Key);
                        if (Final == null || Final.Success == false)
                            return Final;
                    }
                    else
                        AddSubTask("restorefile", FolderPath + "/" + child.Key, child.LastModified, "");
                }

                if (string.IsNullOrEmpty(Marker))
                    break;
            }

            Final.Success = true;
            return Final;

        }
        /// <summary>
        /// Copies exactly TotalSize bytes through a 128 KiB buffer and adds each read to the
        /// subtask's ProgressSize. A 300 KiB copy takes at least three reads, such as 128, 128 and
        /// 44 KiB. A TotalSize of zero copies nothing, and a read returning 0 before the total is
        /// reached throws "Connection lost".
        /// </summary>
        public static void CopyStream(GladSubtask gsub, Stream Src, Stream Dst, long TotalSize)
        {
            int BufferSize = 128 * 1024;
            byte[] Buffer = new byte[BufferSize];
            long tmpTotal = TotalSize;

            gsub.TotalSize = TotalSize;

            while (TotalSize != 0)
            {

                long Seg = TotalSize;
                if (Seg > BufferSize)
                    Seg = BufferSize;

                int readinSeg = Src.Read(Buffer, 0, (int)Seg);
                if (readinSeg == 0)
                {
                    throw new Exception("Connection lost");
                }

                Dst.Write(Buffer, 0, readinSeg);
                TotalSize -= readinSeg;

                gsub.ProgressSize += readinSeg;

            }

        }
        /// <summary>
        /// Writes a stream straight into the file server's storage using an upload ticket. The data
        /// goes to a temporary file under impersonation, and that file is then moved onto the real
        /// path, or renamed through the namespace server when the ticket carries a lock id. The
        /// result is a FAILED_REASON: PERMISSION for an expired ticket or access denied,
        /// VIRUS_DETECTED when an exception message says so, and other failure codes otherwise.
        /// </summary>
        public FAILED_REASON UploadFilebyTicket( GladSubtask gsub, string t, Stream fs, long Size)
        {
          
            bool HasAVPriv = false;
            gsub.TotalSize = Size;
            if (string.IsNullOrEmpty(t))
            {
                System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : null ticket");
                return FAILED_REASON.UNKNOWN_REASON;
            }
            // Reverses character substitutions in the ticket text: "a:b|c" becomes "a+b/c", and
            // "%7C" or "%7c" also become "/".
            t = t.Replace(':', '+').Replace('|', '/').Replace("%7C", "/").Replace("%7c", "/");
            // The file server's upload tickets are one-time ticket ids (FileSysWorker.GetOneTimeTicket);
            // the ticket they name holds newline-separated fields: path, two values passed to
            // Impersonation, and a generation time; optional fifth to seventh fields carry a
            // snapshot id, a migrate id (a leading "^" sets HasAVPriv) and a lock id. Fewer than
            // four fields is rejected as invalid.
            string[] partsIden = FileSysWorker.GetFileDownloadUploadTicketInfo(t);
            if (partsIden.Length < 4)
            {
                System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : invalid ticket");
                return FAILED_REASON.UNKNOWN_REASON;
            }

            string m_ActualPath = partsIden[0];
            // The temporary name appends "_$tmp" and the tick count to the target path. It is
            // rebuilt below once impersonation resolves the actual path.
            string TempFileName = m_ActualPath + "_$tmp" + System.Environment.TickCount;
            System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : " + partsIden[0] + "," + Size);
            // Parsing happens before the try block. A bad time field throws FormatException, or a
            // bad fifth or sixth field throws from new Guid, out to RestoreFile, which audits it
            // and returns false.
            DateTime ticketGenTime = DateTime.Parse(partsIden[3]);
            TimeSpan ts = DateTime.Now - ticketGenTime;
            // A ticket generated more than 12 hours ago is refused with PERMISSION.
            if (ts.TotalHours > 12)
            {
                System.Diagnostics.Trace.WriteLine("[UploadFilebyTicket]failed:ticket expired:" + partsIden[0]);
                return FAILED_REASON.PERMISSION;
            }
            Guid snapshotid = Guid.Empty;
            if (partsIden.Length >= 5)
            {
                snapshotid = new Guid(partsIden[4]);
            }

            Guid migrateId = Guid.Empty;
            if (partsIden.Length >= 6)
            {
                if (partsIden[5].StartsWith("^"))
                {
                    HasAVPriv = true;


                    migrateId = new Guid(partsIden[5].Substring(1));
                }
                else
                {
                    migrateId = new Guid(partsIden[5]);
                }
            }

            string LockId = null;
            if (partsIden.Length >= 7)
            {
                LockId = partsIden[6];
            }

            try
            {
                

                // The second and third ticket fields and the path set up the impersonation. The
                // path it resolves replaces the one from the ticket, and the temporary name is
                // rebuilt from it.
                using (Impersonation x = new Impersonation(partsIden[1], partsIden[2], partsIden[0]))
                {
                    m_ActualPath = x.m_ActualPath;
                    TempFileName = m_ActualPath + "_$tmp" + System.Environment.TickCount;
                    System.Diagnostics.Trace.WriteLine("[Impersonation]FileSvr Context-upload:" + WindowsIdentity.GetCurrent().Name + "," + partsIden[0]);


                    // Windows backslash separators are expected here. The parent directory is
                    // created first when the path has one.
                    int DirIdx = TempFileName.LastIndexOf('\\');
                    if (DirIdx != -1)
                    {
                        FileSys.EnsureDirExist(TempFileName.Substring(0, DirIdx));
                    }
                    // CreateAlways replaces any existing temporary file of the same name. The
                    // share flags let other handles read, write or delete it while it is open.
                    SafeFileHandle fHandle = FileSys.CreateFile(FileSys.GetLongFileName(TempFileName),
                             FileSys.EFileAccess.GenericRead | FileSys.EFileAccess.GenericWrite,
                             FileSys.EFileShare.Read | FileSys.EFileShare.Write | FileSys.EFileShare.Delete,
                             IntPtr.Zero, FileSys.ECreationDisposition.CreateAlways,
                             FileSys.EFileAttributes.Normal, IntPtr.Zero);
                    
                    if (fHandle == null || fHandle.IsInvalid)
                    {
                        // The Win32 error is read immediately after CreateFile, before another
                        // call can overwrite it.
                        int err = Marshal.GetLastWin32Error();
                        Trace.WriteLine("[UploadFilebyTicket]failed to create temp file:" + TempFileName + "," + err);
                        if (err == FileSys.ERROR_ACCESS_DENIED)
                        {
                            return FAILED_REASON.PERMISSION;//will trigger to re-impersonate
                        }
                        return FAILED_REASON.CREATE_TEMP_FILE;
                    }

                    using (FileStream fds = new FileStream(fHandle, FileAccess.Write))
                    {
                        Stream Dst = fds;

                        long BufferSize = 4 * 256 * 1024;
                        byte[] Buffer = new byte[BufferSize];
                        long ttmpSize = 0;
                        // Copies at most 1 MiB (4 * 256 * 1024) per read. A short source throws,
                        // so a truncated file is never committed.
                        while (ttmpSize < Size)
                        {
                            long Seg = Size - ttmpSize;
                            int readinSeg = 0;
                            if (Seg > BufferSize)
                                Seg = BufferSize;
                            readinSeg = fs.Read(Buffer, 0, (int)Seg);
                          
                            if (readinSeg <= 0)
                            {
                                throw new Exception("Connection lost");
                            }


                            Dst.Write(Buffer, 0, readinSeg);
                            // Each block is flushed as soon as it is written, rather than once at
                            // the end.
                            Dst.Flush();
                            ttmpSize += readinSeg;
                            System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : Write:" + partsIden[0] + "," + ttmpSize + " of " + Size);
                            gsub.ProgressSize += readinSeg;
                        }

                        //finish clean up
                        fds.Close();
                    }
                    System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : Write: done" + partsIden[0]);

                    System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : done with av:" + partsIden[0]);

                    /////////// reset file create time to Now
                    FileSys.ResetCreateTime(TempFileName);

                    if (HasAVPriv)
                    {
                    }
                    System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : Commit:" + partsIden[0]);

                    // Without a lock id, the temporary file is moved over the real path locally.
                    // With one, the current node's namespace server renames it, passing the same
                    // identity fields and the lock id.
                    if (string.IsNullOrEmpty(LockId))
                    {
                        System.Diagnostics.Trace.WriteLine("[UploadFilebyTicketWithOffset]Commit, nolock id:" + partsIden[0]);
                        if (FileSys.MoveOrReplaceFileEx(TempFileName, m_ActualPath))
                        {

                            System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : success" + partsIden[0]);


                            return FAILED_REASON.SUCCESS;
                        }
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("[UploadFilebyTicketWithOffset]Commit, has lock id:" + partsIden[0] + "," + LockId);
                        VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();
                        client.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;

                        Result rt = client.Storage_RenameFileWithLockId(partsIden[1], partsIden[2], partsIden[0], LockId, TempFileName);

                        if (rt != null && rt.Success)
                        {// done;
                            System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : with lock id :success" + partsIden[0]);

                            return FAILED_REASON.SUCCESS;
                        }
                        else
                        {
                            if (rt == null)
                                System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : with lock id :failed:" + partsIden[0]);
                            else
                                System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : with lock id :failed:" + partsIden[0] + "," + rt.Reason);

                        }
                    }

                    // Reached when the commit fails. The temporary file is deleted, access denied
                    // maps to PERMISSION, and any other error falls through to FAILED_TO_CREATE.
                    int LastError = Marshal.GetLastWin32Error();
                    System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : failed to Commit:" + partsIden[0] + "," + LastError);
                    FileSys.DelFile(TempFileName);
                    Trace.WriteLine("[UploadFilebyTicket]failed to commit:" + TempFileName + "," + m_ActualPath + "," + LastError);

                    if (LastError == FileSys.ERROR_ACCESS_DENIED)
                        return FAILED_REASON.PERMISSION;//will trigger to re-impersonate
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Deleting the temporary file needs the same impersonated identity that
                    // created it. A failure here is ignored so the original exception decides the
                    // result.
                    using (Impersonation x = new Impersonation(partsIden[1], partsIden[2], partsIden[0]))
                    {
                        FileSys.DelFile(TempFileName);
                    }
                }
                catch (Exception)
                {
                }

                System.Diagnostics.Trace.WriteLine("[UploadFilebyTicket]FileSvr Context-upload:" + WindowsIdentity.GetCurrent().Name + "," + partsIden[0] + "," + ex.Message);

                // The result depends on the text of the exception message, so only a message
                // containing "Virus detected" gives VIRUS_DETECTED.
                if (ex.Message.Contains("Virus detected"))
                    return FAILED_REASON.VIRUS_DETECTED;
                return FAILED_REASON.FAILED_TO_CREATE;
            }
            System.Diagnostics.Trace.WriteLine("UploadFilebyTicket : unkown" + partsIden[0]);
            return FAILED_REASON.FAILED_TO_CREATE;
        }


        /// <summary>
        /// Uploads a stream through a chunked upload session. It opens the session with the file
        /// size and the source time in UTC "u" format, sends chunks in order with up to three
        /// attempts each, and commits. It returns false after auditing on any failed step. When it
        /// succeeds, the caller sets the last-modified time.
        /// </summary>
        public bool HandleCopyLargeFile(GladSubtask gt, string uri, DateTime SrcLastModify, Stream OrigStream, long FileSize)
        {
            ChunkUploadSessionResult init = UploadSessionMgr.BeginUploadSession(m_TenantAdminToken, uri, "" + FileSize, "0", SrcLastModify.ToUniversalTime().ToString("u"), m_StorageConfig, new Guid(DomainId));
            if (init == null)
            {
                AddProcessAudit(SeedDataAuditType.error,gt.TaskName +  " HandleCopyLargeFile, file:" + uri + ", failed to create upload session");
                return false;
            }
            if (init.Success == false)
            {
                AddProcessAudit(SeedDataAuditType.error, gt.TaskName + " HandleCopyLargeFile, file:" + uri + ", failed to create upload session:" + init.Reason);
                return false;
            }

            string sessionId = init.SessionId;
            // The default chunk is 8388608 bytes, which is 8 MiB, and a positive ChunkSize from
            // the session overrides it. A 26214400-byte file then goes as three 8 MiB chunks at
            // offsets 0, 8388608 and 16777216, plus one 1048576-byte chunk at 25165824.
            long chunkSize = 8388608;

            if (init.ChunkSize > 0)
                chunkSize = init.ChunkSize;

            gt.TotalSize = FileSize;

            long remainingBytes = FileSize;

            long ChunkStart = 0;

            while (remainingBytes != 0)
            {

                long Seg = remainingBytes;
                if (Seg > chunkSize)
                    Seg = chunkSize;

                Result ur = null;

                // A new buffer the size of the chunk is allocated for each chunk, so memory use
                // grows with the chunk size the session chooses.
                byte[] copyBuffer = new byte[Seg];

                //put the Seg to byte array first, to support retry count

                long readinSeg = 0;

                // Stream.Read may return fewer bytes than asked for, so reading repeats until the
                // whole chunk is buffered. A read returning 0 throws "Connection lost".
                while (readinSeg != Seg)
                {
                    int readed = OrigStream.Read(copyBuffer, (int)readinSeg, (int)(Seg - readinSeg));
                    if (readed == 0)
                    {
                        throw new Exception("Connection lost");
                    }

                    readinSeg += readed;
                }

                using (MemoryStream PutStrem = new MemoryStream(copyBuffer))
                {
                    // Up to three attempts per chunk. The MemoryStream is rewound before each
                    // attempt, so every retry sends the whole chunk.
                    for (int retryCount = 0; retryCount < 3; retryCount++)
                    {
                        PutStrem.Position = 0;
                        ur = UploadSessionMgr.UploadChunk(sessionId, PutStrem, ChunkStart, Seg, m_StorageConfig, new Guid(DomainId), null);
                        if (ur != null && ur.Success == true)
                        {
                            break;
                        }
                    }
                }

                // ur is null only when every attempt returned null, and it holds the last failed
                // result when every attempt failed.
                if (ur == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, gt.TaskName + " HandleCopyLargeFile, file:" + uri + ", failed to upload chunk:" + ChunkStart + "," + Seg);
                    return false;
                }

                if (ur.Success == false)
                {
                    AddProcessAudit(SeedDataAuditType.error, gt.TaskName + " HandleCopyLargeFile, file:" + uri + ", failed to upload chunk:" + ChunkStart + "," + Seg+","+ur.Reason);
                    return false;
                }

                // Each accepted chunk returns the session id to use from then on, so later chunks
                // and the commit use the latest value.
                sessionId = ur.Context;
                remainingBytes -= Seg;
                ChunkStart += Seg;

                gt.ProgressSize += Seg;
            }

            // The commit uses the last session id returned. A failed commit is audited with its
            // reason and returns false.
            Result cmtr = UploadSessionMgr.EndUploadSession(sessionId, m_StorageConfig, new Guid(DomainId));
            if (cmtr.Success == false)
            {
                AddProcessAudit(SeedDataAuditType.error, gt.TaskName + " HandleCopyLargeFile, file:" + uri + ", failed to commit:" + cmtr.Reason);
                return false;
            }
          

            return true;
        }
    }


}
