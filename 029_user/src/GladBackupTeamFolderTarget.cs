/*
 * Backs up one team folder and restores it from a snapshot, turning folder contents and change-log
 * entries into subtasks that are stored and run elsewhere. LoadFromDB loads the folder record,
 * then DecodeParameter gets the tenant tokens and the backup root and settles two fields:
 * m_StorageConfig, which picks the kind of storage client GetClient builds, and m_Folder, the
 * folder's path prefix in that storage. Both must have run before seeding, snapshots or restores,
 * because every path mapping and client reads those fields. Initial seeding lists the folder
 * recursively and saves a change-id cursor. Each later snapshot reads the change log from that
 * cursor forward and queues one subtask per relevant change. Restores expand the chosen snapshot
 * items into restore subtasks and write each file back through an upload session, a chunked
 * session or a file-server ticket.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.IO;
using System.Net;
using Microsoft.Win32.SafeHandles;
using VelteZo;

namespace user
{
    /// <summary>
    /// Overrides the GladBackupTarget hooks for seeding, snapshots, path mapping and restore. The
    /// subtask list m_SubTasks, the change cursor LastProcessedChangeId and the backup client
    /// m_BackupClient are inherited and shared by all of these paths.
    /// </summary>
    public class GladBackupTeamFolderTarget : GladBackupTarget
    {
       
        /// <summary>
        /// Set by LoadFromDB. Its DirLocation may be replaced there by "/" plus a descriptor name,
        /// and every later step (DecodeParameter, ProcessChanges, subtask paths) reads that
        /// possibly rewritten value.
        /// </summary>
        Share m_CurrentTeamFolder = null;
        /// <summary>
        /// Identity ticket for the tenant's domain admin, set in DecodeParameter. GetClient and the
        /// chunked upload calls send it.
        /// </summary>
        string m_TenantAdminToken = null;
        /// <summary>
        /// Path prefix of the folder inside its storage, null until DecodeParameter runs. It holds
        /// either the whole DirLocation without its leading '/' or only the part after the first
        /// path segment, depending on the storage descriptor.
        /// </summary>
        String m_Folder = null;
        /// <summary>
        /// Descriptor XML of the storage behind the folder. Null means the local namespace server
        /// is used with full paths that include m_Folder. Non-null means a client built from this
        /// XML is used with paths relative to the storage root.
        /// </summary>
        String m_StorageConfig = null;

        /// <summary>
        /// Sets only the id and the async handler. No folder data is read until LoadFromDB is
        /// called.
        /// </summary>
        public GladBackupTeamFolderTarget(Guid Id)
            : base()
        {
            TargetId = Id;

            // The handler is waited on in ProcessRestoreTasks before finished subtasks are written
            // back.
            m_AsyncHandler = new AsyncTaskHandler(this);
        }

        /// <summary>
        /// Returns false when the base load fails or no team folder exists for TargetId. A failure
        /// while reading the display name is swallowed, so the raw DirLocation is kept. Example:
        /// DirLocation "/abc" is looked up under key "abc", and if that setting holds a descriptor
        /// named "Docs", DirLocation becomes "/Docs".
        /// </summary>
        public override bool LoadFromDB()
        {
            if (!base.LoadFromDB())
                return false;

            m_CurrentTeamFolder = GladTeamFolderMgr.GetTeamFolder(TargetId);
            if (m_CurrentTeamFolder == null)
                return false;

            //get display name..
            string dispp = m_CurrentTeamFolder.DirLocation;
            // TrimStart removes every leading '/', so "//abc" and "/abc" both give the key "abc".
            dispp = dispp.TrimStart(new char[] { '/' });

            // Any exception from the lookup or the XML parse leaves DirLocation as loaded.
            try
            {
                // The storage setting is read under the tenant's domain, keyed by the trimmed
                // location, in the "service_storage" group.
                string dispName = ClusterSettings.GetSingleUserSetting(m_CurrentTeamFolder.DomainId, dispp, "service_storage");
                if (!string.IsNullOrEmpty(dispName))
                {
                    VelteZoDescriptor desc = new VelteZoDescriptor();
                    desc.fromXml(dispName);

                    //display pretty name?
                    m_CurrentTeamFolder.DirLocation = "/" + desc.Name;
                }
            }
            catch (Exception)
            {
            }


            // DecodeParameter and GetClient read TargetDomainId, so it has to be set here before
            // they run.
            TargetDomainId = m_CurrentTeamFolder.DomainId;
            
            // TargetName feeds the audit messages of the snapshot code.
            TargetName = m_CurrentTeamFolder.ShareName;

            return true;
        }


        /// <summary>
        /// Queues a backup subtask for every file and a createdir subtask for every folder, then a
        /// full permission task. After that it stores the change cursor and moves the target to
        /// BACKUPING_DATA. On failure only an audit entry is written, and nothing is persisted
        /// here.
        /// </summary>
        protected override Result CreateInitilSeedingTask()
        {
            AddProcessAudit(SeedDataAuditType.info, "Create initial seeding: "+m_CurrentTeamFolder.ShareName);

            base.CreateInitilSeedingTask();

            // The client kind depends on m_StorageConfig, which DecodeParameter sets.
            VelteZo.WcfClientLibStorage sc = GetClient();

            // Change ids are ticks: with an empty change log the cursor starts at the seeding time, else at
            // the newest change id, so changes made during the scan are picked up by the next snapshot.
            LastProcessedChangeId = DateTime.Now.Ticks;

            // Only the first returned entry is read. Its ChangeId becomes the cursor when the log
            // has entries.
            List<FenraTra> GFCs = m_BackupClient.GetChanges(0, DateTime.Now, TargetId.ToString());
            if (GFCs != null && GFCs.Count > 0)
                LastProcessedChangeId = GFCs[0].ChangeId;

            // Scanning starts at m_Folder. With an empty or null m_Folder the scan starts at the
            // storage root, and URIs are the bare keys.
            Result res = RecurScanFolderForInitilaSeeding(sc, m_Folder);

            if (res != null && res.Success)
            {
                DateTime TaskTime = DateTime.Now;
                // Change ids are ticks, so new DateTime(ticks) turns the cursor back into a time.
                // The zero check keeps a zero cursor from becoming year 1.
                if (LastProcessedChangeId != 0)
                    TaskTime = new DateTime(LastProcessedChangeId);

                // The "u" format gives "yyyy-MM-dd HH:mm:ssZ" in UTC. The same format is used for
                // every time stored in subtasks and settings here.
                AddSubTask("fullpermsbackup", m_CurrentTeamFolder.DirLocation,
                    TaskTime.ToUniversalTime().ToString("u"),
                    "");//use empty "" or null '' will case en exception in nhibernate

                // Subtasks are persisted before the cursor is saved. CreateBackupSnapshot later
                // reads the log from exactly this saved cursor.
                GladDBSubTaskMgr.AddSubTasks(m_SubTasks);
                ClusterSettings.AddOrUpdateUserSetting(TargetId, "LastProcessedChangeId", "" + LastProcessedChangeId, "backup_target_settings");


                // The state switch happens only after subtasks and cursor are stored.
                UpdateTargetStatus(GladBackupStatus.BACKUPING_DATA);
                AddProcessAudit(SeedDataAuditType.info, "seeding task created: " + m_CurrentTeamFolder.ShareName);
                SetTaskProgress();
            }
            else
            {
                if (res ==  null)
                    AddProcessAudit(SeedDataAuditType.info, "seeding task failed: " + m_CurrentTeamFolder.ShareName);
                else 
                    AddProcessAudit(SeedDataAuditType.info, "seeding task failed: " + m_CurrentTeamFolder.ShareName+","+res.Reason);
            }

            return res;
        }

        /// <summary>
        /// Called by HandleCreateFolder, so a folder that appears with content gets backup subtasks
        /// for everything below it. The scan result is discarded, and a failed listing leaves only
        /// the subtasks queued before it.
        /// </summary>
        protected override void AddFolder(string Uri)
        {
            RecurScanFolderForInitilaSeeding(GetClient(), Uri);
        }

        /// <summary>
        /// Reads change-log batches until a call returns none, and turns each batch into subtasks
        /// through ProcessChanges. With no changes it returns success without touching the cursor,
        /// the status or any setting. Otherwise it stores the subtasks, the batch start time and
        /// the new cursor, and sets the status to READY.
        /// </summary>
        protected override Result CreateBackupSnapshot()
        {

            base.CreateBackupSnapshot();

            Result finalResult = new Result();

            // Fixed once, this upper bound is passed to every GetChanges call in the loop. It also
            // becomes the lowest value the cursor may take afterwards.
            System.DateTime ChangeBatchBeginTime = DateTime.Now;

            long RecordCount = 0;

            // Taken before any batch moves the cursor, so it marks the start of the window given
            // to the diffpermsbackup task.
            System.DateTime LastBatchTime = new DateTime(LastProcessedChangeId);

            while (true)
            {
                // ProcessChanges raises LastProcessedChangeId to the largest id in the batch, and
                // that raised value is the first argument of the next call. The loop ends only
                // when a call returns null or an empty list.
                List<FenraTra> Changes = m_BackupClient.GetChanges(LastProcessedChangeId, ChangeBatchBeginTime, TargetId.ToString());
                if (Changes == null || Changes.Count == 0)
                {
                    break;
                }

                // Counts every returned change, including those outside this folder that
                // ProcessChanges skips. A batch of only foreign changes still makes the snapshot
                // take the non-empty branch.
                RecordCount += Changes.Count;
                AddProcessAudit(SeedDataAuditType.info, "CreateBackupSnapshot," + TargetName + "," + LastProcessedChangeId + ", total changes:" + Changes.Count);
                ProcessChanges(Changes);
            }

            if (RecordCount == 0)
            {
                AddProcessAudit(SeedDataAuditType.info, "CreateBackupSnapshot, no changes:" + TargetName + "," + LastProcessedChangeId);

                finalResult.Success = true;
                return finalResult;
            }
            else
            {
                AddProcessAudit(SeedDataAuditType.info, "CreateBackupSnapshot:" + TargetName + "," + LastProcessedChangeId);
                // Stored before the cursor is raised, so the setting records when this change
                // window was closed.
                ClusterSettings.AddOrUpdateUserSetting(TargetId, "CurrentStartTime", ChangeBatchBeginTime.ToUniversalTime().ToString("u"), "backup_target_settings");

                // Example: the newest change had id T minus 5 seconds in ticks and the loop began
                // at T. The cursor becomes T, so the next snapshot starts from the batch start
                // time.
                if (LastProcessedChangeId < ChangeBatchBeginTime.Ticks)
                    LastProcessedChangeId = ChangeBatchBeginTime.Ticks;

                // m_PermChanged is set by a "setperm" change in ProcessChanges. The task covers
                // LastBatchTime to ChangeBatchBeginTime.
                if (m_PermChanged)
                    AddSubTask("diffpermsbackup", m_CurrentTeamFolder.DirLocation, LastBatchTime.ToUniversalTime().ToString("u"), ChangeBatchBeginTime.ToUniversalTime().ToString("u"));

                // The list is cleared after storing, so the next snapshot does not store the same
                // subtasks again.
                GladDBSubTaskMgr.AddSubTasks(m_SubTasks);
                m_SubTasks.Clear();

                finalResult.Success = true;
                // Moves to the next snapshot index and zeroes the per-snapshot counters.
                m_SnapshotIndex++;
                m_BackupFileCount = 0;
                m_BackupSize = 0;
                m_DeletedFile = 0;

                // Persisted last, after the subtasks, so a restart reads the log from the raised
                // cursor.
                ClusterSettings.AddOrUpdateUserSetting(TargetId, "LastProcessedChangeId", "" + LastProcessedChangeId, "backup_target_settings");

                UpdateTargetStatus(GladBackupStatus.READY);

                return finalResult;
            }
        }



        /// <summary>
        /// Turns one batch of change-log entries into subtasks. It advances the cursor, keeps only
        /// entries in this folder, rewrites their paths into storage paths, and dispatches on
        /// Action. ResolvedFileName is changed in place on the passed objects.
        /// </summary>
        void ProcessChanges(List<FenraTra> changes)
        {
            //Process changes..
            string target = m_CurrentTeamFolder.DirLocation;

            // Only one leading '/' is removed, unlike the TrimStart in LoadFromDB.
            if (target.StartsWith("/"))
                target = target.Substring(1);

            // Example: target "Team/A" has length 6, and "Team/A/x/y.txt" is cut to "/x/y.txt" and
            // then to "x/y.txt".
            int targetLen = target.Length;

            foreach (FenraTra gfc in changes)
            {
                // The cursor moves for every entry, including ones skipped below, so skipped
                // entries are not read again by the next GetChanges call.
                if (gfc.ChangeId > LastProcessedChangeId)
                    LastProcessedChangeId = gfc.ChangeId;

                // The change path must be the team folder location without its leading '/' or lie
                // below it. The folder prefix is then cut off, so sub tasks hold paths relative to
                // the folder.
                if (gfc.ResolvedFileName != target && !gfc.ResolvedFileName.StartsWith(target + "/"))
                    continue;

                AddProcessAudit(SeedDataAuditType.info, "CreateBackupSnapshot, process change:" + TargetName + "," + gfc.ChangeId + ", " + gfc.Action+","+gfc.ResolvedFileName);

                // An entry equal to the target itself becomes "" here.
                gfc.ResolvedFileName = gfc.ResolvedFileName.Substring(targetLen);
                if (gfc.ResolvedFileName.StartsWith("/"))
                    gfc.ResolvedFileName = gfc.ResolvedFileName.Substring(1);


                // The two prefix checks are independent, and each prepends m_Folder. When both
                // conditions hold, the prefix is added twice.
                if((string.IsNullOrEmpty(m_Folder) == false) && m_Folder.StartsWith("EC598600-9C74-4D65-887B-6ECB75A80A17"))
                    gfc.ResolvedFileName = m_Folder +"/"+ gfc.ResolvedFileName;

                // With no storage config, paths go back to full namespace paths: "x/y.txt" becomes
                // "Team/A/x/y.txt" when m_Folder is "Team/A", and a change on the folder itself
                // becomes "Team/A/".
                if(string.IsNullOrEmpty(m_StorageConfig))
                    gfc.ResolvedFileName = m_Folder +"/"+ gfc.ResolvedFileName;
                // Actions not listed are ignored. "setperm" queues nothing itself; it only sets
                // the flag that adds the diffpermsbackup task once the batch loop ends.
                switch (gfc.Action)
                {
                    case "updatefile":
                        HandleUpdateFile(gfc);
                        break;
                    case "deletefile":
                        HandleDeleteFile(gfc);
                        break;
                    case "deletefolder":
                        HandleDeleteFolder(gfc);
                        break;
                    case "createdir":
                        HandleCreateFolder(gfc);
                        break;
                    case "restore":
                        HandleRestore(gfc);
                        break;
                    case "rename":
                        HandleRename(gfc);
                        break;
                    case "movefile":
                        HandleMoveFile(gfc);
                        break;
                    case "movefolderfilesex":
                        HandleMoveFolderFiles(gfc);
                        break;
                    case "copyfolderfilesex":
                        HandleCopyFolderFiles(gfc);
                        break;
                    case "setperm":
                        m_PermChanged = true;
                        break;
                    default:
                        break;
                }
            }


        }

        /// <summary>
        /// Goes through GetClient, so the path has to be in the form for the current storage kind.
        /// </summary>
        protected override BasicFileInfo GetSourceFileInfo(string Uri)
        {
            return GetClient().Storage_GetBasicFileInfo(Uri);
        }

        /// <summary>
        /// Asks the current storage for a download session. On failure it probes the file, and a
        /// file that no longer exists turns the failure reason into NOT_FOUND. A null session
        /// result yields null, and a null probe result keeps the server's reason.
        /// </summary>
        protected override DownloadResult CreateDownloadSession(string Uri)
        {
            DownloadResult Result = GetClient().Storage_CreateDownloadSession(Uri);
            if (Result == null)
                return null;

            if (Result.Success)
                return Result;

            //is it file not found? if it is folder , there is no download session 
            if (Result.Success == false)
            {
                BasicFileInfo fileInfo = GetClient().Storage_GetBasicFileInfo(Uri);
                if (fileInfo == null)
                    return Result;

                if (!fileInfo.FileExist)
                    Result.Reason = FAILED_REASON.NOT_FOUND.ToString();
            }

            return Result;
        }

        /// <summary>
        /// Removes the first match anywhere in the string, not just a prefix. Example: "a/b/a/b/c"
        /// with "a/" gives "b/a/b/c". A null str throws on Contains.
        /// </summary>
        public string RemoveFirstOccurrenceOnly(string str, string searchStr)
        {
            if (str.Contains(searchStr))
            {
                str = str.Remove(str.IndexOf(searchStr), searchStr.Length);
            }

            return str;
        }

        /// <summary>
        /// Maps a source path to its place under the backup root m_TargetRoot. An empty path,
        /// including one that is empty after cutting, yields "" rather than the root.
        /// </summary>
        protected override string GetRealPath(string path)
        {
            // For paths with this prefix the first 74 characters are cut off.
            if (path.StartsWith("EC598600-9C74-4D65-887B-6ECB75A80A17"))
                path =  path.Substring(74);


            if (string.IsNullOrEmpty(path))
                return "";


           
            // With no storage config the source path still carries m_Folder. Example: m_Folder
            // "Team/A" and path "Team/A/x.txt" give m_TargetRoot + "/x.txt". The bare "Team/A" has
            // no trailing '/', so it is kept and maps to m_TargetRoot + "/Team/A".
            if (string.IsNullOrEmpty(m_StorageConfig))
            {
                path = RemoveFirstOccurrenceOnly(path, m_Folder +"/");
            }


            return m_TargetRoot + "/" + path;
        }

        /// <summary>
        /// Lists Container page by page and walks down depth-first. Every folder gets a createdir
        /// subtask before its contents are queued, so parent folders come before their children in
        /// m_SubTasks. The first failed listing stops the whole walk; subtasks queued before it
        /// stay in m_SubTasks.
        /// </summary>
        Result RecurScanFolderForInitilaSeeding(VelteZo.WcfClientLibStorage client, string Container)
        {
            Result res = new Result();


            AddProcessAudit(SeedDataAuditType.info, "Scan folder for seeding:" + Container);

            // Continuation marker from the previous page. Null asks for the first page, and the
            // loop runs until the service returns an empty marker.
            string maker = null;
            do
            {
                DirResult dirResult = client.Storage_Dir(Container, maker, 0, false);
                if (dirResult == null)
                {
                    res.Reason = "Failed to list dir:" + Container;
                    return res;
                }
                else if (dirResult.Success == false)
                {
                    res.Reason = "Failed to list dir:" + Container + "," + dirResult.Reason;
                    return res;
                }

                maker = dirResult.Marker;

                foreach (FileNode f in dirResult.Contents)
                {
                    string Uri = "";
                    // With an empty Container (storage root) the key alone is the URI, so no
                    // leading '/' appears.
                    if (string.IsNullOrEmpty(Container))
                        Uri = f.Key;
                    else Uri = Container + "/" + f.Key;

                    if (f.IsFolder)
                    {
                        AddSubTask("createdir", Uri, "", "");//use empty "" or null '' will case en exception in nhibernate

                        // The child's result replaces res. A child failure is returned as is, and
                        // the rest of this level is not listed.
                        res = RecurScanFolderForInitilaSeeding(client, Uri);
                        if (res == null || res.Success == false)
                            return res;
                    }
                    else
                    {
                        // Files refused by CanBackup get no subtask, but the audit entry below is
                        // still written for them.
                        if(CanBackup(f.Key))
                            AddSubTask("backupfile", Uri, f.LastModified, "");//use empty "" or null '' will case en exception in nhibernate

                        AddProcessAudit(SeedDataAuditType.info, "add file seeding task:" + Uri);
                    }
                }
            }
            while (string.IsNullOrEmpty(maker) == false);


            res.Success = true;

            return res;
        }

        /// <summary>
        /// Gets the tenant backup token and the backup root for the folder, then decides how the
        /// folder's storage is reached. Example: DirLocation "/Docs/sub/x" gives root name "Docs"
        /// and rootPart "sub/x". When a descriptor for "Docs" exists and is not one of the excluded
        /// kinds, m_StorageConfig is that XML and m_Folder is "sub/x". In every other successful
        /// case m_StorageConfig is null and m_Folder is "Docs/sub/x".
        /// </summary>
        protected override Result DecodeParameter()
        {
            Result res = new Result();

            // m_BackupClient is created here and later used for GetChanges, so seeding and
            // snapshots depend on this step.
            m_BackupClient = new GladBackupClient(TargetDomainId);
            Result result = m_BackupClient.AcquireTenantBackupToken();
            if (result == null || result.Success == false)
            {
                res.Reason = FAILED_REASON.FAILED_GET_TENANT_TOKEN.ToString();
                return res;
            }

            // An empty target root fails the decode. GetRealPath and LoadPermString build every
            // backup path from this value.
            m_TargetRoot = m_BackupClient.GetTargetFolderForTeamFolder(m_CurrentTeamFolder.ShareUid);


            if (string.IsNullOrEmpty(m_TargetRoot))
            {
                res.Reason = "Failed to get target folder";
                return res;
            }

            // The ticket is issued for the domain admin of the folder's tenant. Its first argument
            // is passed as given.
            m_TenantAdminToken = AccessTicket.GetIdentityTicket(0, new Guid(GladCloudDomain.GetDomainAdminId(m_CurrentTeamFolder.DomainId.ToString())));


            //find the folder locato to use..
            string configureOwner = m_CurrentTeamFolder.DirLocation;
            if (configureOwner.StartsWith("/"))
                configureOwner = configureOwner.Substring(1);

            int firstSlash = configureOwner.IndexOf('/');

            string dispName = null;
            String rootPart = "";

            // "Docs" with no '/' gives root name "Docs" and an empty rootPart, so a folder that is
            // itself a storage root maps to that storage's root.
            if (firstSlash == -1)
            {
                dispName = configureOwner;
            }
            else
            {
                dispName = configureOwner.Substring(0, firstSlash);
                rootPart = configureOwner.Substring(firstSlash + 1);
            }

            // Looks the root name up among the tenant's storage settings, first by setting name
            // and then by descriptor name.
            string storageModel = GetRootConfigureId(m_CurrentTeamFolder.DomainId, dispName);
            if (string.IsNullOrEmpty(storageModel))
            {
                // With no matching root, a home storage configuration must exist, or the decode
                // fails. Only its presence is checked; its value is not kept.
                storageModel = ClusterSettings.GetSingleUserSetting(m_CurrentTeamFolder.DomainId, Common.HomeStorageServiceGuid.ToString(), "service_storage");
                if (string.IsNullOrEmpty(storageModel))
                {
                    res.Reason = "Failed to load home storage configure";
                    return res;
                }

                m_StorageConfig = null;
                m_Folder = m_CurrentTeamFolder.DirLocation;
                if (m_Folder.StartsWith("/"))
                    m_Folder = m_Folder.Substring(1);

                res.Success = true;
                return res;
            }



            VelteZoDescriptor desc = null;
            // A setting that does not parse as a descriptor fails the decode and records the parse
            // error.
            try
            {
                desc = new VelteZoDescriptor();
                desc.fromXml(storageModel);
            }
            catch (Exception exc)
            {
                res.Reason = "Bad team folder storage config:" + exc.Message;
                return res;
            }

            // A descriptor with this fixed id, compared case-insensitively, is handled like home
            // storage: no config, and the full location is the folder path.
            if (string.Compare(desc.Guid, "5F2D946D-EBE5-45ee-8F6E-EC37E9CDFEB5", true) == 0)
            {
                m_StorageConfig = null;
                m_Folder = m_CurrentTeamFolder.DirLocation;
                if (m_Folder.StartsWith("/"))
                    m_Folder = m_Folder.Substring(1);

                res.Success = true;
                return res;
            }

            // An endpoint containing "gladalias/i.svc" is also reached through the namespace
            // server with the full location.
            if (string.IsNullOrEmpty(desc.Endpoint) == false && (desc.Endpoint.Contains("gladalias/i.svc")))
            {
                m_StorageConfig = null;
                m_Folder = m_CurrentTeamFolder.DirLocation;
                if (m_Folder.StartsWith("/"))
                    m_Folder = m_Folder.Substring(1);
            }
            else
            {
                // Only here does a separate storage client get used, with paths taken relative to
                // that storage's root.
                m_StorageConfig = storageModel;
                m_Folder = rootPart;
            }

            res.Success = true;
            return res;
        }

        /// <summary>
        /// Finds the descriptor XML for a storage root name. The first pass matches setting names
        /// exactly and case-sensitively. The second pass parses each value and matches the
        /// descriptor's Name, skipping values that fail to parse. Returns null when the settings
        /// list is null or nothing matches.
        /// </summary>
        string GetRootConfigureId(Guid TenantId, String RootName)
        {
            List<NamedValue> nvs = ClusterSettings.GetUserSettings(TenantId, "service_storage");
            if (nvs == null)
                return null;

            foreach (NamedValue nv in nvs)
            {
                if (string.Compare(nv.Name, RootName) == 0)
                    return nv.Value;
            }

            foreach (NamedValue nv in nvs)
            {
                try
                {
                    VelteZoDescriptor desc = new VelteZoDescriptor();
                    desc.fromXml(nv.Value);

                    if (string.Compare(desc.Name, RootName) == 0)
                        return nv.Value;
                }
                catch (Exception)
                {

                }
            }

            return null;
        }

        /// <summary>
        /// Builds a new client on every call, with nothing cached. Null or empty m_StorageConfig
        /// gives a client on the local namespace server carrying the admin token and domain id.
        /// Otherwise the client is built from the descriptor XML for the folder's domain.
        /// </summary>
        VelteZo.WcfClientLibStorage GetClient()
        {
            if (string.IsNullOrEmpty(m_StorageConfig))
            {
                VelteZo.WcfClientLibStorage ctClient = new VelteZo.WcfClientLibStorage();
                ctClient.UserEndPoint = LoadBalancer.LocalNamespaceServer;
                ctClient.x_glad_token = m_TenantAdminToken;
                ctClient.x_glad_domainid = TargetDomainId.ToString();
                return ctClient;
            }
            else
            {
                VelteZo.WcfClientLibStorage ctClient = new  VelteZo.WcfClientLibStorage(m_TenantAdminToken, m_StorageConfig, m_CurrentTeamFolder.DomainId);
                ctClient.x_glad_domainid = TargetDomainId.ToString();
                return ctClient;
            }
        }

        WcfClientLibStorage GetBackupSvrClient()
        {
            // A fresh tenant backup token is acquired for each client, and null is returned if
            // that fails. Callers check for null.
            Result res = GladBackupMgr.AcquireTenantBackupToken(m_CurrentTeamFolder.DomainId);
            if (res == null || res.Success == false)
                return null;

            VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();
            // The client points at the namespace service on the backup access point and carries
            // the freshly acquired token from res.Context.
            client.UserEndPoint = GladBackupMgr.BackupAP + "/namespace/n.svc/";
            client.x_glad_token = res.Context;
            return client;
        }

        #region ChangeHandler

        /// <summary>
        /// Files refused by CanBackup are ignored. The last-modified value comes from a fresh
        /// lookup and stays "" when the file is gone or the lookup fails. The hash of the path is
        /// passed as the subtask's fourth parameter.
        /// </summary>
        void HandleUpdateFile(FenraTra gfc)
        {
            if (CanBackup(gfc.ResolvedFileName) == true)
            {
                string lastModified = "";
                BasicFileInfo bf = GetClient().Storage_GetBasicFileInfo(gfc.ResolvedFileName);
                if (bf != null && bf.Success && bf.FileExist)
                    lastModified = bf.LastModified;

                AddSubTask("backupupdatedfile", gfc.ResolvedFileName, lastModified, AccessTicket.GetSha1Hash(gfc.ResolvedFileName));
            }
        }

        void HandleDeleteFile(FenraTra gfc)
        {
            // The backup-side lookup uses ResolvedPath, or FileName when that is empty, not the
            // rewritten ResolvedFileName that the subtask carries.
            String localBackupFullPath = gfc.ResolvedPath;
            if (string.IsNullOrEmpty(localBackupFullPath))
            {
                localBackupFullPath = gfc.FileName;
            }
            
            // The change log cannot tell whether a deleted entry was a file or a folder. The
            // backup copy is checked, and a folder there turns the task into a folder delete.
            // Without a backup server client (no tenant backup token) nothing is checked, and the
            // entry stays a file delete.
            WcfClientLibStorage bsClient = GetBackupSvrClient();
            // A null client or a failed lookup falls through to a plain file delete.
            BasicFileInfo fileInfo = bsClient == null ? null : bsClient.Storage_GetBasicFileInfo(localBackupFullPath);
            if (fileInfo != null && fileInfo.Success && fileInfo.IsFolder == true)
            {
                AddSubTask("deletefolder", gfc.ResolvedFileName,"", AccessTicket.GetSha1Hash(gfc.ResolvedFileName));
                Trace.WriteLine("[Backup] deletefile converted to deletefolder for " + gfc.ResolvedFileName);
            }
            else
            {
                AddSubTask("deletefile", gfc.ResolvedFileName, "", AccessTicket.GetSha1Hash(gfc.ResolvedFileName));
                Trace.WriteLine("[Backup] deletefile for " + gfc.ResolvedFileName);
            }
        }

        void HandleDeleteFolder(FenraTra gfc)
        {
            AddSubTask("deletefolder", gfc.ResolvedFileName, "", AccessTicket.GetSha1Hash(gfc.ResolvedFileName));
        }

        /// <summary>
        /// The createdir subtask comes first, and AddFolder then queues everything already inside
        /// the new folder.
        /// </summary>
        void HandleCreateFolder(FenraTra gfc)
        {
            AddSubTask("createdir", gfc.ResolvedFileName, "", AccessTicket.GetSha1Hash(gfc.ResolvedFileName));


            AddFolder(gfc.ResolvedFileName);
        }

        /// <summary>
        /// Queued with an empty last-modified value, unlike HandleUpdateFile, and only for files
        /// CanBackup accepts.
        /// </summary>
        void HandleRestore(FenraTra gfc)
        {
            if (CanBackup(gfc.ResolvedFileName))
                AddSubTask("backupupdatedfile", gfc.ResolvedFileName, "", AccessTicket.GetSha1Hash(gfc.ResolvedFileName));
        }

        /// <summary>
        /// Builds the old full path from the change's Trace field, minus its first two characters,
        /// placed in the new path's folder. Example: ResolvedFileName "Team/A/d/new.txt" and Trace
        /// "xxold.txt" give oldPath "Team/A/d/old.txt" and newPath "new.txt". The subtask is keyed
        /// by the hash of the old path. A Trace shorter than two characters throws.
        /// </summary>
        void HandleRename(FenraTra gfc)
        {
            string newPath = gfc.ResolvedFileName;
            string oldPath = gfc.Trace.Substring(2);

            int slash = newPath.LastIndexOf('/');
            if (slash != -1)
            {
                oldPath = newPath.Substring(0, slash + 1) + oldPath;
                newPath = newPath.Substring(slash + 1);
            }

            AddSubTask("rename", oldPath, newPath, AccessTicket.GetSha1Hash(oldPath));
        }

        /// <summary>
        /// Only the new location is queued. No source path is read from the change.
        /// </summary>
        void HandleMoveFile(FenraTra gfc)
        {
            AddSubTask("movefile", gfc.ResolvedFileName, "", AccessTicket.GetSha1Hash(gfc.ResolvedFileName));
        }

        /// <summary>
        /// A moved folder is handled by re-queuing the files directly inside it. The result of the
        /// rescan is discarded.
        /// </summary>
        void HandleMoveFolderFiles(FenraTra gfc)
        {
            ReSyncFolderFiles(gfc.ResolvedFileName);
        }

        void HandleCopyFolderFiles(FenraTra gfc)
        {
           ReSyncFolderFiles(gfc.ResolvedFileName);
        }


        /// <summary>
        /// Queues a backupupdatedfile subtask for each file directly in Container, using the listed
        /// LastModified. Subfolders are skipped, so only one level is covered, and CanBackup is not
        /// checked here. A failed listing returns its reason; subtasks queued before it stay in
        /// m_SubTasks.
        /// </summary>
        Result ReSyncFolderFiles(string Container)
        {
            Result res = new Result();
            VelteZo.WcfClientLibStorage client = GetClient();

            AddProcessAudit(SeedDataAuditType.info, "ReSyncFolderFiles:" + Container);

            string maker = null;
            do
            {
                DirResult dirResult = client.Storage_Dir(Container, maker, 0, false);
                if (dirResult == null)
                {
                    res.Reason = "Failed to list dir:" + Container;
                    return res;
                }
                else if (dirResult.Success == false)
                {
                    res.Reason = "Failed to list dir:" + Container + "," + dirResult.Reason;
                    return res;
                }

                maker = dirResult.Marker;

                foreach (FileNode f in dirResult.Contents)
                {
                    if (f.IsFolder)
                    {
                        continue;

                    }
                    else
                    {
                        string Uri = "";
                        if (string.IsNullOrEmpty(Container))
                            Uri = f.Key;
                        else Uri = Container + "/" + f.Key;

                        AddSubTask("backupupdatedfile", Uri, f.LastModified, AccessTicket.GetSha1Hash(Uri));//use empty "" or null '' will case en exception in nhibernate

                        AddProcessAudit(SeedDataAuditType.info, "add file seeding task:" + Uri);
                    }
                }
            }
            while (string.IsNullOrEmpty(maker) == false);


            res.Success = true;

            return res;
        }

        #endregion






        #region Restore
        /// <summary>
        /// Restores the snapshot m_SnapshotId. It needs a backup-server client and a depot name,
        /// expands the selected items into subtasks, and runs them. The "RestoreItems" setting
        /// exists only while ProcessRestoreTasks runs and is deleted whether or not it succeeded.
        /// </summary>
        protected override Result ProcessRestoreTask()
        {
            BSClient = GetBackupSvrClient();

            if (BSClient == null)
            {
                Result resTemp = new Result();
                resTemp.Reason = "Failed to connect to backup server";
                return resTemp;
            }

            // Every later listing or read through BSClient is aimed at this snapshot.
            BSClient.x_glad_snapshotid = m_SnapshotId;

            if (string.IsNullOrEmpty(DepotName))
            {
                Result resTemp = new Result();
                resTemp.Reason = "Failed to get backup depot name";
                return resTemp;

            }

            Result res = CreateRestoreTasks();
            if (res == null || res.Success == false)
                return res;

            // Stored as the snapshot id, a newline and "*".
            ClusterSettings.AddOrUpdateUserSetting(TargetId, "RestoreItems", m_SnapshotId + "\n*", "task_info");
            res = ProcessRestoreTasks();
            ClusterSettings.DeleteUserSetting(TargetId, "RestoreItems", "task_info", null);

            if (res == null || res.Success == false)
                return res;

            return res;
        }

        /// <summary>
        /// Maps a backup-server path back to a destination path for the current storage kind.
        /// string.Replace changes every occurrence, not only the leading one. With no config,
        /// DepotName "Dep" and m_Folder "Team/A", "Dep/x/y" gives "Team/A/x/y", and "Dep" alone
        /// gives "Team/A". With a config, "Dep/x" gives "x", and "Dep" gives "" (the storage root).
        /// </summary>
        string GetLocalUriFromBSUri(string bsUri)
        {
            if (string.IsNullOrEmpty(m_StorageConfig))
            {
                if (bsUri.Contains("/"))
                    return bsUri.Replace(DepotName + "/", m_Folder + "/");
                return bsUri.Replace(DepotName, m_Folder);
            }
            else
           {
                // For this m_Folder prefix the depot part is swapped for m_Folder and a leading
                // '/' is dropped.
                if(m_Folder.StartsWith("EC598600-9C74-4D65-887B-6ECB75A80A17"))
                {
                    string Extra = bsUri.Replace(DepotName+"/", m_Folder + "/");
                    if (Extra.StartsWith("/"))
                        return Extra.Substring(1);
                    return Extra;
                }

                else if (bsUri.EndsWith(DepotName))
                {
                    return bsUri.Replace(DepotName, "");
                }
                else return bsUri.Replace(DepotName + "/", "");
           }
        }

        /// <summary>
        /// A new directory and a same-name conflict both count as restored. A null result from the
        /// storage counts as failure.
        /// </summary>
        protected override bool RestoreFolder(GladSubtask gt)
        {
            VelteZo.WcfClientLibStorage dstClient = GetClient();
            string DstUri = GetLocalUriFromBSUri(gt.TaskPara1);




            Result res = dstClient.Storage_MkDir(DstUri);
            if (res == null)
                return false;

            if (res.Success)
                return true;

            if (res.Reason == FAILED_REASON.SAME_NAME_FILE_EXIST.ToString())
                return true;

            return false;
        }

        /// <summary>
        /// Replaces the tenant's folder ACL settings with the snapshot's permission file. If the
        /// file cannot be loaded, nothing is deleted. Otherwise the settings for DstUri and every
        /// name starting with DstUri + "/" are deleted, and then every "name\tvalue" line in the
        /// file is written back, whatever path it names. Lines that do not split into exactly two
        /// parts are skipped.
        /// </summary>
        protected override  bool RestorePerm(GladSubtask gt)
        {

            string DstUri = GetLocalUriFromBSUri(gt.TaskPara1);

            //erase target first
            
                string str = LoadPermString();
                if (str == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, "Restore Perm, failed to get perm for the snapshot");
                    return false;
                }

                String[] perms = str.Split('\n');
                NamedValueTable.DeleteSettingWithNameStart(TargetDomainId, DstUri + "/", "folder_acls");
                NamedValueTable.DeleteSetting(TargetDomainId, DstUri, "folder_acls");

                foreach (String ps1 in perms)
                {
                    if (string.IsNullOrEmpty(ps1))
                        continue;

                    String[] ps2 = ps1.Split('\t');
                    if (ps2.Length != 2)
                        continue;
                    ClusterSettings.AddOrUpdateUserSetting(TargetDomainId, ps2[0], ps2[1], "folder_acls");
                }

            



            // Called once after all lines are written.
            GladCloudDomain.OnTeamConfigureChanged(TargetDomainId);
            return true;
        }

        /// <summary>
        /// Reads the permission file kept at "$$settings/perms" under the backup root. It returns
        /// null when the stream cannot be opened or any exception occurs. The finally block closes
        /// the stream and response even after the return inside try.
        /// </summary>
        string LoadPermString()
        {
            String url = m_TargetRoot + "/$$settings/perms";

            {
                WebResponse responseEx = null;
                Stream inStr = null;
                long Size = 0;
                String FinalUri = null;
                try
                {
                    // The same reader is used for restored files, so the URL is built from the
                    // backup root rather than from a depot path.
                    inStr = GetRestoreSourceFileStream(url, out responseEx, out Size, out FinalUri);
                    if (inStr == null)
                    {
                        AddProcessAudit(SeedDataAuditType.verbose, "Restore Perm, failed to get perm:" + url);
                        return null;
                    }

                    StreamReader myStreamReader = new StreamReader(inStr);
                    return myStreamReader.ReadToEnd();
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (inStr != null)
                    {
                        inStr.Close();
                        inStr.Dispose();
                    }

                    if (responseEx != null)
                    {
                        responseEx.Close();
                        responseEx.Dispose();
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Writes one snapshot file back to its mapped destination and sets its last-modified time.
        /// Large files try the chunked session first. Otherwise the storage's upload session
        /// decides between the chunked path (no URL), a file-server ticket upload, and a plain HTTP
        /// PUT or POST. Any exception is audited and returns false.
        /// </summary>
        protected override bool RestoreFile(GladSubtask gt)
        {
            VelteZo.WcfClientLibStorage dstClient = GetClient();
            string DstUri = GetLocalUriFromBSUri(gt.TaskPara1);

            DateTime SrcLastModify = DateTime.Now;
            // TaskPara2 holds the listed time from CreateFolderRestoreTask. Without it the backup
            // copy is queried, and the current time is the fallback when that also fails.
            if (string.IsNullOrEmpty(gt.TaskPara2) == false)
                SrcLastModify = DateTime.Parse(gt.TaskPara2);
            else
            {
                try
                {
                    BasicFileInfo BasicFileInfo = DupBSClient.Storage_GetBasicFileInfo(gt.TaskPara1);
                    if (BasicFileInfo != null && BasicFileInfo.Success && BasicFileInfo.FileExist)
                        SrcLastModify = DateTime.Parse(BasicFileInfo.LastModified);
                }
                catch (Exception )
                {
                }
            }

            AddProcessAudit(SeedDataAuditType.verbose, "Restore file:" + gt.TaskPara1);

            WebResponse responseEx = null;
            Stream fileStream = null;
            Int64 FileSize = 0;
            System.Net.WebResponse HttpResponse = null;
            string FinalUri = null;
            try
            {
                fileStream = GetRestoreSourceFileStream(gt.TaskPara1, out responseEx, out FileSize, out FinalUri);
                if (fileStream == null)
                {
                    AddProcessAudit(SeedDataAuditType.verbose, "Restore file:" + gt.TaskPara1);
                    return false;
                }

                // Files over 20 MiB (20,971,520 bytes) try the chunked session first. If that
                // returns false, the code goes on to the upload session below with the same source
                // stream.
                if (FileSize > 20 * 1024 * 1024)
                {
                    if (HandleCopyLargeFile(gt, DstUri, SrcLastModify, fileStream, FileSize))
                    {
                        dstClient.Storage_SetLastModified(DstUri, SrcLastModify);
                        return true;
                    }
                }

                // The expected size is sent with the session request as a header value.
                dstClient.x_glad_size = "" + FileSize;

                UploadResult uploadRes = dstClient.Storage_CreateUploadSession(DstUri, null);
                if (uploadRes == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, "GetDstStream, failed to get upload session:" + DstUri);
                    return false;
                }
                else if (uploadRes.Success == false)
                {
                    AddProcessAudit(SeedDataAuditType.error, "GetDstStream, failed to get upload session:" + DstUri + ", " + uploadRes.Reason);
                    return false;
                }


                String uploadUrl = "";
                String ContextToken = null;
                // Names are compared case-insensitively. A later duplicate overwrites an earlier
                // one.
                foreach (NamedValue nv in uploadRes.Para)
                {
                    if (string.Compare(nv.Name, "url", true) == 0)
                    {
                        uploadUrl = nv.Value;
                    }
                    else if (string.Compare(nv.Name, "x-glad-token", true) == 0)
                    {
                        ContextToken = nv.Value;
                    }
                }

                //If this is null try the final URI in the upload result
                if (string.IsNullOrEmpty(uploadUrl))
                {
                    uploadUrl = uploadRes.Url;
                }

                // No upload URL at all means only the chunked session is tried.
                if (string.IsNullOrEmpty(uploadUrl))
                {

                    //try only copy one way.
                    if (HandleCopyLargeFile(gt, DstUri, SrcLastModify, fileStream, FileSize))
                    {
                        dstClient.Storage_SetLastModified(DstUri, SrcLastModify);
                        return true;
                    }

                    AddProcessAudit(SeedDataAuditType.error, "RestoreFile, no upload url:" + DstUri);
                    return false;
                }

                //if it is the file system case , we need a totally different mechanism to upload the file..
                if (uploadRes.Url != null && -1 != uploadRes.Url.IndexOf("storage/filesvr.up"))
                {
                    int secondFilePath = uploadRes.Url.IndexOf("t=");

                    if (secondFilePath != -1)
                    {
                        string ticket = uploadRes.Url.Substring(secondFilePath + 2);

                        FAILED_REASON reason = UploadFilebyTicket(gt, ticket, fileStream, FileSize);
                        if (reason != FAILED_REASON.SUCCESS)
                        {
                            AddProcessAudit(SeedDataAuditType.error, gt.TaskName + " MigrateTenantStorageData, file:" + DstUri + ", file sys upload failed:" + reason);
                        }
                        else
                        {
                            dstClient.Storage_SetLastModified(DstUri, SrcLastModify);
                            dstClient.FireChangeNotification(FileSysOperationType.FILE_SYS_MESSAGE_CREATEFILE.ToString(), DstUri, "" + FileSize);
                        }
                        return reason == FAILED_REASON.SUCCESS;
                    }
                }

                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uploadUrl);

                // 24 hours in milliseconds, 86,400,000.
                request.Timeout = 24 * 60 * 60 * 1000; //24 hours
                request.ContentType = "";
                // With write buffering off, ContentLength has to be set before GetRequestStream,
                // which is done a few lines below.
                request.AllowWriteStreamBuffering = false;
                request.Method = "PUT";

                // Only an exact, case-sensitive "POST" changes the method; anything else stays
                // PUT.
                if (uploadRes.Method == "POST")
                {
                    request.Method = uploadRes.Method;
                }

                request.ContentLength = FileSize;

                if (uploadRes.Meta != null)
                {
                    foreach (NamedValue nv in uploadRes.Meta)
                    {
                        // An empty or "null" value removes that header, or clears Content-Type,
                        // instead of setting it.
                        if (string.IsNullOrEmpty(nv.Value) || string.Compare(nv.Value, "null", true) == 0)
                        {
                            if (string.Compare(nv.Name, "Content-Type", true) == 0)
                                request.ContentType = "";
                            else
                            {
                                try
                                {
                                    request.Headers.Remove(nv.Name);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            continue;
                        }

                        // The two ticket names are not sent as headers; each is handed to its own
                        // AuthExRequest helper to authorize the request.
                        if (string.Compare(nv.Name, "SharePointTicket", true) == 0)
                            SharePointClient.AuthExRequest(request, nv.Value);
                        else if (string.Compare(nv.Name, "SharePointOnlineTicket", true) == 0)
                            SharePointOnlineClient.AuthExRequest(request, nv.Value);
                        else if (string.Compare(nv.Name, "Content-Type", true) == 0)
                            request.ContentType = nv.Value;
                        else if (string.Compare(nv.Name, "User-Agent", true) == 0)
                            request.UserAgent = nv.Value;
                        else request.Headers[nv.Name] = nv.Value;
                    }
                }

                // Set after the metadata loop, so it overrides any x-glad-token header the
                // metadata set.
                if (string.IsNullOrEmpty(ContextToken) == false)
                    request.Headers["x-glad-token"] = ContextToken;


                using (Stream dstStream = request.GetRequestStream())
                {
                    // Copies exactly FileSize bytes and throws if the source ends early.
                    CopyStream(gt, fileStream, dstStream, FileSize);
                }

                // The response is closed and nulled right away, so the finally block does not
                // close it again.
                HttpResponse = request.GetResponse();
                if (HttpResponse != null)
                {
                    HttpResponse.Close();
                    HttpResponse.Dispose();
                    HttpResponse = null;
                }

                dstClient.Storage_SetLastModified(DstUri, SrcLastModify);
                dstClient.FireChangeNotification(FileSysOperationType.FILE_SYS_MESSAGE_CREATEFILE.ToString(), DstUri, "" + FileSize);
            }
            catch (WebException webEx)
            {
                Trace.WriteLine(gt.TaskName + " [PutUp]Ex:" + webEx.Message + "\n" + webEx.StackTrace);

                // When webEx.Response is null, reading it throws here, and the inner catch records
                // the exception message instead of the response body.
                try
                {
                    using (Stream dstStream = webEx.Response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(dstStream))
                        {
                            string txt = reader.ReadToEnd();

                            Trace.WriteLine(gt.TaskName + " [PutUp]Ex:" + webEx.Message + "\n" + webEx.StackTrace + "\n" + txt);
                        }
                        dstStream.Close();
                    }
                }
                catch (Exception exc)
                {
                    AddProcessAudit(SeedDataAuditType.error, gt.TaskName + " RestoreFile, failed to uploa file stream:" + DstUri + "," + exc.Message);
                }
                return false;
            }
            catch (Exception exc)
            {
                AddProcessAudit(SeedDataAuditType.error, gt.TaskName + " RestoreFile, failed to uploa file stream:" + DstUri + "," + exc.Message);
                return false;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream.Dispose();
                }

                if (responseEx != null)
                {
                    responseEx.Close();
                    responseEx.Dispose();
                }

                if (HttpResponse != null)
                {
                    HttpResponse.Close();
                    HttpResponse.Dispose();
                }
            }

            return true;
        }

        /// <summary>
        /// Runs all pending subtasks, waits for the async work, then writes the finished subtasks'
        /// status to the database under m_SubtaskLock and starts a new list. Success is reported
        /// only when no subtasks remain stored for this target.
        /// </summary>
        Result ProcessRestoreTasks()
        {
            Result res = new Result();
            
            m_TotalFailedTask = 0;

            bool IsDone = InternalProcessSubTasks();
            
            m_AsyncHandler.WaitAllDone();


            lock (m_SubtaskLock)
            {
                if (m_FinishSubTasks != null && m_FinishSubTasks.Count > 0)
                    GladDBSubTaskMgr.UpdateSubtaskStatus(m_FinishSubTasks);
                m_FinishSubTasks = new List<GladSubtask>();
            }

            // The progress counters are published whether or not subtasks remain.
            BackgroudTaskMgr.SetTaskProgress(TargetId.ToString(), m_TotalTaskCount, m_ProcessedCount, m_FailedTaskCount, m_SkippedTaskCount);

            if (GladDBSubTaskMgr.GetSubTaskCount(TargetId.ToString()) != 0)
                return res;


            res.Success = true;
            return res;
        }

        /// <summary>
        /// Turns the selection in m_RestoreItems into subtasks. An empty value or "*" queues
        /// nothing and keeps existing subtasks. Otherwise stored subtasks are reset, the value is
        /// Base64-decoded as UTF-8, and each line "kind|path" becomes "perm" (restoreperm), "false"
        /// (restorefile), or a folder restore for any other kind, such as "true|Dep/x". Invalid
        /// Base64 throws.
        /// </summary>
        Result CreateRestoreTasks()
        {
            Result res = new Result();

            if (string.IsNullOrEmpty(m_RestoreItems) || string.Compare(m_RestoreItems, "*") == 0)
            {
                res.Success = true;
                return res;
            }


            GladDBSubTaskMgr.ResetSubtasks(TargetId.ToString());

            byte[] restoreData = Convert.FromBase64String(m_RestoreItems);
            string data = Encoding.UTF8.GetString(restoreData);

            string[] Tasks = data.Split('\n');

            foreach (string t in Tasks)
            {
                string[] ft = t.Split('|');
                // Lines with no '|' (an empty trailing line, for instance) or with '|' inside the
                // path are audited and ignored.
                if (ft.Length != 2)
                {
                    AddProcessAudit(SeedDataAuditType.info, "ignore bad restore items:" + t);
                    continue;
                }

                if (string.Compare(ft[0], "perm", true) == 0)
                {
                    AddProcessAudit(SeedDataAuditType.info, "add restore folder perm task:" + ft[1]);
                    AddSubTask("restoreperm", ft[1], "", "");
                }
                else if (string.Compare(ft[0], "false", true) == 0)
                {
                    AddProcessAudit(SeedDataAuditType.info, "add restore files task:" + ft[1]);
                    AddSubTask("restorefile", ft[1], "", "");
                }
                else
                {
                    // A failed folder expansion returns at once, so subtasks queued so far are not
                    // stored by this call.
                    res = CreateFolderRestoreTask(ft[1]);
                    if (res == null || res.Success == false)
                        return res;
                }
            }

            // All subtasks are stored together only after every line has been expanded.
            GladDBSubTaskMgr.AddSubTasks(m_SubTasks);
            m_SubTasks.Clear();



            res.Success = true;
            return res;
        }

        /// <summary>
        /// Queues a restorefolder subtask for FolderPath before listing it, so each folder is
        /// queued ahead of its contents. It then walks the snapshot depth-first, queuing every file
        /// with its listed LastModified. The first listing failure ends the walk.
        /// </summary>
        Result CreateFolderRestoreTask(string FolderPath)
        {
            Result res = new Result();
            string maker = null;

            AddSubTask("restorefolder", FolderPath, "", "");
            do
            {
                // Set again before every page, because BSClient is shared with the rest of the
                // restore.
                BSClient.x_glad_snapshotid = m_SnapshotId;

                DirResult dirResult = BSClient.Storage_Dir(FolderPath, maker, 0, false);
                if (dirResult == null)
                {
                    res.Reason = "Failed to enumerate files to restore:" + FolderPath;
                    return res;

                }
                if (dirResult.Success == false)
                {
                    res.Reason = "Failed to enumerate files to restore:" + FolderPath;
                    return res;
                }

                maker = dirResult.Marker;

                foreach (FileNode f in dirResult.Contents)
                {
                    // The "$$settings" entry holds the permission file read by LoadPermString and
                    // is not restored as a folder.
                    if (string.Compare(f.Key, "$$settings") == 0)
                        continue;

                    if (f.IsFolder)
                    {
                        res = CreateFolderRestoreTask(FolderPath + "/" + f.Key);
                        if (res == null || res.Success == false)
                            return res;
                    }
                    else
                        AddSubTask("restorefile", FolderPath + "/" + f.Key, f.LastModified, "");

                }
            }
            while (string.IsNullOrEmpty(maker) == false);

            res.Success = true;

            return res;
        }
        #endregion

        #region Upload/Download

        /// <summary>
        /// Copies exactly TotalSize bytes from Src to Dst in pieces of at most 128 KiB, adding each
        /// piece to the subtask's progress. Example: 300 KiB needs at least three reads of 128, 128
        /// and 44 KiB, and more if the source returns short reads. A read of zero before the total
        /// is reached throws. A TotalSize of 0 copies nothing, and bytes beyond TotalSize are left
        /// unread.
        /// </summary>
        public static void CopyStream(GladSubtask gsub, Stream Src, Stream Dst, long TotalSize)
        {
            int MaxBufSz = 128 * 1024;

            byte[] tmpBuf = new byte[MaxBufSz];

            long OrigSize = TotalSize;

            gsub.TotalSize = TotalSize;

            while (TotalSize != 0)
            {
                long toRead = TotalSize;
                if (toRead > MaxBufSz)
                    toRead = MaxBufSz;

                int rdd = Src.Read(tmpBuf, 0, (int)toRead);

                if (rdd == 0)
                {
                    throw new Exception("Connection lost");
                }

                Dst.Write(tmpBuf, 0, rdd);

                TotalSize -= rdd;

                
                gsub.ProgressSize += rdd;
            }
        }


        /// <summary>
        /// Writes the stream to a file-server path named by a ticket, impersonating the identity
        /// the ticket carries. Data goes to a temp file next to the destination and is then moved
        /// over it, directly or through a lock-id rename. Every failure returns a FAILED_REASON,
        /// and the temp file is removed after a failed commit or an exception inside the
        /// impersonated block.
        /// </summary>
        public FAILED_REASON UploadFilebyTicket(GladSubtask gsub, String t, Stream fs, Int64 Size)
        {
            bool WithAVScan = false;




            gsub.TotalSize = Size;
            if(string.IsNullOrEmpty(t))
            {
                Trace.WriteLine("UploadFilebyTicket : null ticket");
                return FAILED_REASON.NULL_JASON_STR;
            }

            // Restores characters in the ticket id. Example: "ab:c|d" becomes "ab+c/d", and "%7C"
            // or "%7c" also become '/'.
            t = t.Replace(':', '+').Replace('|', '/').Replace("%7C", "/").Replace("%7c", "/");

            // The file server's upload tickets are one-time ticket ids (FileSysWorker.GetOneTimeTicket);
            // the ticket they name is a list of lines separated by '\n'. Lines 0 to 3 are the
            // path, two values passed to the impersonation, and a parse-able time. Lines 4 to 6
            // (actor, user with an optional '^' prefix, and lock id) are optional.
            String[] sub = FileSysWorker.GetFileDownloadUploadTicketInfo(t);
            if (sub.Length < 4)
            {
                Trace.WriteLine("UploadFilebyTicket : invalid ticket");
                return FAILED_REASON.NULL_JASON_STR;
            }
            String destPath = sub[0];
            String tempPath = destPath + "_$tmp" + Environment.TickCount;

            Trace.WriteLine("UploadFilebyTicket-1: " + sub[0] + "," + Size);


            // A time that does not parse throws here, outside the try block, so the exception goes
            // to the caller. RestoreFile catches it and returns false.
            DateTime ExpireTick = DateTime.Parse(sub[3]);

            TimeSpan span = DateTime.Now - ExpireTick;
            // Tickets whose time is more than 12 hours in the past are rejected as expired.
            if (span.TotalHours > 12)
            {
                Trace.WriteLine("[UploadFilebyTicket]failed:ticket expired:" + sub[0]);
                return FAILED_REASON.FAILED_ACCESSTOKEN_EXPIRED;
            }


            Guid actorId = Guid.Empty;
            if (sub.Length >= 5)
            {
                // A bad Guid in either optional field also throws to the caller.
                actorId = new Guid(sub[4]);
            }

            Guid userId = Guid.Empty;
            if (sub.Length >= 6)
            {
                if (sub[5].StartsWith("^"))
                {
                    WithAVScan = true;
                    userId = new Guid(sub[5].Substring(1));
                }
                else
                {
                    userId = new Guid(sub[5]);
                }
            }

            string lockid = null;
            if (sub.Length >= 7)
            {
                lockid = sub[6];
            }

            try
            {
                using (Impersonation imp = new Impersonation(sub[1], sub[2], sub[0]))
                {
                    // The impersonation reports the path it actually resolved, and the temp name
                    // is rebuilt from that path.
                    destPath = imp.m_ActualPath;
                    tempPath = destPath + "_$tmp" + Environment.TickCount;

                    Trace.WriteLine("[Impersonation]FileSvr Context-upload:" + WindowsIdentity.GetCurrent().Name + "," + sub[0]);
                    int lastSlash = tempPath.LastIndexOf('\\');
                    if (lastSlash != -1)
                    {
                        // The temp file's directory is created when missing. A path without '\\'
                        // skips this step.
                        FileSys.EnsureDirExist(tempPath.Substring(0, lastSlash));
                    }

                    SafeFileHandle handle = FileSys.CreateFile(FileSys.GetLongFileName(tempPath),
                        FileSys.EFileAccess.GenericRead | FileSys.EFileAccess.GenericWrite,
                        FileSys.EFileShare.Read | FileSys.EFileShare.Write | FileSys.EFileShare.Delete,
                        IntPtr.Zero,
                        FileSys.ECreationDisposition.CreateAlways,
                        FileSys.EFileAttributes.Normal,
                        IntPtr.Zero);

                    if (handle == null || handle.IsInvalid)
                    {

                        int TempError = Marshal.GetLastWin32Error();
                        Trace.WriteLine("[UploadFilebyTicket]failed to create temp file:" + tempPath + "," + TempError);
                        // Access denied while creating the temp file is reported as an expired
                        // token, and any other error as a temp-file failure.
                        if (TempError == FileSys.ERROR_ACCESS_DENIED)
                        {
                            return FAILED_REASON.FAILED_ACCESSTOKEN_EXPIRED;
                        }
                        return FAILED_REASON.FAILED_CREATE_TEMP_FILE;
                    }

                    using (FileStream tmfs = new FileStream(handle, FileAccess.Write))
                    {
                        Stream OutputStream = tmfs;

                        // Data is copied in pieces of up to 1 MiB, with a flush after every write.
                        long BufSize = 1024 * 1024;
                        byte[] buf = new byte[BufSize];

                        long TotalLength = 0;

                        // A source that ends early throws, so the temp file is deleted and a
                        // truncated file is never committed.
                        while (TotalLength < Size)
                        {
                            long nInLength = Size - TotalLength;
                            int n = 0;

                            if (nInLength > BufSize)
                                nInLength = BufSize;

                            n = fs.Read(buf, 0, (int)nInLength);
                            if (n > 0)
                            {
                                OutputStream.Write(buf, 0, n);
                                OutputStream.Flush();
                                TotalLength += n;

                                Trace.WriteLine("UploadFilebyTicket : Write:" + sub[0] + "," + TotalLength + " of " + Size);

                                gsub.ProgressSize += n;
                            }
                            else throw new Exception("Connection lost");
                        }

                        tmfs.Close();
                    }
 
                    Trace.WriteLine("UploadFilebyTicket : Write: done" + sub[0]);

                    {
                        Trace.WriteLine("UploadFilebyTicket : done with av:" + sub[0]);

                        // Run on the finished temp file before it is committed.
                        FileSys.ResetCreateTime(tempPath);

                        Trace.WriteLine("UploadFilebyTicket : Commit:" + sub[0]);

                        // Without a lock id the temp file replaces the destination directly. With
                        // one, the rename goes through the namespace server of the current node.
                        if (string.IsNullOrEmpty(lockid))
                        {
                            Trace.WriteLine("[UploadFilebyTicketWithOffset]Commit, nolock id:" + sub[0]);


                            if (FileSys.MoveOrReplaceFileEx(tempPath, destPath))
                            {
                                Trace.WriteLine("UploadFilebyTicket : success" + sub[0]);
                                return FAILED_REASON.SUCCESS;
                            }
                        }
                        else
                        {
                            Trace.WriteLine("[UploadFilebyTicketWithOffset]Commit, has lock id:" + sub[0] + "," + lockid);

                            WcfClientLibStorage sc = new WcfClientLibStorage();
                            sc.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;

                            Result myresRename = sc.Storage_RenameFileWithLockId(sub[1], sub[2], sub[0], lockid, tempPath);
                            if (myresRename != null && myresRename.Success)
                            {
                                Trace.WriteLine("UploadFilebyTicket : with lock id :success" + sub[0]);
                                return FAILED_REASON.SUCCESS;
                            }
                            else
                            {
                                if (myresRename == null)
                                    Trace.WriteLine("UploadFilebyTicket : with lock id :failed:" + sub[0]);
                                else Trace.WriteLine("UploadFilebyTicket : with lock id :failed:" + sub[0] + "," + myresRename.Reason);
                            }

                        }

                        // Reached only when the commit failed. The temp file is deleted, access
                        // denied maps to an expired token, and any other error reaches the final
                        // FAILED_STREAM_READ return.
                        int RenameError = Marshal.GetLastWin32Error();
                        Trace.WriteLine("UploadFilebyTicket : failed to Commit:" + sub[0] + "," + RenameError);

                        FileSys.DelFile(tempPath);

                        Trace.WriteLine("[UploadFilebyTicket]failed to commit:" + tempPath + "," + destPath + "," + RenameError);
                        if (RenameError == FileSys.ERROR_ACCESS_DENIED)
                            return FAILED_REASON.FAILED_ACCESSTOKEN_EXPIRED;
                    }


                }
            }
            catch (Exception exc)
            {
                //on fail for some unkown reason we need to remove the temp file .. some times file access controll is messed up...

                try
                {
                    // A new impersonation is opened because the one from the try block has already
                    // been disposed.
                    using (new Impersonation(sub[1], sub[2], sub[0]))
                    {
                        FileSys.DelFile(tempPath);
                    }
                }
                catch (Exception )
                {
                }


                Trace.WriteLine("[UploadFilebyTicket]FileSvr Context-upload:" + WindowsIdentity.GetCurrent().Name + "," + sub[0] + "," + exc.Message);

                // An exception message containing "Virus detected" is reported as a virus finding;
                // everything else counts as a stream failure.
                if (exc.Message.Contains("Virus detected"))
                    return FAILED_REASON.FAILED_AV_DETECT_VIRUS;

                return FAILED_REASON.FAILED_STREAM_READ;
            }

            Trace.WriteLine("UploadFilebyTicket : unkown" + sub[0]);

            return FAILED_REASON.FAILED_STREAM_READ;

        }

        /// <summary>
        /// Uploads the stream through a chunked upload session. Each chunk is read fully into its
        /// own buffer, sent with up to three attempts, and the session token from each reply is
        /// used for the next chunk. Example: 21 MiB with the default 8 MiB chunk goes out as 8, 8
        /// and 5 MiB at offsets 0, 8 and 16 MiB. Returns false on any session or chunk failure, and
        /// throws if the source ends early.
        /// </summary>
        public bool HandleCopyLargeFile(GladSubtask gt, string uri,
                DateTime SrcLastModify,
                Stream OrigStream,
                long FileSize)
        {

            // The session is opened with the total size, offset "0" and the source time in UTC "u"
            // format. A null m_StorageConfig is passed as is.
            ChunkUploadSessionResult cusessionres = UploadSessionMgr.BeginUploadSession(m_TenantAdminToken, uri,
                FileSize.ToString(), "0", SrcLastModify.ToUniversalTime().ToString("u"),
                m_StorageConfig ,
                m_CurrentTeamFolder.DomainId);
            if(cusessionres == null)
            {
                AddProcessAudit(SeedDataAuditType.error, gt.TaskName+" HandleCopyLargeFile, file:" + uri + ", failed to create upload session");
                return false;
            }
            if(cusessionres.Success == false)
            {
                AddProcessAudit(SeedDataAuditType.error, gt.TaskName+" HandleCopyLargeFile, file:" + uri + ", failed to create upload session:"+cusessionres.Reason);
                return false;
            }

            String ContextToken = cusessionres.SessionId;

            long ChunkSize = 8 * 1024 * 1024;
            // A positive chunk size from the server overrides the 8 MiB default.
            if (cusessionres.ChunkSize > 0)
                ChunkSize = cusessionres.ChunkSize;


            gt.TotalSize = FileSize;
            long TotalSizeToWrite = FileSize;
            long UploadedSize = 0;
            //read the same length from the source  stream
            while (TotalSizeToWrite != 0)
            {
                long MySize = TotalSizeToWrite;
                if (MySize > ChunkSize)
                    MySize = ChunkSize;

                Result UploadResult = null;

                byte[] TmpChunk = new byte[MySize];
                long PTR = 0;
                while (PTR != MySize)
                {

                    // Reads repeat until the chunk is full, because Read may return fewer bytes
                    // than asked for.
                    int count = OrigStream.Read(TmpChunk, (int)PTR, (int)(MySize - PTR));
                    if (count == 0)
                    {
                        throw new Exception("Connection lost");
                    }


                    PTR += count;
                }


                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(TmpChunk))
                {
                    // A chunk is tried up to three times. The MemoryStream is rewound before each
                    // attempt, so every retry sends the whole chunk.
                    for (int i = 0; i < 3; i++)
                    {
                        ms.Position = 0;

                        UploadResult = UploadSessionMgr.UploadChunk(ContextToken, ms, UploadedSize, MySize, m_StorageConfig, m_CurrentTeamFolder.DomainId, null);



                        if (UploadResult != null && UploadResult.Success)
                            break;
                    }
                }

                // Null here means the last of the attempts returned nothing.
                if (UploadResult == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, gt.TaskName+" HandleCopyLargeFile, file:" + uri + ", failed to upload chunk:" + UploadedSize+","+MySize);
                    return false;

                }

                if (UploadResult.Success == false)
                {

                    AddProcessAudit(SeedDataAuditType.error, gt.TaskName+" HandleCopyLargeFile, file:" + uri + ", failed to upload chunk:" + UploadedSize + "," + MySize + ","+UploadResult.Reason);
                    
                    return false;
                }



                // Each chunk's reply carries the token for the next chunk and, after the last
                // chunk, for the commit.
                ContextToken = UploadResult.Context;


                TotalSizeToWrite = TotalSizeToWrite - MySize;
                UploadedSize += MySize;
                gt.ProgressSize += MySize;
            }


            // Commits the upload with the last token received.
            Result MyResult = UploadSessionMgr.EndUploadSession(ContextToken, m_StorageConfig, m_CurrentTeamFolder.DomainId);
            if (MyResult.Success == false)
            {
                AddProcessAudit(SeedDataAuditType.error, gt.TaskName+" HandleCopyLargeFile, file:" + uri + ", failed to commit:" + MyResult.Reason);
                return false;
            }


            return true;
        }

        #endregion
           

    }






    
}
