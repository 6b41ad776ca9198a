// Namespace service stand-in: what the client core asks for once it is signed in (009 NamespaceAPI, NamespaceAPIBase
// and BackupClientAPI): the device's change poll over the library's file change log, and device backup sessions on the
// backup server of the library's backup code (GladBackupMgr: the backup tenant's depot of the device) with the
// snapshots of the storage that holds them.
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using user;

namespace NamespaceService
{
    public partial class NSService
    {
        /// <summary>
        /// The device's poll: the quota of its user and the changes of the user's files that other hosts made after
        /// the device's last change (x-glad_lastchange, the ticks of the last change it has seen). The device's report
        /// time and its sync status (x-glad-syncstatus) go to the device table.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "xapollstatus", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [WrappedRequest]
        public SysPollResult XAPollSysStatus()
        {
            SysPollResult ret = new SysPollResult();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            string host = Hdr("x-glad-hostid") ?? "";
            long last;
            // the header's underscore reaches the application as a hyphen behind FastCGI
            long.TryParse(Hdr("x-glad_lastchange") ?? Hdr("x-glad-lastchange"), out last);
            if (GladDBDevices.GetDevice(host) != null)
            {
                GladDBDevices.UpdateDeviceEntryReportTime(host);
                string status = Hdr("x-glad-syncstatus");
                if (!string.IsNullOrEmpty(status))
                    GladDBDevices.UpdateDeviceEntrySyncStatus(host, status);
            }
            QuotaResult q = FenlaLix.GetUserQuota(su.UserGuid);
            if (q != null && q.Success)
            {
                ret.Quota = q.Quota;
                ret.Used = q.Used;
            }
            ret.FileChanges = GladReadOnlyLogginDB.GetChanges(su.DomainId, su.UserGuid, host, last);
            if (ret.FileChanges == null)
                return Fail(ret, FAILED_REASON.INTERNAL_ERROR.ToString());
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// A backup session of a backup set (SetId) of the caller's device: the backup server (GladBackupMgr.BackupAP),
        /// a token of the backup tenant there and the set's folder in the device's depot (tenant/device, made here).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "xacreatedevicebackupsession", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [WrappedRequest]
        public BackupSessionResult XACreateDeviceBackupSession(string InstanceId, string SetId, string SetName)
        {
            BackupSessionResult ret = new BackupSessionResult();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            GladDBDeviceNode dev = string.IsNullOrEmpty(InstanceId) ? null : GladDBDevices.GetDevice(InstanceId);
            if (dev == null || ParseGuid(InstanceId) == Guid.Empty || string.IsNullOrEmpty(SetId))
                return Fail(ret, FAILED_REASON.NOT_FOUND.ToString());
            if (ParseGuid(dev.UserId) != su.UserGuid)
                return Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());
            Result token = GladBackupMgr.AcquireTenantBackupToken(su.DomainId);
            if (!token.Success)
                return Fail(ret, token.Reason);
            Result depot = GladBackupMgr.CreateBackupDepot(su.DomainId, ParseGuid(InstanceId), dev.HostName);
            if (depot == null || !depot.Success)
                return Fail(ret, depot == null ? FAILED_REASON.INTERNAL_ERROR.ToString() : depot.Reason);
            ret.BackupSvrAP = GladBackupMgr.BackupAP;
            ret.Token = token.Context;
            ret.TargetRoot = depot.Context + "/" + SetId;
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// A snapshot of the storage that holds RootPath (its worker's snapshots).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "createsnapshot", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [WrappedRequest]
        public Result CreateSnapshot(string RootPath, string SnapshotName)
        {
            Result ret = new Result();
            NSTarget t = CallerTarget(RootPath, ret);
            return t == null ? ret : t.Client.Storage_WokerCreateSnapshot(SnapshotName);
        }

        /// <summary>
        /// The snapshots of the storage that holds RootPath in which RootPath exists.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "enumsnapshots", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [WrappedRequest]
        public EnumSnapshotResult EnumSnapshots(string RootPath)
        {
            EnumSnapshotResult ret = new EnumSnapshotResult();
            NSTarget t = CallerTarget(RootPath, ret);
            if (t == null)
                return ret;
            t.Client.x_glad_uploadpara = t.Path;
            return t.Client.Storage_WokerEnumsnapshots();
        }

        /// <summary>
        /// A device's attached folder (the node's local storage, localstor): the server keeps its files in the owner's
        /// home storage, in the folder of its name, so the namespace resolves it as a folder of the home storage.
        /// </summary>
        static bool IsLocalStorage(VelteZoDescriptor d)
        {
            return string.Compare((d.Guid ?? "").Trim('{', '}'), "5F2D946D-EBE5-45ee-8F6E-EC37E9CDFEB5", true) == 0;
        }

        static Result MkLocalStorageFolder(SingleUser su, string Name)
        {
            Result ret = new Result();
            NSTarget t = Resolve(su, Name, ret);
            if (t == null)
                return ret;
            ret = t.Client.Worker.MkDir(t.Path);
            if (ret != null && !ret.Success && ret.Reason == FAILED_REASON.OBJ_EXIST.ToString())
                ret.Success = true;
            return ret;
        }

        /// <summary>
        /// The storage node's report of an upload it finished (the upload session asks for it, NeedsReport): the
        /// change goes to the file change log.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "firechangenotification", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [WrappedRequest]
        public Result FireChangeNotification(string OpType, string Target, string Desc)
        {
            Result ret = new Result();
            if (CallerUser(ret) == null)
                return ret;
            if (string.IsNullOrEmpty(OpType) || string.IsNullOrEmpty(Target))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            ret.Success = true;
            return Logged(ret, OpType, Target, Desc ?? "");
        }

        /// <summary>
        /// A file operation of the namespace that succeeded goes to the file change log of the signed-in user, with
        /// the host that asked for it (x-glad-hostid): the other devices of the user read it in their poll.
        /// </summary>
        static T Logged<T>(T r, string Action, string Path, string Trace) where T : Result
        {
            if (r == null || !r.Success || string.IsNullOrEmpty(Token) || !AccessTokenMgr.IsValidTicketToken(Token))
                return r;
            LoginResult lr = FenlaLix.GetUserById(AccessTicket.GetUserGuidByIdentityTicket(Token).Guid);
            if (lr == null || lr.User == null)
                return r;
            string path = "/" + (Path ?? "").Replace('\\', '/').Trim('/');
            GladDBFileChangeLog.AddChangeLogEntry(lr.User.DomainId.ToString(), lr.User.Email, lr.User.UserGuid.ToString(), Action, path,
                lr.User.UserGuid.ToString(), path, Trace, Hdr("x-glad-fip") ?? "", Hdr("x-glad-hostid") ?? "");
            return r;
        }

        /// <summary>
        /// An upload session whose storage node reports the finished upload (firechangenotification).
        /// </summary>
        static UploadResult Reported(UploadResult r)
        {
            if (r != null && r.Success)
                r.NeedsReport = true;
            return r;
        }

        static string NameOf(string Path)
        {
            string p = (Path ?? "").Replace('\\', '/').TrimEnd('/');
            return p.Substring(p.LastIndexOf('/') + 1);
        }

        static string RenamedPath(string Path, string Name)
        {
            string p = (Path ?? "").Replace('\\', '/').TrimEnd('/');
            return p.Substring(0, p.LastIndexOf('/') + 1) + Name;
        }
    }
}
