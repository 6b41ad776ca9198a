// Namespace service stand-in: what the storage node tells and asks the namespace about files and configuration changes
// (029 WcfClientLibStorage, called by StorageUploadHelper.OnFileUploaded and the upload sessions' OnFileUploaded, and by
// GladConfigChangeNotificationMgr on a node that is not the namespace): the size change booked on the uploader's quota,
// the file's last-modified time set on its storage, the change recorded in the file change log, and the change numbers
// kept in the score board table (with their change log entries, which the recent list reads); and the storage client's
// XML file move that WebDAV's MOVE sends.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using user;

namespace NamespaceService
{
    public partial class NSService
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "reportchange", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [WrappedRequest]
        public Result ReportChange(string AddOrDelete, string path, string OldSize, string NewSize)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            long oldSize, newSize;
            long.TryParse(OldSize, out oldSize);
            long.TryParse(NewSize, out newSize);
            GladCloudDomain.ReportChange(su.UserGuid, su.DomainId, IsTrue(AddOrDelete), path, oldSize, newSize);
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// Sets the file's last-modified time on its storage (the worker's SetLastModified); LastModified is any form
        /// DateTime reads, a universal time ("u") or the client's x-glad-lastdate.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "setlastmodified", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [WrappedRequest]
        public Result SetLastModified(string Path, string LastModified)
        {
            Result ret = new Result();
            DateTime d;
            NSTarget t = CallerTarget(Path, ret);
            if (t == null)
                return ret;
            if (!DateTime.TryParse(LastModified, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out d))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            return t.Client.Storage_SetLastModified(t.Path, DateTime.SpecifyKind(d, DateTimeKind.Utc));
        }

        /// <summary>
        /// Records a change of the caller's file (OpType such as updatefile, Target its path, Desc its size) in the file
        /// change log, with the client's address and host.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "firechangenotification", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [WrappedRequest]
        public Result FireChangeNotification(string OpType, string Target, string Desc)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            if (string.IsNullOrEmpty(OpType) || string.IsNullOrEmpty(Target))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            string path = "/" + Target.Replace('\\', '/').Trim('/');
            string id = su.UserGuid.ToString();
            ret.Success = GladDBFileChangeLog.AddChangeLogEntry(su.DomainId.ToString(), su.Email, id, OpType, path, id, path, Desc ?? "",
                (Hdr("X-Forwarded-For") ?? "").Split(',')[0].Trim(), Hdr("x-glad-hostid") ?? "");
            if (!ret.Success)
                ret.Reason = FAILED_REASON.UNKNOWN_REASON.ToString();
            return ret;
        }

        /// <summary>
        /// WcfClientLibStorage.Storage_MoveFile (WebDAV's MOVE to another folder): the file to the path in x-glad-newname,
        /// copied when x-glad-copyonly is true.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "xmlmovefile", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [WrappedRequest]
        public Result XMLMoveFile(string File)
        {
            return MoveAt(File, false);
        }

        // Change numbers (GladCloudDomain.GetTeamConfigureChangeNo on the nodes): the score board's number of the id,
        // a new one when it has none yet.

        static long NewChangeNumber(Guid Id)
        {
            long no = DateTime.Now.Ticks;
            GladDBScoreBoard.Set(Id, no);
            Guid domain = GladConfigChangeNotificationMgr.NotificationDomain;
            GladDBFileChangeLog.AddChangeLogEntry(domain.ToString(), "NameSpace", domain.ToString(), FileSysOperationType.ScoreBoardPayload.ToString(),
                Id.ToString(), domain.ToString(), Id.ToString(), no.ToString(), "", System.Net.Dns.GetHostName().ToLower());
            return no;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "getchangenumber", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [WrappedRequest]
        public Result GetChangeNumber(string Id)
        {
            Result ret = new Result();
            Count();
            Guid id = ParseGuid(Id);
            if (id == Guid.Empty)
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            long no = GladDBScoreBoard.Get(id);
            ret.Context = "" + (no != 0 ? no : NewChangeNumber(id));
            ret.Success = true;
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "setchangenumber", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [WrappedRequest]
        public Result SetChangeNumber(string Id)
        {
            Result ret = new Result();
            Count();
            Guid id = ParseGuid(Id);
            if (id == Guid.Empty)
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            ret.Context = "" + NewChangeNumber(id);
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// The change numbers set after LastTime (UTC ticks), from their change log entries.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "getrecentchangenumber", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        [WrappedRequest]
        public ChangeNotificationResult GetRecentChangeNumber(string LastTime)
        {
            ChangeNotificationResult ret = new ChangeNotificationResult();
            Count();
            long ticks;
            if (!long.TryParse(LastTime, out ticks) || ticks < 0 || ticks > DateTime.MaxValue.Ticks)
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            DateTime since = new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();
            List<FenraTra> changes = GladReadOnlyLogginDB.GetConfigChanges(GladConfigChangeNotificationMgr.NotificationDomain, since, "");
            if (changes == null)
                return Fail(ret, FAILED_REASON.UNKNOWN_REASON.ToString());
            ret.Changes = new List<ChangeNotificationItem>();
            foreach (FenraTra c in changes)
            {
                Guid id = ParseGuid((c.FileName ?? "").Trim());
                long no;
                if (id == Guid.Empty || !long.TryParse(c.Trace, out no))
                    continue;
                ChangeNotificationItem item = new ChangeNotificationItem();
                item.Id = id;
                item.ChangeNo = no;
                item.LastChangeTime = new DateTime(c.ChangeId);
                ret.Changes.Add(item);
            }
            ret.Success = true;
            return ret;
        }
    }
}
