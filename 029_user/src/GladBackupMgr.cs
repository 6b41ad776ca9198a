using System;
using System.Collections.Generic;
using System.Diagnostics;
using VelteZo;

namespace user
{
    /// <summary>
    /// Cluster backup: the registered targets, the global run state and the backup server side
    /// (tenant token, depots, device snapshots). Targets are rows of xaf_BackgroundTask with the
    /// task name "BackupTarget" (TaskDesc = target type, TaskPara2 = profile id, TaskPara3 = domain
    /// id) and a status the background task processor leaves alone, so their progress is kept as
    /// for other tasks. Backups go to the default backup tenant (DevBackupDefaultTenantEmail) on the
    /// backup access point, by default this cluster.
    /// </summary>
    public class GladBackupMgr
    {
        public const string TargetTaskName = "BackupTarget";
        public const string TargetTaskStatus = "backup";

        /// <summary>
        /// Team folder that holds device backups, DevBackupRootName/userid/hostname; a user sees
        /// his own part under DevBackupUserRootName.
        /// </summary>
        public const string DevBackupRootName = "0F6C3D4E-8B0A-4C87-9E3B-6A5D2F1B7C90";
        public const string DevBackupUserRootName = "5B2E9A71-3C4D-4F08-A6E1-D7C8B9F0A213";
        public const string DevBackupDefaultTenantEmail = "devicebackup@backup.local";

        public static string BackupAP
        {
            get
            {
                string ap = ClusterSettings.GetSingleSetting("BackupAP", "backup_settings");
                if (string.IsNullOrEmpty(ap))
                    return "http://localhost";
                return ap.TrimEnd('/');
            }
        }

        public static bool IsTaskPaused()
        {
            return ClusterSettings.GetSingleSetting("BackupTaskStatus", "backup_settings") == GladBackupTaskStatus.paused.ToString();
        }

        public static void SetBackupTaskStatus(GladBackupTaskStatus Status)
        {
            ClusterSettings.AddOrUpdateSetting("BackupTaskStatus", Status.ToString(), "backup_settings");
        }

        /// <summary>
        /// All registered targets, device targets only when IncludeDevices; null when they cannot
        /// be read. A target whose source is gone is left out.
        /// </summary>
        public static List<GladBackupTarget> LoadBackupTargetsEx(bool IncludeDevices)
        {
            List<GladBackgroundTask> tasks = BackgroudTaskMgr.LoadBackgroundTasks();
            if (tasks == null)
                return null;

            List<GladBackupTarget> targets = new List<GladBackupTarget>();
            foreach (GladBackgroundTask t in tasks)
            {
                if (t.TaskName != TargetTaskName)
                    continue;
                if (!IncludeDevices && t.TaskDesc == GladBackupTargetType.device.ToString())
                    continue;
                GladBackupTarget gt = CreateTarget(t);
                if (gt != null)
                    targets.Add(gt);
            }
            return targets;
        }

        public static GladBackupTarget GetBackupTraget(Guid TargetId)
        {
            List<GladBackgroundTask> tasks = BackgroudTaskMgr.LoadBackgroundTasks();
            if (tasks == null)
                return null;
            foreach (GladBackgroundTask t in tasks)
            {
                if (t.TaskName == TargetTaskName && string.Compare(t.TaskId, TargetId.ToString(), true) == 0)
                    return CreateTarget(t);
            }
            return null;
        }

        static GladBackupTarget CreateTarget(GladBackgroundTask t)
        {
            try
            {
                if (t.TaskDesc == GladBackupTargetType.device.ToString())
                    return new GladDeviceBackupTarget(new Guid(t.TaskId), t.TaskPara2);
                return new GladBackupTeamFolderTarget(new Guid(t.TaskId));
            }
            catch (Exception e)
            {
                Trace.WriteLine("[Backup]failed to load target:" + t.TaskId + "," + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Registers a team folder for backup and creates its depot on the backup server.
        /// </summary>
        public static Result StartBackup(Guid TeamFolderId)
        {
            Result ret = new Result();
            Share s = GladTeamFolderMgr.GetTeamFolder(TeamFolderId);
            if (s == null)
            {
                ret.Reason = "Team folder not found";
                return ret;
            }

            if (GetBackupTraget(TeamFolderId) == null)
            {
                GladBackgroundTask t = new GladBackgroundTask();
                t.TaskId = TeamFolderId.ToString();
                t.TaskName = TargetTaskName;
                t.TaskDesc = GladBackupTargetType.teamfolder.ToString();
                t.TaskStatus = TargetTaskStatus;
                t.TaskPara3 = s.DomainId.ToString();
                BackgroudTaskMgr.AddTask(t);
            }

            return CreateBackupDepot(s.DomainId, TeamFolderId, s.ShareName);
        }

        /// <summary>
        /// Drops every backup target of the tenant with its state.
        /// </summary>
        public static void DeleteTeamBackups(GladTeam gt)
        {
            List<GladBackgroundTask> tasks = BackgroudTaskMgr.LoadBackgroundTasks();
            if (tasks == null)
                return;
            foreach (GladBackgroundTask t in tasks)
            {
                if (t.TaskName != TargetTaskName || string.Compare(t.TaskPara3, gt.DomainId.ToString(), true) != 0)
                    continue;
                BackgroudTaskMgr.DeleteBackgroundTask(t.TaskId);
                List<NamedValue> settings = ClusterSettings.GetUserSettings(new Guid(t.TaskId), GladBackupTarget.SettingTag);
                if (settings == null)
                    continue;
                foreach (NamedValue nv in settings)
                    ClusterSettings.DeleteUserSetting(new Guid(t.TaskId), nv.Name, GladBackupTarget.SettingTag);
            }
        }

        /// <summary>
        /// A token of the backup tenant's admin on the backup server (Context). The backup tenant
        /// must be known to this cluster.
        /// </summary>
        public static Result AcquireTenantBackupToken(Guid DomainId)
        {
            Result ret = new Result();
            DBUser admin = UserTable.GetUserByEmail(DevBackupDefaultTenantEmail);
            if (admin != null)
                ret.Context = AccessTicket.GetIdentityTicket(0, admin.UserGuid);
            ret.Success = !string.IsNullOrEmpty(ret.Context);
            if (!ret.Success)
                ret.Reason = FAILED_REASON.FAILED_GET_TENANT_TOKEN.ToString();
            return ret;
        }

        /// <summary>
        /// The depot of a target on the backup server: the folder TenantId/TargetId.
        /// </summary>
        public static Result GetBackupDepotName(Guid DomainId, Guid TargetId)
        {
            Result ret = new Result();
            ret.Context = DomainId.ToString() + "/" + TargetId.ToString();
            ret.Success = true;
            return ret;
        }

        public static Result CreateBackupDepot(Guid DomainId, Guid TargetId, string Name)
        {
            WcfClientLibStorage client = GetBackupServerClient(DomainId);
            if (client == null)
            {
                Result ret = new Result();
                ret.Reason = FAILED_REASON.FAILED_GET_TENANT_TOKEN.ToString();
                return ret;
            }

            string depot = GetBackupDepotName(DomainId, TargetId).Context;
            client.Storage_MkDir(DomainId.ToString());
            Result r = client.Storage_MkDir(depot);
            if (r == null || !(r.Success || r.Reason == FAILED_REASON.OBJ_EXIST.ToString()))
                return r;

            ClusterSettings.AddOrUpdateUserSetting(TargetId, "DepotName", depot, GladBackupTarget.SettingTag);
            ClusterSettings.AddOrUpdateUserSetting(TargetId, "DepotDisplayName", Name, GladBackupTarget.SettingTag);
            ClusterSettings.AddOrUpdateUserSetting(TargetId, "DepotDomainId", DomainId.ToString(), GladBackupTarget.SettingTag);
            Result ok = new Result();
            ok.Success = true;
            ok.Context = depot;
            return ok;
        }

        public static EnumSnapshotResult EnumDeviceSnapshots(string InstanceId)
        {
            string depot;
            WcfClientLibStorage client = GetDepotClient(InstanceId, out depot);
            if (client == null)
            {
                EnumSnapshotResult ret = new EnumSnapshotResult();
                ret.Reason = "Failed to connect to backup server";
                return ret;
            }
            return client.Storage_EnumSnapshots(depot);
        }

        public static Result DeleteDeviceSnapshot(string InstanceId, string SnapshotId)
        {
            string depot;
            WcfClientLibStorage client = GetDepotClient(InstanceId, out depot);
            if (client == null)
            {
                Result ret = new Result();
                ret.Reason = "Failed to connect to backup server";
                return ret;
            }
            return client.Storage_DeleteSnapshot(depot, SnapshotId);
        }

        static WcfClientLibStorage GetDepotClient(string TargetId, out string Depot)
        {
            Guid id = new Guid(TargetId);
            Depot = ClusterSettings.GetSingleUserSetting(id, "DepotName", GladBackupTarget.SettingTag);
            string domain = ClusterSettings.GetSingleUserSetting(id, "DepotDomainId", GladBackupTarget.SettingTag);
            if (string.IsNullOrEmpty(Depot) || string.IsNullOrEmpty(domain))
                return null;
            return GetBackupServerClient(new Guid(domain));
        }

        static WcfClientLibStorage GetBackupServerClient(Guid DomainId)
        {
            Result rt = AcquireTenantBackupToken(DomainId);
            if (rt == null || !rt.Success)
                return null;
            WcfClientLibStorage client = new WcfClientLibStorage();
            client.UserEndPoint = BackupAP + "/namespace/n.svc/";
            client.x_glad_token = rt.Context;
            return client;
        }
    }
}
