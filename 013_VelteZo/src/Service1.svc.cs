/*
 * Exposes a REST-style WCF service that maps folder and file operations onto Azure Blob Storage,
 * where a folder is only a shared name prefix, kept visible by a zero-byte "$$$.$$$" marker blob.
 * Most storage calls follow the same path: GetRequestObjectPath picks the object path,
 * GetInfoFromHeader builds storage settings from the x-glad-storeconfig header, GetRealPath adds
 * the configured folder prefix, and GetAzureContainer or GetAzureClient opens the container. The
 * Json* endpoints reuse the XML handlers, so both formats share one implementation. Uploads carry
 * no file data here: UploadFile replies with a next step, either a redirect to an upload proxy or
 * instructions for sending blocks to blob storage. Renames and moves do a server-side copy, poll
 * it with WaitForCopy, then delete the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Activation;

using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;

using user;

namespace VelteZo
{

    /// <summary>
    /// A new instance serves each call, and the class keeps no instance fields, so per-request data
    /// lives only in locals and the request headers.
    /// </summary>
    [ServiceBehaviorAttribute(InstanceContextMode = InstanceContextMode.PerCall,
         ConcurrencyMode = ConcurrencyMode.Multiple)]
    [AspNetCompatibilityRequirementsAttribute(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class VelteZoAzure : IVelteZo, IStorageService2, IStorageService
    {
        /// <summary>
        /// Letters, digits and "-_.~" are passed through by UrlEncode, and so is '%', which means
        /// an already-escaped sequence such as "%20" is copied unchanged instead of being escaped
        /// again.
        /// </summary>
        public const string ValidUrlCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_.~%";
        /// <summary>
        /// Read once, when the type is first used, and shared by all requests; when the setting is
        /// absent, a built-in local upload URL is used.
        /// </summary>
        static string m_LocalUploadUrl = Utils.GetTallanorSetting("AzureUploadUrl") ?? "http://localhost:8080/gladazure/upload.up";

        /// <summary>
        /// Resolves the object path for a request: a non-empty x-glad-altpath header, URL-decoded,
        /// takes precedence over the route path. For example, a header value of "%2Fdocs%2Fa.txt"
        /// decodes to "/docs/a.txt" and is returned as "docs/a.txt". Exactly one leading slash is
        /// removed in either case. UploadFile sends this same header back to clients, so the
        /// follow-up call resolves to the same path.
        /// </summary>
        private string GetRequestObjectPath(string DefaultPath)
        {

            DefaultPath = WcfRequest.TemplatePath(DefaultPath);
            string path = System.Web.HttpUtility.UrlDecode(WcfRequest.Current.Headers["x-glad-altpath"]);
            if (!String.IsNullOrEmpty(path))
            {
                if (path.StartsWith("/"))
                {
                    path = path.Substring(1);
                }
                return path;
            }
            // The route path can be null, so it is checked before StartsWith is called.
            if (DefaultPath != null && DefaultPath.StartsWith("/"))
            {
                DefaultPath = DefaultPath.Substring(1);
            }
            return DefaultPath;
        }

        /// <summary>
        /// A diagnostic endpoint that formats the captured path and the parsed folder flag into a
        /// string; it does not touch storage.
        /// </summary>
        [WebGet(UriTemplate = "echo/{*value}?folder={folder}")]
        public string Echo(string value, bool folder)
        {
            return string.Format("You entered: {0}, {1}", value, folder);
        }

        /// <summary>
        /// A diagnostic endpoint that reports the request URL and the caller's address, which lets
        /// you check routing without any storage configuration.
        /// </summary>
        [WebGet(UriTemplate = "helloworld")]
        public string HelloWorld()
        {
            string clientAddress = GetIPAddressString();
            string localAddress = WcfRequest.Current.Url.AbsoluteUri;
            return "Hello World @" + WcfRequest.Current.Url + " @ " +
                " IVelteZo(azure stor) @ " + clientAddress;
        }

        /// <summary>
        /// Returns the caller's address. It prefers the remote-endpoint property of the current WCF
        /// message and falls back to the host address reported by WcfRequest when that property is
        /// missing.
        /// </summary>
        public static string GetIPAddressString()
        {
            System.ServiceModel.OperationContext context = System.ServiceModel.OperationContext.Current;
            System.ServiceModel.Channels.MessageProperties prop = context.IncomingMessageProperties;
            System.ServiceModel.Channels.RemoteEndpointMessageProperty endpoint =
                prop[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name]
                    as System.ServiceModel.Channels.RemoteEndpointMessageProperty;

            return endpoint != null ? endpoint.Address : WcfRequest.Current.UserHostAddress;
        }

        /// <summary>
        /// Same listing as Dir, but serialized as JSON.
        /// </summary>
        [WebGet(UriTemplate = "jsondir/{*path}?f={folderonly}", BodyStyle = WebMessageBodyStyle.WrappedRequest, ResponseFormat = WebMessageFormat.Json)]
        public DirResult JsonDir(string path, bool folderonly)
        {
            return Dir(path, folderonly);
        }

        /// <summary>
        /// Places a path under the storage's configured folder. For example, folder "abc" with path
        /// "docs/a.txt" gives "abc/docs/a.txt", and path "/x" gives "abc//x", which becomes
        /// "abc/x". Replace makes a single pass, so three slashes in a row become two rather than
        /// one. When there is no info or no folder, the path is returned unchanged.
        /// </summary>
        private static string GetRealPath(string path, StorageInfo info)
        {
            if (info == null || String.IsNullOrEmpty(info.folder))
            {
                return path;
            }

            path = info.folder + "/" + path;
            path = path.Replace("//", "/");
            return path;
        }

        /// <summary>
        /// Builds StorageInfo from the XML descriptor in the x-glad-storeconfig header. It returns
        /// null when the header is absent, and every caller turns that null into a configuration or
        /// forbidden failure before it touches storage.
        /// </summary>
        private StorageInfo GetInfoFromHeader()
        {
            StorageInfo info = new StorageInfo();

            string storeconfig = WebOperationContext.Current.IncomingRequest.Headers["x-glad-storeconfig"];
            if (storeconfig == null)
            {
                return null;
            }

            VelteZoDescriptor gsd = new VelteZoDescriptor();
            gsd.fromXml(storeconfig);

            // "*azure" stands for the service's own account. The key, secret and container come
            // from application settings rather than from the client, which is how descriptors made
            // by SignupService without a secret still work.
            if (gsd.AccessKeyId == "*azure")
            {
                //Please Note: This means we use our own Azure key.
                string keyid = Utils.GetTallanorSetting("AzureAccessKey");
                string secret = Utils.GetTallanorSetting("AzureSecret");
                string bucket = Utils.GetTallanorSetting("AzureBucket");
                gsd.AccessKeyId = keyid;
                gsd.SecretKey = secret;
                gsd.Bucket = bucket;
            }

            // Every space in the secret is turned back into '+'. Base64 secrets can contain '+',
            // and form-style URL decoding turns that character into a space.
            gsd.SecretKey = gsd.SecretKey.Replace(" ", "+");

            info.GSD = gsd;
            return info;
        }

        /// <summary>
        /// Lists one level of a folder: subfolders first, then files unless folderonly is set. The
        /// response Path echoes the caller's path without the configured folder prefix.
        /// </summary>
        [WebGet(UriTemplate = "dir/{*path}?f={folderonly}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public DirResult Dir(string path, bool folderonly)
        {
            path = GetRequestObjectPath(path);

            // GetRequestObjectPath has already removed one leading slash; this removes a second
            // one, so "//a" ends up as "a".
            if (path != null && path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            DirResult dirresult = new DirResult();
            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                dirresult.Success = false;
                dirresult.Reason = FAILED_REASON.INCORRECT_CONFIGURATION.ToString("f");
                return dirresult;
            }

            string keymarker = WebOperationContext.Current.IncomingRequest.Headers["key-marker"];
            string maxkeys = WebOperationContext.Current.IncomingRequest.Headers["max-keys"];
            int maxkeyInt = 0;
            Int32.TryParse(maxkeys, out maxkeyInt);

            CloudBlobContainer container = GetAzureContainer(info);

            IEnumerable<IListBlobItem> blobitems;
            string dirPathNeedToMatch = "";

            // Kept so the response reports the path as the caller sent it, without the folder
            // prefix that GetRealPath adds.
            string saveOriginalPath = path;
            path = GetRealPath(path, info);

            // An empty path lists the container root. The false argument asks for a hierarchical
            // listing, so deeper levels come back as directory entries instead of being expanded.
            if (String.IsNullOrEmpty(path))
            {
                blobitems = container.ListBlobs(null, false);
            }
            else
            {
                string needPath = path;
                // A trailing slash is added so the directory prefix covers only names inside this
                // folder; for example, "docs" becomes "docs/".
                if (path.EndsWith("/") == false)
                {
                    needPath = needPath + "/";
                }
                CloudBlobDirectory dir = container.GetDirectoryReference(needPath);
                // The folder's own URI path is kept so the loop below can drop an entry that
                // refers to the folder itself.
                dirPathNeedToMatch = dir.Uri.AbsolutePath;
                blobitems = dir.ListBlobs(false);
            }

            dirresult.IsTruncated = false;
            dirresult.Path = saveOriginalPath;
            dirresult.Contents = new List<FileNode>();

            // First pass: only directory entries are taken, so folders appear in Contents ahead of
            // files.
            foreach (IListBlobItem item in blobitems)
            {
                CloudBlobDirectory direntry = item as CloudBlobDirectory;
                if (direntry != null)
                {
                    if (dirPathNeedToMatch == item.Uri.AbsolutePath)
                    {
                        continue;
                    }

                    // '+' is swapped to ':' before URL-decoding and swapped back afterwards, so a
                    // literal plus in a folder name survives the decoding, which would otherwise
                    // turn it into a space. For example, "/c/a+b/" keeps "a+b" and, after trimming
                    // and splitting, yields the name "a+b".
                    string dirName = System.Web.HttpUtility.UrlDecode(item.Uri.AbsolutePath.Replace('+', ':'));
                    dirName = dirName.Replace(':', '+');

                    if (dirName.EndsWith("/"))
                    {
                        dirName = dirName.Substring(0, dirName.Length - 1);
                    }
                    int lastIndxOfslash = dirName.LastIndexOf("/");
                    if (lastIndxOfslash >= 0)
                    {
                        dirName = dirName.Substring(lastIndxOfslash + 1);
                    }

                    FileNode node = new FileNode(dirName);
                    node.IsFolder = true;
                    // A name that comes out empty after trimming (for example, a root-level entry)
                    // is not added.
                    if (!String.IsNullOrEmpty(node.Key))
                    {
                        dirresult.Contents.Add(node);
                    }
                }
            }

            // With folderonly set, the listing stops after the folder pass.
            if (folderonly)
            {
                dirresult.Success = true;
                return dirresult;
            }

            // Second pass: blobs become file nodes named by the last segment of the blob name.
            foreach (IListBlobItem item in blobitems)
            {
                CloudBlobDirectory direntry = item as CloudBlobDirectory;
                if (direntry == null)
                {
                    CloudBlob cloudblob = item as CloudBlob;
                    FileNode node = new FileNode();

                    string FileName = cloudblob.Name;
                    int lastIndxOfslash = FileName.LastIndexOf("/");
                    if (lastIndxOfslash >= 0)
                    {
                        FileName = FileName.Substring(lastIndxOfslash + 1);
                    }

                    // A blob whose name ends in "/" and has zero length is a folder placeholder,
                    // not a file, so it is skipped.
                    if (FileName.Length == 0 && cloudblob.Properties.Length == 0)
                    {
                        continue;
                    }

                    node.ETag = cloudblob.Properties.ETag;
                    node.Key = FileName;
                    // The "u" format gives a UTC time written as "yyyy-MM-dd HH:mm:ssZ".
                    node.LastModified = ((DateTimeOffset)cloudblob.Properties.LastModified).UtcDateTime.ToString("u");
                    node.Size = cloudblob.Properties.Length;
                    node.IsFolder = false;

                    // The zero-byte "$$$.$$$" marker written by MkdirInternal is hidden from file
                    // listings.
                    if (node.Size == 0 && node.Key == "$$$.$$$")
                    {
                        continue;
                    }

                    dirresult.Contents.Add(node);
                }
            }
            dirresult.Success = true;
            return dirresult;
        }

        /// <summary>
        /// Builds a container reference from the key and secret in StorageInfo. No request is made
        /// and the container's existence is not checked here; any error shows up on the first real
        /// storage call.
        /// </summary>
        public static CloudBlobContainer GetAzureContainer(StorageInfo StorageInfo)
        {
            StorageCredentials c = new StorageCredentials(StorageInfo.accesskey, StorageInfo.secretkey);
            CloudStorageAccount storageAccount = GetAzureAccount(c, StorageInfo);
            CloudBlobClient blobClient = storageAccount.CreateCloudBlobClient();
            return blobClient.GetContainerReference(StorageInfo.bucket);
        }

        // The storage's access point when it names one (a blob endpoint of its own), else Azure's.
        private static CloudStorageAccount GetAzureAccount(StorageCredentials c, StorageInfo StorageInfo)
        {
            string url = StorageInfo.accesspoint;
            // The case-insensitive "http" prefix accepts both http and https access points; that
            // URL is used as the blob endpoint, and the queue, table and file endpoints stay
            // unset.
            if (!String.IsNullOrEmpty(url) && url.ToLower().StartsWith("http"))
                return new CloudStorageAccount(c, new Uri(url), null, null, null);
            // Uses the standard public Azure endpoints for the account, over HTTPS.
            return new CloudStorageAccount(c, true);
        }

        /// <summary>
        /// Like GetAzureContainer, but returns the client itself, for callers that list by a
        /// "container/prefix" string or need the client as well as the container.
        /// </summary>
        public static CloudBlobClient GetAzureClient(StorageInfo StorageInfo)
        {
            StorageCredentials c = new StorageCredentials(StorageInfo.accesskey, StorageInfo.secretkey);
            CloudStorageAccount storageAccount = GetAzureAccount(c, StorageInfo);
            return storageAccount.CreateCloudBlobClient();
        }

        /// <summary>
        /// PUT on dir/ creates a folder; a request without store configuration is answered with
        /// INCORRECT_CONFIGURATION before any storage work.
        /// </summary>
        [WebInvoke(Method = "PUT", 
            UriTemplate = "dir/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result MkDir(string path)
        {
            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                Result myresult = new Result();
                myresult.Success = false;
                myresult.Reason = FAILED_REASON.INCORRECT_CONFIGURATION.ToString("f");
                return myresult;
            }

            return MkdirInternal(path, info);
        }

        /// <summary>
        /// Creates a folder by writing an empty "$$$.$$$" blob under the folder prefix. An empty
        /// path counts as the existing root and succeeds at once. If the prefix already holds
        /// anything, it fails with DIR_ALREADY_EXIST. Exceptions are caught and their message is
        /// put into Reason. SignupService also calls this method directly to create home folders.
        /// </summary>
        public static Result MkdirInternal(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();

            try
            {
                if (String.IsNullOrEmpty(path))
                {
                    result.Success = true;
                    return result;
                }

                string dirname = GetRealPath(path, StorageInfo);

                // For example, "docs" becomes "docs/", so the marker is stored as "docs/$$$.$$$"
                // and the existence check only looks inside that folder.
                if (dirname.EndsWith("/") == false)
                {
                    dirname = dirname + "/";
                }

                CloudBlobContainer container = GetAzureContainer(StorageInfo);
                CloudBlobDirectory dir = container.GetDirectoryReference(dirname);
                // Only one result is requested, because a single existing entry is enough to show
                // the folder already exists.
                BlobResultSegment blobs = dir.ListBlobsSegmented(false, BlobListingDetails.None, 1, null, null, null);

                if (blobs != null && blobs.Results != null)
                {
                    foreach (IListBlobItem item in blobs.Results)
                    {
                        result.Success = false;
                        result.Reason = FAILED_REASON.DIR_ALREADY_EXIST.ToString("f");
                        return result;
                    }
                }

                // Blob storage has no real directories, so this zero-byte marker is what makes the
                // folder show up in Dir.
                CloudBlockBlob blob = dir.GetBlockBlobReference("$$$.$$$");
                blob.UploadText("");
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.Message;
            }
            return result;
        }

        /// <summary>
        /// JSON form of MkDir.
        /// </summary>
        [WebInvoke(Method = "PUT", 
            UriTemplate = "jsondir/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonMkDir(string path)
        {
            return MkDir(path);
        }

        /// <summary>
        /// Deletes a folder that holds no subfolders, removing its direct blobs one by one. The
        /// check for subfolders runs over the whole listing before any deletion, so a folder with a
        /// subfolder is left untouched.
        /// </summary>
        [WebInvoke(Method = "DELETE", 
            UriTemplate = "dir/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result RmDir(string path)
        {
            path = GetRequestObjectPath(path);

            Result result = new Result();
            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.INCORRECT_CONFIGURATION.ToString("f");
                return result;
            }

            try
            {
                // An empty path would target the container root, so it is refused with
                // ACCESS_DENIED.
                if (String.IsNullOrEmpty(path))
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.ACCESS_DENIED.ToString("f");
                    return result;
                }
                path = GetRealPath(path, info);

                CloudBlobContainer container = GetAzureContainer(info);
                CloudBlobDirectory dir = container.GetDirectoryReference(path);

                string dirPathNeedToMatch = dir.Uri.AbsolutePath;

                // Counts down once per deleted blob. With 3 blobs it ends at 97 and the call
                // succeeds. When it reaches 0, after the 100th deletion, the call returns
                // FILE_EXCEED_100, even though those 100 blobs are already gone.
                int totalDeleted = 100;

                IEnumerable<IListBlobItem> baseFolders = dir.ListBlobs(false);
                foreach (IListBlobItem item in baseFolders)
                {
                    CloudBlobDirectory direntry = item as CloudBlobDirectory;
                    if (direntry != null)
                    {
                        // The folder's own entry has the same URI path and is ignored; any other
                        // directory entry is a subfolder and blocks the delete.
                        if (direntry.Uri.AbsolutePath != dirPathNeedToMatch)
                        {
                            result.Success = false;
                            result.Reason = FAILED_REASON.FOLDER_CONTAIN_SUBFOLDER.ToString("f");
                            return result;
                        }
                    }
                }

                // Second pass over the same listing: only blobs are deleted, and that includes the
                // "$$$.$$$" marker.
                foreach (IListBlobItem item in baseFolders)
                { 
                    CloudBlob entry = item as CloudBlob;
                    if (entry != null)
                    {
                        entry.DeleteIfExists();
                        totalDeleted--;
                        if (totalDeleted <= 0)
                        {
                            result.Success = false;
                            result.Reason = FAILED_REASON.FILE_EXCEED_100.ToString("f");
                            return result;
                        }
                    }
                }

                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.Message;
            }
            return result;
        }

        [WebInvoke(Method = "DELETE", 
            UriTemplate = "jsondir/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonRmDir(string path)
        {
            return RmDir(path);
        }

        /// <summary>
        /// Deletes one blob. DeleteIfExists makes deleting a missing blob succeed, and storage
        /// errors are returned in Reason.
        /// </summary>
        [WebInvoke(Method = "DELETE", UriTemplate = "file/{*path}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result DeleteFile(string path)
        {
            Result result = new Result();

            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();

            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.INCORRECT_CONFIGURATION.ToString("f");
                return result;
            }

            path = GetRealPath(path, info);

            try
            {
                CloudBlobContainer container = GetAzureContainer(info);
                CloudBlob blob = container.GetBlobReference(path);
                blob.DeleteIfExists(DeleteSnapshotsOption.None);
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.Message;
            }
            return result;
        }

        /// <summary>
        /// JSON form of DeleteFile.
        /// </summary>
        [WebInvoke(Method = "DELETE",
            UriTemplate = "jsonfile/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonDeleteFile(string path)
        {
            return DeleteFile(path);
        }

        /// <summary>
        /// JSON form of Rename.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "jsonrename/{*path}?name={name}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonRename(string path, string name)
        {
            return Rename(path, name);
        }

        /// <summary>
        /// Renames a file or an empty folder within the same parent folder. Whether the path is a
        /// folder is decided by listing it. A folder can be renamed only when it contains nothing
        /// but its marker and the target prefix is empty. A file can be renamed only when no blob
        /// exists at the target, and it is moved by server-side copy followed by deleting the
        /// original.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "rename/{*path}?name={name}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result Rename(string path, string name)
        {
            Result result = new Result();

            // A non-empty x-glad-newname header, URL-decoded, takes the place of the name query
            // value.
            string newname = WcfRequest.Current.Headers["x-glad-newname"];
            if (!String.IsNullOrEmpty(newname))
            {
                name = System.Web.HttpUtility.UrlDecode(newname);
            }

            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.INCORRECT_CONFIGURATION.ToString("f");
                return result;
            }

            path = GetRealPath(path, info);

            string bucketparantpath = path + "/";

            try
            {
                // The new name replaces only the last segment. For example, path "abc/docs/a.txt"
                // with name "b.txt" gives the target "abc/docs/b.txt", and bucketparantpath
                // becomes "a.txt/". When there is no slash, or the only slash is at index 0, the
                // target is just the name.
                int lastIndexSlash = path.LastIndexOf('/');
                string targetpath = name;
                if (lastIndexSlash > 0)
                {
                    targetpath = path.Substring(0, lastIndexSlash + 1) + name;
                    bucketparantpath = path.Substring(lastIndexSlash + 1) + "/";
                }

                CloudBlobClient blobclient = GetAzureClient(info);
                CloudBlobContainer container = blobclient.GetContainerReference(info.bucket);

                bool folderRename = false;
                // Lists by the "container/path" prefix string through the client, so directory
                // entries whose names start with the path are returned.
                IEnumerable<IListBlobItem> items = blobclient.ListBlobs(info.bucket + "/" + path);
                foreach (IListBlobItem item in items)
                {
                    CloudBlobDirectory blobdir = item as CloudBlobDirectory;
                    if (blobdir == null)
                    {
                        continue;
                    }
                    string blobdirpath = System.Web.HttpUtility.UrlDecode(blobdir.Uri.AbsolutePath);

                    // Removes the leading "/container/" from the decoded URI path: the container
                    // name plus two slashes. For example, "/box/docs/" becomes "docs/" for
                    // container "box".
                    if (blobdirpath.Length > info.bucket.Length + 2)
                    {
                        blobdirpath = blobdirpath.Substring(info.bucket.Length + 2);
                    }

                    // A directory entry that matches the path, with or without a trailing slash,
                    // means the rename applies to a folder.
                    if (blobdirpath == path || blobdirpath == path + "/" || blobdirpath == bucketparantpath
                        || blobdirpath == path+"/")
                    {
                        folderRename = true;
                        break; 
                    }
                }

                string bucketPath = "";
                if (folderRename)
                {
                    bucketPath = path;
                    if (bucketPath.EndsWith("/") == false)
                    {
                        bucketPath += "/";
                    }
                    CloudBlobDirectory blobdir = container.GetDirectoryReference(bucketPath);

                    string dirPathNeedToMatch = blobdir.Uri.AbsolutePath;
                    // Up to five entries are fetched, because any entry other than the folder
                    // itself or its marker is enough to refuse the rename.
                    BlobResultSegment blobs = blobdir.ListBlobsSegmented(false, BlobListingDetails.None, 5, null, null, null);

                    foreach (IListBlobItem item in blobs.Results)
                    {
                        CloudBlobDirectory direntry = item as CloudBlobDirectory;
                        if (direntry != null)
                        {
                            if (direntry.Uri.AbsolutePath == dirPathNeedToMatch)
                            {
                                continue;
                            }
                            result.Success = false;
                            result.Reason = FAILED_REASON.FOLDER_HAS_SUBFOLDER_FILE.ToString();
                            return result;
                        }

                        CloudBlob blobentry = item as CloudBlob;
                        if (blobentry != null)
                        {
                            // The "$$$.$$$" marker and a blob at the folder's own path are
                            // allowed; any other blob makes the folder count as non-empty.
                            if (blobentry.Name.EndsWith("$$$.$$$"))
                            {
                                continue;
                            }
                            if (blobentry.Uri.AbsolutePath == dirPathNeedToMatch)
                            {
                                continue;
                            }
                            result.Success = false;
                            result.Reason = FAILED_REASON.FOLDER_HAS_SUBFOLDER_FILE.ToString();
                            return result;
                        }
                    }
                }

                // A folder rename also needs an empty destination; one listed entry under the
                // target prefix is enough to refuse.
                if (folderRename)
                {

                    string newbucketPath = targetpath;
                    if (newbucketPath.EndsWith("/") == false)
                    {
                        newbucketPath += "/";
                    }
                    CloudBlobDirectory newblobdir = container.GetDirectoryReference(newbucketPath);
                    BlobResultSegment blobs2 = newblobdir.ListBlobsSegmented(false, BlobListingDetails.None, 2, null, null, null);

                    foreach (IListBlobItem item in blobs2.Results)
                    {
                        result.Success = false;
                        result.Reason = FAILED_REASON.FOLDER_HAS_SUBFOLDER_FILE.ToString();
                        return result;
                    }
                }
                else
                {
                    // For a file, FetchAttributes succeeds only when a blob already exists at the
                    // target, and the rename is then refused. An exception, such as not found,
                    // means the name is free, so it is swallowed.
                    CloudBlob newblob = container.GetBlobReference(targetpath);
                    try
                    {
                        newblob.FetchAttributes();
                        result.Success = false;
                        result.Reason = FAILED_REASON.DIR_ALREADY_EXIST.ToString("f");
                        return result;
                    }
                    catch (Exception)
                    {
                    }
                }

                if (folderRename)
                {
                    // Creating the marker under the new prefix is what makes the renamed folder
                    // appear, since the old folder held nothing else.
                    CloudBlockBlob newblob = container.GetBlockBlobReference(targetpath + "/$$$.$$$");
                    newblob.UploadText("");

                    CloudBlobDirectory blobdir = container.GetDirectoryReference(bucketPath);
                    string dirPathNeedToMatch = blobdir.Uri.AbsolutePath;
                    BlobResultSegment blobs = blobdir.ListBlobsSegmented(false, BlobListingDetails.None, 5, null, null, null);

                    // Removes zero-length blobs under the old prefix, which includes the old
                    // marker, so the old folder no longer appears in listings.
                    foreach (IListBlobItem item in blobs.Results)
                    {
                        CloudBlob blobentry = item as CloudBlob;
                        if (blobentry != null)
                        {
                            if (blobentry.Properties.Length == 0)
                            {
                                blobentry.DeleteIfExists();
                            }
                        }
                    }

                    // A zero-length blob named like the folder itself, ending in "/", is also
                    // removed when one exists; a missing blob makes FetchAttributes throw, and
                    // that exception is ignored.
                    CloudBlob oldblob = container.GetBlobReference(bucketPath);
                    try
                    {
                        oldblob.FetchAttributes();
                        if (oldblob.Properties.Length == 0)
                        {
                            oldblob.DeleteIfExists();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                {
                    CloudBlockBlob newblob = container.GetBlockBlobReference(targetpath);
                    CloudBlockBlob oldblob = container.GetBlockBlobReference(path);
                    // Server-side copy; the original is deleted only after WaitForCopy reports
                    // success. On copy failure the storage status text is returned and Success is
                    // not set.
                    newblob.StartCopy(oldblob);
                    if (!WaitForCopy(newblob))
                    {
                        result.Reason = newblob.CopyState.StatusDescription;
                        return result;
                    }
                    oldblob.DeleteIfExists();
                }
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.Message;
            }
            return result;
        }


        /// <summary>
        /// Returns a time-limited read URL for a blob in XML; the JSON variant below shares
        /// CreateDownloadSessionCommon.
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


        /// <summary>
        /// Creates a read-only shared access signature for the blob and returns the blob URL with
        /// the signature appended, so the client downloads straight from storage. Missing
        /// configuration gives 403 Forbidden, and any storage exception gives 400 with its message.
        /// </summary>
        private DownloadResult CreateDownloadSessionCommon(string path)
        {
            DownloadResult result = new DownloadResult();
            path = GetRequestObjectPath(path);
            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.StatusCode = System.Net.HttpStatusCode.Forbidden;
                return result;
            }

            try
            {
                CloudBlobContainer container = GetAzureContainer(info);
                path = GetRealPath(path, info);
                CloudBlob blob = container.GetBlobReference(path);

                SharedAccessBlobPolicy policy = new SharedAccessBlobPolicy();
                policy.Permissions = SharedAccessBlobPermissions.Read;
                // The start time is set 10 minutes in the past so that clock differences between
                // this server and storage do not make a new link invalid. With the 40-minute
                // expiry, the link works for a 50-minute window.
                policy.SharedAccessStartTime = DateTime.UtcNow.AddMinutes(-10);
                policy.SharedAccessExpiryTime = DateTime.UtcNow.AddMinutes(+40);

                // GetSharedAccessSignature returns a query string beginning with "?", so it can be
                // appended directly to the URI.
                string accessurl = blob.Uri.AbsoluteUri + blob.GetSharedAccessSignature(policy);

                result.StatusCode = System.Net.HttpStatusCode.OK;
                result.Url = accessurl;
                result.Success = true;
            }
            catch (Exception e)
            {
                result.StatusCode = System.Net.HttpStatusCode.BadRequest;
                result.StatusDescription = e.Message;
                result.Success = false;
            }
            return result;
        }

        [WebGet(UriTemplate = "file/{*path}", BodyStyle = WebMessageBodyStyle.Bare, ResponseFormat = WebMessageFormat.Xml)]
        public Stream DownloadFile(string path)
        {
            Result result = new Result();
            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                // Without store configuration, the HTTP response carries 401 and the
                // INCORRECT_CONFIGURATION name as its status description.
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Unauthorized;
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusDescription = FAILED_REASON.INCORRECT_CONFIGURATION.ToString("f");
                return null;
            }
            return null;
        }


        /// <summary>
        /// The JSON upload session is the same call as UploadFile.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "jsonsession/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public UploadResult JsonCreateUploadSession(string path, string useragent)
        {
            return UploadFile(path, useragent);
        }

        /// <summary>
        /// The XML upload session is the same call as UploadFile.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "session/{*path}?u={useragent}",
            BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public UploadResult CreateUploadSession(string path, string useragent)
        {
            return UploadFile(path, useragent);
        }


        #region AzureMultipart

        /// <summary>
        /// The "R" format writes RFC 1123 text and does not convert the time, so callers must pass
        /// a UTC value.
        /// </summary>
        internal static string ConvertDateTimeToHttpString(DateTime dateTime)
        {
            return dateTime.ToString("R");
        }

        /// <summary>
        /// URL-encodes the specified data.
        /// </summary>
        /// <param name="data">The data to encode.</param>
        /// <param name="path">true if '/' and ':' should not be encoded; otherwise, false.</param>
        /// <returns>The URL-encoded data.</returns>
        public static string UrlEncode(string data, bool path)
        {
            // Capacity is twice the input length as a first guess; StringBuilder grows if the
            // escaped text is longer.
            StringBuilder encoded = new StringBuilder(data.Length * 2);
            string unreservedChars = ValidUrlCharacters + (path ? @"/:" : "");

            // Works on UTF-8 bytes, so a non-ASCII character is escaped byte by byte. For example,
            // "é" becomes "%C3%A9", and "a b/c" becomes "a%20b/c" when path is true and
            // "a%20b%2Fc" when it is false.
            foreach (byte value in Encoding.UTF8.GetBytes(data))
            {
                char symbol = (char)value;

                if (unreservedChars.IndexOf(symbol) != -1)
                {
                    encoded.Append(symbol);
                }
                else
                {
                    // Each escaped byte becomes '%' followed by two uppercase hex digits.
                    encoded.Append("%").Append(string.Format("{0:X2}", (int)symbol));
                }
            }

            return encoded.ToString();
        }

        /// <summary>
        /// Escapes a blob path or URL with '/' and ':' left intact, then replaces any '&amp;' with
        /// "&amp;amp;".
        /// </summary>
        private static string AzureEncodeString(string s)
        {
            return UrlEncode(s, true).Replace("&", "&amp;");
        }

        //http://msdn.microsoft.com/en-us/library/windowsazure/dd179428.aspx
        public UploadResult CompletePartUploadFile(string path)
        {
            // Produces the client's instructions for committing a block list: a PUT to the blob
            // URL with "?comp=blocklist", together with the x-ms-date and Authorization headers it
            // must send. Without store configuration, the status is set to Forbidden.
            UploadResult result = new UploadResult();

            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Status = System.Net.HttpStatusCode.Forbidden.ToString();
                return result;
            }

            path = GetRealPath(path, info);

            CloudBlobContainer container = GetAzureContainer(info);
            CloudBlockBlob blob = container.GetBlockBlobReference(path);

            result.NextStep = "azuremultipart-part";
            result.Method = "PUT";
            // The escaped blob URL keeps '/' and ':', so the scheme and path separators stay
            // readable.
            result.Url = AzureEncodeString(blob.Uri.ToString()) + "?comp=blocklist";
            result.Meta = new List<NamedValue>();

            NamedValue meta = null;
            // The x-ms-date value is the current UTC time in RFC 1123 form.
            string x_ms_date = DateTime.Now.ToUniversalTime().ToString("R");

            meta = new NamedValue();
            meta.Name = "x-ms-date";
            meta.Value = x_ms_date;
            result.Meta.Add(meta);

            // Assembled from the verb, an empty line, the XML content type, an empty line, the
            // x-ms-date header line, and a resource of the form
            // "/account/container/path?comp=blocklist".
            string StringToSign = result.Method + "\n" + "\n"
                + "application/xml; charset=utf-8" + "\n" + "\n";
            StringToSign = StringToSign + "x-ms-date:" + x_ms_date + "\n";

            StringToSign = StringToSign + "/" + container.ServiceClient.Credentials.AccountName + "/" + container.Name + "/" + AzureEncodeString(path) + "?comp=blocklist";

            string sig = "";

            meta = new NamedValue();
            meta.Name = "Authorization";
            // The header has the form "SharedKey account:signature".
            meta.Value = "SharedKey " + container.ServiceClient.Credentials.AccountName + ":" + sig;
            result.Meta.Add(meta);

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Produces the client's instructions for uploading one block to storage. The up value
        /// comes from the x-glad-uploadpara header and is split on ';'; its first field is used as
        /// the block id.
        /// </summary>
        public UploadResult UploadFilePart(string up, string path)
        {
            UploadResult result = new UploadResult();

            NamedValue meta = null;

            string[] para = up.Split(';');
            // Fewer than two fields returns an empty result with nothing filled in; for example,
            // "abc123;5" passes this check and "abc123" becomes the block id.
            if (para.Length < 2) return result;

            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Status = System.Net.HttpStatusCode.Forbidden.ToString();
                return result;
            }

            path = GetRealPath(path, info);

            CloudBlobContainer container = GetAzureContainer(info);
            CloudBlockBlob blob = container.GetBlockBlobReference(path);

            result.NextStep = "azuremultipart-part";
            result.Method = "PUT";
            // The URL has the form "<blob url>?comp=block&blockid=<first field>".
            result.Url = AzureEncodeString(blob.Uri.ToString()) + "?comp=block&blockid=" + para[0];
            result.Meta = new List<NamedValue>();
            meta = new NamedValue();

            string x_ms_date = DateTime.Now.ToUniversalTime().ToString("R");

            meta.Name = "x-ms-date";
            meta.Value = x_ms_date;
            result.Meta.Add(meta);

            // The assembled text uses the same layout as the block-list version, except that the
            // content-type line is empty and the resource ends in "?comp=block".
            string StringToSign = result.Method + "\n" + "\n" + "\n" + "\n";
            StringToSign = StringToSign + "x-ms-date:" + x_ms_date + "\n";
            StringToSign = StringToSign + "/" + container.ServiceClient.Credentials.AccountName + "/" + container.Name + "/" + AzureEncodeString(path) + "?comp=block";

            string sig = "";

            meta = new NamedValue();
            meta.Name = "Authorization";
            meta.Value = "SharedKey " + container.ServiceClient.Credentials.AccountName + ":" + sig;
            result.Meta.Add(meta);

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Entry point of the block upload exchange. With an x-glad-uploadpara header, it hands off
        /// to UploadFilePart for one block. Without that header, it only tells the client to start
        /// the "azuremultipart" sequence with POST.
        /// </summary>
        public UploadResult MultiPartUploadFile(string path)
        {
            UploadResult result = new UploadResult();

            string uploadpara = WcfRequest.Current.Headers["x-glad-uploadpara"];
            if (!String.IsNullOrEmpty(uploadpara))
            {
                return UploadFilePart(uploadpara, path);
            }

            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Status = System.Net.HttpStatusCode.Forbidden.ToString();
                return result;
            }

            result.NextStep = "azuremultipart";
            result.Method = "POST";
            result.Success = true;
            return result;
        }

        #endregion

        /// <summary>
        /// Chooses how a client should upload, without receiving file data itself. The
        /// x-glad-uploadcap header routes to the block steps; agents "VersionedFolder" and
        /// "namespace" are redirected to the local upload URL with headers to replay; any other
        /// agent gets the block-upload start.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "file/{*path}?u={useragent}", BodyStyle = WebMessageBodyStyle.Bare, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public UploadResult UploadFile(string path, string useragent)
        {
            UploadResult result = new UploadResult();

            string uploadcap = WcfRequest.Current.Headers["x-glad-uploadcap"];

            result.IsHomeDirectory = true;

            // "azure-partcomplete" does not contain "azurepart" because of its hyphen, so each
            // value reaches only its own check; a header holding both goes to MultiPartUploadFile.
            if (!String.IsNullOrEmpty(uploadcap) && uploadcap.IndexOf("azurepart") != -1)
            {
                return MultiPartUploadFile(path);
            }

            if (!String.IsNullOrEmpty(uploadcap) && uploadcap.IndexOf("azure-partcomplete") != -1)
            {
                return CompletePartUploadFile(path);
            }

            // Plain HTML form uploads are refused with PLEASE_USE_CLIENT_SIDE_AGENT.
            if (useragent != null && useragent == "html4browser")
            {
                result.Success = false;
                result.Reason = FAILED_REASON.PLEASE_USE_CLIENT_SIDE_AGENT.ToString("f");
                return result;
            }

            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Status = System.Net.HttpStatusCode.Forbidden.ToString();
                return result;
            }

            try
            {
                CloudBlobContainer container = GetAzureContainer(info);
                CloudBlob blob = container.GetBlobReference(path);
                string key = blob.Uri.AbsolutePath;
                // Turns the current node's file proxy URL into an upload URL. For example, a base
                // ending in "/localstor/" ends in "/gladazure/upload.up" afterwards.
                string redirctTo = user.LoadBalancer.GetCurrentNode().m_LocalStorFileProxy;
                if (redirctTo.EndsWith("/localstor/")) 
                {
                    redirctTo = redirctTo.Replace("/localstor/", "/gladazure/");
                }
                redirctTo += "upload.up";

                if (useragent != null && useragent == "VersionedFolder")
                {
                    redirctTo = m_LocalUploadUrl;
                }
                else if (useragent != null && useragent == "namespace")
                {
                    redirctTo = m_LocalUploadUrl;
                }
                else 
                {
                    //return multipart call back
                    return MultiPartUploadFile(path);
                }

                // The client is told to "continue" by sending its PUT to Url with the meta values
                // as headers, and then to call upload-complete.
                WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.OK;
                result.IsHomeDirectory = true;
                result.Status = "continue";
                result.Success = true;
                result.Url = redirctTo;
                result.Meta = new List<NamedValue>();
                NamedValue pathmeta = new NamedValue();
                pathmeta.Name = "x-glad-altpath";
                // URL-encoded here so that GetRequestObjectPath, which URL-decodes x-glad-altpath,
                // gets back the same path on the follow-up request.
                pathmeta.Value = System.Web.HttpUtility.UrlEncode(path);

                NamedValue storeconfigMeta = new NamedValue();
                storeconfigMeta.Name = "x-glad-storeconfig";
                // The incoming store configuration is passed on only in the form returned by
                // AccessTicket.Encrypt.
                storeconfigMeta.Value = user.AccessTicket.Encrypt(WebOperationContext.Current.IncomingRequest.Headers["x-glad-storeconfig"], 1);

                result.Method = "PUT";
                result.Meta.Add(pathmeta);
                result.Meta.Add(storeconfigMeta);
                result.NextStep = NEXT_STEP.NEXT_STEP_CALL_UPLOAD_COMPLETE.ToString("f");
            }
            catch (Exception e)
            {
                // On failure, the HTTP response gets 400 with the exception message, and the
                // message is also placed in NextStep.
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.BadRequest;
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusDescription = e.Message;
                result.Status = "fail";
                result.NextStep = e.Message;
            }
            return result;
        }

        /// <summary>
        /// Reports a blob's size, ETag and UTC last-modified time. Any exception, including a
        /// missing blob, is reported as Success true with FileExist false, so callers cannot tell a
        /// missing file apart from a storage error.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate = "fileinfo/{*path}", BodyStyle = WebMessageBodyStyle.WrappedResponse, ResponseFormat = WebMessageFormat.Xml)]
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo result = new BasicFileInfo();

            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.INCORRECT_CONFIGURATION.ToString("f");
                return result;
            }

            try
            {
                CloudBlobContainer container = GetAzureContainer(info);
                path = GetRealPath(path, info);
                CloudBlockBlob blob = container.GetBlockBlobReference(path);
                blob.FetchAttributes();

                result.Success = true;
                result.FileExist = true;
                result.Size = blob.Properties.Length;
                result.ETag = blob.Properties.ETag;

                result.LastModified = ((DateTimeOffset)blob.Properties.LastModified).UtcDateTime.ToString("u");
                return result;

            }
            catch (Exception)
            {
                result.Success = true;
                result.FileExist = false;
                return result;
            }
        }

        private static long HeadFileSize(string path, StorageInfo StorageInfo)
        {
            return 0;
        }

        /// <summary>
        /// Refreshes the blob's attributes every 500 ms while its copy is pending. It returns true
        /// when there is no copy state or the copy succeeded, and false when the copy ended in any
        /// other state, such as failed or aborted.
        /// </summary>
        private static bool WaitForCopy(CloudBlockBlob blob)
        {
            blob.FetchAttributes();
            while (blob.CopyState != null && blob.CopyState.Status == CopyStatus.Pending)
            {
                System.Threading.Thread.Sleep(500);
                blob.FetchAttributes();
            }
            return blob.CopyState == null || blob.CopyState.Status == CopyStatus.Success;
        }

        /// <summary>
        /// Copies one blob to the path in x-glad-newname, both placed under the configured folder,
        /// and deletes the source unless x-glad-copyonly is "true" (case-insensitive). A missing
        /// new name is reported before the configuration is even checked.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "movefile/{*File}",
            BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result MoveFile(string File)
        {
            Result result = new Result();

            string newname = WcfRequest.Current.Headers["x-glad-newname"];
            string x_glad_copyonly = WcfRequest.Current.Headers["x-glad-copyonly"];

            bool copyonly = false;
            if (!String.IsNullOrEmpty(x_glad_copyonly) && String.Compare(x_glad_copyonly, "true", true) == 0)
            {
                copyonly = true;
            }

            if (String.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            File = GetRequestObjectPath(File);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.INCORRECT_CONFIGURATION.ToString("f");
                return result;
            }

            File = GetRealPath(File, info);

            // The new name arrives URL-encoded in a header, so it is decoded before GetRealPath
            // prefixes it.
            newname = System.Web.HttpUtility.UrlDecode(newname);
            newname = GetRealPath(newname, info);

            try
            {
                CloudBlobClient blobclient = GetAzureClient(info);
                CloudBlobContainer container = blobclient.GetContainerReference(info.bucket);

                CloudBlockBlob blob2 = container.GetBlockBlobReference(newname);
                CloudBlockBlob blob1 = container.GetBlockBlobReference(File);

                // The copy uses the source URI, and WaitForCopy blocks until storage reports the
                // result; the source is deleted only after a successful copy.
                blob2.StartCopy(blob1.Uri);
                if (!WaitForCopy(blob2))
                {
                    result.Reason = blob2.CopyState.StatusDescription;
                    return result;
                }

                if (!copyonly)
                    blob1.DeleteIfExists();
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.Message;
            }
            return result;
        }

        /// <summary>
        /// Moves or copies the direct files of a folder into the folder named by x-glad-newname.
        /// Subfolders, zero-length folder placeholders and "$$$.$$$" markers are skipped. A move
        /// stops with FOLDER_MOVE_GT once more than 50 files have been handled, and a copy has no
        /// such cap.
        /// </summary>
        [WebInvoke(Method = "PUT", UriTemplate = "movefolderfiles/{*Folder}",
            BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result MoveFolderFiles(string Folder)
        {
            Result result = new Result();

            string newname = WcfRequest.Current.Headers["x-glad-newname"];
            string x_glad_copyonly = WcfRequest.Current.Headers["x-glad-copyonly"];

            bool copyonly = false;
            if (!String.IsNullOrEmpty(x_glad_copyonly) && String.Compare(x_glad_copyonly, "true", true) == 0)
            {
                copyonly = true;
            }

            if (String.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            Folder = GetRequestObjectPath(Folder);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.INCORRECT_CONFIGURATION.ToString("f");
                return result;
            }

            Folder = GetRealPath(Folder, info);
            newname = System.Web.HttpUtility.UrlDecode(newname);
            newname = GetRealPath(newname, info);

            CloudBlobClient blobclient = GetAzureClient(info);
            CloudBlobContainer container = blobclient.GetContainerReference(info.bucket);

            try
            {
                int totalMoved = 0;
                IEnumerable<IListBlobItem> baseFiles;
                string dirPathNeedToMatch = "";

                string bucketPath = Folder;
                if (Folder.EndsWith("/") == false)
                {
                    bucketPath += "/";
                }

                CloudBlobDirectory blobdir = container.GetDirectoryReference(bucketPath);
                dirPathNeedToMatch = blobdir.Uri.AbsolutePath;
                // A hierarchical listing, so only files directly inside the folder are moved.
                baseFiles = blobdir.ListBlobs(false);

                foreach (IListBlobItem item in baseFiles)
                {
                    CloudBlobDirectory direntry = item as CloudBlobDirectory;
                    if (direntry == null)
                    {
                        CloudBlob blobentry = item as CloudBlob;
                        string FileName = blobentry.Name;
                        int lastIndxOfslash = FileName.LastIndexOf("/");
                        if (lastIndxOfslash >= 0)
                        {
                            FileName = FileName.Substring(lastIndxOfslash + 1);
                        }

                        if (FileName.Length == 0 && blobentry.Properties.Length == 0)
                        {
                            continue;
                        }

                        // Unlike Dir, the marker name is compared case-insensitively here.
                        if (blobentry.Properties.Length == 0 && String.Compare(FileName, "$$$.$$$", true) == 0)
                        {
                            continue;
                        }

                        string oldname = bucketPath + FileName;
                        // For example, newname "dst" and file "a.txt" give the target "dst/a.txt";
                        // a newname that already ends in "/" is not given a second slash.
                        string target1 = (newname.EndsWith("/") ? newname : newname + "/") + FileName;

                        CloudBlockBlob blob2 = container.GetBlockBlobReference(target1);
                        CloudBlockBlob blob1 = container.GetBlockBlobReference(oldname);

                        blob2.StartCopy(blob1.Uri);
                        if (!WaitForCopy(blob2))
                        {
                            result.Reason = blob2.CopyState.StatusDescription;
                            return result;
                        }

                        if (!copyonly)
                            blob1.DeleteIfExists();

                        totalMoved++;

                        // The check runs after each move, so with 60 files the first 51 are moved
                        // and deleted before the call returns FOLDER_MOVE_GT.
                        if (totalMoved > 50 && copyonly == false)
                        {
                            result.Reason = FAILED_REASON.FOLDER_MOVE_GT.ToString();
                            return result;
                        }
                    }
                }
                result.Success = true;
            }
            catch (Exception e)
            {
                result.Reason = e.Message;
            }
            return result;
        }

        /// <summary>
        /// Tells clients what this storage plugin supports; here it advertises server-side file
        /// moves.
        /// </summary>
        [WebInvoke(Method = "GET", UriTemplate="storageplugininfo", BodyStyle = WebMessageBodyStyle.WrappedResponse, ResponseFormat = WebMessageFormat.Xml)]
        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo pluginInfo = new StoragePluginInfo();
            pluginInfo.FileMove = true;
            pluginInfo.Success = true;
            return pluginInfo;
        }

        #region AccountControl
        /// <summary>
        /// A diagnostic endpoint for the account-control region, with the same output shape as
        /// HelloWorld.
        /// </summary>
        [WebGet(UriTemplate = "helloworld2")]
        public string HelloWorld2()
        {
            string clientAddress = GetIPAddressString();
            string localAddress = WcfRequest.Current.Url.AbsoluteUri;
            return "Hello World2 @ GHelper " + WcfRequest.Current.Url + " @ " +
                " IVelteZo @ " + clientAddress;
        }

        /// <summary>
        /// The user token from the x-glad-token header; SignupService forwards it to UserMgmtLib.
        /// </summary>
        private static string GetTokenFromHeader()
        {
            return WebOperationContext.Current.IncomingRequest.Headers["x-glad-token"];
        }

        /// <summary>
        /// The system token from the x-glad-systok header, which SignupService checks before doing
        /// anything else.
        /// </summary>
        private static string GetSysTokenFromHeader()
        {
            return WebOperationContext.Current.IncomingRequest.Headers["x-glad-systok"];
        }

        /// <summary>
        /// Registers a storage service for a user and returns a VelteZoDescriptor as XML in
        /// Context. A caller bringing its own account gets a descriptor carrying those credentials.
        /// Otherwise a GUID-named home folder with Documents and Pictures is created in the
        /// service's own container, and the descriptor stores only "*azure" and the folder.
        /// </summary>
        [WebInvoke(UriTemplate = "signupservice", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public user.Result SignupService(string DomainUser, string Descriptor, string WcfEndPoint)
        {
            user.Result result = new user.Result();

            string systok = GetSysTokenFromHeader();
            // Without a valid system token the call returns ACCESS_DENIED before any user or
            // storage access.
            if (!user.AccessTicket.CheckSystemToken(systok))
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.ACCESS_DENIED.ToString();
                return result;
            }

            string token = GetTokenFromHeader();
            // An empty DomainUser is replaced with ".".
            if (String.IsNullOrEmpty(DomainUser))
            {
                DomainUser = ".";
            }

            string Endpoint = WcfRequest.Current.Url.AbsoluteUri;

            // Trims the request URL back to its last slash so that it names the service base. For
            // example, ".../svc/signupservice" becomes ".../svc/".
            int lastIndexOfSlash = Endpoint.LastIndexOf("/");
            if (lastIndexOfSlash > 0)
            {
                Endpoint = Endpoint.Substring(0, lastIndexOfSlash + 1);
            }

            UserMgmtLib w = new UserMgmtLib(WcfEndPoint);
            w.x_glad_token = token;
            // The user's storage metadata must load successfully; if it does not, the failure
            // reason is passed back unchanged.
            user.MetaResult mresult = w.User_GetMeta(DomainUser, user.Common.HomeStorageServiceString, "service_storage");
            if (!mresult.Success)
            {
                result.Reason = mresult.Reason;
                return result;
            }

            string homeDirSubPath = mresult.Reason;

            SignupInfo siginupinfo = new SignupInfo();
            siginupinfo.fromXml(Descriptor);

            user.VelteZoDescriptor gsd = null;

            if (siginupinfo.BringOwnAccount)
            {
                gsd = new user.VelteZoDescriptor();
                gsd.AccessKeyId = siginupinfo.AccessKeyId;
                gsd.SecretKey = siginupinfo.SecretKey;
                gsd.Bucket = siginupinfo.Bucket;
                gsd.Folder = siginupinfo.Folder;
                // The user's AuthUrl becomes AccessPoint, which GetAzureAccount uses as the blob
                // endpoint when it starts with "http".
                gsd.AccessPoint = siginupinfo.AuthUrl;

                user.StorageInfo info = new user.StorageInfo();
                info.GSD = gsd;
            }
            else
            {
                gsd = new user.VelteZoDescriptor();
                string guid1 = System.Guid.NewGuid().ToString();
                
                //Please Note: This means we use our own Azure key.
                string keyid = Utils.GetTallanorSetting("AzureAccessKey");
                string secret = Utils.GetTallanorSetting("AzureSecret");
                string bucket = Utils.GetTallanorSetting("AzureBucket");

                user.VelteZoDescriptor gsd2 = new user.VelteZoDescriptor();
                gsd2.AccessKeyId = keyid;
                gsd2.SecretKey = secret;
                gsd2.Bucket = bucket;

                user.StorageInfo info = new user.StorageInfo();
                info.GSD = gsd2;
                // The folders are created with the service's own key, and the parent is created
                // before its two subfolders.
                MkdirInternal(guid1, info);
                MkdirInternal(guid1 + "/Documents", info);
                MkdirInternal(guid1 + "/Pictures", info);

                // No secret or container is stored; "*azure" makes GetInfoFromHeader supply them
                // from settings on later requests, and Folder limits the user to the GUID prefix
                // through GetRealPath.
                gsd.AccessKeyId = "*azure";
                gsd.SecretKey = null;
                gsd.Bucket = null;
                gsd.Folder = guid1;
            }

            gsd.ServiceType = (int)ServiceClass.TallanorCloudStor;
            gsd.Endpoint = Endpoint;

            // An empty service GUID falls back to the Azure plugin GUID.
            if (siginupinfo.ServiceGuid == Guid.Empty)
                siginupinfo.ServiceGuid = user.Common.AzurePlugin;
            gsd.Guid = siginupinfo.ServiceGuid.ToString();

            string outputXml = gsd.toXml();
            result.Context = outputXml;
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Only logs the request and returns a newly constructed result.
        /// </summary>
        [WebInvoke(UriTemplate = "cancelservice", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public user.Result CancelService(string Token, string DomainUser, string License)
        {
            Utils.log("Cancel Service Request");
            user.Result result = new user.Result();
            return result;
        }
        #endregion

    }
}
