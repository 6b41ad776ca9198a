// Namespace service stand-in: what the client core asks for once it is signed in (009 NamespaceAPI, NamespaceAPIBase
// and BackupClientAPI): the device's change poll over the library's file change log, and device backup sessions on the
// backup server of the library's backup code (GladBackupMgr: the backup tenant's depot of the device) with the
// snapshots of the storage that holds them.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Web;
using System.Xml;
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
        public BackupSessionResult XACreateDeviceBackupSession(string InstanceId, string SetId, string SetName)
        {
            return CreateDeviceBackupSession(Token, InstanceId, SetId, SetName);
        }

        internal static BackupSessionResult CreateDeviceBackupSession(string Token, string InstanceId, string SetId, string SetName)
        {
            BackupSessionResult ret = new BackupSessionResult();
            SingleUser su = UserOfToken(Token, ret);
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
            ret = Existing(t, t.Client.Worker.MkDir(t.Path));
            if (ret != null && !ret.Success && ret.Reason == FAILED_REASON.OBJ_EXIST.ToString())
                ret.Success = true;
            return ret;
        }

        /// <summary>
        /// The client core's form of a folder that could not be made (xacreatefolder; DraviFen makes the missing
        /// parents on FFR_FILE_NOT_FOUND and takes FFR_ALREADY_EXISTS as done).
        /// </summary>
        static Result ClientFolderResult(string Folder, Result r)
        {
            if (r == null || r.Success)
                return r;
            if (r.Reason == FAILED_REASON.OBJ_EXIST.ToString())
            {
                r.Reason = FAILED_REASON.FFR_ALREADY_EXISTS.ToString();
                return r;
            }
            string path = "/" + (Folder ?? "").Replace('\\', '/').Trim('/');
            BasicFileInfo parent = path.LastIndexOf('/') <= 0 ? null : FileInfoAt(path.Substring(0, path.LastIndexOf('/')));
            if (parent != null && !(parent.Success && parent.FileExist))
                r.Reason = FAILED_REASON.FFR_FILE_NOT_FOUND.ToString();
            return r;
        }

        /// <summary>
        /// A folder that could not be made because it is there already answers OBJ_EXIST, as the namespace's callers
        /// (the backup code's depots and targets) expect.
        /// </summary>
        static Result Existing(NSTarget t, Result r)
        {
            if (r == null || r.Success)
                return r;
            BasicFileInfo bi = t.Client.Worker.GetBasicFileInfo(t.Path);
            if (bi != null && bi.Success && bi.FileExist)
                r.Reason = FAILED_REASON.OBJ_EXIST.ToString();
            return r;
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
                r.ReportSizeChange = r.NeedsReport = true;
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

        /// <summary>
        /// The device that signs in (x-glad-agent, the client core's "type;host;os;64bit&lt;version&gt;;instance id") goes
        /// to the device table, and the capability it tells (x-glad-devcap) to its DeviceCap setting.
        /// </summary>
        static LoginResult DeviceSignIn(LoginResult lr)
        {
            string agent = Hdr("x-glad-agent");
            if (lr == null || !lr.Success || lr.User == null || string.IsNullOrEmpty(agent))
                return lr;
            string[] parts = agent.Split(';');
            if (parts.Length < 5 || ParseGuid(parts[4]) == Guid.Empty)
                return lr;
            string ver = parts[3].StartsWith("64bit") ? parts[3].Substring(5) : parts[3];
            GladDBDevices.AddOrUpdateDeviceEntry(lr.User.DomainId.ToString(), lr.User.UserGuid.ToString(), lr.User.Email, parts[0], parts[1],
                parts[2], ver, parts[4], "online");
            string cap = Hdr("x-glad-devcap");
            if (!string.IsNullOrEmpty(cap))
                ClusterSettings.AddOrUpdateUserSetting(ParseGuid(parts[4]), "DeviceCap", cap, "device_info");
            return lr;
        }

        /// <summary>
        /// Asks a device to open its command channel (a "cmdchannel" change of its user, read in its poll).
        /// </summary>
        static void OpenCommandChannel(GladDBDeviceNode dev)
        {
            GladDBFileChangeLog.AddChangeLogEntry(dev.DomainId, dev.UserEmail, dev.UserId, FileSysOperationType.cmdchannel.ToString(),
                dev.InstanceId, dev.UserId, dev.InstanceId, "", "", Hdr("x-glad-hostid") ?? "");
        }
    }

    /// <summary>
    /// Serves the operations that wait for other requests of the namespace service in front of it: Mono's WCF serves
    /// one request of a service at a time, so a device command, which waits for the device's own requests
    /// (xanoderequest, xanoderesponse), a device backup session, whose depot the backup code makes through the
    /// backup server's namespace service (this one, by default), and the system scan, which asks this namespace for
    /// its nodeperf, could not go on. The reply has the service's form
    /// (&lt;Op&gt;Response/&lt;Op&gt;Result).
    /// </summary>
    public class NamespaceWaitingOpsModule : IHttpModule
    {
        const string ns = "http://tempuri.org/";

        public void Init(HttpApplication context)
        {
            context.BeginRequest += delegate (object sender, EventArgs e)
            {
                HttpApplication app = (HttpApplication)sender;
                string path = app.Request.Path.ToLower();
                if (app.Request.HttpMethod == "GET" && path.EndsWith("/namespace/n.svc/sysscan"))
                {
                    Reply(app, "SystemScan", NSService.ScanSystem());
                    return;
                }
                if (app.Request.HttpMethod != "POST" || !(path.EndsWith("/namespace/n.svc/devicecmd") || path.EndsWith("/namespace/n.svc/xacreatedevicebackupsession")))
                    return;
                // read as text: the callers declare the encoding of their string writer (utf-16) on UTF-8 bytes
                XmlDocument doc = new XmlDocument();
                using (StreamReader body = new StreamReader(app.Request.InputStream, Encoding.UTF8))
                    doc.LoadXml(body.ReadToEnd());
                Func<string, string> para = name =>
                {
                    XmlNode n = doc.DocumentElement == null ? null : doc.DocumentElement[name, ns];
                    return n == null ? null : n.InnerText;
                };
                string token = app.Request.Headers["x-glad-token"];
                Result ret;
                string op;
                if (path.EndsWith("/devicecmd"))
                {
                    op = "DeviceCmd";
                    ret = NSService.SendDeviceCmd(token, para("InstanceId"), para("Cmd"), para("Para"), app.Request.IsLocal);
                }
                else
                {
                    op = "XACreateDeviceBackupSession";
                    ret = NSService.CreateDeviceBackupSession(token, para("InstanceId"), para("SetId"), para("SetName"));
                }
                Reply(app, op, ret);
            };
        }

        static void Reply(HttpApplication app, string op, Result ret)
        {
            app.Response.ContentType = "application/xml; charset=utf-8";
            using (XmlWriter w = XmlWriter.Create(app.Response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                w.WriteStartElement(op + "Response", ns);
                new DataContractSerializer(ret.GetType(), op + "Result", ns).WriteObject(w, ret);
                w.WriteEndElement();
            }
            app.CompleteRequest();
        }

        public void Dispose()
        {
        }
    }
}
