/*
 * Maps file-system requests (listing, folders, deletes, moves, renames, timestamps, upload and
 * download sessions, file info) onto an OpenStack Swift container through the Rackspace CloudFiles
 * client. Each operation rebuilds its storage descriptor and credentials from request headers. It
 * then rewrites the path with GetRequestObjectPath, AdjustPath and GetRealPath, and uses a
 * Connection from a static cache shared by all instances. When authentication fails, an Internal
 * method evicts the cached connection and returns AUTH_FAILED, and its public wrapper calls it
 * exactly once more. Deletes normally become moves into a g_trashbin folder.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Security.Cryptography;

using System.Diagnostics;
using System.Web;
using Rackspace.CloudFiles;

using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Rackspace.CloudFiles.Exceptions;

using Rackspace.CloudFiles.Authentication;
using Rackspace.CloudFiles.Authentication.AuthenticationManager;
using Rackspace.CloudFiles.Request;
using Rackspace.CloudFiles.Domain;


namespace user
{
    /// <summary>
    /// Implements both worker interfaces over OpenStack. An instance holds no per-request state
    /// besides m_Client; everything else is re-read from headers on each call, and connections live
    /// in the static ConnectionCache.
    /// </summary>
    public class OpenStackWorker : VelteZoWorkerInterface2, VelteZoWorkerInterface
    {
        /// <summary>
        /// When set, header values come from this client instead of the current HttpContext
        /// request; null means headers are read from the ASP.NET request in progress.
        /// </summary>
        protected VelteZo.WcfClientLibStorage m_Client = null;

        /// <summary>
        /// Leaves m_Client null, so GetHdr reads from HttpContext.Current; the two-argument
        /// MkdirInternal overload uses this form only to reach the connection cache and
        /// CreateBucket.
        /// </summary>
        public OpenStackWorker()
        {
        }

        public OpenStackWorker(VelteZo.WcfClientLibStorage client)
        {
            m_Client = client;
        }

        /// <summary>
        /// Returns the named header. Without a client the value is URL-decoded, which also turns
        /// any '+' into a space; GetInfoFromHeader turns spaces in the token back into '+' for that
        /// reason. With a client the lookup is handed to m_Client.GetHdr.
        /// </summary>
        private string GetHdr(string name)
        {
            if (m_Client == null)
                return HttpUtility.UrlDecode(System.Web.HttpContext.Current.Request.Headers[name]);
            else
                return m_Client.GetHdr(name);
        }

        /// <summary>
        /// Chooses the object path: a non-empty x-glad-altpath header wins over DefaultPath.
        /// Example: header "/docs/it's" becomes "docs/it[27]s", while with no header a DefaultPath
        /// of "/docs/a" becomes "docs/a". Only the header value gets the quote substitutions here;
        /// DefaultPath receives them later in GetRealPath.
        /// </summary>
        private string GetRequestObjectPath(string DefaultPath)
        {
            string S3aPath = GetHdr("x-glad-altpath");
            if (!string.IsNullOrEmpty(S3aPath))
            {
                if (S3aPath.StartsWith("/"))
                {
                    S3aPath = S3aPath.Substring(1);
                }

                // The same two substitutions are applied in GetRealPath and InternalRename and
                // reversed in InternalDir when keys are listed back, so keys written through these
                // paths hold the tokens instead of the two quote characters.
                S3aPath = S3aPath.Replace("'", "[27]");
                S3aPath = S3aPath.Replace("`", "[2c]");

                return S3aPath;
            }
            else
            {
                // A null DefaultPath passes through unchanged.
                if (DefaultPath != null && DefaultPath.StartsWith("/"))
                {
                    DefaultPath = DefaultPath.Substring(1);
                }

                return DefaultPath;
            }
        }

        /// <summary>
        /// Shared by all instances and threads, keyed by StorageInfo.HPCloudCacheKey(); every read
        /// and write takes a lock on the dictionary itself. GetOpenStackConnection stores entries
        /// and ResetConnection removes them after an authentication failure.
        /// </summary>
        static readonly Dictionary<string, ConnectionEx> ConnectionCache = new Dictionary<string, ConnectionEx>();
      

        /// <summary>
        /// Returns a cached connection while its TokenTtlHour is at least 1, otherwise builds a new
        /// one. Creating the connection and running CreateBucket happen outside the lock, so two
        /// callers with the same key can both build one and the later store replaces the earlier.
        /// The new connection is cached only when CreateBucket reports true, but it is returned for
        /// this request either way.
        /// </summary>
        protected virtual Connection GetOpenStackConnection(StorageInfo StorageInfo)
        {
            string hppCacheKey = StorageInfo.HPCloudCacheKey();
            
            lock (ConnectionCache)
            {
                if (ConnectionCache.ContainsKey(hppCacheKey))
                {
                    ConnectionEx conn = ConnectionCache[hppCacheKey];
                    if (conn != null)
                    {
                        // A cached connection with TokenTtlHour 0 is not reused; the code falls
                        // through to a rebuild, which replaces the stale entry only if
                        // CreateBucket then succeeds.
                        if (conn.TokenTtlHour >= 1)
                        {
                            return conn;
                        }
                    }
                }

            }

            ConnectionEx newConn = GetOpenStackConnection_New(StorageInfo);
            if (newConn != null)
            {
                // CreateBucket returns false after creating the container or after an exception,
                // so in those cases this connection is used once without being cached; a later
                // call lists again and caches once the container is found.
                if (CreateBucket(StorageInfo, newConn))
                {
                    lock (ConnectionCache)
                    {
                        ConnectionCache[hppCacheKey] = newConn;
                    }
                }
            }

            return newConn;
        }

        /// <summary>
        /// Ensures the configured container exists, but only when VendorData equals one fixed
        /// identifier; for any other or empty VendorData it returns true at once. It returns true
        /// when the container is already listed, and false after creating it or after any
        /// exception. GetOpenStackConnection uses that value to decide whether to cache the
        /// connection.
        /// </summary>
        protected bool CreateBucket(StorageInfo StorageInfo, Connection client)
        {
            if (string.IsNullOrEmpty(StorageInfo.GSD.VendorData) == true)
                return true;

            if (string.Compare(StorageInfo.GSD.VendorData, "FC346959-335E-4EC7-A68A-D3DB4637E423") != 0)
                return true;

            Trace.WriteLine("[VP]CreateBucket:" + StorageInfo.GSD.Bucket);
            try
            {
                var containers = client.GetContainers();
                if (containers != null)
                {
                    foreach (string container in containers)
                    {
                        // string.Compare with no options is culture-sensitive and case-sensitive,
                        // so a container whose name differs only in case is not taken as a match.
                        if (string.Compare(container, StorageInfo.GSD.Bucket) == 0)
                        {
                            Trace.WriteLine("[VP]CreateBucket, found exist:" + StorageInfo.GSD.Bucket);
                            return true;
                        }
                    }
                }

                // Exceptions from listing or CreateContainer are swallowed after a trace line; the
                // caller only sees the false return.
                client.CreateContainer(StorageInfo.GSD.Bucket);
            }
            catch (Exception)
            {
                Trace.WriteLine("[VP]CreateBucket, excep:" + StorageInfo.GSD.Bucket);
            }
           

            return false;
        }

        /// <summary>
        /// Drops the cached connection for this storage so the next GetOpenStackConnection
        /// authenticates from scratch. Internal methods call it when the library throws
        /// AuthenticationFailedException, before their public wrapper's single retry.
        /// </summary>
        protected virtual void ResetConnection(StorageInfo StorageInfo)
        {
            string hppCacheKey = StorageInfo.HPCloudCacheKey();

            lock (ConnectionCache)
            {
                try
                {
                    if (ConnectionCache.ContainsKey(hppCacheKey))
                    {
                        ConnectionCache.Remove(hppCacheKey);
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Reads an appSettings entry; a missing key yields null, which GetInfoFromHeader copies
        /// into the descriptor as is.
        /// </summary>
        string GetTallanorSetting(string name)
        {
            return System.Configuration.ConfigurationManager.AppSettings[name];
        }

        /// <summary>
        /// Builds the key used inside the container: prefixes info.folder when set, collapses "//"
        /// and substitutes the two quote characters. Example: folder "root" and path "/docs/it's"
        /// give "root//docs/it's", then "root/docs/it[27]s". Replace works on non-overlapping pairs
        /// in one pass, so "///" becomes "//", not "/". A null info or empty folder skips only the
        /// prefix.
        /// </summary>
        static string GetRealPath(string path, StorageInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.folder))
            {
                path = path.Replace("//", "/");
                path = path.Replace("'", "[27]");
                path = path.Replace("`", "[2c]");
                return path;
            }

            path = info.folder + "/" + path;
            path = path.Replace("//", "/");
            path = path.Replace("'", "[27]");
            path = path.Replace("`", "[2c]");

            return path;
        }

        /// <summary>
        /// Rebuilds the storage descriptor from the x-glad-storeconfig header on every call. A
        /// missing header returns null, which every caller reports as MISSING_SESSION_DATA or
        /// Forbidden. Placeholder access keys pull credentials from app settings, and a Folder
        /// starting with "##" names the container. For one vendor identifier, the key and secret
        /// come from the decrypted x-glad-ltoken header instead.
        /// </summary>
        private StorageInfo GetInfoFromHeader()
        {
            StorageInfo info = new StorageInfo();

            string storeConfig = GetHdr("x-glad-storeconfig");
            if (storeConfig == null)
            {
                return null;
            }


            VelteZoDescriptor gsd = new VelteZoDescriptor();
            gsd.fromXml(storeConfig);

            // An access key of "*" takes key, secret and bucket from the AccessKey, Secret and
            // Bucket settings unconditionally, overwriting any bucket the header supplied.
            if (gsd.AccessKeyId == "*")
            {
                string accesskey = GetTallanorSetting("AccessKey");
                string secret = GetTallanorSetting("Secret");
                string bucket = GetTallanorSetting("Bucket");

                gsd.AccessKeyId = accesskey;
                gsd.SecretKey = secret;
                gsd.Bucket = bucket;
            }


            // "*hpcloud" always takes key, secret and user name from settings, but access point,
            // region and bucket only fill values the header left empty. The "*" check runs first,
            // so a key it replaced is no longer compared as a placeholder here.
            if (gsd.AccessKeyId == "*hpcloud")
            {
                gsd.AccessKeyId = GetTallanorSetting("HPCAccessKey");
                gsd.SecretKey = GetTallanorSetting("HPCSecret");
                gsd.UserName = GetTallanorSetting("HPCUsername");
                if (string.IsNullOrEmpty(gsd.AccessPoint))
                {
                    gsd.AccessPoint = GetTallanorSetting("HPCloud_AuthUrl");
                }

                if (string.IsNullOrEmpty(gsd.StorageRegion))
                {
                    gsd.StorageRegion = GetTallanorSetting("HPCRegion");
                }

                if (string.IsNullOrEmpty(gsd.Bucket))
                {
                    gsd.Bucket = GetTallanorSetting("HPCBucket");
                }

            }

            // Example: Folder "##photos" sets Bucket to "photos" and clears Folder.
            if (gsd.Folder.StartsWith("##"))
            {
                gsd.Bucket = gsd.Folder.Substring(2);
                gsd.Folder = "";
            }

            info.LdapToken = GetHdr("x-glad-ltoken");
            // For this vendor the token must supply the credentials. When the token is absent or
            // unusable, the access key is set to a marker string and the info is still returned
            // instead of null.
            if (gsd.VendorData == "FC346959-335E-4EC7-A68A-D3DB4637E423")
            {
                if (string.IsNullOrEmpty(info.LdapToken))
                {
                    gsd.AccessKeyId = "Missing Token";
                }
                else
                {
                    try
                    {
                        // The decrypted text is split on newlines and must yield at least three
                        // parts; only the first two are used, as key and secret. Any decryption
                        // error also marks the key as a bad token.
                        string decryptKeyAndSecret = AccessTicket.Decrypt(info.LdapToken.Replace(" ", "+"), 0);
                        string[] ss = decryptKeyAndSecret.Split('\n');

                        if (ss.Length < 3)
                        {
                            gsd.AccessKeyId = "Bad Token";
                        }
                        else
                        {
                            gsd.AccessKeyId = ss[0];
                            gsd.SecretKey = ss[1];
                        }
                    }
                    catch (Exception)
                    {
                        gsd.AccessKeyId = "Bad Token";
                    }
                }
            }

            info.GSD = gsd;

            return info;
        }


        /// <summary>
        /// Handles a "##container/rest" path by switching the descriptor's Bucket to "container",
        /// clearing its Folder and returning "rest". Example: "##photos/trips/a.jpg" sets Bucket
        /// "photos" and returns "trips/a.jpg"; "##photos" with no slash sets Bucket "photos" and
        /// returns "". Any other path is returned unchanged and the descriptor is left alone. It
        /// mutates StorageInfo.GSD, so later steps in the same call see the new bucket and folder.
        /// </summary>
        private string AdjustPath(string Path, StorageInfo StorageInfo)
        {
            if (!Path.StartsWith("##"))
                return Path;

            //change bucket name, for example ##containername/foldernmae/filename
            int pos = Path.IndexOf('/');
            string containerName = Path;
            if (pos == -1)
            {
                Path = "";
            }
            else
            {
                containerName = Path.Substring(0, pos);
                Path = Path.Substring(pos + 1);
            }


            StorageInfo.GSD.Bucket = containerName.Substring(2);
            StorageInfo.GSD.Folder = "";

            return Path;
        }

        /// <summary>
        /// Public listing entry: runs InternalDir and, when it failed with AUTH_FAILED, runs it
        /// exactly once more. InternalDir has already evicted the cached connection in that case,
        /// so the second run authenticates anew. Any other failure, or a second AUTH_FAILED, is
        /// returned as is.
        /// </summary>
        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            DirResult result = null;
            result = InternalDir(path, folderonly, marker, smaxKeys);
            if ((result != null) && (result.Success == false) && (result.Reason == FAILED_REASON.AUTH_FAILED.ToString()))
            {
                result = InternalDir(path, folderonly, marker, smaxKeys);
            }

            return result;
        }

        /// <summary>
        /// Lists one level of a folder. The path goes through GetRequestObjectPath and AdjustPath,
        /// gains a trailing "/" when non-empty, and, with an optional x-glad-dirfilter suffix,
        /// becomes the listing prefix after GetRealPath. The "/" delimiter limits results to direct
        /// children. A full page carries a Marker for paging, zero-size files get their size from a
        /// per-object lookup, and key substitutions are reversed before returning.
        /// </summary>
        public DirResult InternalDir(string path, bool folderonly, string marker, string smaxKeys)
        {
            path = GetRequestObjectPath(path);
            if (path != null && path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            DirResult result = new DirResult();
            StorageInfo info1 = GetInfoFromHeader();
            if (info1 == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.MISSING_SESSION_DATA.ToString("f");
                return result;
            }

            path = AdjustPath(path, info1);

            // path = ##dfdfdfdfdf/containerpath
            // folderName = dfdfdfdfdf

            int maxKeys = 0;
            // A missing or non-numeric smaxKeys leaves maxKeys at 0, and then no ItemLimit
            // parameter is sent.
            int.TryParse(smaxKeys, out maxKeys);

            Connection client = null;
            // Any exception while getting the connection, authentication included, becomes a plain
            // failure message here rather than AUTH_FAILED, so Dir does not retry it.
            try
            {
                client = GetOpenStackConnection(info1);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = "Openstack storage throws exception:" + ex.Message;
                return result;
            }


            Dictionary<Rackspace.CloudFiles.GetListParameters, string> parameters = new Dictionary<Rackspace.CloudFiles.GetListParameters, string>();
            parameters[GetListParameters.Delimiter] = "/";

            if (!string.IsNullOrEmpty(marker))
            {
                parameters[GetListParameters.Marker] = marker;
            }

            if (maxKeys > 0)
            {
                parameters[GetListParameters.ItemLimit] = maxKeys+"";
            }
           

            // Example: path "docs" with dirfilter "rep" and folder "root" gives prefix
            // "root/docs/rep", so only children of docs whose names start with "rep" are listed.
            if (!string.IsNullOrEmpty(path))
            {
                path = path + "/";
            }

            string dirFilter = GetHdr("x-glad-dirfilter");
            if (!string.IsNullOrEmpty(dirFilter))
            {
                parameters[GetListParameters.Prefix] = GetRealPath(path + dirFilter, info1);
            }
            else
            {
                parameters[GetListParameters.Prefix] = GetRealPath(path, info1);
            }

            try
            {
                OpenStackDirResult openStackResult = client.GetContainerItemListXml(info1.bucket, parameters);
                // A null file list is reported as FORBIDDEN; an empty list is a success with no
                // contents.
                if (openStackResult.files == null)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.FORBIDDEN.ToString("f");
                }
                else
                {
                    result.Success = true;
                    result.Contents = openStackResult.files;


                    foreach (FileNode fileNode in result.Contents)
                    {



                        // Once the page holds 490 or more entries, Marker becomes the greatest key
                        // on the page under culture-sensitive String.Compare, so the caller can
                        // ask for the next page after it. Example: keys "a", "c", "b" on a full
                        // page leave Marker "c". Smaller pages carry no Marker. This runs before
                        // the key's tokens are reversed below, so Marker is in stored form.
                        if (result.Contents.Count >= 490)
                        {
                            if (result.Marker == null)
                                result.Marker = fileNode.Key;
                            else if (String.Compare(result.Marker,fileNode.Key)  < 0)
                                result.Marker = fileNode.Key;
                        }

                        try
                        {
                            // The listed zero size is not trusted for files, so each one costs an
                            // extra lookup of prefix plus key, e.g. prefix "root/docs/" and key
                            // "a.txt" give "root/docs/a.txt". Lookup or parse errors leave Size at
                            // 0.
                            if ((fileNode.IsFolder == false) && (fileNode.Size == 0))
                            {

                                string fsize_path = parameters[GetListParameters.Prefix] + fileNode.Key; 
                                    //File info has issue with list
                                    var openstackInfo = client.GetStorageItemInformation(info1.bucket, fsize_path);

                                    if (openstackInfo != null)
                                        fileNode.Size = long.Parse(openstackInfo.ContentLength);
                               
                            }

                        }catch(Exception)
                        {

                        }

                        try
                        {

                            // Turns stored tokens back into the quote characters so callers see
                            // the names they used.
                            fileNode.Key = fileNode.Key.Replace("[27]", "'");
                            fileNode.Key = fileNode.Key.Replace("[2c]", "`");
                        }catch(Exception){}
                    }
                }
            }
            catch (AuthenticationFailedException)
            {
                // Evicts the cached connection and returns AUTH_FAILED so Dir can retry once.
                ResetConnection(info1);
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception e)
            {
                result.Reason = e.Message;
                return result;
            }

            // Path is returned with the trailing "/" added above, after header and "##" rewriting,
            // but without the folder prefix.
            result.Path = path;
            result.Success = true;
            return result;
        }

        
        /// <summary>
        /// Creates a folder, or a container for "##name". AdjustPath runs only when the path
        /// contains "/", so "##photos" reaches MkdirInternal intact and becomes a new container.
        /// "##photos/new" instead switches the bucket to photos and creates folder "new".
        /// MkdirInternal does not reset the cache, so this method evicts the connection itself
        /// before its single retry on AUTH_FAILED.
        /// </summary>
        public Result MkDir(string path)
        {
            path = GetRequestObjectPath(path);
            StorageInfo Info = GetInfoFromHeader();

            if (Info == null)
            {
                Result R = new Result
                {
                    Success = false,
                    Reason = FAILED_REASON.MISSING_SESSION_DATA.ToString("f")
                };
                return R;
            }

            if (!(path.IndexOf("/") == -1))
                path = AdjustPath(path, Info);


            Result r = MkdirInternal(path, Info, this);
            if ((r != null) && ((r.Success == false) && (r.Reason == FAILED_REASON.AUTH_FAILED.ToString())))
            {
                //Reset Connection
                ResetConnection(Info);
                r = MkdirInternal(path, Info, this);
            }

            return r;
        }

        /// <summary>
        /// Same single-retry wrapper as Dir, around InternalRmDir.
        /// </summary>
        public Result RmDir(string path)
        {
            Result result = null;
            result = InternalRmDir(path);

            if ((result != null) && (result.Success == false) && (result.Reason == FAILED_REASON.AUTH_FAILED.ToString()))
            {
                result = InternalRmDir(path);
            }

            return result;
        }

     

        /// <summary>
        /// Removes a folder without subfolders. It lists up to 100 direct children, refuses with
        /// FOLDER_NOT_EMPTY if any is a folder, and passes each file to DeleteFileEx, which
        /// normally moves it to the trash. Then it deletes the folder marker "path/". A failure on
        /// any file stops the loop and returns that failure, leaving earlier files already handled.
        /// Only the first 100 children are examined.
        /// </summary>
        public Result InternalRmDir(string path)
        {
            string retrykey = path;

            path = GetRequestObjectPath(path);


            Result result = new Result();
            StorageInfo info1 = GetInfoFromHeader();

            if (info1 == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.MISSING_SESSION_DATA.ToString("f");
                return result;
            }

            path = AdjustPath(path, info1);


            try
            {
                Connection client = GetOpenStackConnection(info1);


                int maxKeys = 100;
                Dictionary<GetListParameters, string> parameters = new Dictionary<GetListParameters, string>();
                parameters[GetListParameters.ItemLimit] = maxKeys + "";
                parameters[GetListParameters.Delimiter] = "/";
                // retrykey keeps the path after AdjustPath but before GetRealPath, because
                // DeleteFileEx applies GetRealPath itself; passing the real path would add the
                // folder prefix twice.
                retrykey = path;
                path = GetRealPath(path, info1) + "/";
                parameters[GetListParameters.Prefix] = path;


                OpenStackDirResult openStackResult = client.GetContainerItemListXml(info1.bucket, parameters);

                bool isemptydir = false;
                if (openStackResult.files != null)
                {
                    foreach (FileNode fileNode in openStackResult.files)
                    {
                        if (fileNode.IsFolder == true)
                        {
                            isemptydir = true;
                            break;
                        }
                    }
                }

                if (isemptydir == true)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.FOLDER_NOT_EMPTY.ToString("f");
                    return result;
                }

                foreach (FileNode fileNode in openStackResult.files)
                {
                    if (fileNode.IsFolder == false)
                    {
                        // Example: retrykey "docs/old" and key "a.txt" give "docs/old/a.txt" for
                        // DeleteFileEx.
                        Result response2 = DeleteFileEx(retrykey + "/" + fileNode.Key, info1);
                        if (response2.Success == false) return response2;
                    }
                }


                client.DeleteStorageItem(info1.bucket, path);
                result.Success = true;
            }
            catch (AuthenticationFailedException)
            {
                ResetConnection(info1);
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception ex)
            {
                // An item that is already gone counts as removed; the comparison ignores case but
                // must match the whole message.
                if (String.Compare( ex.Message, "The requested item does not exist",true) == 0)
                    result.Success = true;
                else
                    result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Single-retry wrapper around InternalDeleteFile for AUTH_FAILED.
        /// </summary>
        public Result DeleteFile(string path)
        {
            Result result = null;
            result = InternalDeleteFile(path);

            if ((result != null) && (result.Success == false) && (result.Reason == FAILED_REASON.AUTH_FAILED.ToString()))
            {
                result = InternalDeleteFile(path);
            }

            return result;
        }

        /// <summary>
        /// Deletes a file, normally by moving it into a trash folder. Paths inside g_trashbin,
        /// containing "gsync_", or containing either of two fixed identifiers are deleted for real.
        /// So are files whose trash move fails because the container is missing or with a "(413)"
        /// message. A real delete first removes large-object segments when the manifest points into
        /// this container under "/largefile/", then the object; "does not exist" counts as success.
        /// </summary>
        public Result InternalDeleteFile(string path)
        {
            Result result = new Result();

            path = GetRequestObjectPath(path);

            StorageInfo info1 = GetInfoFromHeader();

            if (info1 == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.MISSING_SESSION_DATA.ToString("f");
                return result;
            }

            path = AdjustPath(path, info1);
            
            if (!path.Contains("g_trashbin") &&
               !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
               !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
               !path.Contains("gsync_"))
            {
                // For these two prefixes the trash folder is inserted after the second segment.
                // Example: "Users/u1/docs/a.txt" becomes "Users/u1/g_trashbin/docs/a.txt".
                if (path.StartsWith("41ed6c26-d5f8-424f-a311-bb4ff88140e5") || path.StartsWith("Users")) //My Computer/MyFolder/MyFile
                {
                    string[] array_pp = path.Split('/');
                    string targetPath_pp = array_pp[0] + "/" + array_pp[1] + "/g_trashbin";
                    for (int I_pp = 2; I_pp < array_pp.Length; I_pp++)
                    {
                        targetPath_pp = targetPath_pp + "/" + array_pp[I_pp];
                    }

                    result = InternalMoveFileEx(path, targetPath_pp, false, info1);
                }
                else
                {
                    // Any other path gets a top-level trash folder: "docs/a.txt" becomes
                    // "g_trashbin/docs/a.txt". A path starting with "/" returns the move result
                    // directly, so it never falls through to a real delete. InternalMoveFile
                    // reapplies GetRequestObjectPath and AdjustPath to the path it receives.
                    if (path.StartsWith("/"))
                        return InternalMoveFile(path, "g_trashbin" + path, false, info1);
                    else
                        result = InternalMoveFile(path, "g_trashbin/" + path, false, info1);
                }

                // Only the two listed failures fall through to the real delete below; any other
                // outcome of the move, success or failure, is returned.
                if ((result != null) && (result.Success == false) && ((result.Reason == "The requested container does not exist") || (result.Reason.Contains("(413)"))))
                {
                    //continue 413 means to large
                }
                else
                    return result;
            }



            try
            {
                Connection client = GetOpenStackConnection(info1);
                string fileRealPath = GetRealPath(path, info1);


                try
                {
                    // Reads the object's headers to find X-Object-Manifest; any failure in this
                    // whole lookup is ignored and the plain delete below still runs.
                    StorageItemInformation openstackInfo = client.GetStorageItemInformation(info1.bucket, fileRealPath);
                    if (openstackInfo.headers != null)
                    {
                        if (!string.IsNullOrEmpty(openstackInfo.headers["X-Object-Manifest"]))
                        {
                            try
                            {
                                string obj_manifest = openstackInfo.headers["X-Object-Manifest"];
                                if (!string.IsNullOrEmpty(obj_manifest))
                                {
                                    // The manifest has the form "container/prefix". Example:
                                    // "bkt/u1/largefile/x/" splits into container "bkt" and prefix
                                    // "u1/largefile/x/". The bounds check rejects an empty
                                    // container or an empty prefix.
                                    int index = obj_manifest.IndexOf('/');
                                    if (index > 0 && index < obj_manifest.Length - 1)
                                    {
                                        string bucket = obj_manifest.Substring(0, index);
                                        string prefix = obj_manifest.Substring(index + 1);
                                        // Only segments in the same container and under a
                                        // "/largefile/" prefix are removed; other manifests leave
                                        // their segments in place.
                                        if (bucket == info1.bucket && prefix.Contains("/largefile/"))
                                        {
                                            Dictionary<GetListParameters, string> parameters = new Dictionary<GetListParameters, string>();
                                            parameters[GetListParameters.Delimiter] = "/";
                                            parameters[GetListParameters.Prefix] = prefix;

                                            bool isEmpty = false;
                                            // At most three listing passes. No marker is passed,
                                            // so each pass lists from the start again and sees
                                            // only segments that earlier passes did not delete.
                                            // Errors on single segments are ignored, and the loop
                                            // stops as soon as a page reports no marker.
                                            for (int try_index = 0; try_index < 3; try_index++)
                                            {
                                                OpenStackDirResult openStackResult = client.GetContainerItemListXml(info1.bucket, parameters);
                                                if (openStackResult.files != null)
                                                {
                                                    foreach (FileNode fileNode in openStackResult.files)
                                                    {
                                                        if (fileNode.IsFolder == false)
                                                        {
                                                            try
                                                            {
                                                                string keyPath = prefix + fileNode.Key;
                                                                client.DeleteStorageItem(info1.bucket, keyPath);
                                                            }
                                                            catch (Exception) { }
                                                        }
                                                    }
                                                }

                                                isEmpty = string.IsNullOrEmpty(openStackResult.marker);
                                                if (isEmpty)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch (Exception)
                {
                   //Just try it
                }

                // Runs even when the manifest lookup failed. An authentication failure here evicts
                // the connection so DeleteFile can retry.
                client.DeleteStorageItem(info1.bucket, fileRealPath);

                result.Success = true;
            }
            catch (AuthenticationFailedException)
            {
                ResetConnection(info1);
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            // A failure whose text says the item does not exist is turned into success.
            if (result.Reason.Contains("does not exist"))
                result.Success = true;

            return result;
        }

        /// <summary>
        /// Single retry on AUTH_FAILED around InternalSetLastModified.
        /// </summary>
        public Result SetLastModified(string File, DateTime d)
        {
            Result result = null;
            result = InternalSetLastModified(File, d);

            if ((result != null) && (result.Success == false) && (result.Reason == FAILED_REASON.AUTH_FAILED.ToString()))
            {
                result = InternalSetLastModified(File, d);
            }

            return result;
        }

        /// <summary>
        /// Stores a timestamp on the object through SetStorageItemLastModified. The value is
        /// converted to UTC and written in round-trip "o" format; a DateTime of Unspecified kind is
        /// treated as local by ToUniversalTime. Example: 10:00 local at UTC+2 is written as 08:00
        /// with a trailing Z.
        /// </summary>
        public Result InternalSetLastModified(string File, DateTime d)
        {
            Result result = new Result();

            File = GetRequestObjectPath(File);

            StorageInfo info1 = GetInfoFromHeader();

            if (info1 == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.MISSING_SESSION_DATA.ToString("f");
                return result;
            }

            File = AdjustPath(File, info1);
            File = GetRealPath(File, info1);


            try
            {
                Connection client = GetOpenStackConnection(info1);
                client.SetStorageItemLastModified(info1.bucket, File, d.ToUniversalTime().ToString("o"));

                result.Success = true;
            }
            catch (AuthenticationFailedException)
            {
                ResetConnection(info1);
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Public move or copy: one retry on AUTH_FAILED around TryInternalMoveFileEx.
        /// </summary>
        public Result MoveFile(string File, string newname, bool copyonly)
        {

            Result result = null;
            result = TryInternalMoveFileEx(File, newname, copyonly);

            if ((result != null) && (result.Success == false) && (result.Reason == FAILED_REASON.AUTH_FAILED.ToString()))
            {
                result = TryInternalMoveFileEx(File, newname, copyonly);
            }

            return result;
        }


        /// <summary>
        /// Copies File to newname inside the same container, then, unless copyonly, deletes the
        /// source through the public DeleteFile. newname is URL-decoded and mapped through
        /// GetRealPath, but it skips the altpath header and "##" handling that File receives. The
        /// copy keeps the source's timestamp, except that moves into the trash are stamped with the
        /// current UTC time.
        /// </summary>
        public Result TryInternalMoveFileEx(string File, string newname, bool copyonly)
        {
            Result result = new Result();
            // Keeps the caller's original path because DeleteFile redoes header reading, path
            // rewriting and trash handling itself; passing the real path would apply the folder
            // prefix twice.
            string retryargumentpath = File;

            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            File = GetRequestObjectPath(File);


            StorageInfo info1 = GetInfoFromHeader();
            if (info1 == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.MISSING_SESSION_DATA.ToString("f");
                return result;
            }

            File = AdjustPath(File, info1);

            File = GetRealPath(File, info1);
            newname = HttpUtility.UrlDecode(newname);
            newname = GetRealPath(newname, info1);

            try
            {
                Connection client = GetOpenStackConnection(info1);

                string lastModified;
                DateTime dtNow = DateTime.Now;
                dtNow = dtNow.ToUniversalTime();
                lastModified = dtNow.ToString("o");

                // GetLastModified returns null when the source lookup fails, and that null is
                // passed to CopyStorageItem as is.
                if (!newname.Contains("g_trashbin"))
                    lastModified = GetLastModified(info1.bucket, File, client);


                client.CopyStorageItem(info1.bucket, File, newname, lastModified);


                if (copyonly == false)
                {
                    // The delete's outcome is not examined, so Success depends on the copy alone.
                    // For an ordinary path this delete is itself a move into the trash.
                    DeleteFile(retryargumentpath);
                }

                result.Success = true;
            }
            catch (AuthenticationFailedException)
            {
                ResetConnection(info1);
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }


        /// <summary>
        /// Wrapper around InternalMoveFolderFiles with one retry after AUTH_FAILED.
        /// </summary>
        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            Result result = null;
            result = InternalMoveFolderFiles(Folder, newname, copyonly);
            if ((result != null) && (result.Success == false) && (result.Reason == FAILED_REASON.AUTH_FAILED.ToString()))
            {
                result = InternalMoveFolderFiles(Folder, newname, copyonly);
            }

            return result;
        }

        /// <summary>
        /// Copies the files directly inside Folder to the same names under newname, one object at a
        /// time, without descending into subfolders. Each copy keeps the listed LastModified
        /// normalised to UTC round-trip form, or the raw text if it does not parse. In move mode
        /// each source goes through DeleteFileEx after its copy. The operation stops with
        /// RENAME_FOLDER_NOT_SUPPORTED after the 51st file, when those 51 files have already moved.
        /// </summary>
        public Result InternalMoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            Result result = new Result();

            string retryargumentpath = Folder;

            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            Folder = GetRequestObjectPath(Folder);

            retryargumentpath = Folder;

            StorageInfo info1 = GetInfoFromHeader();
            if (info1 == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.MISSING_SESSION_DATA.ToString("f");
                return result;
            }

            Folder = AdjustPath(Folder, info1);
            // Ends up as the path after AdjustPath but before GetRealPath, since DeleteFileEx
            // applies GetRealPath itself.
            retryargumentpath = Folder;

            Folder = GetRealPath(Folder, info1);
            newname = HttpUtility.UrlDecode(newname);
            newname = GetRealPath(newname, info1);

            newname = newname.Replace("'", "[27]");
            newname = newname.Replace("`", "[2c]");

            try
            {
                Connection client = GetOpenStackConnection(info1);

                int maxKeys = 0;
                Dictionary<GetListParameters, string> parameters = new Dictionary<GetListParameters, string>();
                parameters[GetListParameters.Delimiter] = "/";
                // No item limit or marker is set, so only the single page the server returns is
                // processed.
                parameters[GetListParameters.Prefix] = Folder + "/";

                OpenStackDirResult openStackResult = client.GetContainerItemListXml(info1.bucket, parameters);


                foreach (FileNode fileNode in openStackResult.files)
                {
                    if (fileNode.IsFolder == false)
                    {
                        string src_path = Folder + "/" + fileNode.Key;
                        string dest_path = newname + "/" + fileNode.Key;

                        string lastModified = fileNode.LastModified;
                        try
                        {
                            DateTime dtt = DateTime.Parse(lastModified);
                            dtt = dtt.ToUniversalTime();
                            lastModified = dtt.ToString("o");
                        }
                        catch (Exception)
                        {
                        }

                        client.CopyStorageItem(info1.bucket, src_path, dest_path, lastModified);


                        if (copyonly == false)
                        {
                            // A failed delete stops the loop and returns that failure; files
                            // handled earlier stay at their new location.
                            result = DeleteFileEx(retryargumentpath + "/" + fileNode.Key, info1);
                            if (result.Success == false)
                                return result;
                        }

                        maxKeys++;

                        if (maxKeys > 50 && !copyonly)
                        {
                            result.Success = false;
                            result.Reason = FAILED_REASON.RENAME_FOLDER_NOT_SUPPORTED.ToString();
                            return result;
                        }
                    }
                }


                result.Success = true;
            }
            catch (AuthenticationFailedException)
            {
                ResetConnection(info1);
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Single retry on AUTH_FAILED around InternalRename.
        /// </summary>
        public Result Rename(string path, string name)
        {
            Result result = null;
            result = InternalRename(path, name);
            if ((result != null) && (result.Success == false) && (result.Reason == FAILED_REASON.AUTH_FAILED.ToString()))
            {
                result = InternalRename(path, name);
            }

            return result;
        }


        /// <summary>
        /// Renames an object in place by replacing the last segment of its real path. A listing
        /// decides between file and folder. A folder with anything under it is refused, and so is a
        /// taken destination. The copy keeps the original timestamp, a second listing confirms it
        /// is visible, and only then is the source deleted. Folders are handled through their
        /// "path/" marker object, so only the marker moves.
        /// </summary>
        public Result InternalRename(string path, string name)
        {
            Result result = new Result();
            string originalLastModified = null;

            path = GetRequestObjectPath(path);

            // name gets the same "//" collapse and quote substitutions as GetRealPath, but no URL
            // decoding and no folder prefix, because it is appended to the already real parent
            // path below.
            name = name.Replace("//", "/");
            name = name.Replace("'", "[27]");
            name = name.Replace("`", "[2c]");

            StorageInfo info1 = GetInfoFromHeader();
            if (info1 == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.MISSING_SESSION_DATA.ToString("f");
                return result;
            }

            path = AdjustPath(path, info1);

            path = GetRealPath(path, info1);
            string name_closed_path = path;


            try
            {
                // Example: real path "root/docs/a.txt" and name "b.txt" give newParh
                // "root/docs/b.txt" and name_closed_path "a.txt". A path with no "/", or with one
                // only at index 0, uses name alone as the new path and compares against the whole
                // old path.
                int post = path.LastIndexOf('/');
                string newParh = name;
                if (post > 0)
                {
                    newParh = path.Substring(0, post + 1) + name;

                    //MyComputer/Module.zip
                    name_closed_path = path.Substring(post + 1);
                }

                Connection client = GetOpenStackConnection(info1);

                //check folder name or file move.

                bool IsRemotePathIsFolder = false;

                Dictionary<GetListParameters, string> parameters = new Dictionary<GetListParameters, string>();
                parameters[GetListParameters.Delimiter] = "/";
                parameters[GetListParameters.Prefix] = path;

                // Get the item list
                OpenStackDirResult openStackResult = client.GetContainerItemListXml(info1.bucket, parameters);
                // check in list
                foreach (FileNode fileNode in openStackResult.files)
                {
                    // The listing prefix is the full source path; the entry matching its last
                    // segment decides folder versus file and supplies originalLastModified. If
                    // nothing matches, the item is handled as a file and originalLastModified
                    // stays null.
                    if (name_closed_path == fileNode.Key)
                    {
                        originalLastModified = fileNode.LastModified;

                        if (fileNode.IsFolder == true)
                        {
                            IsRemotePathIsFolder = true;
                        }
                        else
                        {
                            IsRemotePathIsFolder = false;
                        }

                        break;
                    }
                }
                
                // A folder is renamed only when nothing at all is listed under "path/"; any child
                // stops the rename with RENAME_DESTINATION_NOT_EMPTY.
                if (IsRemotePathIsFolder == true)
                {
                    string removePathClosed = path;
                    if (removePathClosed.EndsWith("/") == false)
                    {
                        removePathClosed += "/";
                    }

                    parameters[GetListParameters.Prefix] = removePathClosed;
                    parameters[GetListParameters.Delimiter] = "/";
                    
                    //WE need to do the real check
                    openStackResult = client.GetContainerItemListXml(info1.bucket, parameters);

                    bool isEmpty = true;

                    if (openStackResult.files != null && openStackResult.files.Count > 0)
                    {
                        isEmpty = false;

                    }

                    if (isEmpty == false)
                    {
                        result.Success = false;
                        result.Reason = FAILED_REASON.RENAME_DESTINATION_NOT_EMPTY.ToString();
                        return result;
                    }

                }

                //check destfolder
                parameters[GetListParameters.Delimiter] = "/";
                // The destination check lists newParh, with a trailing "/" for folders; any listed
                // entry means the name is taken.
                if (IsRemotePathIsFolder == true)
                {
                    string removePathClosed = newParh;
                    if (removePathClosed.EndsWith("/") == false)
                    {
                        removePathClosed += "/";

                        parameters[GetListParameters.Prefix] = removePathClosed;
                    }
                }
                else
                {
                    parameters[GetListParameters.Prefix] = newParh;
                }

                OpenStackDirResult openStackResult2a = client.GetContainerItemListXml(info1.bucket, parameters);

                if ((openStackResult2a.files != null) && (openStackResult2a.files.Count > 0))
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.DESTINATION_ALREADY_EXIST.ToString("f");
                    return result;
                }

                //REAL pain, Openstack will return the folder it self
                if (IsRemotePathIsFolder == true && openStackResult2a != null && openStackResult2a.containSelf == true)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.DESTINATION_ALREADY_EXIST.ToString("f");
                    return result;
                }

                // Folders are copied as their marker object "path/", so only the empty marker
                // moves; the check above ensures nothing else sits under it.
                if (IsRemotePathIsFolder == true)
                {
                    client.CopyStorageItem(info1.bucket, path + "/", newParh + "/", originalLastModified);
                }
                else
                {
                    client.CopyStorageItem(info1.bucket, path, newParh, originalLastModified);
                }


                //Make Sure Copy Operation is Success 
                // 1. Get the item list
                parameters[GetListParameters.Delimiter] = "/";
                // Verification reuses the destination prefix set above. A folder needs containSelf
                // in the new listing, and a file needs at least one listed entry. If that fails,
                // the source is left in place and "rename copy failed" is returned.
                openStackResult2a = client.GetContainerItemListXml(info1.bucket, parameters);

                // 2. check in list
                if (IsRemotePathIsFolder == true)
                {
                    if (openStackResult2a.containSelf == true)
                    {
                        //success
                    }
                    else
                    {
                        result.Success = false;
                        result.Reason = "rename copy failed";
                        return result;
                    }

                }
                else
                {

                    if (openStackResult2a.files == null || openStackResult2a.files.Count == 0)
                    {
                        result.Success = false;
                        result.Reason = "rename copy failed";
                        return result;
                    }
                }

                // The source is removed with DeleteStorageItem directly, without the trash
                // handling DeleteFile applies.
                if (IsRemotePathIsFolder == true)
                {
                    client.DeleteStorageItem(info1.bucket, path + "/");
                }
                else
                {
                    client.DeleteStorageItem(info1.bucket, path);
                }

                result.Success = true;
            }
            catch (AuthenticationFailedException)
            {
                ResetConnection(info1);
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Retries InternalCreateDownloadSession once when it failed with AUTH_FAILED.
        /// </summary>
        public DownloadResult CreateDownloadSession(string path)
        {
            DownloadResult result = null;
            result = InternalCreateDownloadSession(path);

            if ((result != null) && (result.Success == false) && (result.Reason == FAILED_REASON.AUTH_FAILED.ToString()))
            {
                result = InternalCreateDownloadSession(path);
            }

            return result;
        }

        /// <summary>
        /// Prepares a download. Clients reporting the "html4browser" user agent are rejected, the
        /// path is resolved like the other operations, and the result becomes whatever
        /// GetStorageItemNoSubmit returns for the real path. Missing store config yields a
        /// Forbidden status without a Reason. Other exceptions yield BadRequest, with the message
        /// in both StatusDescription and Reason.
        /// </summary>
        public DownloadResult InternalCreateDownloadSession(string path)
        {
            // Here the user agent comes from the x-glad-useragent header, whereas
            // InternalUploadFile takes it as a parameter.
            string userAgent = GetHdr("x-glad-useragent");

            Trace.WriteLine("[HP]Creating download session");
           


            DownloadResult result = new DownloadResult();
            if (userAgent != null && userAgent == "html4browser")
            {
                result.Success = false;
                result.Reason = FAILED_REASON.HTTP_DOWNLOAD_REJECTED.ToString("f");
                return result;
            }

            path = GetRequestObjectPath(path);
            if (path != null && path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            Trace.WriteLine("[HP]Creating download session:" + path);
           
            StorageInfo info1 = GetInfoFromHeader();
            if (info1 == null)
            {
                result.Success = false;
                result.StatusCode = HttpStatusCode.Forbidden; 
                return result;
            }

            path = AdjustPath(path, info1);

            Trace.WriteLine("[HP]Creating download session:Get info");
        

          
            try
            {
                Connection client = GetOpenStackConnection(info1);
               
                Trace.WriteLine("[HP]Creating download session:Get connection");
                
                result = client.GetStorageItemNoSubmit(info1.bucket, GetRealPath(path, info1));

                Trace.WriteLine("[HP]Creating download session: get storage item");

            }
            catch (AuthenticationFailedException)
            {
                ResetConnection(info1);
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception ex)
            {
                result.StatusCode = HttpStatusCode.BadRequest;
                result.StatusDescription = ex.Message;

                result.Success = false;
                result.Reason = ex.Message;
                Trace.WriteLine("[HP]Creating download session:exeception:" + ex.Message);
            }

            return result;
        }

        

        /// <summary>
        /// UploadFile
        /// </summary>
        /// <param name="path"></param>
        /// <param name="useragent"></param>
        /// <returns></returns>
        public UploadResult UploadFile(string path, string useragent)
        {
            // Calls InternalUploadFile and repeats it once when it failed with AUTH_FAILED, after
            // the cached connection was evicted.
            UploadResult result = null;
            result = InternalUploadFile(path, useragent);

            if ((result != null) && (result.Success == false) && (result.Reason == FAILED_REASON.AUTH_FAILED.ToString()))
            {
                result = InternalUploadFile(path, useragent);
            }

            return result;
        }

        /// <summary>
        /// Prepares an upload. As with downloads, "html4browser" is refused, and the result comes
        /// from PutStorageItemNoSubmit for the real path. On success Status is "continue", and
        /// NextStep is "swiftmultipart" when the x-glad-uploadcap header mentions it, otherwise
        /// "buildrequest". On a general exception Status is "fail" and the message is carried in
        /// NextStep, not in Reason.
        /// </summary>
        public UploadResult InternalUploadFile(string path, string useragent)
        {
            UploadResult result = new UploadResult();
            result.IsHomeDirectory = true;

            
            if (useragent != null && useragent == "html4browser")
            {
                result.Success = false;
                result.Reason = FAILED_REASON.HTTP_UPLOAD_REJECTED.ToString("f");
                return result;
            }

            path = GetRequestObjectPath(path);
            StorageInfo info1 = GetInfoFromHeader();
            if (info1 == null)
            {

                // With no store config only Status is set, to the text "Forbidden"; Success and
                // Reason are not assigned.
                result.Status = HttpStatusCode.Forbidden.ToString();
                return result;
            }

            path = AdjustPath(path, info1);

            try
            {
                string uploadcap = GetHdr("x-glad-uploadcap");

                Connection client = GetOpenStackConnection(info1);


                result = client.PutStorageItemNoSubmit(info1.bucket, GetRealPath(path, info1));
                // Set again because the object returned by the connection replaces the one created
                // above.
                result.IsHomeDirectory = true;
                result.Status = "continue";
                result.Success = true;

                if (!String.IsNullOrEmpty(uploadcap) && uploadcap.IndexOf("swiftmultipart") != -1)
                {
                    result.NextStep = "swiftmultipart";
                }
                else
                {
                    result.NextStep = "buildrequest";
                }
            }
            catch (AuthenticationFailedException)
            {
                ResetConnection(info1);
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception ex)
            {
                result.Status = "fail";
                result.NextStep = ex.Message;
                Trace.WriteLine("[HP]Creating upload session:exception:" + ex.Message);
            }

            return result;
        }

       
        /// <summary>
        /// Retries InternalGetBasicFileInfo once after AUTH_FAILED.
        /// </summary>
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo result = null;
            result = InternalGetBasicFileInfo(path);

            if ((result != null) && (result.Success == false) && (result.Reason == FAILED_REASON.AUTH_FAILED.ToString()))
            {
                result = InternalGetBasicFileInfo(path);
            }

            return result;
        }

        /// <summary>
        /// Reports existence, size, ETag and timestamps of one object from its metadata lookup. Any
        /// non-authentication exception is taken to mean the file does not exist and is returned as
        /// Success true with FileExist false. When the content type begins "application/glad_",
        /// LastModified comes from that content type, while LastUpload keeps the store's own value.
        /// </summary>
        public BasicFileInfo InternalGetBasicFileInfo(string path)
        {
            BasicFileInfo result = new BasicFileInfo();

            path = GetRequestObjectPath(path);
            StorageInfo info1 = GetInfoFromHeader();
            if (info1 == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.MISSING_SESSION_DATA.ToString("f");
                return result;
            }

            path = AdjustPath(path, info1);



            try
            {
                Connection client = GetOpenStackConnection(info1);

                string fileRealPath = GetRealPath(path, info1);

                var openstackInfo =  client.GetStorageItemInformation(info1.bucket, fileRealPath);

                
                if (openstackInfo.headers != null)
                {
                    result.Success = true;
                    result.FileExist = true;
                    // A ContentLength that does not parse throws into the general catch below, and
                    // the file is then reported as missing.
                    result.Size = long.Parse(openstackInfo.ContentLength);
                    result.ETag = openstackInfo.ETag;
                    result.LastModified = openstackInfo.LastModified;
                    result.LastUpload = openstackInfo.LastModified;

                    try
                    {
                        //The LastModified does not update in OpenStack metadata
                        if (openstackInfo.ContentType != null && openstackInfo.ContentType.StartsWith("application/glad_"))
                        {
                            // Split on '_' takes the piece between the first and second
                            // underscore, e.g. "application/glad_X_Y" gives "X". Any failure here
                            // leaves the store's value in place.
                            string[] ss = openstackInfo.ContentType.Split('_');
                            //'2014-06-28T23:59:18.441085' 
                            result.LastModified = ss[1];
                        }
                    }
                    catch (Exception)
                    {

                    }

                    return result;

                }

            }
            catch (AuthenticationFailedException)
            {
                ResetConnection(info1);
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception)
            {
                result.Success = true;
                result.FileExist = false;
                return result;
            }
           
            // Reached when the lookup returned no headers; the result goes back with none of its
            // fields set in this method.
            return result;
        }

        /// <summary>
        /// Advertises what callers may rely on here: file moves and setting timestamps.
        /// </summary>
        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo info = new StoragePluginInfo();

            info.FileMove = true;
            info.Success = true;
            info.SetTimeStamp = true;

            return info;
        }


        /// <summary>
        /// Creates a folder by writing an empty marker object "path/" after a listing shows nothing
        /// under that prefix. An empty path succeeds without a request, and a "##name" path creates
        /// container "name" instead. An existing folder returns Success true with Reason
        /// DESTINATION_ALREADY_EXIST, so check Success rather than Reason. On authentication
        /// failure it returns AUTH_FAILED without evicting the cached connection; MkDir does that
        /// before retrying.
        /// </summary>
        public static Result MkdirInternal(string path, StorageInfo StorageInfo, OpenStackWorker worker)
        {
            Result result = new Result();

            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    result.Success = true;
                    return result;
                }

                string newpath = path;
                // Example: with folder "root", "docs/new" is listed under "root/docs/new/", and
                // the marker written below is GetRealPath("docs/new") plus "/", the same
                // "root/docs/new/".
                if (!newpath.EndsWith("/"))
                {
                    newpath += "/";
                }

                Connection client = worker.GetOpenStackConnection(StorageInfo);

                // Coming from MkDir, a path still starts with "##" here only when it contained no
                // "/".
                if (path.StartsWith("##"))
                {
                    client.CreateContainer(path.Substring(2));
                    result.Success = true;
                    return result;
                }

                Dictionary<GetListParameters, string> parameters = new Dictionary<GetListParameters, string>();
                parameters[GetListParameters.Delimiter] = "/";
                parameters[GetListParameters.Prefix] = GetRealPath(newpath, StorageInfo);
               
                OpenStackDirResult openStackResult = client.GetContainerItemListXml(StorageInfo.bucket, parameters);
                if (openStackResult.files != null && openStackResult.files.Count != 0)
                {
                    result.Success = true;
                    result.Reason = FAILED_REASON.DESTINATION_ALREADY_EXIST.ToString("f");
                    return result;
                }

                if (openStackResult != null && openStackResult.containSelf == true)
                {
                    result.Success = true;
                    result.Reason = FAILED_REASON.DESTINATION_ALREADY_EXIST.ToString("f");
                    return result;
                }


                //OK dir not exist
                client.PutStorageItem(StorageInfo.bucket, (Stream)null, GetRealPath(path,StorageInfo) + "/");

                result.Success = true;
            }
            catch (AuthenticationFailedException)
            {
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Overload for callers without a worker; the fresh worker only serves to reach the shared
        /// connection cache and CreateBucket.
        /// </summary>
        public static Result MkdirInternal(string path, StorageInfo StorageInfo)
        {
            return MkdirInternal(path, StorageInfo, new OpenStackWorker());
        }
#region CONNECTION_Handling
        /// <summary>
        /// Builds a connection from the current descriptor's fields. The arguments are positional,
        /// so their order must match ConnectionEx's constructor. No caching happens here;
        /// GetOpenStackConnection decides whether to keep it.
        /// </summary>
        static ConnectionEx GetOpenStackConnection_New(StorageInfo StorageInfo)
        {
            ConnectionEx conn = new ConnectionEx(                
                StorageInfo.accesspoint,
                StorageInfo.storageregion,
                StorageInfo.accesskey,
                StorageInfo.storageusername,
                StorageInfo.secretkey,
                StorageInfo.GSD.VendorData);//use vender data as vender id
            return conn;
        }
        #endregion




        /// <summary>
        /// Single-retry wrapper around InternalMoveFileTry, used by InternalDeleteFile for
        /// top-level trash moves.
        /// </summary>
        public Result InternalMoveFile(string File, string newname, bool copyonly, StorageInfo StorageInfo)
        {

            Result result = null;
            result = InternalMoveFileTry(File, newname, copyonly, StorageInfo);

            if ((result != null) && (result.Success == false) && (result.Reason == FAILED_REASON.AUTH_FAILED.ToString()))
            {
                result = InternalMoveFileTry(File, newname, copyonly, StorageInfo);
            }

            return result;
        }

        /// <summary>
        /// Finds the timestamp to carry over to a copy: the part after "application/glad_" in the
        /// content type when present, otherwise the store's LastModified converted to UTC
        /// round-trip form. Returns null when the lookup throws, returns no headers, or the date
        /// does not parse.
        /// </summary>
        private string GetLastModified(string Bucket, string fileRealPath, Connection client)
        {
            try
            {
                var openstackInfo = client.GetStorageItemInformation(Bucket, fileRealPath);
                if (openstackInfo.headers != null)
                {
         
                    if (openstackInfo.ContentType != null && openstackInfo.ContentType.StartsWith("application/glad_"))
                    {
                        string[] ss = openstackInfo.ContentType.Split('_');
                        //'2014-06-28T23:59:18.441085' 
                        return ss[1];
                    }

                    DateTime dtt = DateTime.Parse(openstackInfo.LastModified);
                    return dtt.ToUniversalTime().ToString("o");
                }
            }
            catch(Exception)
            {

            }

            return null;
        }

        /// <summary>
        /// Same copy-then-delete as TryInternalMoveFileEx, but with a caller-supplied StorageInfo,
        /// and the source is removed by DeleteStorageItem directly, so it never goes through the
        /// trash. File again passes through GetRequestObjectPath and AdjustPath, so an
        /// x-glad-altpath header replaces whatever path the caller passed.
        /// </summary>
        public Result InternalMoveFileTry(string File, string newname, bool copyonly, StorageInfo StorageInfo)
        {
            Result result = new Result();

            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            File = GetRequestObjectPath(File);
            File = AdjustPath(File, StorageInfo);


            File = GetRealPath(File, StorageInfo);
            newname = HttpUtility.UrlDecode(newname);
            newname = GetRealPath(newname, StorageInfo);

            try
            {
                Connection client = GetOpenStackConnection(StorageInfo);


                string lastModified;
                DateTime dtNow = DateTime.Now;
                dtNow = dtNow.ToUniversalTime();
                lastModified = dtNow.ToString("o");

                // Moves into the trash are stamped with the current UTC time; other destinations
                // keep the source's timestamp.
                if (!newname.Contains("g_trashbin"))
                    lastModified = GetLastModified(StorageInfo.bucket, File, client);


                client.CopyStorageItem(StorageInfo.bucket, File, newname, lastModified);

                   
                if (copyonly == false)
                {
                    client.DeleteStorageItem(StorageInfo.bucket, File);
                }

                result.Success = true;
            }
            catch (AuthenticationFailedException)
            {
                ResetConnection(StorageInfo);
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }


        /// <summary>
        /// Single-retry wrapper around InternalMoveFileExTry, used by the trash moves in
        /// InternalDeleteFile and InternalDeleteFileEx.
        /// </summary>
        public Result InternalMoveFileEx(string File, string newname, bool copyonly, StorageInfo StorageInfo)
        {


            Result result = null;
            result = InternalMoveFileExTry(File, newname, copyonly, StorageInfo);

            if ((result != null) && (result.Success == false) && (result.Reason == FAILED_REASON.AUTH_FAILED.ToString()))
            {
                result = InternalMoveFileExTry(File, newname, copyonly, StorageInfo);
            }

            return result;
        }


        /// <summary>
        /// Copy-then-delete for a path that has already been rewritten. Unlike InternalMoveFileTry,
        /// it applies only GetRealPath to File, so callers pass a path that has been through header
        /// and "##" handling. The source is removed with DeleteStorageItem directly, never through
        /// the trash.
        /// </summary>
        public Result InternalMoveFileExTry(string File, string newname, bool copyonly, StorageInfo StorageInfo)
        {
            Result result = new Result();

            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            File = GetRealPath(File, StorageInfo);


            newname = HttpUtility.UrlDecode(newname);
            newname = GetRealPath(newname, StorageInfo);

            try
            {
                Connection client = GetOpenStackConnection(StorageInfo);

                string lastModified;
                DateTime dtNow = DateTime.Now;
                dtNow = dtNow.ToUniversalTime();
                lastModified = dtNow.ToString("o");

                if (!newname.Contains("g_trashbin"))
                    lastModified = GetLastModified(StorageInfo.bucket, File, client);


                client.CopyStorageItem(StorageInfo.bucket, File, newname, lastModified);


                if (copyonly == false)
                {
                    client.DeleteStorageItem(StorageInfo.bucket, File);
                }

                result.Success = true;
            }
            catch (AuthenticationFailedException)
            {
                ResetConnection(StorageInfo);
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }



        /// <summary>
        /// Single-retry wrapper around InternalDeleteFileEx, for callers that already hold a
        /// StorageInfo and a rewritten path.
        /// </summary>
        public Result DeleteFileEx(string path, StorageInfo StorageInfo)
        {
            Result result = null;
            result = InternalDeleteFileEx(path, StorageInfo);

            if ((result != null) && (result.Success == false) && (result.Reason == FAILED_REASON.AUTH_FAILED.ToString()))
            {
                result = InternalDeleteFileEx(path, StorageInfo);
            }

            return result;
        }

        /// <summary>
        /// Same trash-or-delete rules as InternalDeleteFile, for an already rewritten path. Every
        /// trash move's result is returned, so a failed move never falls back to a real delete.
        /// Segment cleanup pages with the listing marker until none is left, with no pass limit.
        /// Manifest lookup errors are not swallowed; they land in the general catch, skipping the
        /// delete of the object itself.
        /// </summary>
        public Result InternalDeleteFileEx(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();

            if (!path.Contains("g_trashbin")
               && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487")
               && !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C")
               && !path.Contains("gsync_")
                )
            {
                // Example: "Users/u1/docs/a.txt" moves to "Users/u1/g_trashbin/docs/a.txt"; other
                // paths go to "g_trashbin/" plus the path.
                if (path.StartsWith("41ed6c26-d5f8-424f-a311-bb4ff88140e5") || path.StartsWith("Users")) //My Computer/MyFolder/MyFile
                {
                    string[] array_pp = path.Split('/');
                    string targetPath_pp = array_pp[0] + "/" + array_pp[1] + "/g_trashbin";
                    for (int I_pp = 2; I_pp < array_pp.Length; I_pp++)
                    {
                        targetPath_pp = targetPath_pp + "/" + array_pp[I_pp];
                    }

                    return InternalMoveFileEx(path, targetPath_pp, false, StorageInfo);
                }
                else
                {
                    if (path.StartsWith("/"))
                        return InternalMoveFileEx(path, "g_trashbin" + path, false, StorageInfo);
                    else
                        return InternalMoveFileEx(path, "g_trashbin/" + path, false, StorageInfo);
                }
            }


            try
            {
                Connection client = GetOpenStackConnection(StorageInfo);
                string fileRealPath = GetRealPath(path, StorageInfo);

                StorageItemInformation openstackInfo = client.GetStorageItemInformation(StorageInfo.bucket, fileRealPath);
                if (openstackInfo.headers != null)
                {
                    if (!string.IsNullOrEmpty(openstackInfo.headers["X-Object-Manifest"]))
                    {
                        string obj_manifest = openstackInfo.headers["X-Object-Manifest"];
                        if (!string.IsNullOrEmpty(obj_manifest))
                        {
                            int index = obj_manifest.IndexOf('/');
                            if (index > 0 && index < obj_manifest.Length - 1)
                            {
                                string bucket = obj_manifest.Substring(0, index);
                                string prefix = obj_manifest.Substring(index + 1);
                                if (bucket == StorageInfo.bucket && prefix.Contains("/largefile/"))
                                {
                                    Dictionary<GetListParameters, string> parameters = new Dictionary<GetListParameters, string>();
                                    parameters[GetListParameters.Delimiter] = "/";
                                    parameters[GetListParameters.Prefix] = prefix;

                                    bool isEmpty = false;
                                    // Each pass deletes the files on one page and then continues
                                    // from that page's marker; errors on single segments are
                                    // ignored so the rest are still tried.
                                    do
                                    {
                                        OpenStackDirResult openStackResult = client.GetContainerItemListXml(StorageInfo.bucket, parameters);
                                        if (openStackResult.files != null)
                                        {
                                            foreach (FileNode fileNode in openStackResult.files)
                                            {
                                                try
                                                {
                                                    if (fileNode.IsFolder == false)
                                                    {
                                                        string keyPath = prefix + fileNode.Key;
                                                        client.DeleteStorageItem(StorageInfo.bucket, keyPath);
                                                    }
                                                }
                                                catch (Exception) { }
                                            }
                                        }

                                        isEmpty = string.IsNullOrEmpty(openStackResult.marker);
                                        parameters[GetListParameters.Marker] = openStackResult.marker;
                                    } while (!isEmpty);
                                }
                            }
                        }
                    }
                }

                client.DeleteStorageItem(StorageInfo.bucket, fileRealPath);

                result.Success = true;
            }
            catch (AuthenticationFailedException)
            {
                ResetConnection(StorageInfo);
                result.Reason = FAILED_REASON.AUTH_FAILED.ToString();
                return result;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            // A missing object counts as deleted, as in InternalDeleteFile.
            if (result.Reason.Contains("does not exist"))
                result.Success = true;

            return result;
        }
    }
}
