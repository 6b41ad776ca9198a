/*
 * Serves a per-call WCF REST interface that maps URI templates onto one static FileSysWorker. Most
 * storage operations come in an XML and a JSON form that forward to the same worker method and
 * differ only in template and serialization. Request headers supply paging markers, replacement
 * names, copy flags and tokens. SignupService checks a system token and fetches user metadata
 * through UserMgmtLib. It then builds a VelteZoDescriptor, either from credentials the caller
 * supplies or from configured settings with a fresh GUID folder, and returns its XML. A static
 * initializer raises the process-wide connection limit before any operation runs.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.IO;
using System.Web;

using user;




using VelteZo;

namespace VelteZo
{
    /// <summary>
    /// A new instance serves each request, and concurrency is Multiple. The static fields, chiefly
    /// m_Worker, are therefore the only state shared across requests, and concurrent requests use
    /// them at the same time.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class VelteZoFileServer : IVelteZo, IStorageService
    {
        /// <summary>
        /// This static initializer runs SetConnectionLimit once, when the type is first used. The
        /// stored value is 1000 if the assignment succeeded, or 0 if it threw.
        /// </summary>
        static int CurrentConnectionLimit = SetConnectionLimit();

        static int SetConnectionLimit()
        {
            try
            {
                // ServicePointManager.DefaultConnectionLimit is process-wide and applies to
                // ServicePoint objects created after this point. Any exception is swallowed, so
                // the service still starts with the default limit.
                ServicePointManager.DefaultConnectionLimit = 1000;
                return ServicePointManager.DefaultConnectionLimit;
            }
            catch (Exception) { }

            return 0;
        }

        // this is just used to test deployment
        [WebGet(UriTemplate = "echo/{*value}?folder={folder}")]
        public string Echo(string value,bool folder)
        {
            // The wildcard keeps slashes, and the bool prints in .NET casing. For example,
            // echo/a/b?folder=true returns "You entered: a/b, True".
            return string.Format("You entered: {0}, {1}",value, folder);
        }

        [WebGet(UriTemplate = "helloworld")]
        public string HelloWorld()
        {
            string IPAddress = GetIPAddressString();
            string AbsoluteUri = WcfRequest.Current.Url.AbsoluteUri;

            return "Hello World @" + WcfRequest.Current.Url + " @  IVelteZo(File Server) @ " + IPAddress;
        }

        /// <summary>
        /// The address comes from WCF's RemoteEndpointMessageProperty when it is present, and
        /// otherwise from WcfRequest.Current.UserHostAddress. It reads OperationContext.Current, so
        /// it has to be called while an operation is running.
        /// </summary>
        public static string GetIPAddressString()
        {
            OperationContext context = OperationContext.Current;
            MessageProperties properties = context.IncomingMessageProperties;
            RemoteEndpointMessageProperty endpoint = properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            string ipAddress = endpoint != null ? endpoint.Address : WcfRequest.Current.UserHostAddress;

            return ipAddress;
        }

        /// <summary>
        /// This single worker is built with a null argument and shared by every operation on every
        /// request. Because instances are per call with Multiple concurrency, its methods can be
        /// entered by several requests at once.
        /// </summary>
        private static FileSysWorker m_Worker = new FileSysWorker(null);

        [WebGet(UriTemplate = "jsondir/{*path}?f={folderonly}", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        public DirResult JsonDir(string path, bool folderonly)
        {
            // The key-marker and max-keys headers are passed on as raw strings, null when absent.
            // FileSysWorker.Dir decides how to read and page them.
            string key_marker = WebOperationContext.Current.IncomingRequest.Headers["key-marker"];
            string max_keys = WebOperationContext.Current.IncomingRequest.Headers["max-keys"];
            return m_Worker.Dir(path,folderonly, key_marker, max_keys);
        }

        [WebGet(UriTemplate = "dir/{*path}?f={folderonly}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public DirResult Dir(string path, bool folderonly)
        {
            // This is the XML counterpart of JsonDir: the same headers and the same worker call,
            // with wrapped XML output.
            string key_marker = WebOperationContext.Current.IncomingRequest.Headers["key-marker"];
            string max_keys = WebOperationContext.Current.IncomingRequest.Headers["max-keys"];
            return m_Worker.Dir(path, folderonly, key_marker, max_keys); 
        }

        /// <summary>
        /// A PUT on the dir/ template creates a folder. A GET on it lists the folder and a DELETE
        /// removes it.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "dir/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result MkDir(string path)
        {
            return m_Worker.MkDir(path);
        }

        [WebInvoke(Method = "PUT", UriTemplate = "jsondir/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonMkDir(string path)
        {
            return m_Worker.MkDir(path);
        }

        [WebInvoke(Method = "DELETE", UriTemplate = "dir/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result RmDir(string path)
        {
           return m_Worker.RmDir(path);
        }

        [WebInvoke(Method = "DELETE", UriTemplate = "jsondir/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonRmDir(string path)
        {
            return m_Worker.RmDir(path);
        }

        [WebInvoke(Method = "DELETE", UriTemplate = "file/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result DeleteFile(string path)
        {
            return m_Worker.DeleteFile(path);
        }

        [WebInvoke(Method = "DELETE", UriTemplate = "jsonfile/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonDeleteFile(string path)
        {
            return m_Worker.DeleteFile(path);
        }

        [WebInvoke(Method = "PUT", UriTemplate = "jsonrename/{*path}?name={name}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonRename(string path, string name)
        {
            // A non-empty x-glad-newname header overrides the name query value after URL decoding.
            // For example, a header of "My%20File.txt" gives the name "My File.txt". If the header
            // is absent, the query value is used unchanged.
            string newname = WcfRequest.Current.Headers["x-glad-newname"];
            if (!string.IsNullOrEmpty(newname))
            {
                name = HttpUtility.UrlDecode(newname);
            }
            return m_Worker.Rename(path, name);
        }

        [WebInvoke(Method = "PUT", UriTemplate = "rename/{*path}?name={name}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result Rename(string path, string name)
        {
            // Applies the same header override as JsonRename before the XML response.
            string newname = WcfRequest.Current.Headers["x-glad-newname"];
            if (!string.IsNullOrEmpty(newname))
            {
                name = HttpUtility.UrlDecode(newname);
            }
            return m_Worker.Rename(path, name);
        }

        // Download
        [WebGet(UriTemplate = "session/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Xml)]
        public DownloadResult CreateDownloadSession(string path)
        {
            return m_Worker.CreateDownloadSession(path);
        }

        [WebGet(UriTemplate = "jsonsession/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public DownloadResult JsonCreateDownloadSession(string path)
        {
            return CreateDownloadSessionCommon(path);
        }

        /// <summary>
        /// Used only by the JSON download-session endpoint. It makes the same worker call that the
        /// XML endpoint makes directly.
        /// </summary>
        DownloadResult CreateDownloadSessionCommon(string path)
        {
            return m_Worker.CreateDownloadSession(path);
        }

        // Download
        [WebGet(UriTemplate = "file/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Xml)]
        public Stream DownloadFile(string path)
        {
            Result r = new Result();
            return null;
        }

        // Upload
        [WebInvoke(Method = "PUT", UriTemplate = "jsonsession/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat=WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public UploadResult JsonCreateUploadSession(string path, string useragent)
        {
            // The JSON upload session goes through UploadFile, which calls m_Worker.UploadFile.
            // The session and file PUT endpoints therefore produce the same result for the same
            // path and useragent.
            return UploadFile(path, useragent);
        }

        [WebInvoke(Method = "PUT", UriTemplate = "session/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public UploadResult CreateUploadSession(string path, string useragent)
        {
            return m_Worker.UploadFile(path, useragent);
        }

        [WebInvoke(Method = "PUT", UriTemplate = "file/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public UploadResult UploadFile(string path, string useragent)
        {
            return m_Worker.UploadFile(path, useragent);
        }

        [WebInvoke(Method = "GET", UriTemplate = "fileinfo/{*path}", BodyStyle = WebMessageBodyStyle.WrappedResponse, ResponseFormat = WebMessageFormat.Xml)]
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            // Uses WebInvoke with Method GET rather than WebGet. The response is a wrapped
            // BasicFileInfo from the worker.
            return m_Worker.GetBasicFileInfo(path);
        }

        [WebInvoke(Method = "PUT", UriTemplate = "movefile/{*File}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result MoveFile(string File)
        {
            string newname = WcfRequest.Current.Headers["x-glad-newname"];
            string copyonly = WcfRequest.Current.Headers["x-glad-copyonly"];
            // The copy flag is true only when x-glad-copyonly equals "true" ignoring case, so
            // "True" and "TRUE" both count. An absent header compares as unequal, which makes the
            // call a move. The target name comes from the URL-decoded x-glad-newname header.
            return m_Worker.MoveFile(File, HttpUtility.UrlDecode(newname), string.Compare(copyonly, "true", true) == 0);
        }

        [WebInvoke(Method = "PUT", UriTemplate = "movefolderfiles/{*Folder}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result MoveFolderFiles(string Folder)
        {
            string newname = WcfRequest.Current.Headers["x-glad-newname"];
            string copyonly = WcfRequest.Current.Headers["x-glad-copyonly"];
            // Applies the same header handling as MoveFile, but to every file under a folder.
            return m_Worker.MoveFolderFiles(Folder, HttpUtility.UrlDecode(newname), string.Compare(copyonly, "true", true) == 0);
        }

        [WebInvoke(Method = "GET", UriTemplate = "storageplugininfo", BodyStyle = WebMessageBodyStyle.WrappedResponse, ResponseFormat = WebMessageFormat.Xml)]
        public StoragePluginInfo GetStoragePluginInfo()
        {
            return m_Worker.GetStoragePluginInfo();
        }

        [WebGet(UriTemplate = "helloworld2")]
        public string HelloWorld2()
        {
             string IPAddress = GetIPAddressString();
            string AbsoluteUri = WcfRequest.Current.Url.AbsoluteUri;

            return "Hello World2 @ GHelper " + WcfRequest.Current.Url + " @  IMelbevexStorage brasavex @ " + IPAddress;
        }

        private static string GetTokenFromHeader()
        {
            // Returns null when the x-glad-token header is absent. SignupService forwards this
            // value to UserMgmtLib.
            return WebOperationContext.Current.IncomingRequest.Headers["x-glad-token"];
        }

        private static string GetSysTokenFromHeader()
        {
            // Reads the x-glad-systok header, which AccessTicket.CheckSystemToken validates before
            // any other signup work.
            return WebOperationContext.Current.IncomingRequest.Headers["x-glad-systok"];
        }

        [WebInvoke(UriTemplate = "signupservice", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result SignupService(string DomainUser, string Descriptor, string WcfEndPoint)
        {
            Result r = new Result();

            string systoken = GetSysTokenFromHeader();

            // A failed system-token check returns at once, with Success false and a fixed reason.
            // No metadata is fetched and no folders are created.
            if (AccessTicket.CheckSystemToken(systoken) == false)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.RESSURECTED_FROM_REFERNET.ToString();
                return r;
            }

            string token = GetTokenFromHeader();
            if (String.IsNullOrEmpty(DomainUser))
            {
                // An empty or null DomainUser becomes "." before the metadata lookup.
                DomainUser = ".";
            }

            string root1 = WcfRequest.Current.Url.AbsoluteUri;
            // Trims the request URL to its base, including the trailing slash. For example,
            // ".../svc/signupservice" becomes ".../svc/". The lastPosition > 0 guard leaves the
            // URL unchanged when no slash is found.
            int lastPosition = root1.LastIndexOf("/");
            if (lastPosition > 0)
                root1 = root1.Substring(0, lastPosition + 1);

            // A UserMgmtLib client is created for each signup, against the endpoint the caller
            // supplies, and the caller's x-glad-token is forwarded on it.
            UserMgmtLib wcf = new UserMgmtLib(WcfEndPoint);
            wcf.x_glad_token = token;

            MetaResult meta = wcf.User_GetMeta(DomainUser, Common.HomeStorageServiceString, "service_storage");

            // On failure, the metadata reason is copied into the result and returned. On success,
            // meta.Reason holds the account data, which is kept in AccountAdditionalData.
            if (meta.Success == false)
            {
                r.Reason = meta.Reason;
                return r;
            }

            string AccountAdditionalData = meta.Reason;

            SignupInfo si = new SignupInfo();
            // Descriptor is XML that SignupInfo parses. That gives the account choice,
            // credentials, folder options and service GUID.
            si.fromXml(Descriptor);

            VelteZoDescriptor gsd = null;

            // Bring-your-own-account path: the caller's key, secret, bucket, folder and auth URL
            // go straight into the descriptor.
            if (si.BringOwnAccount == true)
            {
                gsd = new VelteZoDescriptor();
                
                gsd.UserName = si.AccessKeyId;
                gsd.SecretKey = si.SecretKey;
                gsd.Bucket = si.Bucket;
                

                // Splits a bucket of the form "key:::name". For example, "abc:::photos" sets
                // AccessKeyId to "abc" and Bucket to "photos". The separator must start after
                // position 0, so a leading ":::" or a missing separator leaves Bucket whole and
                // AccessKeyId unset here.
                int bucket2pos = si.Bucket.IndexOf(":::");
                if (bucket2pos > 0)
                {
                    string gladkey = si.Bucket.Substring(0, bucket2pos);
                    string bucket = si.Bucket.Substring(bucket2pos + 3);
                    gsd.AccessKeyId = gladkey;
                    gsd.Bucket = bucket;
                }

                gsd.Folder = si.Folder;
                gsd.AccessPoint = si.AuthUrl;

                StorageInfo info = new StorageInfo();
                info.GSD = gsd;

                // The default Documents and Pictures folders are created at the root of the
                // caller's own storage, using the descriptor just built.
                if (si.CreateDefaultFolders == true)
                {
                    FileSysWorker.MkdirInternal("Documents", info);
                    FileSysWorker.MkdirInternal("Pictures", info);
                }
            }
            else
            {
                gsd = new VelteZoDescriptor();
                // Shared-account path: each signup gets a new GUID folder on the account
                // configured in the Brasavex settings.
                string NewGuidPath = Guid.NewGuid().ToString();

                string AWSAccessKeyId = Utils.GetTallanorSetting("BrasavexUserName");
                string SecretAccessKey = Utils.GetTallanorSetting("BrasavexSecret");
                string TallanorAccessKeyId = Utils.GetTallanorSetting("BrasavexAppKey");
                string BucketName = Utils.GetTallanorSetting("BrasavexAppName");   

                // This descriptor carries the configured credentials only so the folders can be
                // created. The descriptor that is returned never receives them.
                VelteZoDescriptor gsdUseForMkDir = new VelteZoDescriptor();
                gsdUseForMkDir.UserName = AWSAccessKeyId;
                gsdUseForMkDir.AccessKeyId = TallanorAccessKeyId;
                gsdUseForMkDir.SecretKey = SecretAccessKey;
                gsdUseForMkDir.Bucket = BucketName;

                StorageInfo info = new StorageInfo();
                info.GSD = gsdUseForMkDir;

                // The GUID folder is created first, then Documents and Pictures inside it.
                FileSysWorker.MkdirInternal(NewGuidPath, info);
                FileSysWorker.MkdirInternal(NewGuidPath + "/Documents", info);
                FileSysWorker.MkdirInternal(NewGuidPath + "/Pictures", info);

                // The returned descriptor carries the fixed "*brasavex" key, null secret and
                // bucket, and only the GUID folder.
                gsd.AccessKeyId = "*brasavex";
                gsd.SecretKey = null;
                gsd.Bucket = null;
                gsd.Folder = NewGuidPath;
            }

            // Both paths then get the same service type, the trimmed base URL as Endpoint, and a
            // GUID.
            gsd.ServiceType = (int)ServiceClass.TallanorCloudStor;

            gsd.Endpoint = root1;

            // An empty ServiceGuid from the descriptor falls back to Common.NivanixPlugin.
            if (si.ServiceGuid == Guid.Empty)
                si.ServiceGuid = Common.NivanixPlugin;
            gsd.Guid = si.ServiceGuid.ToString();

            // The serialized descriptor is returned in Result.Context with Success set to true.
            string newBlob = gsd.toXml();

            r.Context = newBlob;
            r.Success = true;
            return r;
        }

            [WebInvoke(UriTemplate = "cancelservice", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
            public Result CancelService(string Token, string DomainUser, string License)
            {
                // Logs the request and returns a new Result with default fields. None of the
                // parameters are read.
                Utils.log("Cancel Service Request");
                return new Result();
            }
        }
    }
