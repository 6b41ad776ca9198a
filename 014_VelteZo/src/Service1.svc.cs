/*
 * Runs a per-call WCF REST service that turns path-based file and folder requests into calls on a
 * Box-style storage API, where every item is addressed by a resource id. Most operations read a
 * storage descriptor from the x-glad-storeconfig header. They then get an authenticated client
 * from a static cache keyed by the StorageInfo's accesskey and prefix the request path with the
 * storage folder. The path is resolved to an id by walking folder listings down from the root id
 * "0", and the operation then lists, creates, deletes or renames that item. An x-glad-vendor
 * header can supply the id directly and skip the walk. Uploads and downloads are not streamed
 * through here: the service returns a target URL plus an authorization header for the caller to
 * use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Net;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Activation;
using System.Web;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Xml;
using user;

namespace VelteZo
{
    /// <summary>
    /// PerCall gives each request a fresh instance and Multiple lets requests run at once, so
    /// shared state lives only in statics such as ConnectionCache, which is locked on every access.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class VelteZoBox : IVelteZo
    {
        static user.OneDriveWorker m_Worker = new user.OneDriveWorker(null);
        /// <summary>
        /// These settings are read once, when the type is first used. A change in configuration
        /// takes effect only when the type is loaded again.
        /// </summary>
        public static string clientId = Utils.GetTallanorSetting("BoxClientId");
        public static string clientSecret = Utils.GetTallanorSetting("BoxClientSecret");
        /// <summary>
        /// The fallback applies only when the setting is null; an empty setting string is kept and
        /// would produce relative token and content URLs.
        /// </summary>
        public static string apiUrl = Utils.GetTallanorSetting("BoxApiUrl") ?? "https://api.box.com";
        /// <summary>
        /// Diagnostic endpoint. {*value} captures the rest of the URL path, slashes included, and
        /// the reply echoes it together with the folder flag.
        /// </summary>
        [WebGet(UriTemplate = "echo/{*value}?folder={folder}")]
        public string Echo(string value, bool folder)
        {
            return string.Format("You entered: {0}, {1}", value, folder);
        }

        [WebGet(UriTemplate = "helloworld")]
        public string HelloWorld()
        {
            string clientIp = GetIPAddressString();
            string hostName = WcfRequest.Current.Url.AbsoluteUri;
            // The reply carries the full request URL and the caller's address, which helps check
            // routing and proxy setup.
            return "Hello World @" + WcfRequest.Current.Url + "" +
                "" + " @  IVelteZo(box stor) @ " + clientIp;
        }

        /// <summary>
        /// Prefers the address WCF records on the incoming message and falls back to WcfRequest's
        /// UserHostAddress when that property is missing. It reads OperationContext.Current, so it
        /// works only while a service operation is running.
        /// </summary>
        public static string GetIPAddressString()
        {

            OperationContext context = OperationContext.Current;
            MessageProperties prop = context.IncomingMessageProperties;
            RemoteEndpointMessageProperty ep =
            prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            return ep != null ? ep.Address : WcfRequest.Current.UserHostAddress;
        }

        /// <summary>
        /// Returns the header URL-decoded, so "a%20b" and "a+b" both become "a b". A missing header
        /// stays null, and GetInfoFromHeader relies on that null.
        /// </summary>
        private string GetHdr(string name)
        {
            string hdrParam = WcfRequest.Current.Headers[name];
            return HttpUtility.UrlDecode(hdrParam);
        }
        /// <summary>
        /// The x-glad-altpath header, when non-empty, replaces the path taken from the URL
        /// template. In both cases only one leading slash is removed: "/docs/a.txt" becomes
        /// "docs/a.txt", but "//x" becomes "/x".
        /// </summary>
        private string GetRequestObjectPath(string DefaultPath)
        {
            DefaultPath = WcfRequest.TemplatePath(DefaultPath);
            string altPath = GetHdr("x-glad-altpath");
            //No Path Header
            if (string.IsNullOrEmpty(altPath))
            {
                if (DefaultPath != null && DefaultPath.StartsWith(@"/"))
                    DefaultPath = DefaultPath.Substring(1);

                return DefaultPath;
            }
            //There was some path in header
            if (altPath.StartsWith(@"/"))
                altPath = altPath.Substring(1);

            return altPath;
        }

        /// <summary>
        /// Places the path under the storage folder. For example, folder "root/" and path "a/b"
        /// give "root//a/b", which the Replace turns into "root/a/b". Replace makes a single pass,
        /// so "a///b" comes out as "a//b".
        /// </summary>
        private static string GetRealPath(string path, StorageInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.folder))
                return path;

            path = info.folder + "/" + path;
            path = path.Replace("//", "/");

            return path;
        }

        /// <summary>
        /// Returns null only when the header is absent, and callers report that as
        /// HeaderParsingFailure. Callers invoke this before their try blocks, so anything fromXml
        /// throws is not turned into a Result by them.
        /// </summary>
        private StorageInfo GetInfoFromHeader()
        {
            StorageInfo info = new StorageInfo();
            string configStr = GetHdr("x-glad-storeconfig");

            if (configStr == null)
                return null;

            VelteZoDescriptor gsd = new VelteZoDescriptor();
            gsd.fromXml(configStr);

            info.GSD = gsd;
            return info;
        }

        /// <summary>
        /// Each value is URL-encoded so that characters such as '&amp;' or '=' in the secret or the
        /// token cannot split the form fields.
        /// </summary>
        private static void RequestAccessTokenByRefreshToken(string refreshToken, out OAuthToken token, out OAuthError error)
        {
            string postContent = string.Format(
                "client_id={0}&client_secret={1}&refresh_token={2}&grant_type=refresh_token",
                HttpUtility.UrlEncode(clientId),
                HttpUtility.UrlEncode(clientSecret),
                HttpUtility.UrlEncode(refreshToken));

            RequestAccessToken(postContent, out token, out error);
        }

        /// <summary>
        /// When this returns, either token is set and error is null, or token is null and error is
        /// set. A JSON deserialization exception is not caught here and propagates to the caller.
        /// </summary>
        private static void RequestAccessToken(string postContent, out OAuthToken token, out OAuthError error)
        {
            token = null;
            error = null;

            string authUri = apiUrl + "/oauth2/token";
            HttpWebRequest request = WebRequest.Create(authUri) as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
            try
            {
                // Disposing the writer closes the request stream, which must happen before
                // GetResponse sends the request.
                using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(postContent);
                }

                // HttpWebRequest throws WebException for non-success status codes, so OAuth error
                // bodies arrive through the catch below, not through this branch.
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;

                if (response != null)
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(OAuthToken));
                    token = ser.ReadObject(response.GetResponseStream()) as OAuthToken;
                    if (token != null)
                        return;
                }
            }
            catch (WebException ex)
            {
                // ex.Response is null for failures that produce no HTTP reply, such as name
                // resolution errors or timeouts; those fall through to the generic error.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(OAuthError));
                    error = ser.ReadObject(response.GetResponseStream()) as OAuthError;
                }
            }
            catch (IOException)
            {
            }

            // Covers a null token body, a swallowed IOException, and a WebException that had no
            // response or whose body deserialized to null.
            if (error == null)
            {
                error = new OAuthError("request_failed", "Failed to retrieve user access token.");
            }

        }

        /// <summary>
        /// Loads the stored refresh token from cluster settings, keyed by GSD.AccessKeyId parsed as
        /// a Guid and by SecretKey. It exchanges that token for an access token and writes the
        /// refresh token returned by the endpoint back under the same key, so the next exchange
        /// uses the one issued last. new Guid throws FormatException when AccessKeyId is not a
        /// GUID.
        /// </summary>
        private static BoxClientService GetBoxClientService_New(StorageInfo StorageInfo)
        {
            string refreshToken = ClusterSettings.GetSingleUserSetting(new Guid(StorageInfo.GSD.AccessKeyId), StorageInfo.GSD.SecretKey, "acct_info");

            OAuthToken tk = null;
            OAuthError err = null;

            RequestAccessTokenByRefreshToken(refreshToken, out tk, out err);

            // The OAuthError detail is dropped, and the failure reaches callers only as this fixed
            // message, which their catch blocks copy into Reason.
            if (tk == null)
                throw new InvalidOperationException("Failed to retrieve user access token.");

            BoxClientService bs = new BoxClientService();

            ClusterSettings.AddOrUpdateUserSetting(new Guid(StorageInfo.GSD.AccessKeyId), StorageInfo.GSD.SecretKey, tk.RefreshToken, "acct_info");

            bs.para = tk;
            bs.storageInfo = StorageInfo;
            return bs;
        }

        /// <summary>
        /// Shared by every request and thread; each read and write happens under a lock on the
        /// dictionary itself.
        /// </summary>
        static Dictionary<string, BoxClientService> ConnectionCache = new Dictionary<string, BoxClientService>();
        /// <summary>
        /// Reuses a cached client while its token has more than 15 minutes left; otherwise it
        /// builds a new one and stores it. The token exchange runs outside the lock, so concurrent
        /// cache misses for one key can each run it, and the one that finishes last is the one
        /// kept.
        /// </summary>
        private static BoxClientService GetBoxClientService(StorageInfo StorageInfo)
        {
            string cacheKey = StorageInfo.accesskey;

            lock (ConnectionCache)
            {
                if (ConnectionCache.ContainsKey(cacheKey))
                {

                    BoxClientService bin = ConnectionCache[cacheKey];

                    if (bin != null)
                    {
                        // Expiry is compared with local DateTime.Now. For example, if the expiry
                        // is 10:40, a check at 10:20 sees 20 minutes and reuses the client, while
                        // a check at 10:26 sees 14 minutes and refreshes. A cached null entry also
                        // leads to a refresh.
                        TimeSpan left = bin.para.TokenExpiry.Subtract(DateTime.Now);

                        if (left.TotalMinutes > 15)
                            return bin;
                    }
                }
            }

            BoxClientService outp = GetBoxClientService_New(StorageInfo);

            if (outp != null)
            {
                lock (ConnectionCache)
                {
                    ConnectionCache[cacheKey] = outp;
                }
            }

            return outp;
        }

        /// <summary>
        /// Splits at the last '/'. "a/b/c.txt" gives ("a/b", "c.txt") and "c.txt" gives ("",
        /// "c.txt"). "/c.txt" has its slash at index 0, so it gives ("", "/c.txt"). A trailing
        /// slash, as in "a/b/", gives ("a/b", "").
        /// </summary>
        private static void GetParentAndShortName(string path, out string Parent, out string ShortName)
        {
            Parent = "";
            ShortName = "";

            int lastSlashIndex = path.LastIndexOf("/");

            if (lastSlashIndex <= 0)
            {
                //there is no '/'
                Parent = "";
                ShortName = path;
                return;
            }

            Parent = path.Substring(0, lastSlashIndex);

            //file missing case, this covers the folder end with '/'
            if (path.EndsWith("/"))
                ShortName = "";
            else
                ShortName = path.Substring(lastSlashIndex + 1);
        }

        /// <summary>
        /// Pages through the parent's listing, starting at offset 0, until a name matches ignoring
        /// case, and returns the first matching entry's Id. It returns null on an empty page or
        /// once offset reaches TotalCount. For example, 250 items served in pages of 100, 100 and
        /// 50 move offset to 100, 200 and 250, and the search stops there.
        /// </summary>
        private static string GetChildResourceId(string parentRid, string ShortName,BoxClientService client)
        {
            int offset = 0;
            while (true)
            {
                BoxFolderItems fi = client.dir(parentRid, offset);
                if (fi == null || fi.Entries.Length == 0) return null;
                foreach (BoxEntry entry in fi.Entries)
                {
                    if (string.Compare(ShortName, entry.Name, true) == 0) return entry.Id;
                }
                offset += fi.Entries.Length;
                if (offset >= fi.TotalCount) return null;
            }
        }

        /// <summary>
        /// Resolves recursively from the root id "0", making one listing walk per path segment on
        /// every call. For "a/b", it finds "a" among the children of "0" and then "b" among the
        /// children of the id found for "a". It returns null as soon as any segment is missing.
        /// Callers strip leading slashes first, because a segment that still starts with '/' would
        /// be matched as a name containing the slash.
        /// </summary>
        private static string GetResourceIdByCache(string Path, BoxClientService client, bool write = false)
        {
            if (string.IsNullOrEmpty(Path) || Path == "/")
            {
                return "0";
            }

            string Parent;
            string ShortName;

            GetParentAndShortName(Path, out Parent, out ShortName);

            string parentRid = GetResourceIdByCache(Parent, client, write);
            if (parentRid == null) return null;

            return GetChildResourceId(parentRid, ShortName, client);
        }

        /// <summary>
        /// Lists every entry of the resolved folder by paging until TotalCount is reached. The
        /// key-marker and max-keys headers do not limit the result.
        /// </summary>
        [WebGet(UriTemplate = "jsondir/{*path}?f={folderonly}", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        public DirResult JsonDir(string path, bool folderonly)
        {

            string kmarker = WebOperationContext.Current.IncomingRequest.Headers["key-marker"];
            string maxkeys = WebOperationContext.Current.IncomingRequest.Headers["max-keys"];

            path = GetRequestObjectPath(path);

            // GetRequestObjectPath already removed one leading slash, so this removes a second
            // one, for example "//a" to "/a" to "a".
            if (path != null && path.StartsWith(@"/"))
                path = path.Substring(1);

            DirResult output = new DirResult();

            StorageInfo info = GetInfoFromHeader();

            if (info == null)
            {
                output.Success = false;
                output.Reason = FAILED_REASON.HeaderParsingFailure.ToString("f");
                return output;
            }
            int maxKeyInt = 0;
            Int32.TryParse(maxkeys, out maxKeyInt);

            try
            {
                BoxClientService client = GetBoxClientService(info);
                string realPath = GetRealPath(path, info);

                string rid = GetHdr("x-glad-vendor");
                // A non-empty x-glad-vendor header is taken as the folder's own id, and path
                // resolution is skipped.
                if (string.IsNullOrEmpty(rid)) rid = GetResourceIdByCache(realPath, client, false);

                // A folder that cannot be found is reported as success with an empty listing, not
                // as an error.
                if (rid == null)
                {
                    output.Success = true;
                    output.Contents = new List<FileNode>();
                    return output;
                }

                int offset = 0;
                output.Contents = new List<FileNode>();

                while (true)
                {

                    BoxFolderItems fi = client.dir(rid, offset);
                    // Offset advances by the full page size before any entries are filtered, so
                    // skipping nameless entries below does not break paging.
                    offset += fi.Entries.Length;

                    foreach (BoxEntry entry in fi.Entries)
                    {

                        FileNode fn = new FileNode();

                        fn.Key = entry.Name;

                        if (string.IsNullOrEmpty(fn.Key))
                            continue;
                        // Only the exact type "folder" counts as a folder. Any other type is
                        // listed as a file with its reported Size.
                        fn.IsFolder = entry.Type == "folder";
                        fn.LastModified = entry.LastModified;

                        if (fn.IsFolder)
                        {
                            fn.Size = 0;
                            string ChildPath;
                            if (string.IsNullOrEmpty(path))
                                ChildPath = fn.Key;
                            else
                                ChildPath = path + "/" + fn.Key;
                        }
                        else
                        {
                            fn.Size = entry.Size;
                        }

                        // Carries the same kind of id that the operations here accept in the
                        // x-glad-vendor header.
                        fn.ItemVendorData = entry.Id;
                        output.Contents.Add(fn);
                    }

                    if (offset >= fi.TotalCount) break;
                }

            }
            catch (WebException we)
            {
                try
                {

                    // The body is scanned for an invalid_grant marker to give a token-specific
                    // message. Any failure while reading it is swallowed, and the generic
                    // WebException message is returned instead.
                    HttpWebResponse httpResponse = (HttpWebResponse)we.Response;
                    if (httpResponse != null)
                    {
                        using (Stream responseStream = httpResponse.GetResponseStream())
                        {
                            using (StreamReader sr = new StreamReader(responseStream))
                            {
                                string respC = sr.ReadToEnd();
                                if ((respC != null) && (respC.Contains("invalid_grant") || respC.Contains("invalid grant")))
                                {
                                    output.Success = false;
                                    output.Reason = "OAuth token expired, please update your storage config in 'My Account' page.";
                                    return output;
                                }
                            }
                        }
                    }

                }
                catch (Exception)
                {
                }

                output.Success = false;
                output.Reason = we.Message;
                return output;

            }
            catch (Exception e)
            {
                // This branch also receives the InvalidOperationException raised when the token
                // refresh fails.
                output.Reason = e.Message;
                return output;
            }

            // Path is the request path without the storage folder prefix, and it is set only on a
            // complete listing.
            output.Path = path;
            output.Success = true;

            return output;
        }

        /// <summary>
        /// Serves the same listing as JsonDir as wrapped XML. JsonDir reads every header again
        /// itself.
        /// </summary>
        [WebGet(UriTemplate = "dir/{*path}?f={folderonly}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public DirResult Dir(string path, bool folderonly)
        {
            string kmarker = WebOperationContext.Current.IncomingRequest.Headers["key-marker"];
            string maxkeys = WebOperationContext.Current.IncomingRequest.Headers["max-keys"];

            return JsonDir(path, folderonly);
        }

        /// <summary>
        /// Here x-glad-vendor names the parent folder in which the new folder is created, not the
        /// folder itself.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "dir/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result MkDir(string path)
        {
            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();

            if (info == null)
            {
                Result output = new Result();
                output.Success = false;
                output.Reason = FAILED_REASON.HeaderParsingFailure.ToString("f");
                return output;
            }

            string rid = GetHdr("x-glad-vendor");

            return MkdirInternal(path, info, rid);
        }

        /// <summary>
        /// Does the same as MkDir, with a bare JSON response.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "jsondir/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonMkDir(string path)
        {
            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();

            if (info == null)
            {
                Result output = new Result();
                output.Success = false;
                output.Reason = FAILED_REASON.HeaderParsingFailure.ToString("f");
                return output;
            }

            string rid = GetHdr("x-glad-vendor");

            return MkdirInternal(path, info, rid);
        }

        [WebInvoke(Method = "DELETE", UriTemplate = "dir/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result RmDir(string path)
        {
            // An empty resolved path, which would stand for the root id "0", returns success
            // without any call. A target that cannot be found also counts as success, so deleting
            // twice does not fail.
            Result output = new Result();

            path = GetRequestObjectPath(path);
            StorageInfo info = GetInfoFromHeader();

            if (info == null)
            {
                Result output2 = new Result();
                output2.Success = false;
                output2.Reason = FAILED_REASON.HeaderParsingFailure.ToString("f");
                return output2;
            }

            string realPath = GetRealPath(path, info);

            try
            {
                if (string.IsNullOrEmpty(realPath))
                {
                    output.Success = true;
                    return output;
                }
                BoxClientService client = GetBoxClientService(info);

                string rid = GetHdr("x-glad-vendor");
                if (string.IsNullOrEmpty(rid)) rid = GetResourceIdByCache(realPath, client, false);
                if (rid == null)
                {
                    output.Success = true;
                    return output;
                }

                output.Success = client.deldir(rid);

            }
            catch (Exception e)
            {
                output.Reason = e.Message;
            }
            return output;
        }

        /// <summary>
        /// Does the same as RmDir, with a bare JSON response.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "jsondir/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonRmDir(string path)
        {
            return RmDir(path);
        }


        /// <summary>
        /// Works like RmDir but calls delfile. A non-empty x-glad-vendor header is taken as the
        /// file's own id.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "file/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result DeleteFile(string path)
        {

            Result output = new Result();
            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();

            if (info == null)
            {
                Result output2 = new Result();
                output2.Success = false;
                output2.Reason = FAILED_REASON.HeaderParsingFailure.ToString("f");
                return output2;
            }

            string realPath = GetRealPath(path, info);

            try
            {
                if (string.IsNullOrEmpty(realPath))
                {
                    output.Success = true;
                    return output;
                }
                BoxClientService client = GetBoxClientService(info);

                string rid = GetHdr("x-glad-vendor");
                if (string.IsNullOrEmpty(rid)) rid =  GetResourceIdByCache(realPath, client, false);
                if (rid == null)
                {
                    output.Success = true;
                    return output;
                }

                output.Success = client.delfile(rid);

            }
            catch (Exception e)
            {
                output.Reason = e.Message;
            }

            return output;
        }

        /// <summary>
        /// Does the same as DeleteFile, with a bare JSON response.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "jsonfile/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonDeleteFile(string path)
        {
            return DeleteFile(path);
        }

        [WebInvoke(Method = "PUT", UriTemplate = "movefile/{*File}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result MoveFile(string File)
        {
            string NewName = WcfRequest.Current.Headers["x-glad-newname"];
            string copyInsted = WcfRequest.Current.Headers["x-glad-copyonly"];
            bool copyOnly = false;
            if (!string.IsNullOrEmpty(copyInsted))
            {
                if (string.Compare(copyInsted, "true", true) == 0)
                    copyOnly = true;
            }
            // Box moves and copies nothing here (storageplugininfo: FileMove false), so the request
            // fails as not supported.
            return new Result() { Reason = FAILED_REASON.NOT_SUPPORT.ToString("f") };
        }

        [WebInvoke(Method = "PUT", UriTemplate = "movefolderfiles/{*Folder}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result MoveFolderFiles(string Folder)
        {
            string NewName = WcfRequest.Current.Headers["x-glad-newname"];
            string copyInsted = WcfRequest.Current.Headers["x-glad-copyonly"];
            bool copyOnly = false;
            if (!string.IsNullOrEmpty(copyInsted))
            {
                if (string.Compare(copyInsted, "true", true) == 0)
                    copyOnly = true;
            }
            // As MoveFile: not supported on Box.
            return new Result() { Reason = FAILED_REASON.NOT_SUPPORT.ToString("f") };
        }

        /// <summary>
        /// Reports FileMove as false, which matches MoveFile and MoveFolderFiles returning
        /// NOT_SUPPORT; other fields keep their constructed values.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "storageplugininfo", BodyStyle = WebMessageBodyStyle.WrappedResponse, ResponseFormat = WebMessageFormat.Xml)]
        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo output = new StoragePluginInfo();
            output.FileMove = false;
            output.Success = true;
            return output;
        }


        /// <summary>
        /// The URL-decoded x-glad-newname header, when present, overrides the name query value.
        /// Rename tries the id as a file first and then as a folder, so one endpoint serves both.
        /// If renamefile throws rather than returning false, renamedir is not tried.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "jsonrename/{*path}?name={name}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonRename(string path, string name)
        {

            string newNameStr = WcfRequest.Current.Headers["x-glad-newname"];
            if (!string.IsNullOrEmpty(newNameStr))
            {
                name = HttpUtility.UrlDecode(newNameStr);
            }

            Result output = new Result();
            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();

            if (info == null)
            {
                output.Success = false;
                output.Reason = FAILED_REASON.HeaderParsingFailure.ToString("f");
                return output;
            }

            string realPath = GetRealPath(path, info);

            try
            {
                BoxClientService client = GetBoxClientService(info);

                string rid = GetHdr("x-glad-vendor");

                if (string.IsNullOrEmpty(rid)) rid = GetResourceIdByCache(realPath, client, false);
                if (rid == null)
                {
                    output.Success = false;
                    // The reason code CannotFindObjectToDelete is also used here for a rename
                    // target that is missing.
                    output.Reason = FAILED_REASON.CannotFindObjectToDelete.ToString("f");
                    return output;
                }


                output.Success = client.renamefile(rid, name);
                if (!output.Success) output.Success = client.renamedir(rid, name);
            }
            catch (Exception e)
            {
                output.Reason = e.Message;
            }

            return output;
        }

        /// <summary>
        /// Does the same as JsonRename, with wrapped XML.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "rename/{*path}?name={name}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result Rename(string path, string name)
        {
            return JsonRename(path, name);
        }

        /// <summary>
        /// The XML and JSON session endpoints both go through CreateDownloadSessionCommon.
        /// </summary>
        [WebGet(UriTemplate = "session/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Xml)]
        public DownloadResult CreateDownloadSession(string path)
        {
            return CreateDownloadSessionCommon(path);
        }

        [WebGet(UriTemplate = "jsonsession/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public DownloadResult JsonCreateDownloadSession(string path)
        {
            return CreateDownloadSessionCommon(path);
        }

        [WebGet(UriTemplate = "file/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Xml)]
        public Stream DownloadFile(string path)
        {
            return null;
        }

        /// <summary>
        /// Upload sessions under both route names are produced by UploadFile.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "jsonsession/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public UploadResult JsonCreateUploadSession(string path, string useragent)
        {
            return UploadFile(path, useragent);
        }

        [WebInvoke(Method = "PUT", UriTemplate = "session/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public UploadResult CreateUploadSession(string path, string useragent)
        {
            return UploadFile(path, useragent);
        }

        /// <summary>
        /// Sends no file data. It returns instructions telling the caller to POST the file, with
        /// the returned authorization header, to a content URL. The html4browser agent is refused
        /// here, taken from the u query value. A missing storage header gives the literal reason
        /// "Missing configuration" instead of HeaderParsingFailure.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "file/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public UploadResult UploadFile(string path, string useragent)
        {
            UploadResult output = new UploadResult();

            if (useragent != null && useragent == "html4browser")
            {
                output.Success = false;
                output.Reason = FAILED_REASON.UnsupportedHTML4BrowserOperation.ToString("f");
                return output;
            }

            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();

            if (info == null)
            {
                output.Reason = "Missing configuration";
                output.Success = false;
                return output;
            }

            try
            {
                BoxClientService client = GetBoxClientService(info);
                string realPath = GetRealPath(path, info);

                string Parent;
                string ShortName;

                GetParentAndShortName(realPath, out Parent, out ShortName);

                string prid = GetHdr("x-glad-vendor");
                // x-glad-vendor is taken as the parent folder's id here. Missing parent folders
                // are not created, and the request fails below.
                if (string.IsNullOrEmpty(prid)) prid = GetResourceIdByCache(Parent, client, true);

                string childId = null;

                if (prid == null)
                {
                    output.Success = false;
                    output.Reason = FAILED_REASON.CannotFindObjectToDelete.ToString("f");
                    return output;
                }

                // An existing file with the same name, ignoring case, switches the upload to that
                // file's own content URL.
                childId = GetChildResourceId(prid, ShortName, client);

                output.Meta = new List<NamedValue>();
                output.Para = new List<NamedValue>();
                output.PostMeta = new List<NamedValue>();

                output.Meta.Add(client.GetAuthHeader());
                output.Status = "continue";
                output.Method = "POST";
                output.NextStep = NEXT_STEP.UploadViaCloudStorageNode.ToString("f");

                // For example, with realPath "docs/r.txt", a "docs" folder whose id is 123, and no
                // "r.txt" in it, the caller posts to apiUrl + "/2.0/files/content" with form field
                // folder_id=123 and file name "r.txt".
                if (string.IsNullOrEmpty(childId))
                {
                    output.Url = apiUrl + "/2.0/files/content";
                    output.FormPostFileName = ShortName;
                    output.FormPostFileField = "uploadFile1";
                    NamedValue folder_id = new NamedValue();
                    folder_id.Name = "folder_id";
                    folder_id.Value = prid;
                    output.PostMeta.Add(folder_id);
                }
                else
                {
                    output.Url = apiUrl + "/2.0/files/" + childId + "/content";
                    output.FormPostFileName = ShortName;
                    output.FormPostFileField = "uploadFile1";
                }

                output.Success = true;
            }
            catch (Exception e)
            {
                output.Reason = e.Message;
            }

            return output;
        }
        
        /// <summary>
        /// Reports Success and FileExist as true for any path once the storage header is present;
        /// no storage call is made.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "fileinfo/{*path}", BodyStyle = WebMessageBodyStyle.WrappedResponse, ResponseFormat = WebMessageFormat.Xml)]
        public BasicFileInfo GetBasicFileInfo(string path)
        {

            BasicFileInfo output = new BasicFileInfo();

            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                output.Success = false;
                output.Reason = FAILED_REASON.HeaderParsingFailure.ToString("f");
                return output;
            }
            try
            {
                output.Success = true;
                output.FileExist = true;
                return output;
            }
            catch (Exception)
            {
                output.Success = true;
                output.FileExist = false;
                return output;
            }
        }

        /// <summary>
        /// Creates the last path segment inside its parent. "docs/new" resolves "docs" and calls
        /// mkdir with "new". The rid argument, when non-empty, is the parent's id. An empty path
        /// succeeds without a call. A missing parent gives Success false with no Reason, and no
        /// intermediate folders are created.
        /// </summary>
        public static Result MkdirInternal(string path, StorageInfo StorageInfo, string rid)
        {
            Result output = new Result();

            string realPath = GetRealPath(path, StorageInfo);

            try
            {
                if (string.IsNullOrEmpty(realPath))
                {
                    output.Success = true;
                    return output;
                }


                string Parent;
                string ShortName;

                GetParentAndShortName(realPath, out Parent, out ShortName);

                BoxClientService client = GetBoxClientService(StorageInfo);

                bool success = false;

                if (string.IsNullOrEmpty(rid)) rid = GetResourceIdByCache(Parent, client, true);
                if (rid != null)
                {
                    success = client.mkdir(rid, ShortName);
                }

                output.Success = success;
            }
            catch (Exception e)
            {
                output.Reason = e.Message;
            }

            return output;
        }

        /// <summary>
        /// Returns the content URL and authorization header for the caller to fetch the file
        /// itself. Here html4browser comes from the x-glad-useragent header, while UploadFile takes
        /// it from the u query value. A missing storage header gives 403, a missing item 404, and
        /// any exception 400.
        /// </summary>
        private DownloadResult CreateDownloadSessionCommon(string path)
        {
            string uagent = GetHdr("x-glad-useragent");
            DownloadResult output = new DownloadResult();

            if (uagent != null && uagent == "html4browser")
            {
                output.Success = false;
                output.Reason = FAILED_REASON.UnsupportedHTML4BrowserOperation.ToString("f");
                return output;
            }

            path = GetRequestObjectPath(path);
            // Removes a second leading slash, as JsonDir does, before the storage folder is
            // prefixed.
            if (path != null && path.StartsWith(@"/"))
                path = path.Substring(1);

            StorageInfo info = GetInfoFromHeader();

            if (info == null)
            {
                output.Success = false;
                output.StatusCode = HttpStatusCode.Forbidden;
                return output;
            }

            path = GetRealPath(path, info);

            try
            {
                BoxClientService client = GetBoxClientService(info);

                string rid = GetHdr("x-glad-vendor");

                if (string.IsNullOrEmpty(rid)) rid = GetResourceIdByCache(path, client, false);
                if (rid == null)
                {

                    output.Success = false;
                    output.Reason = FAILED_REASON.CannotFindObjectToDelete.ToString("f");
                    output.StatusCode = HttpStatusCode.NotFound;
                    output.StatusDescription = output.Reason;
                    return output;
                }

                output.Success = true;
                output.Url = apiUrl + "/2.0/files/" + rid + "/content";

                output.Meta = new List<NamedValue>();
                output.Meta.Add(client.GetAuthHeader());
            }
            catch (Exception e)
            {
                output.StatusCode = HttpStatusCode.BadRequest;
                output.StatusDescription = e.Message;
                output.Success = false;
                output.Reason = e.Message;
            }

            return output;
        }

        /// <summary>
        /// Diagnostic endpoint like HelloWorld, with different reply text.
        /// </summary>
        [WebGet(UriTemplate = "helloworld2")]
        public string HelloWorld2()
        {
            string clientIp = GetIPAddressString();
            string hostName = WcfRequest.Current.Url.AbsoluteUri;
            return "Hello World2 @ GHelper " + WcfRequest.Current.Url + "" +
                "" + " @  IMelbevexStorage @ " + clientIp;
        }
        
        /// <summary>
        /// Unlike GetHdr, this returns the raw header value without URL-decoding; null when the
        /// header is absent.
        /// </summary>
        private static string GetTokenFromHeader()
        {
            return WebOperationContext.Current.IncomingRequest.Headers["x-glad-token"];
        }

        /// <summary>
        /// Also returns the raw, undecoded value; null when the header is absent.
        /// </summary>
        private static string GetSysTokenFromHeader()
        {
            return WebOperationContext.Current.IncomingRequest.Headers["x-glad-systok"];
        }

        /// <summary>
        /// Converts the signup XML in Descriptor into a VelteZoDescriptor and returns its XML in
        /// Context; nothing is stored. The endpoint is the request URL cut just after its last '/',
        /// so ".../Service1.svc/signupservice" becomes ".../Service1.svc/".
        /// </summary>
        [WebInvoke(UriTemplate = "signupservice", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result SignupService(string DomainUser, string Descriptor, string WcfEndPoint)
        {
            Result output = new Result();

            string endPoint = WcfRequest.Current.Url.AbsoluteUri;
            int lastDot = endPoint.LastIndexOf("/");
            if (lastDot > 0)
            {
                endPoint = endPoint.Substring(0, lastDot + 1);
            }

            SignupInfo signupInfo = new SignupInfo();
            signupInfo.fromXml(Descriptor);

            VelteZoDescriptor storageDescriptor = null;

            {
                storageDescriptor = new VelteZoDescriptor();
                storageDescriptor.AccessKeyId = signupInfo.AccessKeyId;
                storageDescriptor.SecretKey = signupInfo.SecretKey;
                storageDescriptor.Bucket = signupInfo.Bucket;
                storageDescriptor.Folder = signupInfo.Folder;
                storageDescriptor.AccessPoint = signupInfo.AuthUrl;
                storageDescriptor.UserName = signupInfo.UserName;
                storageDescriptor.StorageRegion = signupInfo.StorageRegion;
            }


            StorageInfo info = new StorageInfo();
            info.GSD = storageDescriptor;
            storageDescriptor.ServiceType = (int)ServiceClass.TallanorCloudStor;

            storageDescriptor.Endpoint = endPoint;

            // An empty ServiceGuid falls back to Common.OpenStackPlugin, so the descriptor always
            // carries a non-empty Guid string.
            if (signupInfo.ServiceGuid == Guid.Empty)
                signupInfo.ServiceGuid = Common.OpenStackPlugin;
            storageDescriptor.Guid = signupInfo.ServiceGuid.ToString();

            string serializedDescriptor = storageDescriptor.toXml();
            output.Context = serializedDescriptor;
            output.Success = true;

            return output;
        }

        /// <summary>
        /// Only logs the request and returns a default Result; no stored setting or cached client
        /// is changed.
        /// </summary>
        [WebInvoke(UriTemplate = "cancelservice", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result CancelService(string Token, string DomainUser, string License)
        {
            Utils.log("Cancel Service Request");
            return new Result();
        }
    }
}
