// Namespace service stand-in: what the storage node tells and asks the namespace about files and configuration changes
// (029 WcfClientLibStorage, called by StorageUploadHelper.OnFileUploaded and the upload sessions' OnFileUploaded, and by
// GladConfigChangeNotificationMgr on a node that is not the namespace): the size change booked on the uploader's quota,
// the file's last-modified time set on its storage and the change recorded in the file change log, after an upload to a
// GIT storage is committed to its tree (the change numbers are NSService.Changes.cs); and the storage client's XML file move that WebDAV's MOVE sends.
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using user;

namespace NamespaceService
{
    public partial class NSService
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "reportchange", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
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
        public Result FireChangeNotification(string OpType, string Target, string Desc)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            if (string.IsNullOrEmpty(OpType) || string.IsNullOrEmpty(Target))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            // An upload to a GIT storage names its object and content hash (x-glad-git): the file is committed to its tree.
            if (!string.IsNullOrEmpty(Hdr("x-glad-git")))
            {
                NSTarget t = Resolve(su, Target, ret);
                if (t == null)
                    return ret;
                t.Client.x_glad_git = Hdr("x-glad-git");
                Result commit = t.Client.Storage_CommitGITUpload(t.Path);
                if (!commit.Success)
                    return commit;
            }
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
        public Result XMLMoveFile(string File)
        {
            return MoveAt(File, false);
        }
    }
}
