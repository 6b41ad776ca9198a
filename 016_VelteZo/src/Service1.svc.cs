/*
 * Serves a REST-style WCF storage API that maps slash-separated paths onto folders and files in a
 * Google Docs account, using the GData Documents client. Most operations read an XML storage
 * descriptor from the x-glad-storeconfig header and may prefix the path with the account's folder.
 * They then take a GoogleDriveService from a process-wide cache keyed by the storage access key,
 * and find the parent folder either from a resource-id header or by walking the path from the root
 * one folder at a time. Listing, mkdir, delete and rename act on the store directly. Download and
 * upload sessions only return a URL plus the auth and version headers the client must send itself.
 * Signup builds a new descriptor and, for accounts not brought by the user, first creates a folder
 * named by a fresh GUID in a shared account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;
using System.Net;
using user;

using System.Web;
using Google.GData.Documents;
using Google.GData.Client;

using wcfclient;


namespace VelteZo
{
    /// <summary>
    /// PerCall gives each request its own instance, and Multiple lets requests run at once, so any
    /// state shared between requests must be static and guarded, as the connection cache is.
    /// </summary>
    [ServiceBehavior(InstanceContextMode=InstanceContextMode.PerCall,ConcurrencyMode = ConcurrencyMode.Multiple)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class Service1 : IVelteZo,IStorageService
    {
        /// <summary>
        /// Shared by all per-call instances and keyed by StorageInfo.accesskey, which also serves
        /// as the OAuth refresh token; every read and write of it takes a lock on the dictionary
        /// itself.
        /// </summary>
        static Dictionary<string, GoogleDriveService> ConnectionCache = new Dictionary<string, GoogleDriveService>();

        /// <summary>
        /// Resolves a relative folder path to a resource id by recursion: the parent path is
        /// resolved first, then the last segment is searched for among that parent's children. For
        /// "docs/reports", "docs" is looked up under "root", and "reports" under the id found for
        /// "docs". Returns "root" for an empty path or "/", and null as soon as any segment is
        /// missing or is not a folder. Each level costs one or two feed queries, because nothing is
        /// stored between calls.
        /// </summary>
        private static string GetResourceIdByCache(string Path, GoogleDriveService client, bool write=false)
        {
            if ((string.IsNullOrEmpty(Path)) || (Path == "/"))
                return "root";

            string Parent = null;
            string ShortName = null;
            GetParentAndShortName(Path, out Parent, out ShortName);

            // A null from any ancestor ends the walk early, so a missing middle folder makes the
            // whole path unresolvable.
            string ParentRid = GetResourceIdByCache(Parent, client, write);
            if (ParentRid == null)
                return null;

            Google.GData.Documents.FolderQuery folderQuery = null;

            // An empty parent id builds a query without a folder, and any other id scopes the
            // query to that folder's children.
            if (ParentRid == "")
                folderQuery = new FolderQuery();
            else
                folderQuery = new FolderQuery(ParentRid);

            // The title filter narrows the server-side result, but the exact, case-sensitive title
            // comparison and the folder check below still decide the match.
            folderQuery.Title = ShortName;

            DocumentsFeed feed = client.Query(folderQuery); // We are using the folderQuery created previously.
            foreach (DocumentEntry entry in feed.Entries)
            {
                // Only a folder with exactly this title counts; a file with the same name is
                // passed over, so a path segment can never resolve to a file.
                if (entry.Title.Text == ShortName)
                {
                    if (entry.IsFolder)
                        return entry.ResourceId;
                }
            }

            // Second pass: the same folder is listed with an empty title and the children are
            // compared by hand, for names the title-filtered query did not return.
            if (ParentRid == "")
                folderQuery = new FolderQuery();
            else
                folderQuery = new FolderQuery(ParentRid);

            folderQuery.Title = "";

            feed = client.Query(folderQuery); // We are using the folderQuery created previously.
            foreach (DocumentEntry entry in feed.Entries)
            {
                if (entry.Title.Text == ShortName)
                {
                    if (entry.IsFolder)
                        return entry.ResourceId;
                }
            }

            return null;
        }


      
        /// <summary>
        /// Returns a cached service while its access token still has more than 15 minutes left, and
        /// otherwise builds a new one, which refreshes the token over the network. For example, a
        /// token expiring ten minutes from now is too close, so a new service replaces the entry.
        /// The lock covers only the lookup and the store, never the refresh, so two concurrent
        /// requests with the same key may each build a service; the later store replaces the
        /// earlier one.
        /// </summary>
        private static GoogleDriveService GetGoogleDocumentService(user.StorageInfo StorageInfo)
        {
          
            string CacheKey = StorageInfo.accesskey;

            lock (ConnectionCache)
            {                
                if (ConnectionCache.ContainsKey(CacheKey))
                {
                    GoogleDriveService can = ConnectionCache[CacheKey];
                    if (can != null)
                    {
                        // TokenExpiry and DateTime.Now are subtracted as given, so both must be in
                        // the same clock (local time here) for the 15-minute margin to hold.
                        TimeSpan left = can.para.TokenExpiry.Subtract(DateTime.Now);
                        if (left.TotalMinutes > 15)
                            return can;
                    }
                }
            }

            // Built outside the lock so a slow token refresh does not hold up requests for other
            // accounts.
            GoogleDriveService item = GetGoogleDocumentService_New(StorageInfo);
            if (item != null)
            {
                lock (ConnectionCache)
                {
                    ConnectionCache[CacheKey] = item;
                }
            }

            return item;

            
        }
       

        /// <summary>
        /// Picks the object path: a URL-encoded x-glad-altpath header takes priority over the path
        /// taken from the URI template. Either way one leading slash is removed, so "/a/b" becomes
        /// "a/b"; a null default path is returned as null.
        /// </summary>
        private string GetRequestObjectPath(string DefaultPath)
        {
            string altpath = HttpUtility.UrlDecode(HttpContext.Current.Request.Headers["x-glad-altpath"]);
            if (string.IsNullOrEmpty(altpath) == false)
            {
                if (altpath.StartsWith("/"))
                    altpath = altpath.Substring(1);

                return altpath;
            }

            if (DefaultPath != null)
                if (DefaultPath.StartsWith("/"))
                    DefaultPath = DefaultPath.Substring(1);

            return DefaultPath;
        }

        /// <summary>
        /// Diagnostic endpoint that echoes the wildcard path and the folder flag back as text.
        /// </summary>
        [WebGet(UriTemplate = "echo/{*value}?folder={folder}")]
        public string Echo(string value, bool folder)
        {
            return string.Format("You entered: {0}, {1}", value, folder);
        }

        /// <summary>
        /// Diagnostic endpoint reporting the request URL and the caller's remote address.
        /// </summary>
        [WebGet(UriTemplate = "helloworld")]
        public string HelloWorld()
        {
            string result = GetIPAddressString();

            string myurl = HttpContext.Current.Request.Url.AbsoluteUri;
            return "Hello World @" + HttpContext.Current.Request.Url + " @  IVelteZo(googdrive stor) @ " + result;
        }

        /// <summary>
        /// Reads the caller's address from the WCF remote-endpoint message property, so it works
        /// only inside an operation that has a current OperationContext.
        /// </summary>
        public static string GetIPAddressString()
        {
            OperationContext context = OperationContext.Current;
            MessageProperties properties = context.IncomingMessageProperties;
            RemoteEndpointMessageProperty endpoint = properties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            string result = endpoint.Address;

            return result;
        }
        /// <summary>
        /// Builds the StorageInfo for a request from the x-glad-storeconfig XML header; null here
        /// (header absent) is what every caller turns into MISSING_STORAGECONFIG or an HTTP error.
        /// Two marker values in AccessKeyId are swapped for server settings: "*" fills the access
        /// key, secret and bucket, and "*googdrive" fills the shared refresh token, so a stored
        /// descriptor never has to carry those values itself.
        /// </summary>
        private user.StorageInfo GetInfoFromHeader()
        {

            user.StorageInfo info = new user.StorageInfo();

            string x_glad_storeconfig = WebOperationContext.Current.IncomingRequest.Headers["x-glad-storeconfig"];
            if (x_glad_storeconfig == null)
                return null;

            VelteZoDescriptor GSD = new VelteZoDescriptor();
            GSD.fromXml(x_glad_storeconfig);

            if (GSD.AccessKeyId == "*")
            {
                string AmazonAccessKey = Utils.GetTallanorSetting("AccessKey");
                string AmazonSecurityKey = Utils.GetTallanorSetting("Secret");
                string Bucket = Utils.GetTallanorSetting("Bucket");

                GSD.AccessKeyId = AmazonAccessKey;
                GSD.SecretKey = AmazonSecurityKey;
                GSD.Bucket = Bucket;
            }
            else if (GSD.AccessKeyId == "*googdrive")
            {
                // SignupService writes this marker into descriptors for accounts created in the
                // shared store, so those requests end up using the server's own refresh token.
                GSD.AccessKeyId = Utils.GetTallanorSetting("GoogleDriveRefreshToken");
            }

            info.GSD = GSD;

            return info;
        }

        /// <summary>
        /// Prefixes the path with the account folder when one is set, so each account is kept
        /// inside its folder. With folder "abc", the path "x/y" becomes "abc/x/y", and "/x" first
        /// becomes "abc//x", which Replace collapses to "abc/x". With no info or folder the path is
        /// returned unchanged.
        /// </summary>
        private static string GetRealPath(string path, user.StorageInfo info)
        {
            if ((info == null) || (string.IsNullOrEmpty(info.folder)))
                return path;

            path = info.folder + "/" + path;
            path = path.Replace("//", "/");
            return path;
        }


        /// <summary>
        /// JSON form of Dir; it delegates directly, so both formats share the same lookup and error
        /// handling.
        /// </summary>
        [WebGet(UriTemplate = "jsondir/{*path}?f={folderonly}", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        public DirResult JsonDir(string path, bool folderonly)
        {
            return Dir(path, folderonly);
        }

        /// <summary>
        /// Lists one folder's direct children as FileNodes: folders get size 0, files get DocsSize,
        /// and every node carries its ETag, resource id and UTC modification time. A folder that
        /// cannot be resolved is reported as a successful, empty listing, not as an error.
        /// </summary>
        [WebGet(UriTemplate = "dir/{*path}?f={folderonly}",BodyStyle=WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public DirResult Dir(string path,  bool folderonly)
        {
            // Slashes are stripped again here because the altpath header may have its own leading
            // slash, and result.Path must stay relative.
            path = GetRequestObjectPath(path);

            if (path != null)
                if (path.StartsWith("/"))
                    path = path.Substring(1);

            user.DirResult result = new DirResult();
            user.StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.MISSING_STORAGECONFIG.ToString("f");
                return result;
            }

            string key_marker = WebOperationContext.Current.IncomingRequest.Headers["key-marker"];
            string max_keys = WebOperationContext.Current.IncomingRequest.Headers["max-keys"];
            
            int maxkeys = 0;
            // TryParse leaves maxkeys at 0 when the max-keys header is missing or not a number.
            Int32.TryParse(max_keys, out maxkeys);
            
            try
            {
                GoogleDriveService client = GetGoogleDocumentService(info);
                string myPath = GetRealPath(path, info);

                // A client that already knows the folder's resource id can send it in
                // x-glad-vendor and skip the path walk.
                string vendor = WebOperationContext.Current.IncomingRequest.Headers["x-glad-vendor"];
                if (string.IsNullOrEmpty(vendor))
                    vendor = GetResourceIdByCache(myPath, client);

                if (vendor == null)
                {
                    result.Success = true;
                    result.Contents = new List<FileNode>();
                    return result;
                }


                // Without a title the query returns every child of the folder; the feed is used as
                // returned, without paging or sorting.
                FolderQuery folderQuery = new FolderQuery(vendor);               
                DocumentsFeed feed = client.Query(folderQuery); // We are using the folderQuery created previously.

                result.Contents = new List<FileNode>();

                foreach (DocumentEntry entry in feed.Entries)
                {

                    user.FileNode node = new user.FileNode();
                    node.Key = entry.PCTitle;

                    // Entries with no PCTitle are skipped, since a node with an empty key could
                    // not be addressed by a path later.
                    if (string.IsNullOrEmpty(node.Key))
                        continue;
                    
                    node.IsFolder = entry.IsFolder;
                    node.ETag = entry.Etag;
                    node.OrigKey = entry.ResourceId;
                    

                        DateTime lastEditTime = entry.Updated;
                        // The "u" format gives a universal sortable timestamp ending in Z, after
                        // conversion to UTC.
                        node.LastModified = entry.Updated.ToUniversalTime().ToString("u");
                    
                    if (node.IsFolder)
                    {
                        node.Size = 0;
                        string folderPath;
                        if (string.IsNullOrEmpty(path))
                            folderPath = node.Key;
                        else
                            folderPath = path + "/" + node.Key;
                    }
                    else // File
                    {
                        node.Size = entry.DocsSize;
                    }
                    
                    // ItemVendorData repeats the resource id, which a client can later pass back
                    // in x-glad-vendor or x-glad-pvendor to skip path lookups.
                    node.ItemVendorData = entry.ResourceId;
                    result.Contents.Add(node);
                }

            }
            catch (WebException exc)
            {
                // Reads the HTTP error body to tell an expired or revoked refresh token
                // ("invalid_grant") apart from other failures and gives the user an actionable
                // message.
                try
                {
                    HttpWebResponse rsp = (HttpWebResponse)exc.Response;

                    if (rsp != null)
                    {
                        using (System.IO.Stream mystream = rsp.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(mystream))
                            {
                                string resultJson = reader.ReadToEnd();
                                if (resultJson != null)
                                {
                                    if (resultJson.Contains("invalid_grant") || resultJson.Contains("invalid grant"))
                                    {
                                        result.Success = false;
                                        result.Reason = "OAuth token expired, please update your storage config in 'My Account' page.";

                                        return result;
                                    }                                    
                                }
                            }
                        }
                    }
                    
                }
                catch (Exception ex1)
                {
                }

                // Reached when there was no response, the body held no grant error, or reading it
                // failed; the exception message becomes the reason.
                result.Success = false;
                result.Reason = exc.Message;
                return result;
            }

            catch (Exception ex)
            {
                // Only Reason is filled here; Success is not set by this handler.
                result.Reason = ex.Message;
                return result;
            }

            // Path is the request-relative path, without the account folder prefix added by
            // GetRealPath.
            result.Path = path;
            result.Success = true;

            return result;
        }

        /// <summary>
        /// Creates a new authenticated client: it takes the OAuth2 settings from
        /// GoogleDriveStorageWorker, sets StorageInfo.accesskey as the refresh token, and refreshes
        /// the access token before any request. The parameters are kept on the service so the cache
        /// can read TokenExpiry later.
        /// </summary>
        static GoogleDriveService GetGoogleDocumentService_New(user.StorageInfo StorageInfo)
        {
            Google.GData.Client.OAuth2Parameters parameters = GoogleDriveStorageWorker.GetOAuth2Parameter();
            parameters.RefreshToken = StorageInfo.accesskey;
            Google.GData.Client.OAuthUtil.RefreshAccessToken(parameters);

            Google.GData.Client.GOAuth2RequestFactory requestFactory = new GOAuth2RequestFactory(null, "gcloud", parameters);
            GoogleDriveService service = new GoogleDriveService("gcloud");
            service.RequestFactory = requestFactory;

            service.para = parameters;
            service.storageInfo = StorageInfo;
           
            return service;
        }

        /// <summary>
        /// Creates a folder at the request path; the path may be overridden by x-glad-altpath, and
        /// the storage config must be present before MkdirInternal does the work.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "dir/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public user.Result MkDir(string path)
        {
            path = GetRequestObjectPath(path);
            user.StorageInfo info = GetInfoFromHeader();

            if (info == null)
            {
                user.Result result = new Result();

                result.Success = false;
                result.Reason = FAILED_REASON.MISSING_STORAGECONFIG.ToString("f");
                return result;
            }

            return MkdirInternal(path, info);
        }

        /// <summary>
        /// Splits a path at its last slash. For "a/b/c" it gives Parent "a/b" and ShortName "c";
        /// for "c" it gives Parent "" and "c"; for "a/b/" it gives "a/b" and an empty name. A slash
        /// at index 0 counts as no slash, so "/c" gives Parent "" and ShortName "/c". Path must not
        /// be null.
        /// </summary>
        private static void GetParentAndShortName(string path, out string Parent, out string ShortName)
        {

            Parent = "";
            ShortName = "";

            int lastSlash = path.LastIndexOf("/");
            if (lastSlash <= 0)
            {
                Parent = "";
                ShortName = path;

            }
            else
            {

                Parent = path.Substring(0, lastSlash);
                if (path.EndsWith("/"))
                    ShortName = "";
                else
                    ShortName = path.Substring(lastSlash + 1);

            }
        }

        /// <summary>
        /// Creates one folder and, when its parent is missing, creates the ancestors through
        /// recursion. It is static and reads no request path, so SignupService can also call it to
        /// create an account folder. An existing child with the same name (compared without case,
        /// file or folder) counts as success, which makes the call idempotent.
        /// </summary>
        public static user.Result MkdirInternal(string path, user.StorageInfo StorageInfo)
        {

            user.Result result = new Result();

            // The folder prefix is added here, so the recursive calls below pass the unprefixed
            // path and each call adds the prefix once.
            string myPath = GetRealPath(path, StorageInfo);

            try
            {

                // An empty path names the root (or the account folder itself), which always
                // exists.
                if (string.IsNullOrEmpty(myPath))
                {
                    result.Success = true;
                    return result;
                }

                string Parent = null;
                string ShortName = null;
                GetParentAndShortName(myPath, out Parent, out ShortName);

                GoogleDriveService client = GetGoogleDocumentService(StorageInfo);

                string parentRid = WebOperationContext.Current.IncomingRequest.Headers["x-glad-vendor"];
                if (string.IsNullOrEmpty(parentRid))
                    parentRid = GetResourceIdByCache(Parent, client, true);

                // Parent missing: create it first. With folder "F" and path "a/b", Parent is
                // "F/a"; splitting "a/b" gives "a", 3 - 1 = 2, so MkdirInternal("a") creates "F/a"
                // and the lookup is repeated. For a one-character top-level name such as "b" the
                // difference is 1 and the call fails with "Parent dir not valid".
                if (parentRid == null)
                {
                    string anotherParentPath = "";
                    string anotherShortName = "";
                    GetParentAndShortName(path, out anotherParentPath, out anotherShortName);

                    if (path.Length - anotherParentPath.Length >=2)
                    {
                        result = MkdirInternal(anotherParentPath, StorageInfo);
                        if (!result.Success)
                        {
                            return result;
                        }
                        parentRid = GetResourceIdByCache(Parent, client, true);
                        if (parentRid == null)
                        {
                            result.Success = false;
                            result.Reason = "Parent dir not valid 2";
                            return result;
                        }
                    }
                    else
                    {
                        result.Success = false;
                        result.Reason = "Parent dir not valid";
                        return result;
                    }

                }

                Google.GData.Documents.FolderQuery folderQuery = new FolderQuery(parentRid);
                folderQuery.Title = ShortName;

                DocumentsFeed feed = client.Query(folderQuery); // We are using the folderQuery created previously.
                foreach (DocumentEntry entry in feed.Entries)
                {
                    // Compared in lower case, unlike GetResourceIdByCache, so "Docs" counts as
                    // already present when "docs" exists.
                    if (entry.Title.Text.ToLower() == ShortName.ToLower())
                    {
                        result.Success = true;
                        return result; // No need to do anything
                    }
                }

                DocumentEntry folder = new DocumentEntry();
                folder.IsFolder = true;
                folder.Title.Text = ShortName;

                // Inserting into the parent folder's feed URI creates the new folder inside that
                // parent, not at the root.
                DocumentEntry newFolder = client.Insert(folderQuery.Uri, folder);

                result.Success = true;
            }
            catch (Exception ex)
            {
                // Only Reason is set on failure; Success keeps the value it had, which after a
                // recursive call may be the ancestor's result.
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// JSON form of MkDir.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "jsondir/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public user.Result JsonMkDir(string path)
        {
            return MkDir(path);
        }

        /// <summary>
        /// Removes a folder through the same code path as a file delete.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "dir/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public user.Result RmDir(string path)
        {
            return DeleteResource(path);
        }

        /// <summary>
        /// Deletes the first child of the parent folder whose PCTitle equals the last path segment
        /// exactly. The parent comes from x-glad-pvendor or the path walk. Reports success even
        /// when no child matched, so deleting something absent is not an error; only a parent that
        /// cannot be resolved gives MISSING_RESOURCE.
        /// </summary>
        private user.Result DeleteResource(string path)
        {
            path = GetRequestObjectPath(path);

            user.Result result = new Result();
            user.StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.MISSING_STORAGECONFIG.ToString("f");
                return result;
            }
            try
            {
                string myPath = GetRealPath(path, info);

                GoogleDriveService client = GetGoogleDocumentService(info);

                string Parent = null;
                string ShortName = null;
                GetParentAndShortName(myPath, out Parent, out ShortName);

                string parentrid = WebOperationContext.Current.IncomingRequest.Headers["x-glad-pvendor"];
                if (string.IsNullOrEmpty(parentrid))
                    parentrid = GetResourceIdByCache(Parent, client);

                if (parentrid == null)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.MISSING_RESOURCE.ToString("f");
                    return result;
                }

                Google.GData.Documents.FolderQuery folderQuery = new FolderQuery(parentrid);

                // The parent is listed without a title filter and matched by hand, so names that a
                // server-side title search would miss are still found.
                DocumentsFeed feed = client.Query(folderQuery); // We are using the folderQuery created previously.
                foreach (DocumentEntry entry in feed.Entries)
                {
                    if (entry.PCTitle == ShortName)
                    {
                        // Delete acts on this entry at once; the break keeps later entries with
                        // the same name.
                        entry.Delete();
                        break;
                    }
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }


        /// <summary>
        /// JSON form of RmDir.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "jsondir/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public user.Result JsonRmDir(string path)
        {
            return RmDir(path);
        }

        /// <summary>
        /// File delete shares DeleteResource with RmDir, since a name match does not tell files and
        /// folders apart.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "file/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public user.Result DeleteFile(string path)
        {
            return DeleteResource(path);
        }

        /// <summary>
        /// JSON form of DeleteFile.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "jsonfile/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public user.Result JsonDeleteFile(string path)
        {
            return DeleteFile(path);
        }

       


        /// <summary>
        /// JSON form of Rename.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "jsonrename/{*path}?name={name}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public user.Result JsonRename(string path, string name)
        {
            return Rename(path, name);
        }

        /// <summary>
        /// Renames the first child whose PCTitle exactly matches the last path segment by changing
        /// its title and calling Update. The new name comes from the x-glad-newname header
        /// (URL-decoded) when present, otherwise from the query string, so names that cannot pass
        /// through a query string can still be sent.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "rename/{*path}?name={name}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public user.Result Rename(string path, string name)
        {
            user.Result result = new Result();

            string newname = HttpContext.Current.Request.Headers["x-glad-newname"];
            if (!string.IsNullOrEmpty(newname))
            {
                name = HttpUtility.UrlDecode(newname);
            }

            path = GetRequestObjectPath(path);

            user.StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.MISSING_STORAGECONFIG.ToString("f");
                return result;
            }
            string myPath = GetRealPath(path, info);

            string Parent = null;
            string ShortName = null;
            GetParentAndShortName(myPath, out Parent, out ShortName);

            try
            {
                GoogleDriveService client = GetGoogleDocumentService(info);

                string parentRId = WebOperationContext.Current.IncomingRequest.Headers["x-glad-pvendor"];
                if (string.IsNullOrEmpty(parentRId))
                    parentRId = GetResourceIdByCache(Parent, client);

                if (parentRId == null)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.MISSING_RESOURCE.ToString("f");
                    return result;
                }


                Google.GData.Documents.FolderQuery folderQuery = new FolderQuery(parentRId);

                bool found = false;

                DocumentsFeed feed = client.Query(folderQuery); // We are using the folderQuery created previously.
                foreach (DocumentEntry entry in feed.Entries)
                {
                    // Matching uses PCTitle but the new value is written to Title.Text, so the
                    // caller must supply the name as it should appear in Title.
                    if (entry.PCTitle == ShortName)
                    {
                        entry.Title.Text = name;
                        entry.Update();

                        found = true;
                        result.Success = true;
                        break;
                    }
                }

                if (!found)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.MISSING_RESOURCE.ToString("f");
                }

            }
            catch (Exception ex)
            {
                
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// XML form of the download session; both forms share CreateDownloadSessionCommon.
        /// </summary>
        [WebGet(UriTemplate = "session/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Xml)]
        public DownloadResult CreateDownloadSession(string path)
        {
            return CreateDownloadSessionCommon(path); 
        }

        /// <summary>
        /// JSON form of the download session.
        /// </summary>
        [WebGet(UriTemplate = "jsonsession/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public DownloadResult JsonCreateDownloadSession(string path)
        {
            return CreateDownloadSessionCommon(path);
        }

        /// <summary>
        /// Comparison for sorting FileNodes: folders come before files, then keys in
        /// case-insensitive order. A null other returns -1, so nulls sort last; This must not be
        /// null. Folder "zeta" sorts before file "alpha", and "Beta" before "gamma".
        /// </summary>
        public static int CompareFileNode(user.FileNode This, user.FileNode other)
        {
            if (other == null)
                return -1;

            if ((This.IsFolder == true) && (other.IsFolder == false))
                return -1;

            if ((This.IsFolder == false) && (other.IsFolder == true))
                return 1;

            return string.Compare(This.Key, other.Key, true);
        }

        /// <summary>
        /// Removes the text from the last dot on: "report.tar.gz" becomes "report.tar", "readme"
        /// stays "readme", and a leading-dot name such as ".profile" becomes "". The result serves
        /// as the title filter, and the full ShortName is still compared with PCTitle afterwards.
        /// </summary>
        private string  NoSuffixShortName(string ShortName)
        {
            if (ShortName == null)
                return null;

            int pos = ShortName.LastIndexOf(".");

            if (pos < 0)
                return ShortName;


            if (pos == 0) // filename start with .
                return "";

            
            return ShortName.Substring(0, pos);
        }

        /// <summary>
        /// Prepares a download that the client performs: it finds the file by path and returns its
        /// content URL, plus the auth header and GData-Version header the client must send. Clients
        /// identified as "html4browser" are refused, since they cannot attach those headers.
        /// Missing config maps to 403, a missing parent or file to 404, and any exception to 400.
        /// </summary>
        private DownloadResult CreateDownloadSessionCommon(string path)
        {
            string useragent = WebOperationContext.Current.IncomingRequest.Headers["x-glad-useragent"];

            user.DownloadResult result = new DownloadResult();
            if ((useragent != null) && (useragent == "html4browser"))
            {
                result.Success = false;
                result.Reason = FAILED_REASON.BROWSER_NOT_SUPPORTED.ToString("f");
                return result;
            
            }


            path = GetRequestObjectPath(path);

            if (path != null)
                if (path.StartsWith("/"))
                    path = path.Substring(1);


            user.StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.StatusCode = HttpStatusCode.Forbidden;
                return result;
            }

            string myPath = GetRealPath(path, info);

            try
            {
                GoogleDriveService client = GetGoogleDocumentService(info);

                string Parent = null;
                string ShortName = null;
                GetParentAndShortName(myPath, out Parent, out ShortName);

                string parentRId = WebOperationContext.Current.IncomingRequest.Headers["x-glad-pvendor"];
                if (string.IsNullOrEmpty(parentRId))
                    parentRId = GetResourceIdByCache(Parent, client, false);

                if (parentRId == null)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.MISSING_RESOURCE.ToString("f");
                    result.StatusCode = HttpStatusCode.NotFound;
                    result.StatusDescription = result.Reason;
                    return result;
                }

                bool found = false;

                FolderQuery folderQuery = new FolderQuery(parentRId);
                // The title filter drops the extension, and the exact PCTitle comparison below
                // picks the file.
                folderQuery.Title = NoSuffixShortName(ShortName);
                DocumentsFeed feed = client.Query(folderQuery); // We are using the folderQuery created previously.

                foreach (DocumentEntry entry in feed.Entries)
                {
                    if (ShortName == entry.PCTitle)
                    {
                        found = true;
                        result.Success = true;
                        result.StatusCode = HttpStatusCode.OK;
                        result.Url = entry.Content.Src.Content;

                        string exportFormat = entry.ExportFormat;
                        if (!string.IsNullOrEmpty(exportFormat))
                        {
                            // Appended with "&" on the assumption that the content URL already has
                            // a query string; entries with an export format get it passed along.
                            result.Url += string.Format("&exportFormat={0}", exportFormat);
                        }
                        
                            if (entry.IsPresentation)
                            {
                                // Presentation URLs are replaced by the final location of their
                                // redirect chain, found by GetPresentationUrl; if that fails, Url
                                // becomes null.
                                result.Url = GetPresentationUrl(result.Url, client);
                            }

                        result.Meta = new List<NamedValue>();
                        // The client must send these headers with its own download request, since
                        // the URL alone carries no authorization.
                        NamedValue value = client.GetAuthHeader();
                        result.Meta.Add(value);

                        NamedValue value1 = new NamedValue();
                        value1.Name = "GData-Version";
                        value1.Value = "3.0";
                        result.Meta.Add(value1);
                        
                        break;
                    }
                }

                if (!found)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.MISSING_RESOURCE.ToString("f");
                    result.StatusCode = HttpStatusCode.NotFound;
                    result.StatusDescription = result.Reason;
                }
            }
            catch (Exception ex)
            {
                result.StatusCode = HttpStatusCode.BadRequest;
                result.StatusDescription = ex.Message;
                result.Success = false;
                result.Reason = ex.Message;
            }

            return result;
        }


        /// <summary>
        /// Follows 302 redirects by hand so the auth and GData-Version headers go on every hop,
        /// which automatic redirects would not do. It makes at most six requests: with maxAttempt
        /// at 6 and six 302 replies in a row, the sixth Location is returned without being fetched.
        /// Any other status ends the loop and returns the URL last requested. Any exception,
        /// including the WebException GetResponse throws for error statuses, returns null.
        /// </summary>
        private string GetPresentationUrl(string url, GoogleDriveService client)
        {

            try
            {
                HttpWebRequest myHttpWebRequest = null;

                string myUrl = url;

                HttpWebResponse myHttpWebResponse = null;

                bool LocationFound = false;

                int maxAttempt = 6;
                do
                {
                    // Create a 'HttpWebRequest' object for the specified url.
                    myHttpWebRequest = (HttpWebRequest)WebRequest.Create(myUrl);
                    myHttpWebRequest.Method = "GET";

                    NamedValue value = client.GetAuthHeader();
                    myHttpWebRequest.Headers[value.Name] = value.Value;
                    myHttpWebRequest.Headers["GData-Version"] =  "3.0";

                    // Automatic redirects are turned off so each Location can be read and
                    // requested again with the headers set above.
                    myHttpWebRequest.AllowAutoRedirect = false;



                    myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();

                    LocationFound = false;
                    if ((myHttpWebResponse != null) && (myHttpWebResponse.StatusCode == HttpStatusCode.Found))
                    {
                        myUrl = myHttpWebResponse.Headers["Location"];
                        LocationFound = true;
                        // Each redirect response is closed before the next request so its
                        // connection returns to the pool.
                        myHttpWebResponse.Close();
                        myHttpWebResponse = null;
                    }


                    maxAttempt--;
                }
                while ((LocationFound)&&(maxAttempt>0));


                if (myHttpWebResponse != null)
                {
                    myHttpWebResponse.Close();
                }

                return myUrl;



            }
            catch (Exception ex)
            {
                return null;
            }


        }

        /// <summary>
        /// Sends no file content: the operation always returns a null stream, with 401 when the
        /// storage config is missing and otherwise a 200 status; file bytes are reached through the
        /// download session URL.
        /// </summary>
        [WebGet(UriTemplate = "file/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Xml)]
        public Stream DownloadFile(string path)
        {
            user.Result result = new Result();

            user.StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Unauthorized;
                WebOperationContext.Current.OutgoingResponse.StatusDescription = FAILED_REASON.MISSING_STORAGECONFIG.ToString("f");
                return null;
            }

            try
            {
                TimeSpan expires = new TimeSpan(00, 30, 00);
                DateTime effective = DateTime.Now.Add(expires);

                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.OK;
            }
            catch (Exception ex)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;
            }

            return null;
        }


        /// <summary>
        /// JSON form of the upload session; both forms run UploadFile.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "jsonsession/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public UploadResult JsonCreateUploadSession(string path, string useragent)
        {
            return UploadFile(path, useragent);
        }

        /// <summary>
        /// XML form of the upload session.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "session/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public UploadResult CreateUploadSession(string path, string useragent)
        {
            return UploadFile(path, useragent);
        }

        /// <summary>
        /// Builds a file-kind Atom category whose label is the file's MIME type.
        /// </summary>
        private Google.GData.Client.AtomCategory GetAtomCategoryByName(string filename)
        {
            string mime = GetFileMimeType(filename);
            return new Google.GData.Client.AtomCategory(Google.GData.Documents.DocumentEntry.FILE_KIND, new Google.GData.Client.AtomUri("http://schemas.google.com/g/2005#kind"), mime);

        }

        /// <summary>
        /// Uses the MimeType lookup by file name and falls back to application/octet-stream when it
        /// finds nothing, so upload headers always carry some content type.
        /// </summary>
        private static string GetFileMimeType(string filename)
        {
            string mime = MimeType.GetMimeType(filename);
            if (string.IsNullOrEmpty(mime))
            {
                mime = "application/octet-stream";
            }
            return mime;
        }

        /// <summary>
        /// Gives the resumable create-session endpoint, either at the account root (no rid) or
        /// inside the folder named by rid.
        /// </summary>
        private string GetResumableMediaLink(string rid)
        {
            if (string.IsNullOrEmpty(rid))
            {
                return string.Format("https://docs.google.com/feeds/upload/create-session/default/private/full?convert=false", rid);
            }
            else
            {
                return string.Format("https://docs.google.com/feeds/upload/create-session/default/private/full/{0}/contents?convert=false", rid);
            }
        }

        /// <summary>
        /// Starts a resumable upload for a new file by POSTing its Atom metadata (title only)
        /// together with the expected MIME type and byte length; the Location header of the
        /// response is the session URL the client then PUTs the bytes to. The metadata is written
        /// to the request stream before GetResponse sends the request.
        /// </summary>
        private string GetUploadLinkNewFile(string rid, string filename, long filesize, GoogleDriveService client)
        {

            string myUrl = GetResumableMediaLink(rid);


            // Create a 'HttpWebRequest' object for the specified url.
            HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(myUrl);
            myHttpWebRequest.Method = "POST";
            myHttpWebRequest.ContentType = "application/atom+xml";

            string mime = GetFileMimeType(filename);

            myHttpWebRequest.Headers.Add("X-Upload-Content-Type", mime);
            myHttpWebRequest.Headers.Add("X-Upload-Content-Length", filesize.ToString());


            myHttpWebRequest.Headers.Add("GData-Version", "3.0");

            NamedValue value = client.GetAuthHeader();
            myHttpWebRequest.Headers.Add(value.Name, value.Value);


            Google.GData.Documents.DocumentEntry document = new Google.GData.Documents.DocumentEntry();
            document.Title.Text = filename;
            document.SaveToXml(myHttpWebRequest.GetRequestStream());


            using (HttpWebResponse myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse())
            {
                return myHttpWebResponse.Headers["Location"];
            }
        }

        /// <summary>
        /// Starts a resumable upload that replaces an existing file's content as a new revision.
        /// If-Match "*" makes the update go through whatever the entry's current ETag is, so edits
        /// made since the listing do not block it. Like the new-file case, the session URL is taken
        /// from the Location header.
        /// </summary>
        private string GetUploadLinkOldFile(string ResumableEditMediaLink, string filename, long filesize, GoogleDriveService client)
        {

            string myUrl = ResumableEditMediaLink + "?new-revision=true";


            // Create a 'HttpWebRequest' object for the specified url.
            HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(myUrl);
            myHttpWebRequest.Method = "PUT";
            myHttpWebRequest.ContentType = "application/atom+xml";

            string mime = GetFileMimeType(filename);

            myHttpWebRequest.Headers.Add("X-Upload-Content-Type", mime);
            myHttpWebRequest.Headers.Add("X-Upload-Content-Length", filesize.ToString());
            myHttpWebRequest.Headers.Add("If-Match", "*");

            myHttpWebRequest.Headers.Add("GData-Version", "3.0");

            NamedValue value = client.GetAuthHeader();
            myHttpWebRequest.Headers.Add(value.Name, value.Value);


            Google.GData.Documents.DocumentEntry document = new Google.GData.Documents.DocumentEntry();
            document.Title.Text = filename;
            document.SaveToXml(myHttpWebRequest.GetRequestStream());


            using (HttpWebResponse myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse())
            {
                return myHttpWebResponse.Headers["Location"];
            }
        }

        /// <summary>
        /// Prepares an upload for the client to send: it resolves the parent folder, looks for a
        /// file with the same name, and returns a resumable session URL, either a new file or a new
        /// revision of the match. It also returns the headers the client must add. NextStep
        /// "buildrequest" and Status "continue" tell the client to send the bytes itself to Url
        /// with Method PUT.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "file/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public UploadResult UploadFile(string path, string useragent)
        {
            user.UploadResult result = new UploadResult();
            result.IsHomeDirectory = true;

            if ((useragent != null) && (useragent == "html4browser"))
            {
                result.Success = false;
                result.Reason = FAILED_REASON.BROWSER_NOT_SUPPORTED.ToString("f");
                return result;

            }

            path = GetRequestObjectPath(path);

            user.StorageInfo info = GetInfoFromHeader();


            if (info == null)
            {
                // Only Status is set here, with the enum name "Forbidden" as text.
                result.Status = System.Net.HttpStatusCode.Forbidden.ToString();
                return result;
            }



            string myPath = GetRealPath(path, info);



            try
            {
                GoogleDriveService client = GetGoogleDocumentService(info);

                string Parent = null;
                string ShortName = null;
                GetParentAndShortName(myPath, out Parent, out ShortName);

                // The parent id header is x-glad-vendor here, while delete, rename and download
                // read x-glad-pvendor.
                string parentrid = WebOperationContext.Current.IncomingRequest.Headers["x-glad-vendor"];
                if (string.IsNullOrEmpty(parentrid))
                    parentrid = GetResourceIdByCache(Parent, client, true);

                if (parentrid == null)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.MISSING_RESOURCE.ToString("f");
                    return result;
                }

                Google.GData.Documents.FolderQuery folderQuery = new FolderQuery(parentrid);
                folderQuery.Title = NoSuffixShortName(ShortName);

                Google.GData.Documents.DocumentEntry foundEntry = null;

                DocumentsFeed feed = client.Query(folderQuery); // We are using the folderQuery created previously.
                // There is no break, so if several children share the name, the last one in the
                // feed is the one updated.
                foreach (DocumentEntry entry in feed.Entries)
                {
                    if (entry.PCTitle == ShortName)
                    {
                        foundEntry = entry;
                    }
                }

                string resultUrlLink = null;
                
                string sizeString = WebOperationContext.Current.IncomingRequest.Headers["x-glad-size"];
                long sizeValue = 0;
                // x-glad-size gives the declared byte length for X-Upload-Content-Length; TryParse
                // leaves 0 if it is missing or not a number.
                long.TryParse(sizeString, out sizeValue);   

                if (foundEntry == null)
                {
                    resultUrlLink = GetUploadLinkNewFile(parentrid, ShortName, sizeValue, client);
                }
                else
                {
                    // An entry without a resumable edit-media link cannot take a new revision, so
                    // it is reported as read-only.
                    if (foundEntry.ResumableEditMediaLink == null)
                    {
                        result.Success = false;
                        result.Reason = "No Edit Link, Read Only";
                        return result;
                    }

                    // The existing title is used, not ShortName, so the revision keeps the file's
                    // current name.
                    resultUrlLink = GetUploadLinkOldFile(foundEntry.ResumableEditMediaLink.AbsoluteUri, foundEntry.Title.Text, sizeValue, client);
                }

                result.Method = "PUT";
                result.Url = resultUrlLink;

                result.Meta = new List<NamedValue>();
                NamedValue value = client.GetAuthHeader();
                result.Meta.Add(value);

                NamedValue value1 = new NamedValue();
                value1.Name = "GData-Version";
                value1.Value = "3.0";
                result.Meta.Add(value1);

                // Content-Type is added only for new files, matching the X-Upload-Content-Type
                // sent when the session was created.
                if (foundEntry == null)
                {
                    NamedValue value2 = new NamedValue();
                    value2.Name = "Content-Type";
                    value2.Value = GetFileMimeType(ShortName);
                    result.Meta.Add(value2);
                }

                result.IsHomeDirectory = true;
                result.Status = "continue";
                result.Success = true;
                result.NextStep = "buildrequest";
                
                    
                    
            }
            catch (GDataRequestException GDGex)
            {
                HttpWebResponse wresp = GDGex.Response as HttpWebResponse;
                if (wresp != null)
                {
                    System.IO.Stream s = wresp.GetResponseStream();
                    using (StreamReader sr = new StreamReader(s))
                    {
                        string streamstr = sr.ReadToEnd();
                        if (!string.IsNullOrEmpty(streamstr))
                            System.Diagnostics.Trace.WriteLine(streamstr);
                    }
                }
            }
            catch(WebException wex)
            {
                HttpWebResponse wresp = wex.Response as HttpWebResponse;
                if (wresp != null)
                {
                    System.IO.Stream s = wresp.GetResponseStream();
                    using (StreamReader sr = new StreamReader(s))
                    {
                        string streamstr = sr.ReadToEnd();
                        if (!string.IsNullOrEmpty(streamstr))
                            System.Diagnostics.Trace.WriteLine(streamstr);
                    }
                }
            }
            catch (Exception ex)
            {
                // Other failures set HTTP 400, and the message goes into both the status
                // description and NextStep.
                WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;

                result.Status = "fail";
                result.NextStep = ex.Message;
            }

            return result;
           
        }


        /// <summary>
        /// With a storage config present, every path is reported as an existing file; storage is
        /// not queried.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "fileinfo/{*path}", BodyStyle = WebMessageBodyStyle.WrappedResponse, ResponseFormat = WebMessageFormat.Xml)]
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            user.BasicFileInfo result = new BasicFileInfo();
            path = GetRequestObjectPath(path);

            user.StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.MISSING_STORAGECONFIG.ToString("f");
                return result;
            }

            try
            {
                result.Success = true;
                result.FileExist = true;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = true;
                result.FileExist = false;
                return result;
            }
        }



        /// <summary>
        /// Second diagnostic endpoint, same data as HelloWorld with a different label.
        /// </summary>
        [WebGet(UriTemplate = "helloworld2")]
        public string HelloWorld2()
        {

            string result = GetIPAddressString();

            string myurl = HttpContext.Current.Request.Url.AbsoluteUri;
            return "Hello World2 @ GHelper " + HttpContext.Current.Request.Url + " @  IMelbevexStorage @ " + result;
        }


        /// <summary>
        /// Per-user token that SignupService passes on to the user management call.
        /// </summary>
        private static string GetTokenFromHeader()
        {
            return WebOperationContext.Current.IncomingRequest.Headers["x-glad-token"];
        }

        /// <summary>
        /// Management token that SignupService checks before doing anything else.
        /// </summary>
        private static string GetSysTokenFromHeader()
        {
            return WebOperationContext.Current.IncomingRequest.Headers["x-glad-systok"];
        }

        /// <summary>
        /// Registers storage for a user and returns the new descriptor XML in Result.Context. The
        /// caller must present a valid system token; the user's metadata is then fetched through
        /// UserMgmtLib at the given WCF endpoint. With BringOwnAccount the caller's own credentials
        /// and folder are copied; otherwise a folder named by a new GUID is created in the shared
        /// account, and the descriptor points at it with the "*googdrive" marker.
        /// </summary>
        [WebInvoke(UriTemplate = "signupservice", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public user.Result SignupService(string DomainUser, string Descriptor, string WcfEndPoint)
        {

            user.Result result = new Result();

            string systoken = GetSysTokenFromHeader();

            if (!user.AccessTicket.CheckSystemToken(systoken))
            {
                result.Success = false;
                result.Reason = FAILED_REASON.NOT_AUTH_MANAGEMENT_TOKEN.ToString();
                return result;
            }

            string token = GetTokenFromHeader();

            if (string.IsNullOrEmpty(DomainUser))
            {
                // An empty domain user is replaced by ".".
                DomainUser = ".";
            }

            string myurl = HttpContext.Current.Request.Url.AbsoluteUri;
            // Keeps the request URL up to and including its last slash, so
            // ".../Service1.svc/signupservice" becomes ".../Service1.svc/", the base URL stored as
            // the descriptor's Endpoint.
            int lastSlash = myurl.LastIndexOf("/");

            if (lastSlash > 0)
                myurl = myurl.Substring(0, lastSlash + 1);

            UserMgmtLib userMgmtLib = new UserMgmtLib(WcfEndPoint);
            userMgmtLib.x_glad_token = token;
            MetaResult metaResult = userMgmtLib.User_GetMeta(DomainUser, user.Common.HomeStorageServiceString, "service_storage");

            // A failed metadata lookup ends signup; its Reason is passed on and Success is not set
            // here.
            if (metaResult.Success == false)
            {
                result.Reason = metaResult.Reason;
                return result;
            }

            string license = metaResult.Reason;

            SignupInfo sInfo = new SignupInfo();
            sInfo.fromXml(Descriptor);

            VelteZoDescriptor newdesc = null;
            if (sInfo.BringOwnAccount == true)
            {
                newdesc = new VelteZoDescriptor();
                newdesc.AccessKeyId = sInfo.AccessKeyId;
                newdesc.SecretKey = sInfo.SecretKey;
                newdesc.Bucket = sInfo.Bucket;
                newdesc.Folder = sInfo.Folder;
                newdesc.AccessPoint = sInfo.AuthUrl;
                newdesc.UserName = sInfo.UserName;
                newdesc.StorageRegion = sInfo.StorageRegion;

                user.StorageInfo info = new user.StorageInfo();
                info.GSD = newdesc;
            }
            else
            {
                newdesc = new VelteZoDescriptor();

                string myGuid = Guid.NewGuid().ToString();
                
                // The shared account's refresh token is used directly, with an empty folder, so
                // the GUID folder is created at that account's root.
                string MasterRefreshToken = Utils.GetTallanorSetting("GoogleDriveRefreshToken");

                VelteZoDescriptor desc = new VelteZoDescriptor();
                desc.AccessKeyId = MasterRefreshToken;
                desc.Folder = "";

                user.StorageInfo info = new user.StorageInfo();
                info.GSD = desc;

                // If the folder cannot be created, the MkdirInternal result is returned as the
                // signup result.
                user.Result mkResult = Service1.MkdirInternal(myGuid, info);
                if (!mkResult.Success)
                    return mkResult;
                // Storing the marker instead of the real token means GetInfoFromHeader fills in
                // the shared refresh token on every later request, and Folder = GUID keeps this
                // user's paths inside that folder through GetRealPath.
                newdesc.AccessKeyId = "*googdrive";
                newdesc.SecretKey = null;
                newdesc.Bucket = null;
                newdesc.Folder = myGuid;
            }

            newdesc.ServiceType = (int)ServiceClass.TallanorCloudStor;
            newdesc.Endpoint = myurl;
            
            // A descriptor with no service GUID gets Common.OpenStackPlugin as its default.
            if (sInfo.ServiceGuid == Guid.Empty)
                sInfo.ServiceGuid = user.Common.OpenStackPlugin;

            newdesc.Guid = sInfo.ServiceGuid.ToString();


            string descriptorConfig = newdesc.toXml();

            result.Context = descriptorConfig;
            result.Success = true;
            return result;
            
        }

        /// <summary>
        /// Logs the request and returns a new Result without setting any field; no storage is
        /// removed.
        /// </summary>
        [WebInvoke(UriTemplate = "cancelservice", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public user.Result CancelService(string Token, string DomainUser, string License)
        {
            Utils.log("Cancel Service Request");
            return new user.Result(); 
        }

    }   
}
