// Namespace service stand-in: folders and files of the signed-in user (client core 009 ClientCoreSDK/NamespaceAPI, cmdlets
// 006 WcfClientLibGCE2, 029 WcfClientLibStorage and 004 WebDav pointed at the namespace). The namespace root is the
// user's home storage; a first path segment that names another storage of the user (its service_storage settings:
// attached storages) or a team folder the user may read goes to that one. Each storage is reached through
// WcfClientLibStorage and its worker (FileSysWorker for file-server storage), which hands out the storage node's upload
// and download URLs.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using user;
using VelteZo;

namespace NamespaceService
{
    public partial class NSService
    {
        /// <summary>
        /// A path of the namespace resolved to one storage of the user: its client (with its worker) and the path inside it.
        /// </summary>
        class NSTarget
        {
            public WcfClientLibStorage Client;
            public string Path;
            public bool IsRoot;
            public List<string> Others = new List<string>();
        }

        /// <summary>
        /// The request's object path: every caller sends it URL encoded in the x-glad-altpath header.
        /// </summary>
        static string ObjectPath()
        {
            string alt = Hdr("x-glad-altpath");
            return alt == null ? null : HttpUtility.UrlDecode(alt);
        }

        static string NewName()
        {
            string n = Hdr("x-glad-newname");
            return n == null ? null : HttpUtility.UrlDecode(n);
        }

        static bool CopyOnly()
        {
            return string.Compare(Hdr("x-glad-copyonly"), "true", true) == 0;
        }

        static NSTarget Resolve(SingleUser su, string path, Result ret)
        {
            path = (path ?? "").Replace('\\', '/').Trim('/');
            string first = path.Split('/')[0];
            string home = null, config = null, rest = path;
            NSTarget t = new NSTarget();

            // The user's own storages, then the team folders the user may read.
            List<KeyValuePair<string, string>> named = new List<KeyValuePair<string, string>>();
            List<NamedValue> stores = ClusterSettings.GetUserSettings(su.UserGuid, ClusterSettings.service_storage) ?? new List<NamedValue>();
            // An admin's storages are its tenant's (their home storage is the admin's when it has none of its own).
            if (su.IsAdmin)
                stores.AddRange((ClusterSettings.GetUserSettings(su.DomainId, ClusterSettings.service_storage) ?? new List<NamedValue>())
                    .FindAll(nv => nv.Name != Common.HomeStorageServiceString || !stores.Exists(s => s.Name == Common.HomeStorageServiceString)));
            if (stores != null)
            {
                foreach (NamedValue nv in stores)
                {
                    if (nv.Name == Common.HomeStorageServiceString)
                    {
                        home = nv.Value;
                        continue;
                    }
                    VelteZoDescriptor desc = new VelteZoDescriptor();
                    try
                    {
                        desc.fromXml(nv.Value);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (!desc.IsDeleted && !string.IsNullOrEmpty(desc.Name) && !IsLocalStorage(desc))
                        named.Add(new KeyValuePair<string, string>(desc.Name, nv.Value));
                }
            }
            foreach (KeyValuePair<Share, ShareACL> tf in TeamFoldersOf(su))
            {
                string xml = TeamFolderStorage(su.DomainId, tf.Key);
                if (xml != null)
                    named.Add(new KeyValuePair<string, string>(tf.Key.ShareName, xml));
            }
            foreach (KeyValuePair<string, string> n in named)
            {
                t.Others.Add(n.Key);
                if (config == null && first.Length > 0 && string.Compare(n.Key, first, true) == 0)
                {
                    config = n.Value;
                    rest = path.Substring(first.Length).TrimStart('/');
                }
            }
            if (config == null)
            {
                config = home;
                t.IsRoot = path.Length == 0;
            }
            if (config == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString();
                return null;
            }
            config = LinkedFolderConfig(config, home);

            t.Client = new WcfClientLibStorage(Token, config);
            t.Client.x_glad_userid = su.UserGuid.ToString();
            t.Client.x_glad_domainid = su.DomainId.ToString();
            t.Client.x_glad_useragent = Hdr("x-glad-useragent");
            t.Client.x_glad_dirfilter = Hdr("x-glad-dirfilter");
            t.Client.x_glad_uploadcap = Hdr("x-glad-uploadcap");
            t.Client.x_glad_srctime = Hdr("x-glad-srctime");
            t.Client.x_glad_uploadpara = Hdr("x-glad-uploadpara");
            t.Client.x_glad_size = Hdr("x-glad-size");
            // The tenant's home storage, in which a storage kept over another one (GITWorker) keeps its objects.
            t.Client.x_glad_homeconfig = ClusterSettings.GetSingleUserSetting(su.DomainId, Common.HomeStorageServiceString, ClusterSettings.service_storage);
            if (t.Client.Worker == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString();
                return null;
            }
            t.Path = rest;
            return t;
        }

        static NSTarget CallerTarget(string path, Result ret)
        {
            SingleUser su = CallerUser(ret);
            if (su == null)
                return null;
            return Resolve(su, path, ret);
        }

        static DirResult ListDir(string path, bool folderonly)
        {
            DirResult ret = new DirResult();
            NSTarget t = CallerTarget(path, ret);
            if (t == null)
                return ret;
            ret = t.Client.Worker.Dir(t.Path, folderonly, Hdr("key-marker") ?? "", Hdr("max-keys") ?? "");
            if (ret != null && ret.Success && t.IsRoot)
            {
                if (ret.Contents == null)
                    ret.Contents = new List<FileNode>();
                foreach (string name in t.Others)
                {
                    FileNode fn = new FileNode();
                    fn.Key = name;
                    fn.IsFolder = true;
                    fn.Attribute = FileNode.ATTR_MOUNT;
                    ret.Contents.Add(fn);
                }
            }
            if (ret != null)
                ret.Path = "/" + (path ?? "").Replace('\\', '/').Trim('/');
            return ret;
        }

        static Result MkDirAt(string path)
        {
            Result ret = new Result();
            NSTarget t = CallerTarget(path, ret);
            return t == null ? ret : Logged(Existing(t, t.Client.Worker.MkDir(t.Path)), "createdir", path, "");
        }

        static Result RmDirAt(string path)
        {
            Result ret = new Result();
            NSTarget t = CallerTarget(path, ret);
            if (t == null)
                return ret;
            if (t.Path.Length == 0)
                return Fail(ret, FAILED_REASON.CANT_DELETE_SYSTEM_FOLDER.ToString());
            return Logged(t.Client.Worker.RmDir(t.Path), "deletefolder", path, "");
        }

        static Result DeleteFileAt(string path)
        {
            Result ret = new Result();
            NSTarget t = CallerTarget(path, ret);
            return t == null ? ret : Logged(t.Client.Worker.DeleteFile(t.Path), "deletefile", path, "");
        }

        static Result RenameAt(string path, string name)
        {
            Result ret = new Result();
            NSTarget t = CallerTarget(path, ret);
            if (t == null)
                return ret;
            if (string.IsNullOrEmpty(name) || t.Path.Length == 0)
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            return Logged(t.Client.Worker.Rename(t.Path, name), "rename", RenamedPath(path, name), "^^" + NameOf(path));
        }

        /// <summary>
        /// Moves or copies a file or folder to the new path (x-glad-newname), within one storage of the user.
        /// </summary>
        static Result MoveAt(string path, bool folder)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            string newname = NewName();
            if (string.IsNullOrEmpty(newname))
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            NSTarget src = Resolve(su, path, ret);
            NSTarget dst = src == null ? null : Resolve(su, newname, ret);
            if (dst == null)
                return ret;
            if (src.Client.x_glad_storeconfig != dst.Client.x_glad_storeconfig)
                return Fail(ret, FAILED_REASON.OPERATION_NOT_ALLOWED.ToString());
            // The worker makes the parent of its target; a closing slash names the target folder itself.
            if (folder)
                return Logged(src.Client.Worker.MoveFolderFiles(src.Path, dst.Path + "/", CopyOnly()), CopyOnly() ? "copyfolderfiles" : "movefolderfiles", path, ":" + newname);
            if (CopyOnly())
                return Logged(src.Client.Worker.MoveFile(src.Path, dst.Path, true), "updatefile", newname, "");
            return Logged(src.Client.Worker.MoveFile(src.Path, dst.Path, false), "movefile", path, "/" + newname.Replace('\\', '/').Trim('/'));
        }

        static BasicFileInfo FileInfoAt(string path)
        {
            BasicFileInfo ret = new BasicFileInfo();
            NSTarget t = CallerTarget(path, ret);
            return t == null ? ret : t.Client.Worker.GetBasicFileInfo(t.Path);
        }

        static DownloadResult DownloadAt(string path)
        {
            DownloadResult ret = new DownloadResult();
            NSTarget t = CallerTarget(path, ret);
            return t == null ? ret : t.Client.Worker.CreateDownloadSession(t.Path);
        }

        static UploadResult UploadAt(string path, string useragent)
        {
            UploadResult ret = new UploadResult();
            NSTarget t = CallerTarget(path, ret);
            if (t == null)
                return ret;
            if (t.Path.Length == 0)
                return Fail(ret, FAILED_REASON.INVALID_PATH.ToString());
            // The storage node that carries the upload reports it (reportchange for the quota, firechangenotification).
            return Reported(t.Client.Worker.UploadFile(t.Path, useragent ?? Hdr("x-glad-useragent")));
        }

        static bool IsTrue(string s)
        {
            return string.Compare(s, "true", true) == 0;
        }

        // The client core's calls (XML bodies).

        [OperationContract]
        [WebInvoke(UriTemplate = "xadir", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public DirResult XADir(string path, string folderonly)
        {
            return ListDir(path, IsTrue(folderonly));
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xagetfileinfo", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public BasicFileInfo XAGetBasicFileInfo(string path)
        {
            return FileInfoAt(path);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xacreatefolder", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XACreateFolder(string Folder)
        {
            return ClientFolderResult(Folder, MkDirAt(Folder));
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xadeletefolder", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XADeleteFolder(string Folder)
        {
            return RmDirAt(Folder);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xadeletefile", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XADeleteFile(string FilePath)
        {
            return DeleteFileAt(FilePath);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xarename", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XARename(string FilePath, string Name)
        {
            return RenameAt(FilePath, Name);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xamovefile", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XAMoveFile(string File)
        {
            return MoveAt(File, false);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xamovefolderfiles", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XAMoveFolderFiles(string Folder)
        {
            return MoveAt(Folder, true);
        }

        /// <summary>
        /// An upload session: the storage's upload URL for the file (for file-server storage, the node's
        /// /storage/filesvr.up with a one-time ticket).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "xauploadfile", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public UploadResult XACreateFileUploadSession(string FilePath, string FileHash)
        {
            return UploadAt(FilePath, null);
        }

        // The storage contract's calls (WcfClientLibStorage, WebDav): the path in x-glad-altpath. Callers send dir, fileinfo
        // and session with and without a closing slash; Mono's UriTemplate matches both only with a trailing '*'.

        [OperationContract]
        [WebGet(UriTemplate = "dir*?f={folderonly}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public DirResult Dir(string folderonly)
        {
            return ListDir(ObjectPath(), IsTrue(folderonly));
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "dir*", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result MkDir()
        {
            return MkDirAt(ObjectPath());
        }

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "dir*", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result RmDir()
        {
            return RmDirAt(ObjectPath());
        }

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "file", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result DeleteFile()
        {
            return DeleteFileAt(ObjectPath());
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "rename?name={name}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result Rename(string name)
        {
            return RenameAt(ObjectPath(), NewName() ?? name);
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "movefile", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result MoveFile()
        {
            return MoveAt(ObjectPath(), false);
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "movefolderfiles", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result MoveFolderFiles()
        {
            return MoveAt(ObjectPath(), true);
        }

        [OperationContract]
        [WebGet(UriTemplate = "fileinfo*", BodyStyle = WebMessageBodyStyle.WrappedResponse, ResponseFormat = WebMessageFormat.Xml)]
        public BasicFileInfo GetBasicFileInfo()
        {
            return FileInfoAt(ObjectPath());
        }

        [OperationContract]
        [WebGet(UriTemplate = "session*", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Xml)]
        public DownloadResult CreateDownloadSession()
        {
            return DownloadAt(ObjectPath());
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "session*?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public UploadResult CreateUploadSession(string useragent)
        {
            return UploadAt(ObjectPath(), useragent);
        }

        // The cmdlets' calls (JSON replies; the path in x-glad-altpath).

        [OperationContract]
        [WebGet(UriTemplate = "jsondir?f={folderonly}", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        public DirResult JsonDir(string folderonly)
        {
            return ListDir(ObjectPath(), IsTrue(folderonly));
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "jsondir", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonMkDir()
        {
            return MkDirAt(ObjectPath());
        }

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "jsondir", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonRmDir()
        {
            return RmDirAt(ObjectPath());
        }

        [OperationContract]
        [WebInvoke(Method = "DELETE", UriTemplate = "jsonfile", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonDeleteFile()
        {
            return DeleteFileAt(ObjectPath());
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "jsonrename?name={name}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonRename(string name)
        {
            return RenameAt(ObjectPath(), NewName() ?? name);
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "jsonmove", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonMoveFile()
        {
            return MoveAt(ObjectPath(), false);
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "jsonmovefolderfiles", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonMoveFolderFiles()
        {
            return MoveAt(ObjectPath(), true);
        }

        [OperationContract]
        [WebGet(UriTemplate = "jsonsession", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public DownloadResult JsonCreateDownloadSession()
        {
            return DownloadAt(ObjectPath());
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "jsonsession?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public UploadResult JsonCreateUploadSession(string useragent)
        {
            return UploadAt(ObjectPath(), useragent);
        }

        /// <summary>
        /// The versions of a file (the worker's listing with the "$$verlist$$" filter: the current file and those
        /// kept under __vers__).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "getverlist", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public EnumFileVersionResult GetVersionList(string Path)
        {
            EnumFileVersionResult ret = new EnumFileVersionResult();
            NSTarget t = CallerTarget(Path, ret);
            if (t == null)
                return ret;
            t.Client.x_glad_dirfilter = "$$verlist$$";
            DirResult dr = t.Client.Worker.Dir(t.Path, false, "", "");
            if (dr == null || !dr.Success)
                return Fail(ret, dr == null ? FAILED_REASON.NOT_FOUND.ToString() : dr.Reason);
            ret.VersionList = new List<FileVersionNode>();
            foreach (FileNode fn in dr.Contents ?? new List<FileNode>())
            {
                FileVersionNode v = new FileVersionNode();
                v.Key = fn.Key;
                v.LastModified = fn.LastModified;
                v.ETag = fn.ETag;
                v.Size = fn.Size;
                v.Version = fn.Version;
                ret.VersionList.Add(v);
            }
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// Attaches a storage (Value, its descriptor) under Name to the caller (to the tenant for an admin), as the
        /// linked-folder manager reads them.
        /// </summary>
        static Result AddStorage(string Name, string Value)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            if (string.IsNullOrEmpty(Name) || string.IsNullOrEmpty(Value) || Name == Common.HomeStorageServiceString)
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            VelteZoDescriptor d = new VelteZoDescriptor();
            try
            {
                d.fromXml(Value);
            }
            catch (Exception)
            {
                return Fail(ret, FAILED_REASON.STORAGE_INFO.ToString());
            }
            ret.Success = ClusterSettings.AddOrUpdateUserSetting(su.IsAdmin ? su.DomainId : su.UserGuid, Name, Value, ClusterSettings.service_storage);
            if (ret.Success && IsLocalStorage(d))
                ret = MkLocalStorageFolder(su, Name);
            return ret;
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xaaddstorage", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XAAddStorage(string Name, string Value)
        {
            return AddStorage(Name, Value);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xmladdstorage", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XMLAddStorage(string Name, string Value)
        {
            return AddStorage(Name, Value);
        }

        [OperationContract]
        [WebInvoke(UriTemplate = "xaremovestorage", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result XARemoveStorage(string Name)
        {
            Result ret = new Result();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            if (string.IsNullOrEmpty(Name) || Name == Common.HomeStorageServiceString)
                return Fail(ret, FAILED_REASON.INFO_NULL.ToString());
            ret.Success = ClusterSettings.DeleteUserSetting(su.IsAdmin ? su.DomainId : su.UserGuid, Name, ClusterSettings.service_storage);
            return ret;
        }

        /// <summary>
        /// The folders attached on or linked to the device (HostId) of the caller (GladLinkedFolderManager).
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "xagetattachedfolders", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public AttachedFoldersResult XAGetAttachedFoldersforHost(string HostId)
        {
            AttachedFoldersResult ret = new AttachedFoldersResult();
            SingleUser su = CallerUser(ret);
            if (su == null)
                return ret;
            GladDBDeviceNode dev = string.IsNullOrEmpty(HostId) ? null : GladDBDevices.GetDevice(HostId);
            if (dev == null)
                return Fail(ret, FAILED_REASON.NOT_FOUND.ToString());
            if (ParseGuid(dev.UserId) != su.UserGuid)
                return Fail(ret, FAILED_REASON.ACCESS_DENIED.ToString());
            ret.AttachedFolders = GladLinkedFolderManager.GetLinkedFoldersForDevice(HostId);
            ret.Success = true;
            return ret;
        }
    }
}
