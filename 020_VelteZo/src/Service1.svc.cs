/*
 * Exposes a remote GartaZo file store as a WCF REST service, with XML routes (dir, file, rename,
 * session, fileinfo, movefile) and JSON twins that simply call the XML handlers. Each file
 * operation follows the same path. GetRequestObjectPath picks the object path, GetInfoFromHeader
 * reads the store descriptor from the x-glad-storeconfig header, GetRealPath prefixes the
 * configured folder, GetBrasavexSession opens a Session, and the call's outcome or exception
 * message is copied into a Result. No state is kept between requests; everything comes from
 * request headers and application settings. SignupService provisions folders and returns a
 * descriptor in the same VelteZoDescriptor XML format that GetInfoFromHeader parses, and
 * CreateDownloadSession and UploadFile return links or tokens so the client moves the bytes
 * directly against the store.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.Web;
using System.Threading;
using GartaZo;
using System.Collections.Generic;
using user;
using System.IO;
using System.Net;

namespace VelteZo
{
    /// <summary>
    /// A new instance is created for every call and calls may run concurrently; the class has no
    /// fields, so request handlers share nothing except the static helpers, which read only the
    /// current operation context.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class VelteZoGartaZo : IVelteZo, IStorageService2, IStorageService
    {
        /// <summary>
        /// Chooses the store path for the request: a non-empty x-glad-altpath header, URL-decoded,
        /// takes precedence over the URI template value, and either result loses one leading slash.
        /// Example: header "%2Fa%2Fb.txt" decodes to "/a/b.txt" and is returned as "a/b.txt". A
        /// null template path with no header comes back null.
        /// </summary>
        private string GetRequestObjectPath(string DefaultPath)
        {
            DefaultPath = WcfRequest.TemplatePath(DefaultPath);
            string designated = HttpUtility.UrlDecode(WcfRequest.Current.Headers["x-glad-altpath"]);

            if (!string.IsNullOrEmpty(designated))
            {
                // Only a single leading slash is removed, so "//x" becomes "/x".
                if (designated.StartsWith("/"))
                    designated = designated.Substring(1);

                return designated;
            }

            if (DefaultPath != null && DefaultPath.StartsWith("/"))
                DefaultPath = DefaultPath.Substring(1);

            return DefaultPath;
        }

        /// <summary>
        /// Diagnostic route; the folder query value is bound as a bool by the URI template, so a
        /// non-boolean value is rejected by WCF before this body runs.
        /// </summary>
        [WebGet(UriTemplate = "echo/{*value}?folder={folder}")]
        public string Echo(string value, bool folder)
        {
            return string.Format("You entered: {0}, {1}", value, folder);
        }

        [WebGet(UriTemplate = "helloworld")]
        public string HelloWorld()
        {
            // Diagnostic reply that reports the request URL and the caller address from
            // GetIPAddressString.
            string ip = GetIPAddressString();
            string url = WcfRequest.Current.Url.AbsoluteUri;
            return "Hello World @" + WcfRequest.Current.Url + " @  IVelteZo(brasavex stor) @ " + ip;
        }

        /// <summary>
        /// Uses the remote endpoint WCF attaches to the incoming message, and falls back to the
        /// HTTP host address only when that property is absent. OperationContext.Current is only
        /// set inside a service call, so this works only while handling a request.
        /// </summary>
        public static string GetIPAddressString()
        {
            OperationContext context = OperationContext.Current;
            System.ServiceModel.Channels.MessageProperties prop = context.IncomingMessageProperties;
            System.ServiceModel.Channels.RemoteEndpointMessageProperty endpoint = prop[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name] as
                System.ServiceModel.Channels.RemoteEndpointMessageProperty;
            return endpoint != null ? endpoint.Address : WcfRequest.Current.UserHostAddress;
        }

        /// <summary>
        /// JSON form of Dir with the same paging headers and result; WrappedRequest leaves the JSON
        /// response unwrapped.
        /// </summary>
        [WebGet(UriTemplate = "jsondir/{*path}?f={folderonly}", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        public DirResult JsonDir(string path, bool folderonly)
        {
            return Dir(path, folderonly);
        }

        /// <summary>
        /// Prefixes the descriptor's folder onto a request path so each account stays inside its
        /// own subtree. Example: folder "abc", path "/x" gives "abc//x", and the Replace turns it
        /// into "abc/x". An empty path gives "abc/", whose trailing slash callers such as Dir
        /// strip. Without a folder the path is returned unchanged.
        /// </summary>
        static private string GetRealPath(string path, StorageInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.folder))
            {
                return path;
            }

            path = info.folder + "/" + path;
            // One Replace pass handles one doubled slash per position; "a///b" still ends up as
            // "a//b".
            path = path.Replace("//", "/");
            return path;
        }

        /// <summary>
        /// Builds the per-request StorageInfo from the XML in x-glad-storeconfig. A missing header
        /// returns null, which every caller turns into a failure result before touching the store.
        /// </summary>
        StorageInfo GetInfoFromHeader()
        {
            StorageInfo info = new StorageInfo();
            string headerValue = WebOperationContext.Current.IncomingRequest.Headers["x-glad-storeconfig"];
            if (headerValue == null)
            {
                // Failed quickly
                return null;
            }
            VelteZoDescriptor descriptor = new VelteZoDescriptor();
            descriptor.fromXml(headerValue);

            ///BRASAVEX DEFAULT APP
            if(descriptor.AccessKeyId == "*brasavex" || descriptor.StorageRegion == "*brasavex")
            {
                string userName = Utils.GetTallanorSetting("BrasavexUserName");
                string secret = Utils.GetTallanorSetting("BrasavexSecret");
                // The app-key setting lands in StorageRegion, and GetBrasavexSession uses
                // StorageRegion as the Session's public key.
                string region = Utils.GetTallanorSetting("BrasavexAppKey");
                string appName = Utils.GetTallanorSetting("BrasavexAppName");

                descriptor.UserName = userName;
                descriptor.StorageRegion = region;
                descriptor.SecretKey = secret;
                descriptor.Bucket = appName;
            }

            info.GSD = descriptor;
            return info;
        }


        /// <summary>
        /// Browse Folder /abc/def
        /// View Folder /abc/def/ViewThis
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [WebGet(UriTemplate = "dir/{*path}?f={folderonly}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public user.DirResult Dir(string path, bool folderonly)
        {
            // Lists one page of a folder. The page number comes from the key-marker header
            // (1-based, default 1) and the size is fixed at 500. When more entries remain, Marker
            // is set to the next page number for the client to send back.
            path = GetRequestObjectPath(path);

            // GetRequestObjectPath already strips one slash; this removes a second one, so "//a"
            // from the template becomes "a".
            if(path != null && path.StartsWith("/"))
                path = path.Substring(1);

            DirResult dirResult = new DirResult();

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                dirResult.Success = false;
                dirResult.Reason = FAILED_REASON.INVALID_PARAMETER.ToString("f");
                return dirResult;
            }

            string nirMarker = WebOperationContext.Current.IncomingRequest.Headers["key-marker"];
            string nirMaxKeys = WebOperationContext.Current.IncomingRequest.Headers["max-keys"];

            int maxKeys = 0;
            int.TryParse(nirMaxKeys, out maxKeys);

            int pageNumber = 1;
            if (!string.IsNullOrEmpty(nirMarker))
                int.TryParse(nirMarker, out pageNumber);

            int pageSize = 500;

            Session nirSession = GetBrasavexSession(info);

            string realPath = GetRealPath(path, info);

            // Drops the trailing slash GetRealPath leaves on an empty path, so "abc/" lists folder
            // "abc". An empty result with no configured folder selects the root.
            if (realPath.EndsWith("/"))
                realPath = realPath.Substring(0, realPath.Length - 1);

            GartaZo.Folder nirFolder = null;
            if (string.IsNullOrEmpty(realPath))
            {
                nirFolder = nirSession.GetRootFolder(pageNumber, pageSize);
            }
            else
            {
                nirFolder = nirSession.GetFolder(realPath, pageNumber, pageSize);
            }

            dirResult.IsTruncated = false;
            dirResult.Marker = null;
            // The caller's path is echoed rather than realPath, so the configured folder prefix
            // never appears in the reply.
            dirResult.Path = path;
            dirResult.Contents = new List<FileNode>();


            // Compares the total entry count with the entries seen through this page. Example:
            // 1200 entries, page 2 with 500 on it gives 1*500+500 = 1000 < 1200, so Marker is "3".
            // On page 3 with 200 entries, 2*500+200 = 1200 is not greater, so no Marker is set and
            // the listing is complete. Continuation is signalled only by Marker; IsTruncated stays
            // false.
            if ((nirFolder.TotalFileCount + nirFolder.TotalFolderCount) > ((pageNumber - 1) * pageSize + nirFolder.PageFileCount + nirFolder.PageFolderCount))
                dirResult.Marker = "" + (pageNumber + 1);

            foreach (GartaZo.Folder folder in nirFolder.Folders)
            {
                FileNode node = new FileNode(folder.Name);
                // Folder nodes are added only when the FileNode built from the store name has a
                // non-empty Key.
                node.IsFolder = true;
                //Somehow the path of the output name starts with "/"
                if (!string.IsNullOrEmpty(node.Key))
                    dirResult.Contents.Add(node);
            }

            // Folder-only listings return before any file entries are read.
            if (folderonly)
            {
                dirResult.Success = true;
                return dirResult;
            }

            foreach (GartaZo.File file in nirFolder.Files)
            {
                FileNode node = new FileNode();

                string name = file.Name;
                // Keeps only the last path segment: "a/b/c.txt" becomes "c.txt", and "a/" becomes
                // an empty name.
                int lastPos = name.LastIndexOf("/");
                if (lastPos >= 0)
                    name = name.Substring(lastPos + 1);

                // A zero-byte entry with an empty name is a folder placeholder and is not listed
                // as a file.
                if (name.Length == 0 && file.SizeBytes == 0)
                    continue;

                // ETag falls back from MD5 to metaData, then to a new GUID. In that last case the
                // value differs on every listing of the same file.
                if (!string.IsNullOrEmpty(file.MD5))
                {
                    node.ETag = file.MD5;
                }
                else
                    node.ETag = file.metaData;

                if (string.IsNullOrEmpty(node.ETag))
                {
                    node.ETag = Guid.NewGuid().ToString();
                }

                node.Key = name;
                // Falls back to the creation time in UTC, using the "u" sortable pattern
                // (yyyy-MM-dd HH:mm:ssZ).
                if (!string.IsNullOrEmpty(file.LastModified))
                    node.LastModified = file.LastModified;
                else
                    node.LastModified = file.CreatedDate.ToUniversalTime().ToString("u");
                node.Size = file.SizeBytes;

                node.IsFolder = false;

                //I wrote this before.  Don't know whether it is still necessary
                if (node.Size == 0 && node.Key.EndsWith("_$folder$"))
                    continue;

                dirResult.Contents.Add(node);
            }

            dirResult.Success = true;
            return dirResult;
        }

        /// <summary>
        /// Opens a Session whose public key comes from the descriptor's StorageRegion, or from
        /// StorageInfo.appkey when that is empty. The remaining credentials and the access point
        /// come from StorageInfo's own members.
        /// </summary>
        static private GartaZo.Session GetBrasavexSession(StorageInfo StorageInfo)
        {
            String publickKey = null;
            if (StorageInfo != null && StorageInfo.GSD != null)
                publickKey = StorageInfo.GSD.StorageRegion;
            if (string.IsNullOrEmpty(publickKey))
            {
                publickKey = StorageInfo.appkey;
            }

            return new Session(publickKey, StorageInfo.storageusername, StorageInfo.secretkey, StorageInfo.appname, StorageInfo.accesspoint);
        }

        /// <summary>
        /// Creates a folder from the template or alt path; a missing descriptor fails with
        /// INVALID_PARAMETER before MkdirInternal runs.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "dir/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public user.Result MkDir(string path)
        {
            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                user.Result result = new user.Result();
                result.Success = false;
                result.Reason = FAILED_REASON.INVALID_PARAMETER.ToString("f");
                return result;
            }
            return MkdirInternal(path, info);
        }


        /// <summary>
        /// Creates one folder under its parent. An empty path succeeds without contacting the
        /// store, and an "already exists" error also counts as success, so repeated calls are
        /// harmless. Example: real path "abc/Documents/" is trimmed to "abc/Documents", whose
        /// parent is "abc"; the parent is opened and asked to create "abc/Documents". Any other
        /// exception leaves Success unset to true and puts its message in Reason.
        /// </summary>
        static public user.Result MkdirInternal(string path, StorageInfo StorageInfo)
        {
            user.Result result = new user.Result();

            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    result.Success = true;
                    return result;
                }

                path = GetRealPath(path, StorageInfo);
                string tmp = path;
                string parent = "";
                if (tmp.EndsWith("/"))
                    tmp = tmp.Substring(0, tmp.Length - 1);

                int lastpos = tmp.LastIndexOf(@"/");
                // A slash at index 0 ("/x") or no slash at all means the folder sits directly
                // under the root, so parent stays empty.
                if (lastpos > 0)
                {
                    parent = tmp.Substring(0, lastpos);
                }

                Session nirSession = GetBrasavexSession(StorageInfo);
                GartaZo.Folder nirFolder = null;
                if (string.IsNullOrEmpty(parent))
                {
                    // The parent is only needed as a handle for CreateFolders, so a one-entry page
                    // is requested.
                    nirFolder = nirSession.GetRootFolder(1, 1);
                }
                else
                {
                    nirFolder = nirSession.GetFolder(parent, 1, 1);
                }
                nirFolder.CreateFolders(new string[] { tmp });
                result.Success = true;
            }
            catch (Exception ec)
            {
                result.Reason = ec.Message;
                // Reason keeps the exception text even when the result is turned into a success.
                if (result.Reason != null && result.Reason.Contains("already exists"))
                {
                    result.Success = true;
                }
            }

            return result;
        }

        /// <summary>
        /// JSON twin of MkDir.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "jsondir/{*path}",
            BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public user.Result JsonMkDir(string path)
        {
            return MkDir(path);
        }

        /// <summary>
        /// Deletes a folder. An empty path fails with OPERATION_FAILED before any store call, so
        /// the root of the configured folder is never targeted through this route.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "dir/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped,
            ResponseFormat = WebMessageFormat.Xml)]
        public user.Result RmDir(string path)
        {
            path = GetRequestObjectPath(path);

            user.Result result = new user.Result();

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.INVALID_PARAMETER.ToString("f");
                return result;
            }

            if (string.IsNullOrEmpty(path))
            {
                result.Success = false;
                result.Reason = FAILED_REASON.OPERATION_FAILED.ToString("f");
                return result;
            }

            path = GetRealPath(path, info);

            try
            {
                Session nirSession = GetBrasavexSession(info);
                // The folder is looked up first and deleted by the Path the store reports for it,
                // not by the string built here.
                GartaZo.Folder nirFolder = nirSession.GetFolder(path, 1, 1);
                nirSession.DeleteFolders(new string[] { nirFolder.Path });
                result.Success = true;
            }
            catch (Exception ec)
            {
                result.Reason = ec.Message;
                // A case-insensitive exact "Invalid path" message means the folder is already
                // gone, and that is reported as success; Reason still holds the message.
                if (!string.IsNullOrEmpty(result.Reason) && string.Compare(result.Reason, "Invalid path", true) == 0)
                {
                    result.Success = true;
                }
            }

            return result;
        }


        /// <summary>
        /// JSON twin of RmDir.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "jsondir/{*path}",
            BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public user.Result JsonRmDir(string path)
        {
            return RmDir(path);
        }

        /// <summary>
        /// Deletes a single file by its real path. As in RmDir, an "Invalid path" error counts as
        /// success, so deleting a missing file succeeds.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "file/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped,
            ResponseFormat = WebMessageFormat.Xml)]
        public user.Result DeleteFile(string path)
        {
            user.Result result = new user.Result();

            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.INVALID_PARAMETER.ToString("f");
                return result;
            }
            try
            {
                Session nirSession = GetBrasavexSession(info);
                path = GetRealPath(path, info);
                nirSession.DeleteFiles(new string[] { path });
                result.Success = true;
            }
            catch (Exception ec)
            {
                result.Reason = ec.Message;
                if (!string.IsNullOrEmpty(result.Reason) && string.Compare(result.Reason, "Invalid path", true) == 0)
                {
                    result.Success = true;
                }
            }

            return result;
        }

        /// <summary>
        /// JSON twin of DeleteFile.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "jsonfile/{*path}",
            BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public user.Result JsonDeleteFile(string path)
        {
            return DeleteFile(path);
        }

        /// <summary>
        /// JSON twin of Rename.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "jsonrename/{*path}?name={name}",
            BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public user.Result JsonRename(string path, string name)
        {
            return Rename(path, name);
        }

        [WebInvoke(Method = "PUT", UriTemplate = "rename/{*path}?name={name}", BodyStyle = WebMessageBodyStyle.Wrapped,
            ResponseFormat = WebMessageFormat.Xml)]
        public user.Result Rename(string path, string name)
        {
            user.Result result = new user.Result();
            string newName = WcfRequest.Current.Headers["x-glad-newname"];

            if (!string.IsNullOrEmpty(newName))
            {
                name = HttpUtility.UrlDecode(newName);
            }

            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.INVALID_PARAMETER.ToString("f");
                return result;
            }


            path = GetRealPath(path, info);

            string folderName = path + "/";

            try
            {
                int lastpos = path.LastIndexOf('/');

                string newFullName = name;
                if (lastpos > 0)
                {
                    newFullName = path.Substring(0, lastpos + 1) + name;
                    folderName = path.Substring(lastpos + 1) + "/";
                }

                Session nirSession = GetBrasavexSession(info);
                bool folderExist = false;
                GartaZo.Folder nirFolder = null;
                // Probes for a folder first. An error mentioning both "invalid" and "path" (any
                // case) means no such folder, and the path is then treated as a file. Any other
                // error ends the call with that message, and a null message gives UNKNOWN_REASON.
                try
                {
                    nirFolder = nirSession.GetFolder(path, 1, 1);
                    folderExist = true;
                }
                catch (Exception ec)
                {
                    if (ec.Message != null)
                    {
                        string lowerError = ec.Message.ToLower();
                        if (lowerError.Contains("invalid") && lowerError.Contains("path"))
                        {
                            folderExist = false;
                        }
                        else
                        {
                            result.Success = false;
                            result.Reason = ec.Message;
                            return result;
                        }
                    }
                    else
                    {
                        result.Success = false;
                        result.Reason = FAILED_REASON.UNKNOWN_REASON.ToString("f");
                        return result;
                    }
                }

                if (folderExist)
                {
                    nirFolder.Rename(name);
                }
                else
                {
                    // Files are renamed through the raw RENAME_FILE command, with the path made
                    // absolute by the session and the new bare name.
                    APIParam[] parameters = {
						new APIParam("filePath", nirSession.MakeAbsolutePath(path)),
						new APIParam("newFileName", name)
					};
                    Transport.ExecuteCommand(APICommands.RENAME_FILE, parameters, nirSession.AccountLogin);
                }
                result.Success = true;
            }
            catch (Exception ec)
            {
                result.Reason = ec.Message;
            }

            return result;
        }

        /////DOWNLOAD
        [WebGet(UriTemplate = "session/{*path}", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Xml)]
        public user.DownloadResult CreateDownloadSession(string path)
        {
            return CreateDownloadSessionCommon(path);
        }

        [WebGet(UriTemplate = "jsonsession/{*path}", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Json)]
        public user.DownloadResult JsonCreateDownloadSession(string path)
        {
            return CreateDownloadSessionCommon(path);
        }

        /// <summary>
        /// Returns a time-limited download URL rather than file content. Clients identifying as
        /// "html4browser" get API_NOT_SUPPORT, and a missing descriptor yields StatusCode
        /// Forbidden. Errors are reported in the result's StatusCode and StatusDescription, not on
        /// the HTTP response.
        /// </summary>
        private user.DownloadResult CreateDownloadSessionCommon(string path)
        {
            string userAgent = WebOperationContext.Current.IncomingRequest.Headers["x-glad-useragent"];
            string requestIP = WcfRequest.Current.Headers["x-glad-requestip"];

            //Don't support
            if (userAgent != null && userAgent == "html4browser")
            {
                user.DownloadResult result = new user.DownloadResult();
                result.Success = false;
                result.Reason = FAILED_REASON.API_NOT_SUPPORT.ToString("f");
                return result;
            }

            path = GetRequestObjectPath(path);

            if (path != null && path.StartsWith("/"))
                path = path.Substring(1);

            user.DownloadResult downloadResult = new user.DownloadResult();

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                downloadResult.Success = false;
                downloadResult.StatusCode = HttpStatusCode.Forbidden;
                return downloadResult;
            }


            // Any address containing ':' is treated as IPv6 and dropped, so only IPv4 client
            // addresses are passed on for link generation.
            if (!string.IsNullOrEmpty(requestIP))
            {
                if (-1 != requestIP.IndexOf(':')) //IPV6
                    requestIP = null;
            }

            try
            {
                Session nirSession = GetBrasavexSession(info);
                path = GetRealPath(path, info);

                FileDownloader downloader = nirSession.GetFileDownloader();
                // A null link, as opposed to an exception, is reported as INVALID_PARAMETER.
                string downloadURL = downloader.GetDownloadLink4SeveralHrsLBA(path, requestIP);
                if (downloadURL == null)
                {
                    downloadResult.Success = false;
                    downloadResult.Reason = FAILED_REASON.INVALID_PARAMETER.ToString("f");
                    return downloadResult;
                }

                downloadResult.Success = true;
                downloadResult.StatusCode = HttpStatusCode.OK;
                // For one store host, an http link is rewritten to https by swapping the scheme
                // prefix while keeping the rest of the URL.
                if (downloadURL.Contains("campus.example") && downloadURL.StartsWith("http://"))
                {
                    downloadURL = "https://" + downloadURL.Substring("http://".Length);
                }
                downloadResult.Url = downloadURL;

                return downloadResult;
            }
            catch (Exception ec)
            {
                downloadResult.StatusCode = System.Net.HttpStatusCode.BadRequest;
                downloadResult.StatusDescription = ec.Message;
                downloadResult.Success = false;
                downloadResult.Reason = ec.Message;
                return downloadResult;
            }
        }

        [WebGet(UriTemplate = "file/{*path}", BodyStyle = WebMessageBodyStyle.Bare,
            ResponseFormat = WebMessageFormat.Xml)]
        public Stream DownloadFile(string path)
        {
            user.Result result = new user.Result();
            return null;
        }

        /// <summary>
        /// JSON and XML upload-session routes both delegate to UploadFile, passing the useragent
        /// query value.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "jsonsession/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Xml,
            ResponseFormat = WebMessageFormat.Json)]
        public user.UploadResult JsonCreateUploadSession(string path, string useragent)
        {
            return UploadFile(path, useragent);
        }


        [WebInvoke(Method = "PUT", UriTemplate = "session/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Xml,
            ResponseFormat = WebMessageFormat.Xml)]
        public user.UploadResult CreateUploadSession(string path, string useragent)
        {
            return UploadFile(path, useragent);
        }


        [WebInvoke(Method = "PUT", UriTemplate = "file/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare,
            RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public user.UploadResult UploadFile(string path, string useragent)
        {
            user.UploadResult result = new user.UploadResult();
            result.IsHomeDirectory = true;

            // The same IPv6 rule as downloads applies: an address with ':' is not forwarded to
            // node selection.
            string requestIP = WcfRequest.Current.Headers["x-glad-requestip"];

            if (!string.IsNullOrEmpty(requestIP))
            {
                if (-1 != requestIP.IndexOf(':')) //IPV6
                    requestIP = null;
            }
            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();

            if (info == null)
            {
                result.Status = HttpStatusCode.Forbidden.ToString();
                return result;
            }

            try
            {
                bool isHttps = false;
                // The scheme of the descriptor's access point decides whether the returned upload
                // URL uses https.
                if(info.accesspoint != null && info.accesspoint.StartsWith("https://"))
                {
                    isHttps = true;
                }

                Session nirSession = GetBrasavexSession(info);
                path = GetRealPath(path, info);

                try
                {
                    // Failures to stamp the modification time are ignored, so they never block the
                    // upload session.
                    nirSession.SetLastModified(path);
                }
                catch (Exception) { }
                string parentPath = path;
                string filename = path;
                // Splits the real path into the upload folder and file name: "a/b/c.txt" gives
                // "a/b" and "c.txt", "/c.txt" gives "/" and "c.txt", and "c.txt" gives "/" and
                // "c.txt".
                int lastpos = path.LastIndexOf("/");
                if (lastpos > 0)
                {
                    filename = path.Substring(lastpos + 1);
                    parentPath = path.Substring(0, lastpos);
                }
                else if (lastpos == 0)
                {
                    filename = path.Substring(lastpos + 1);
                    parentPath = "/";
                }
                else
                {
                    parentPath = "/";
                }

                // The OK status is set before the store calls below; if any of them throws, the
                // catch block replaces it with BadRequest.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                result.Status = "continue";
                result.Success = true;

                Uploader nirUploader = nirSession.GetFileUploader(path);

                // The client-declared size from x-glad-size is passed, together with the parent
                // folder and caller IP, to the node selection.
                string filesize = WebOperationContext.Current.IncomingRequest.Headers["x-glad-size"];
                long parsedValue = 1024 * 1024; //1M Default

                long.TryParse(filesize, out parsedValue);

                UploadStorageNode node = nirUploader.GetUploadStorageNodeLBA(parsedValue, parentPath, requestIP);

                ///Can't use token in the URL - Quote Problem
                if (useragent == "html4browser")
                {
                    result.NextStep = "formupload";
                    NamedValue param = new NamedValue();
                    param.Name = "action";
                    param.Value = "http://" + node.Host + "//Upload.ashx";
                    result.Para.Add(param);

                    NamedValue param2 = new NamedValue();
                    param2.Name = "destFolderPath";
                    param2.Value = parentPath;
                    result.Para.Add(param2);

                    NamedValue param3 = new NamedValue();
                    param3.Name = "uploadToken";
                    param3.Value = node.AccessToken;
                    result.Para.Add(param3);

                    NamedValue param4 = new NamedValue();
                    param4.Name = "forwardingUrl";
                    param4.Value = "http://www.cloudfiles.example/succeed.html";
                    result.Para.Add(param4);

                    NamedValue param5 = new NamedValue();
                    param5.Name = "filefield";
                    param5.Value = "uploadFile1";
                    result.Para.Add(param5);
                }
                else
                {
                    string htmlstep = "http://";
                    if(isHttps)
                        htmlstep = "https://";
                    if (node.Host.Contains("://"))
                        htmlstep = "";

                    string resulturl = htmlstep + node.Host + "/upload.ashx?uploadToken=" + HttpUtility.UrlEncode(node.AccessToken)
                        + "&destFolderPath=" + HttpUtility.UrlEncode(parentPath);

                    result.Success = true;
                    result.Url = resulturl;
                    result.Status = "continue";
                    result.Method = "POST";

                    // The client is expected to POST the file to Url under field "uploadFile1"
                    // with this file name; NextStep STEP1 marks that the upload continues on the
                    // client side.
                    result.FormPostFileName = filename;
                    //Constant
                    result.FormPostFileField = "uploadFile1";
                    result.Meta = new List<NamedValue>();
                    result.Para = new List<NamedValue>();

                    result.NextStep = user.NEXT_STEP.STEP1.ToString("f");
                }
            }
            catch (Exception ec)
            {
                // On failure the HTTP response itself is set to BadRequest, and NextStep carries
                // the error text instead of a step name.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.StatusDescription = ec.Message;
                result.Status = "fail";
                result.NextStep = ec.Message;
            }

            return result;
        }


        [WebInvoke(Method = "GET", UriTemplate = "fileinfo/{*path}", BodyStyle = WebMessageBodyStyle.WrappedResponse,
            ResponseFormat = WebMessageFormat.Xml)]
        public user.BasicFileInfo GetBasicFileInfo(string path)
        {
            user.BasicFileInfo info = new user.BasicFileInfo();
            path = GetRequestObjectPath(path);

            StorageInfo info2 = GetInfoFromHeader();
            if (info2 == null)
            {
                info.Success = false;
                info.Reason = FAILED_REASON.INVALID_PARAMETER.ToString("f");
                return info;
            }

            try
            {
                Session nirSession = GetBrasavexSession(info2);
                path = GetRealPath(path, info2);
                GartaZo.BrasavexFileInfo file = nirSession.GetFileInfo(path);
                info.Success = true;
                info.FileExist = true;
                info.Size = file.Size;
                info.ETag = file.Etag;
                // LastModify is formatted with the default ToString, so the text follows the
                // server's current culture.
                info.LastModified = file.LastModify.ToString();
                return info;
            }
            catch (Exception ec)
            {
                info.Success = false;
                info.Reason = ec.Message;
                return info;
            }
        }

        [WebInvoke(Method = "PUT", UriTemplate = "movefile/{*File}", BodyStyle = WebMessageBodyStyle.Wrapped,
            ResponseFormat = WebMessageFormat.Xml)]
        public user.Result MoveFile(string File)
        {
            user.Result result = new user.Result();
            string newName = WcfRequest.Current.Headers["x-glad-newname"];
            string copyonly = WcfRequest.Current.Headers["x-glad-copyonly"];

            bool copyFile = false;
            if (!string.IsNullOrEmpty(copyonly) && string.Compare(copyonly, "true", true) == 0)
            {
                copyFile = true;
            }

            if (string.IsNullOrEmpty(newName))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            File = GetRequestObjectPath(File);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.INVALID_PARAMETER.ToString("f");
                return result;
            }

            File = GetRealPath(File, info);
            
            newName = HttpUtility.UrlDecode(newName);
            // The destination gets the same folder prefix as the source, so moves stay inside the
            // configured subtree.
            newName = GetRealPath(newName, info);

            string newName_ParentPath;
            string newName_Name;

            // Splits the destination into folder and name: "abc/dir/new.txt" gives "abc/dir" and
            // "new.txt", "/new.txt" gives "" and "new.txt", and a destination without a slash, or
            // ending in one, gives "/" and the whole string as the name.
            int lastpos = newName.LastIndexOf("/");
            if (lastpos >= 0 && lastpos < (newName.Length - 1)) // has parentPath and has file part
            {
                if (lastpos > 0)
                {
                    newName_ParentPath = newName.Substring(0, lastpos);
                }
                else
                {
                    newName_ParentPath = "";
                }

                newName_Name = newName.Substring(lastpos + 1);
            }
            else
            {
                //Root
                newName_ParentPath = "/";
                newName_Name = newName;
            }

            string oldname = File;
            // Keeps only the source's last segment, which is the name the file carries after the
            // move: "abc/old.txt" gives "old.txt".
            lastpos = File.LastIndexOf("/");
            if (lastpos >= 0 && lastpos < (File.Length - 1)) 
            {
                oldname = File.Substring(lastpos + 1);
            }

            try
            {
                Session nirSession = GetBrasavexSession(info);
                List<APIParam> parameters = new List<APIParam>();
                parameters.Add(new APIParam("destFolderPath", newName_ParentPath));
                parameters.Add(new APIParam("srcFilePath", File));
                if (copyFile)
                    Transport.ExecuteCommand(APICommands.COPY_FILES, parameters.ToArray(), nirSession.AccountLogin);
                else
                    Transport.ExecuteCommand(APICommands.MOVE_FILES, parameters.ToArray(), nirSession.AccountLogin);

                // The rename targets the file at its new location, so it depends on the move or
                // copy having taken effect; the 200 ms pause sits between the two commands.
                Thread.Sleep(200);

                //Rename
                if (oldname != newName_Name)
                {
                    // Path of the moved file before renaming: destination folder plus the old
                    // name.
                    string fullOldpath = newName_ParentPath + "/" + oldname;
                    ////Rename Again
                    APIParam[] paramRename = {
					    new APIParam("filePath", nirSession.MakeAbsolutePath(fullOldpath)),
					    new APIParam("newFileName", newName_Name)
				    };
                    Transport.ExecuteCommand(APICommands.RENAME_FILE, paramRename, nirSession.AccountLogin);
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        [WebInvoke(Method = "PUT", UriTemplate = "movefolderfiles/{*Folder}", BodyStyle = WebMessageBodyStyle.Wrapped,
            ResponseFormat = WebMessageFormat.Xml)]
        public user.Result MoveFolderFiles(string Folder)
        {
            user.Result result = new user.Result();
            string newName = WcfRequest.Current.Headers["x-glad-newname"];
            string copyonly = WcfRequest.Current.Headers["x-glad-copyonly"];

            bool copyFile = false;
            if (!string.IsNullOrEmpty(copyonly) && string.Compare(copyonly, "true", true) == 0)
            {
                copyFile = true;
            }

            if (string.IsNullOrEmpty(newName))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            Folder = GetRequestObjectPath(Folder);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.INVALID_PARAMETER.ToString("f");
                return result;
            }

            Folder = GetRealPath(Folder, info);

            newName = HttpUtility.UrlDecode(newName);
            newName = GetRealPath(newName, info);

            try
            {
                Session nirSession = GetBrasavexSession(info);

                // Trailing slash removal lets an empty path, or just the configured folder,
                // resolve to the root or that folder.
                if (Folder.EndsWith("/"))
                    Folder = Folder.Substring(0, Folder.Length - 1);
                GartaZo.Folder nirFolder = null;
                if (string.IsNullOrEmpty(Folder))
                {
                    nirFolder = nirSession.GetRootFolder(1, 500);
                }
                else
                {
                    nirFolder = nirSession.GetFolder(Folder, 1, 500);
                }

                foreach (GartaZo.File file in nirFolder.Files)
                {
                    List<APIParam> parameters = new List<APIParam>();
                    parameters.Add(new APIParam("destFolderPath", newName));
                    parameters.Add(new APIParam("srcFilePath", file.Path));
                    if(copyFile)
                        Transport.ExecuteCommand(APICommands.COPY_FILES, parameters.ToArray(), nirSession.AccountLogin);
                    else
                        Transport.ExecuteCommand(APICommands.MOVE_FILES, parameters.ToArray(), nirSession.AccountLogin);
                }
                
                
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        [WebInvoke(Method = "GET", UriTemplate = "storageplugininfo", BodyStyle = WebMessageBodyStyle.WrappedResponse,
            ResponseFormat = WebMessageFormat.Xml)]
        public user.StoragePluginInfo GetStoragePluginInfo()
        {
            user.StoragePluginInfo info = new StoragePluginInfo();
                        
            info.FileMove = true;
            info.Success = true;
            return info;
        }

        
        /// <summary>
        /// Brasavex Only
        /// </summary>
        /// <returns></returns>
        [WebGet(UriTemplate = "helloworld2")]
        public string HelloWorld2()
        {
            string ip = GetIPAddressString();
            string url = WcfRequest.Current.Url.AbsoluteUri;
            return "Hello World2 @ GHelper " + WcfRequest.Current.Url + " @  IMelbevexStorage brasavex @ " + ip;
        }

        /// <summary>
        /// Caller's user token, forwarded to the user-management service during signup.
        /// </summary>
        private static string GetTokenFromHeader()
        {
            return WebOperationContext.Current.IncomingRequest.Headers["x-glad-token"];
        }

        /// <summary>
        /// System token that SignupService checks before doing anything else.
        /// </summary>
        private static string GetSysTokenFromHeader()
        {
            return WebOperationContext.Current.IncomingRequest.Headers["x-glad-systok"];
        }

        [WebInvoke(UriTemplate = "signupservice", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public user.Result SignupService(string DomainUser, string Descriptor, string WcfEndPoint)
        {
            user.Result result = new user.Result();

            string sysToken = GetSysTokenFromHeader();
            if (!user.AccessTicket.CheckSystemToken(sysToken))
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.ACCESS_DENIED.ToString();
                return result;
            }
            string token = GetTokenFromHeader();

            // An empty DomainUser is replaced by ".", so the metadata lookup always receives a
            // user value.
            if (string.IsNullOrEmpty(DomainUser))
                DomainUser = ".";

            // Keeps the request URL up to and including its last slash as the endpoint stored in
            // the descriptor: ".../svc/signupservice" becomes ".../svc/".
            string endpoint = WcfRequest.Current.Url.AbsoluteUri;
            int pos = endpoint.LastIndexOf("/");
            if (pos > 0)
                endpoint = endpoint.Substring(0, pos + 1);

            UserMgmtLib userMgr = new UserMgmtLib(WcfEndPoint);
            userMgr.x_glad_token = token;

            user.MetaResult meta = userMgr.User_GetMeta(DomainUser, Common.HomeStorageServiceString, "service_storage");

            //Since the service adding is empty
            if (meta.Success == false)
            {
                result.Reason = meta.Reason;
                return result;
            }

            string existingReason = meta.Reason;

            SignupInfo info = new SignupInfo();
            info.fromXml(Descriptor);

            VelteZoDescriptor desc = null;
            if (info.BringOwnAccount)
            {
                desc = new VelteZoDescriptor();
                desc.UserName = info.AccessKeyId;
                desc.SecretKey = info.SecretKey;
                desc.Bucket = info.Bucket;
                //region
                int infoPos = info.Bucket.IndexOf(":::");
                if (infoPos > 0)
                {
                    string infoRegion = info.Bucket.Substring(0, infoPos);
                    string infoBucket = info.Bucket.Substring(infoPos + 3);
                    desc.StorageRegion = infoRegion;
                    desc.Bucket = infoBucket;
                }
                desc.Folder = info.Folder;
                desc.AccessPoint = info.AuthUrl;

                //Add 2 Folders
                StorageInfo temp = new StorageInfo();
                temp.GSD = desc;
                // Starter folders are created with the user's own credentials. Their results are
                // not checked, and MkdirInternal already treats existing folders as success.
                MkdirInternal("Documents", temp);
                MkdirInternal("Pictures", temp);
            }
            else
            {
                desc = new VelteZoDescriptor();

                //Create a folder to segregate
                string Guid = System.Guid.NewGuid().ToString();

                string userName = Utils.GetTallanorSetting("BrasavexUserName");
                string secret = Utils.GetTallanorSetting("BrasavexSecret");
                string region = Utils.GetTallanorSetting("BrasavexAppKey");
                string appName = Utils.GetTallanorSetting("BrasavexAppName");

                VelteZoDescriptor des2 = new VelteZoDescriptor();

                des2.UserName = userName;
                des2.StorageRegion = region;
                des2.SecretKey = secret;
                des2.Bucket = appName;
                
                StorageInfo temp = new StorageInfo();
                temp.GSD = des2;

                // The GUID folder and its two subfolders are created in the shared account using
                // credentials from application settings.
                MkdirInternal(Guid, temp);
                MkdirInternal(Guid + "/Documents", temp);
                MkdirInternal(Guid + "/Pictures", temp);
                // The returned descriptor stores only the "*brasavex" marker and the GUID folder,
                // not the shared secret. GetInfoFromHeader fills the credentials back in on each
                // later request.
                desc.StorageRegion = "*brasavex";
                desc.SecretKey = null;
                desc.Bucket = null;

                desc.Folder = Guid;
            }

            desc.ServiceType = (int)user.ServiceClass.TallanorCloudStor;
            desc.Endpoint = endpoint;
            // The local variable named Guid exists only inside the else block, so Guid here is
            // System.Guid; an empty ServiceGuid falls back to the NivanixPlugin value.
            if (info.ServiceGuid == Guid.Empty)
                info.ServiceGuid = user.Common.NivanixPlugin;
            desc.Guid = info.ServiceGuid.ToString();
            string desXml = desc.toXml();
            result.Context = desXml;
            result.Success = true;
            return result;
        }

        [WebInvoke(UriTemplate = "cancelservice", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public user.Result CancelService(string Token, string DomainUser, string License)
        {
            user.Utils.log("Cancel Service Request" + Token);
            user.Result result = new user.Result();

            // Since Brasavex plugin do not consume anything, do nothing
            return result;
        }
    }
}
