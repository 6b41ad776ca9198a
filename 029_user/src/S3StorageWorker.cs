/*
 * Implements file and folder operations on an Amazon S3 bucket, with the storage settings for each
 * request carried in headers. Every public operation resolves the object path (x-glad-altpath can
 * replace it) and builds a StorageInfo from the x-glad-storeconfig header. It then maps the path
 * to a stored key using a case-insensitive lookup and calls S3, keeping extra per-file values such
 * as last_modified and last_updater in GladDBFileMeta. File deletes either move the file into
 * g_trashbin or, when in-place versioning is on, copy the old content to a sibling __vers__ folder
 * as name@@ticks; the listing, restore and purge methods read those copies back. Folder copies and
 * deletes page through listings and hand copy and multi-delete items to task pools, and a
 * copy-based move deletes its sources only after every copy succeeds.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using System.Net;

using Amazon.S3;
using Amazon.S3.Model;

namespace user
{
    /// <summary>
    /// The only per-instance state is m_Client. Each call rebuilds its StorageInfo and S3 client
    /// from headers, so operations do not depend on the order in which earlier calls were made.
    /// </summary>
    public class S3StorageWorker : user.VelteZoWorkerInterface5
    {
        /// <summary>
        /// When null, headers are read from HttpContext.Current and URL-decoded. Otherwise the
        /// client supplies them, and AdjustDirResult also checks its FromDesktopClient flag.
        /// </summary>
        private VelteZo.WcfClientLibStorage m_Client = null;
        public S3StorageWorker(VelteZo.WcfClientLibStorage client)
        {
            m_Client = client;
        }

        /// <summary>
        /// Reads a raw appSettings value. A missing key gives null, which GetInfoFromHeader copies
        /// into the descriptor as it is.
        /// </summary>
        private string GetTallanorSetting(string name)
        {
            return System.Configuration.ConfigurationManager.AppSettings[name];
        }

        /// <summary>
        /// Only the HttpContext branch URL-decodes. Values coming through m_Client are used exactly
        /// as that client returns them.
        /// </summary>
        private string GetHdr(string name)
        {
            if (m_Client == null)
                return System.Web.HttpUtility.UrlDecode(System.Web.HttpContext.Current.Request.Headers[name]);

            return m_Client.GetHdr(name);
        }

        /// <summary>
        /// Resolves the key a request targets. A non-empty x-glad-altpath header wins over
        /// DefaultPath, and whichever is used loses one leading slash: "/docs/a.txt" becomes
        /// "docs/a.txt" and "//x" becomes "/x". A null DefaultPath comes back null.
        /// </summary>
        private string GetRequestObjectPath(string DefaultPath)
        {
            string path = null;

            path = GetHdr("x-glad-altpath");
            if (!string.IsNullOrEmpty(path))
            {
                if (path.StartsWith("/"))
                {
                    path = path.Substring(1);
                }

                return path;
            }

            if (DefaultPath != null && DefaultPath.StartsWith("/"))
            {
                DefaultPath = DefaultPath.Substring(1);
            }

            return DefaultPath;

        }

        /// <summary>
        /// Builds the StorageInfo that every operation needs. A missing x-glad-storeconfig header
        /// yields null, which callers report as SECURITY_VALIDATION_FAIL or a Forbidden status. The
        /// XML is parsed into a VelteZoDescriptor whose credentials may then be replaced from app
        /// settings.
        /// </summary>
        private StorageInfo GetInfoFromHeader()
        {
            StorageInfo Infor = new StorageInfo();
            string storageconfigxml = GetHdr("x-glad-storeconfig");
            if (storageconfigxml == null)
                return null;

            VelteZoDescriptor GSD = new VelteZoDescriptor();
            GSD.fromXml(storageconfigxml);

            // An AccessKeyId of "*" swaps in the AccessKey, Secret and Bucket app settings. "*2"
            // swaps in only the key and secret and keeps the bucket from the XML. Both mark the
            // account as the default configured one.
            if (GSD.AccessKeyId == "*")
            {
                string accessKey = GetTallanorSetting("AccessKey");
                string secret = GetTallanorSetting("Secret");
                string bucket = GetTallanorSetting("Bucket");

                GSD.AccessKeyId = accessKey;
                GSD.SecretKey = secret;
                GSD.Bucket = bucket;
                Infor.UseDefaultConfigAccout = true;
            }
            else if (GSD.AccessKeyId == "*2")
            {
                string accessKey = GetTallanorSetting("AccessKey");
                string secret = GetTallanorSetting("Secret");

                GSD.AccessKeyId = accessKey;
                GSD.SecretKey = secret;
                Infor.UseDefaultConfigAccout = true;
            }
            else
            {
                Infor.UseDefaultConfigAccout = false;
            }

            // The x-glad-inplacever header can only switch in-place versioning on (value "true",
            // any case). It never turns versioning off on a descriptor that already has it.
            if (!GSD.IsInplaceVersioned())
            {
                string inplaceVer = GetHdr("x-glad-inplacever");
                if (!string.IsNullOrEmpty(inplaceVer) && string.Compare(inplaceVer, "true", true) == 0)
                {
                    GSD.InplaceVersioned = "true";
                }

            }

            // Runs after the substitution above, so it receives the app-setting credentials
            // whenever "*" or "*2" was given. UrlDecode turns '+' into a space, and the Replace
            // after it puts '+' back into the secret.
            GladS3KeyMgr.TranslateS3Key(GSD);
            GSD.SecretKey = GSD.SecretKey.Replace(" ", "+");

            Infor.GSD = GSD;
            return Infor;
        }

        /// <summary>
        /// Prefixes the configured root folder and collapses doubled slashes in a single pass:
        /// folder "root" and path "/a" give "root//a", then "root/a". With no info or no folder the
        /// path comes back unchanged. Unlike the overloads that take a client, this makes no
        /// existence or case lookup against S3.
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
        /// Static field initializers run before this body, so the false from the
        /// mSupportSetTimeStamp declaration is already set and the value written here is the one
        /// that stays. Only the text "true" (any case) enables it, and the raw setting is traced
        /// either way.
        /// </summary>
        static S3StorageWorker()
        {
            mSupportSetTimeStamp = false;
            string timestamp = System.Configuration.ConfigurationManager.AppSettings["S3SupportTimeStamp"];
            userlib.GladTrace.WriteLine("[s3perf]timestamp setting:" + timestamp);


            if (!string.IsNullOrEmpty(timestamp) && string.Compare(timestamp, "true", true) == 0)
            {
                mSupportSetTimeStamp = true;
                int setting = 10;

                try
                {

                    timestamp = System.Configuration.ConfigurationManager.AppSettings["S3TimestampWokerCount"];
                    if (!string.IsNullOrEmpty(timestamp))
                        int.TryParse(timestamp, out setting);
                }
                catch (Exception) { }

            }

        }

        /// <summary>
        /// Process-wide flag that only the static constructor writes.
        /// </summary>
        private static bool mSupportSetTimeStamp = false;
        private static Amazon.S3.AmazonS3Client GetS3Client(StorageInfo StorageInfo)
        {
            if (string.IsNullOrEmpty(StorageInfo.accesspoint))
            {
                Amazon.S3.AmazonS3Client clientx = new Amazon.S3.AmazonS3Client(StorageInfo.accesskey, StorageInfo.secretkey);
                return clientx;
            }

            Amazon.S3.AmazonS3Config config = new Amazon.S3.AmazonS3Config();

            if (StorageInfo.accesspoint.ToLower().StartsWith("https://"))
            {
                config.WithCommunicationProtocol(Amazon.S3.Model.Protocol.HTTPS);
                config.WithServiceURL(StorageInfo.accesspoint.Substring(8)); 
            }
            else if (StorageInfo.accesspoint.ToLower().StartsWith("http://"))
            {
                config.WithCommunicationProtocol(Amazon.S3.Model.Protocol.HTTP);
                config.WithServiceURL(StorageInfo.accesspoint.Substring(7));   
            }
            else
            {
                Amazon.S3.AmazonS3Client clientt = new Amazon.S3.AmazonS3Client(StorageInfo.accesskey, StorageInfo.secretkey);
                return clientt;
            }

            Amazon.S3.AmazonS3Client client = new Amazon.S3.AmazonS3Client(StorageInfo.accesskey, StorageInfo.secretkey, config);
            return client;
        }

        /// <summary>
        /// Lists one page of a folder. It resolves the path and settings and decodes the paging
        /// marker. It then either answers a version-list request or lists with delimiter "/", so
        /// subfolders come back as common prefixes and files as objects. Stored last_modified
        /// values override S3 times, and for in-place versioned folders AdjustDirResult merges in
        /// the __vers__ contents.
        /// </summary>
        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            path = GetRequestObjectPath(path);
            userlib.GladTrace.WriteLine("[s3v3]Dir:" + path);

            DirResult ret = new DirResult();
            StorageInfo storageInfo = GetInfoFromHeader();
            if (storageInfo == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return ret;
            }

            // The marker arrives URL-encoded because this method encodes NextMarker on the way
            // out. If decoding throws, the marker is used as received.
            if (!string.IsNullOrEmpty(marker))
            {
                try
                {
                    marker = System.Web.HttpUtility.UrlDecode(marker);

                }
                catch (Exception) { }
            }

            // origpath keeps the resolved request path from before GetRealPath adds the root
            // folder. ListContent in AdjustDirResult applies GetRealPath itself, so passing the
            // prefixed path there would add the root twice.
            string origpath = path;
            string fileFilter = GetHdr("x-glad-dirfilter");
            userlib.GladTrace.WriteLine("[s3v3]Dir:" + path + "," + fileFilter);

            // The filter value "$$verlist$$" turns this call into a version listing of a single
            // file path, skipping paging and the S3 listing below.
            if (fileFilter == "$$verlist$$")
            {
                return GetVersionList(path, storageInfo);
            }

            // A missing, non-numeric or non-positive max-keys value leaves the request without a
            // limit, so the page size is left to S3.
            int maxKeys = 0;
            int.TryParse(smaxKeys, out maxKeys);

            ListObjectsResponse re = null;
            // A fresh client is built for the call and disposed when the using block ends, as in
            // the other methods that create one.
            using (Amazon.S3.AmazonS3Client client = GetS3Client(storageInfo))
            {
                ListObjectsRequest request = new ListObjectsRequest();
                request.WithBucketName(storageInfo.bucket);
                request.WithDelimiter("/");
                if (!string.IsNullOrEmpty(marker))
                {
                    request.WithMarker(marker);
                }

                if (maxKeys > 0)
                    request.WithMaxKeys(maxKeys);

                // The prefix is built from the normalized folder key. "/" means the bucket root
                // (empty prefix), other folders get a trailing slash, and any filter is appended:
                // folder "docs" with filter "rep" lists prefix "docs/rep".
                path = GetRealPath(path, storageInfo, client, true);
                string Key = path;
                if (Key == "/")
                    Key = "";
                if (!string.IsNullOrEmpty(Key) && !Key.EndsWith("/"))
                {
                    Key += "/";
                }
                if (!string.IsNullOrEmpty(fileFilter))
                {
                    Key += fileFilter;
                }

                request.WithPrefix(Key);

                DateTime startTime = DateTime.Now;
                Dictionary<string, string> metas;
                // A listing failure returns at once with the S3 message as Reason and Success left
                // unset. No metadata lookup or versioning merge happens.
                try
                {
                    re = client.ListObjects(request);
                }
                catch( Exception e)
                {
                    userlib.GladTrace.WriteLine("[s3v3]Dir:" + path + "," + storageInfo.bucket + "," + e.Message);
                    ret.Reason = e.Message;
                    return ret;
                }

                // Folder metadata is fetched once per page and looked up for each file by
                // GladDBFileMeta.HashString of the file name.
                metas = GladDBFileMeta.GetFolderMetas("s3", storageInfo.bucket, path, "last_modified");

                TimeSpan span = DateTime.Now - startTime;
                userlib.GladTrace.WriteLine("[s3perf]Dir:" + path + "," + span.TotalMilliseconds);

                // NextMarker is URL-encoded for the caller and decoded again when the caller sends
                // it back for the next page.
                ret.IsTruncated = re.IsTruncated;
                ret.Marker = re.NextMarker;
                if (!string.IsNullOrEmpty(ret.Marker))
                    ret.Marker = System.Web.HttpUtility.UrlEncode(re.NextMarker);

                ret.Path = path;
                ret.Contents = new List<FileNode>();
                // Common prefixes become folder entries. Entries with an empty Key are dropped,
                // and an entry whose Key is "__vers__" is hidden unless
                // ClusterSettings.mIncludeVers is set.
                foreach (string sn in re.CommonPrefixes)
                {
                    FileNode Node = new FileNode(sn);
                    if (!string.IsNullOrEmpty(Node.Key) && (ClusterSettings.mIncludeVers || string.Compare(Node.Key, "__vers__") != 0))
                    {
                        ret.Contents.Add(Node);
                    }
                }

                // With folderonly, the file objects on the page are skipped and no versioning
                // merge runs.
                if (folderonly)
                {
                    ret.Success = true;
                    return ret;
                }

                foreach (S3Object obj in re.S3Objects)
                {
                    FileNode Node = new FileNode();
                    string Key2 = obj.Key;

                    // Only the last path segment is shown. A key ending in "/" with size 0 is a
                    // folder's own marker object, as MkdirInternal writes, and is skipped. A
                    // non-empty key ending in "/" is kept and flagged IsFolder.
                    int pos = Key2.LastIndexOf("/");
                    if (pos >= 0)
                    {
                        Key2 = Key2.Substring(pos + 1);
                    }

                    if (Key2.Length == 0 && obj.Size == 0)
                    {
                        continue;
                    }

                    Node.ETag = obj.ETag;
                    Node.Key = Key2;
                    // S3's time is converted to UTC in the sortable "u" format. A stored
                    // last_modified value replaces it below when one exists.
                    Node.LastModified = DateTime.Parse(obj.LastModified).ToUniversalTime().ToString("u");



                    Node.Size = obj.Size;
                    Node.IsFolder = obj.Key.EndsWith("/");


                    // Metadata lookup errors are swallowed, so one bad entry keeps its S3 time
                    // instead of failing the whole listing.
                    try
                    {
                        if (metas != null)
                        {
                            string hashedName = GladDBFileMeta.HashString(Key2);
                            if (metas.ContainsKey(hashedName))
                            {
                                string lastm = metas[hashedName];
                                if (!string.IsNullOrEmpty(lastm))
                                    Node.LastModified = lastm;
                            }
                        }
                    }
                    catch (Exception) { }


                    ret.Contents.Add(Node);
                }


            }

            ret.Success = true;

            // The versioning merge is skipped for filtered listings, for paths inside __vers__ and
            // for paths containing the marker string.
            if (storageInfo.GSD.IsInplaceVersioned() &&
                        string.IsNullOrEmpty(fileFilter) &&
                        !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                        !path.Contains("__vers__"))
            {
                ret = AdjustDirResult(ret, origpath, storageInfo);
            }

            userlib.GladTrace.WriteLine("[s3v3]Dir:" + path + "," + storageInfo.bucket + ", done.");
            return ret;
        }


        /// <summary>
        /// Public entry point for creating a folder. Path resolution and settings loading happen
        /// here, and the S3 work happens in MkdirInternal.
        /// </summary>
        public Result MkDir(string path)
        {
            path = GetRequestObjectPath(path);
            userlib.GladTrace.WriteLine("[s3v3]MkDir:" + path);

            StorageInfo storageInfo = GetInfoFromHeader();
            if (storageInfo == null)
            {
                Result ret2 = new Result();
                ret2.Success = false;
                ret2.Reason = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return ret2;
            }

            return MkdirInternal(path, storageInfo);
        }

        /// <summary>
        /// Deletes a folder. With in-place versioning, for paths outside __vers__, g_trashbin,
        /// gsync_ and the marker-string paths, headers redirect the call: x-glad-showdeleted=1
        /// restores the newest saved copy, and x-glad-purge=1 removes saved copies of entries that
        /// are gone. Otherwise the folder moves into a timestamped __vers__ copy. Without
        /// versioning, every object under the prefix is deleted.
        /// </summary>
        public Result RmDir(string path)
        {

            path = GetRequestObjectPath(path);
            Result ret = new Result();
            StorageInfo storageInfo = GetInfoFromHeader();

            if (storageInfo == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return ret;
            }

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(storageInfo))
                {
                    // The key is normalized as a folder. The checks below test the request path,
                    // so the marker strings are matched before the root folder is added.
                    string Key = GetRealPath(path, storageInfo, client, true);

                    if (storageInfo.GSD.IsInplaceVersioned() &&
                        !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                        !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                        !path.Contains("gsync_") &&
                        !path.Contains("__vers__") &&
                            !path.Contains("g_trashbin"))
                    {
                        string show = GetHdr("x-glad-showdeleted");
                        bool ShowDeletedFolder = false;
                        if (!string.IsNullOrEmpty(show) && string.Compare(show, "1", true) == 0)
                            ShowDeletedFolder = true;
                        if (ShowDeletedFolder)
                            return RestoreFolder(path, storageInfo);



                        string purge = GetHdr("x-glad-purge");
                        bool PurgeDeleted = false;
                        if (!string.IsNullOrEmpty(purge) && string.Compare(purge, "1", true) == 0)
                            PurgeDeleted = true;
                        if (PurgeDeleted)
                            return PurgeFolderDeleted(path, storageInfo);

                        // The version name is "<parent>/__vers__/<name>@@<UTC ticks>", so
                        // "docs/plans" becomes "docs/__vers__/plans@@T". Splitting that name on
                        // '@' gives three parts ("plans", "", "T"), which is the shape the restore
                        // and listing code checks for.
                        string verKey;
                        int pos = Key.LastIndexOf('/');
                        if (pos == -1)
                        {
                            verKey = "__vers__/" + Key + "@@" + DateTime.Now.ToUniversalTime().Ticks;
                        }
                        else
                        {
                            verKey = Key.Substring(0, pos) + "/__vers__/" + Key.Substring(pos + 1) + "@@" + DateTime.Now.ToUniversalTime().Ticks;
                        }

                        // Copies every object under the folder into the version folder,
                        // recursively because FileOnly is false. The originals are deleted only
                        // after all copies succeed.
                        return RecureCopyFolder(client, storageInfo, Key + "/", verKey + "/", DateTime.Now, false, true);

                    }

                    // RecurDelFolder with FilesOnly false lists without a delimiter, so objects in
                    // nested folders also match the prefix and are deleted.
                    ret = RecurDelFolder(Key + "/", client, storageInfo.bucket, false);
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }

            return ret;
        }

        /// <summary>
        /// Unlike DeleteFile, this uses the path as given, with no x-glad-altpath override and no
        /// in-place versioning. Paths outside g_trashbin, gsync_ and the marker-string paths are
        /// moved into g_trashbin ("a/b.txt" to "g_trashbin/a/b.txt"). Only those excluded paths are
        /// removed from S3, together with their metadata.
        /// </summary>
        public Result DeleteFileEx(string path)
        {
            Result ret = new Result();
            StorageInfo storageInfo = GetInfoFromHeader();
            if (storageInfo == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return ret;
            }

            if (!path.Contains("g_trashbin") &&
                !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                !path.Contains("gsync_"))
            {
                // A leading slash is not doubled in the target: "/a.txt" moves to
                // "g_trashbin/a.txt".
                if (path.StartsWith("/"))
                    return InternalMoveFileEx(path, "g_trashbin" + path, false);
                else
                    return InternalMoveFileEx(path, "g_trashbin/" + path, false);
            }

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(storageInfo))
                {
                    Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest();
                    request.WithBucketName(storageInfo.bucket);
                    // Backslashes become slashes after normalization, so a Windows-style path
                    // still names the S3 key.
                    string Key = GetRealPath(path, storageInfo, client, false);
                    Key = Key.Replace("\\", "/");

                    userlib.GladTrace.WriteLine("[s3worker]delete file:" + storageInfo.bucket + "," + Key);

                    request.WithKey(Key);

                    DeleteObjectResponse response = client.DeleteObject(request);
                    GladDBFileMeta.DeleteFileAllMeta("s3", storageInfo.bucket, Key);
                    ret.Success = true;
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }

            return ret;
        }

        /// <summary>
        /// Saves a file's current content as "&lt;parent&gt;/__vers__/&lt;name&gt;@@&lt;ticks of
        /// its Last-Modified&gt;" before the file is overwritten, moved or deleted. A failed lookup
        /// is returned as it is. A missing file counts as success, because there is nothing to
        /// save.
        /// </summary>
        public Result BackupFile(string path, StorageInfo StorageInfo)
        {
            BasicFileInfo file = InternalGetBasicFileInfo(path, StorageInfo);
            if (file == null || !(file.Success))
                return file;

            ///no need for it
            if (!(file.FileExist))
            {
                file.Success = true;
                return file;
            }

            // The ticks come from the file's Last-Modified time, so unchanged content always maps
            // to the same version key. If that key exists, its info is returned and no second copy
            // is made. This happens when MoveFile backs up a file and DeleteFile then backs it up
            // again.
            string verKey;
            int pos = path.LastIndexOf('/');
            if (pos == -1)
            {
                verKey = "__vers__/" + path;
            }
            else
            {
                verKey = path.Substring(0, pos) + "/__vers__/" + path.Substring(pos + 1);
            }
            verKey += "@@" + DateTime.Parse(file.LastModified).Ticks;
            file = InternalGetBasicFileInfo(verKey, StorageInfo);
            if (file != null && file.Success && file.FileExist)
                return file;

            // copyonly true leaves the live file in place; the caller decides whether it is then
            // replaced or deleted.
            return InternalMoveFileEx(path, verKey, true);
        }

        /// <summary>
        /// Deletes a file in one of three ways. In-place versioned storage saves a copy under
        /// __vers__ and then deletes, or restores instead when x-glad-showdeleted=1. Other storage
        /// moves the file into g_trashbin. Paths in g_trashbin, gsync_ or containing the marker
        /// strings are deleted outright, together with their metadata rows.
        /// </summary>
        public Result DeleteFile(string path)
        {
            Result ret = new Result();

            path = GetRequestObjectPath(path);

            userlib.GladTrace.WriteLine("[s3v3]DeleteFile:" + path);
            StorageInfo StorageInfo = GetInfoFromHeader();

            if (StorageInfo == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return ret;
            }

            string show = GetHdr("x-glad-showdeleted");
            bool restore = false;
            if (!string.IsNullOrEmpty(show) && string.Compare(show, "1", true) == 0)
                restore = true;


            if (StorageInfo.GSD.IsInplaceVersioned() &&
                                    !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                                    !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                                    !path.Contains("gsync_") &&
                                    !path.Contains("g_trashbin") &&
                                    !path.Contains("D6C14CE3-9C2A-4A10-BAA9-AA22B69CFFE0"))
            //InPlace File versioning,
            {
                // With x-glad-showdeleted=1 the call restores the newest saved version and deletes
                // nothing.
                if (restore)
                {
                    return RestoreFile(path, StorageInfo);
                }

                //ignore if it is version already in the folder
                if (!path.Contains("__vers__"))
                {
                    // A path inside __vers__ gets no further backup, so deleting a version removes
                    // it for good.
                    ret = BackupFile(path, StorageInfo);
                    if (ret == null || !ret.Success)
                    {
                        userlib.GladTrace.WriteLine("[s3v3]DeleteFile, backup file failed:" + path);
                        return ret;
                    }
                }
            }
            else
            {
                // The trash-move result is returned unless it failed with a reason containing
                // "larger than the maximum allowable size". In that case the code falls through
                // and deletes the object directly.
                if (!path.Contains("g_trashbin") &&
                !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                !path.Contains("gsync_") &&
                !path.Contains("D6C14CE3-9C2A-4A10-BAA9-AA22B69CFFE0"))
                {
                    Result r = null;

                    if (path.StartsWith("/"))
                        r = InternalMoveFile(path, "g_trashbin" + path, false);
                    else
                        r = InternalMoveFile(path, "g_trashbin/" + path, false);

                    if (r != null && !r.Success && r.Reason != null && r.Reason.Contains("larger than the maximum allowable size"))
                    {
                    }
                    else
                    {
                        return r;
                    }
                }
            }

            try
            {
                userlib.GladTrace.WriteLine("[s3v3]DeleteFile, commit:" + path);
                // Reached for excluded paths, after a versioned backup, or after a trash move
                // rejected for size. DeleteObject followed by DeleteFileAllMeta removes both the
                // object and its stored metadata.
                using (Amazon.S3.AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest();
                    request.WithBucketName(StorageInfo.bucket);
                    string Key = GetRealPath(path, StorageInfo, client, false);
                    Key = Key.Replace("\\", "/");

                    userlib.GladTrace.WriteLine("[s3v3]delete file:" + StorageInfo.bucket + "," + Key);

                    request.WithKey(Key);

                    DeleteObjectResponse response = client.DeleteObject(request);
                    GladDBFileMeta.DeleteFileAllMeta("s3", StorageInfo.bucket, Key);
                    ret.Success = true;
                }
            }
            catch (Exception e)
            {
                userlib.GladTrace.WriteLine("[s3v3]DeleteFile, excep:" + path + "," + e.Message);
                ret.Reason = e.Message;
            }

            return ret;
        }


        /// <summary>
        /// Copies a file to newname and, unless copyonly is set, deletes the source through
        /// DeleteFile. With in-place versioning, the source is backed up first when moving, and the
        /// destination is always backed up so an overwritten destination keeps its old content
        /// under __vers__. A failed destination backup does not stop the move.
        /// </summary>
        public Result MoveFile(string File, string newname, bool copyonly)
        {
            Result ret = new Result();

            if (string.IsNullOrEmpty(newname))
            {
                ret.Reason = "Parameter missing";
                return ret;
            }

            string origPath = File;
            File = GetRequestObjectPath(File);

            StorageInfo storageInfo = GetInfoFromHeader();
            if (storageInfo == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return ret;
            }

            if (storageInfo.GSD.IsInplaceVersioned() &&
                !File.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                !File.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                !File.Contains("gsync_") &&
                !File.Contains("__vers__") &&
                !File.Contains("g_trashbin"))
            {
                if (!copyonly)
                {
                    ret = BackupFile(File, storageInfo);
                    if (ret == null || !ret.Success)
                        return ret;
                }

                BackupFile(newname, storageInfo);
            }

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(storageInfo))
                {
                    // The three-argument GetRealPath matches either a file or a folder of that
                    // name when correcting case. newname is normalized the same way, but it does
                    // not go through GetRequestObjectPath.
                    File = GetRealPath(File, storageInfo, client);
                    newname = GetRealPath(newname, storageInfo, client);


                    Amazon.S3.Model.CopyObjectRequest re = new Amazon.S3.Model.CopyObjectRequest();
                    re.WithSourceBucket(storageInfo.bucket);
                    re.WithDestinationBucket(storageInfo.bucket);


                    re.WithSourceKey(File);
                    re.WithDestinationKey(newname);

                    if (storageInfo.GSD.DataAtRestEncryption)
                    {
                        userlib.GladTrace.WriteLine("[S3Worker]Enable Dare");
                        re.WithServerSideEncryptionMethod(Amazon.S3.Model.ServerSideEncryptionMethod.AES256);
                    }

                    CopyObjectResponse rsp1 = client.CopyObject(re);
                    // Success is judged by the absence of an "<Error>" element in the response
                    // XML. If one is present, Success stays unset and no delete is tried.
                    if (rsp1 != null && rsp1.ResponseXml.IndexOf("<Error>") == -1)
                    {
                        GladDBFileMeta.CopyFileMetas("s3", storageInfo.bucket, File, newname);

                        if (copyonly)
                        {
                            ret.Success = true;
                        }
                        else
                        {
                            // origPath is the unresolved input, so DeleteFile applies
                            // x-glad-altpath itself. On non-versioned storage this means a moved
                            // file's source ends up in g_trashbin instead of being removed.
                            ret = DeleteFile(origPath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }

            return ret;
        }

        /// <summary>
        /// Copies or moves only the files directly inside a folder. FileOnly true lists with a
        /// delimiter, so objects in nested folders are left alone. A move deletes the sources only
        /// after all copies succeed.
        /// </summary>
        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            Result ret = new Result();
            string origPath = Folder;
            DateTime startTime = DateTime.Now;

            if (string.IsNullOrEmpty(newname))
            {
                ret.Reason = "Parameter missing";
                return ret;
            }

            Folder = GetRequestObjectPath(Folder);
            origPath = Folder;

            StorageInfo storageInfo = GetInfoFromHeader();
            if (storageInfo == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return ret;
            }

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(storageInfo))
                {
                    Folder = GetRealPath(Folder, storageInfo, client, true);
                    newname = GetRealPath(newname, storageInfo, client, true);

                    ret = RecureCopyFolder(client, storageInfo, Folder + "/", newname + "/", DateTime.Now, true, !copyonly);
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }


            return ret;
        }

        /// <summary>
        /// Renames a file or folder within the same parent. It first decides whether path is a
        /// folder by scanning a listing's common prefixes, and refuses if anything already starts
        /// with the target key. It then copies, checks the copy by listing, moves the metadata and
        /// deletes the source. Folders go to RenameFolder for a recursive copy and delete.
        /// </summary>
        public Result Rename(string path, string name)
        {
            Result ret = new Result();

            path = GetRequestObjectPath(path);
            string origpath = path;
            StorageInfo storageInfo = GetInfoFromHeader();

            if (storageInfo == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return ret;
            }

            // Only the root folder is prefixed here. There is no case-insensitive lookup, so path
            // must match the stored key's case.
            path = GetRealPath(path, storageInfo);
            userlib.GladTrace.WriteLine("[s3v3]rename:" + path);

            string destname = path + "/";
            try
            {
                // Dest replaces the last segment with name, and destname is that last segment plus
                // "/": path "root/docs/a" with name "b" gives Dest "root/docs/b" and destname
                // "a/". When path has no slash, or only a leading one, Dest is just name and
                // destname stays path plus "/".
                int pos = path.LastIndexOf('/');
                string Dest = name;
                if (pos > 0)
                {
                    Dest = path.Substring(0, pos + 1) + name;
                    destname = path.Substring(pos + 1) + "/";
                }

                using (Amazon.S3.AmazonS3Client client = GetS3Client(storageInfo))
                {
                    bool isFolder = false;
                    ListObjectsRequest request = new ListObjectsRequest();
                    request.WithBucketName(storageInfo.bucket);
                    request.WithDelimiter("/");
                    request.WithPrefix(path);
                    userlib.GladTrace.WriteLine("[s3v3]rename, list:" + storageInfo.bucket + "," + path);

                    ListObjectsResponse response = client.ListObjects(request);
                    if (response.CommonPrefixes.Count > 0)
                    {
                        // A prefix is the folder when it equals destname, or ends with it right
                        // after a slash. For "root/docs/a/" and destname "a/", vvPos is 10, the
                        // head "root/docs/" ends with "/", and the tail "a/" matches.
                        // "root/docs/ab/" is skipped because its head "root/docs/a" does not end
                        // with a slash.
                        foreach (string vv in response.CommonPrefixes)
                        {
                            if (vv.Length < destname.Length)
                                continue;

                            if (vv == destname)
                            {
                                isFolder = true;
                                break;
                            }

                            int vvPos = vv.Length - destname.Length;
                            string prefixName = vv.Substring(0, vvPos);
                            if (!prefixName.EndsWith("/"))
                                continue;

                            string compareTo = vv.Substring(vvPos);
                            if (compareTo == destname)
                            {
                                isFolder = true;
                                break;
                            }
                        }


                    }

                    // A folder rename is refused when any key already starts with the target
                    // folder prefix. Both prefixes carry a trailing slash, so "b/" does not match
                    // "b2/".
                    if (isFolder)
                    {
                        string FolderDest = Dest;
                        if (!FolderDest.EndsWith("/"))
                            FolderDest += "/";

                        ListObjectsRequest destRequest = new ListObjectsRequest();
                        destRequest.WithBucketName(storageInfo.bucket);
                        destRequest.WithDelimiter("/");
                        destRequest.WithPrefix(FolderDest);
                        ListObjectsResponse destResponse = client.ListObjects(destRequest);
                        if (destResponse.CommonPrefixes.Count > 0 || destResponse.S3Objects.Count > 0)
                        {
                            ret.Success = false;
                            ret.Reason = FAILED_REASON.RENAME_SAME_FILE_EXIST.ToString();
                            return ret;
                        }

                        string FolderOld = path;
                        if (!FolderOld.EndsWith("/"))
                            FolderOld += "/";

                        string FolderNew = Dest;
                        if (!FolderNew.EndsWith("/"))
                            FolderNew += "/";

                        return RenameFolder(storageInfo, FolderOld, FolderNew, DateTime.Now);
                    }

                    // For a file, any key beginning with Dest counts as a clash. So "root/docs/b"
                    // is refused when "root/docs/b.bak" exists, as well as when "root/docs/b"
                    // itself does.
                    userlib.GladTrace.WriteLine("[s3v3]rename, check dest:" + storageInfo.bucket + "," + path);
                    //can we check the dest name, if the dest name exist, do not rename
                    request = new ListObjectsRequest();
                    request.WithBucketName(storageInfo.bucket);
                    request.WithDelimiter("/");
                    if (isFolder)
                    {
                        string FolderNew = Dest;
                        if (!FolderNew.EndsWith("/"))
                        {
                            FolderNew += "/";

                            request.WithPrefix(FolderNew);
                        }
                    }
                    else
                    {
                        request.WithPrefix(Dest);
                    }

                    response = client.ListObjects(request);
                    if (response.CommonPrefixes.Count > 0 || response.S3Objects.Count > 0)
                    {
                        ret.Success = false;
                        ret.Reason = FAILED_REASON.RENAME_SAME_FILE_EXIST.ToString();
                        return ret;
                    }

                    userlib.GladTrace.WriteLine("[s3v3]rename, copy:" + storageInfo.bucket + "," + path + "," + Dest);
                    Amazon.S3.Model.CopyObjectRequest re = new Amazon.S3.Model.CopyObjectRequest();
                    re.WithSourceBucket(storageInfo.bucket);
                    re.WithDestinationBucket(storageInfo.bucket);

                    if (isFolder)
                    {
                        re.WithSourceKey(path + "/");
                        re.WithDestinationKey(Dest + "/");
                    }
                    else
                    {
                        re.WithSourceKey(path);
                        re.WithDestinationKey(Dest);

                        if (storageInfo.GSD.DataAtRestEncryption)
                        {
                            userlib.GladTrace.WriteLine("[S3Worker]Enable Dare");
                            re.WithServerSideEncryptionMethod(Amazon.S3.Model.ServerSideEncryptionMethod.AES256);
                        }
                    }

                    // The copy response is not inspected here. The listing below checks that
                    // something now exists under Dest before the source is deleted, and returns
                    // "rename copy failed" if nothing does.
                    client.CopyObject(re);

                    if (!isFolder)
                    {
                        GladDBFileMeta.CopyFileMetas("s3", storageInfo.bucket, path, Dest);
                    }
                    //verify the copy is correct
                    userlib.GladTrace.WriteLine("[s3v3]rename, verify:" + storageInfo.bucket + "," + path);
                    request = new ListObjectsRequest();
                    request.WithBucketName(storageInfo.bucket);
                    request.WithDelimiter("/");
                    request.WithPrefix(Dest);
                    response = client.ListObjects(request);
                    if (response.CommonPrefixes.Count == 0 && response.S3Objects.Count == 0)
                    {
                        ret.Success = false;
                        ret.Reason = "rename copy failed";
                        return ret;
                    }

                    userlib.GladTrace.WriteLine("[s3v3]rename, delete:" + storageInfo.bucket + "," + path);
                    GladDBFileMeta.CopyFileMetas("s3", storageInfo.bucket, path, Dest);

                    //delete the old one
                    Amazon.S3.Model.DeleteObjectRequest dr = new Amazon.S3.Model.DeleteObjectRequest();
                    dr.WithBucketName(storageInfo.bucket);

                    if (isFolder)
                        dr.WithKey(path + "/");
                    else
                        dr.WithKey(path);

                    // Deleting the source object and then its metadata rows completes the rename.
                    // Dest already carries the copied last_modified and last_updater rows.
                    client.DeleteObject(dr);
                    GladDBFileMeta.DeleteFileAllMeta("s3", storageInfo.bucket, path);
                    ret.Success = true;
                }
            }
            catch (Amazon.S3.AmazonS3Exception e1)
            {
                ret.Success = false;
                ret.Reason = e1.Message;

                // Newlines in the S3 error XML are replaced with '^' so the whole body fits on one
                // trace line.
                if (!string.IsNullOrEmpty(e1.XML))
                    userlib.GladTrace.WriteLine("[s3v3]rename, excep:" + storageInfo.bucket + "," + path + "," + e1.XML.Replace("\n", "^"));
                else
                    userlib.GladTrace.WriteLine("[s3v3]rename, excep:" + storageInfo.bucket + "," + path + "," + e1.Message);
            }
            catch (System.Net.WebException e2)
            {
                ret.Success = false;
                ret.Reason = e2.Message;
                // For HTTP-level failures, the response body, if any, is read and traced. The
                // returned Reason carries only the exception message.
                WebResponse rsp = e2.Response;
                if (rsp != null)
                {
                    using (System.IO.Stream str = rsp.GetResponseStream())
                    {
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(str))
                        {
                            string errstr = sr.ReadToEnd();
                            userlib.GladTrace.WriteLine("[s3v3]rename, web excep:" + storageInfo.bucket + "," + path + "," + errstr.Replace("\n", "^"));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                userlib.GladTrace.WriteLine("[s3v3]rename, excep:" + storageInfo.bucket + "," + path + "," + e.Message);
                ret.Reason = e.Message;
            }
            

            return ret;
        }

        /// <summary>
        /// Returns a presigned GET URL for the file, expiring 4 hours 30 minutes after the call;
        /// the expiry is computed from local time and sent as UTC. No content is fetched. Errors
        /// give BadRequest with the message, and missing settings give Forbidden.
        /// </summary>
        public DownloadResult CreateDownloadSession(string path)
        {
            DownloadResult ret = new DownloadResult();

            path = GetRequestObjectPath(path);
            StorageInfo storageInfo = GetInfoFromHeader();

            if (storageInfo == null)
            {
                ret.Success = false;
                ret.StatusCode = HttpStatusCode.Forbidden;
                return ret;
            }

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(storageInfo))
                {
                    Amazon.S3.Model.GetPreSignedUrlRequest request = new Amazon.S3.Model.GetPreSignedUrlRequest();
                    request.WithBucketName(storageInfo.bucket);
                    TimeSpan span = new TimeSpan(4, 30, 0);
                    DateTime mytime = DateTime.Now.Add(span);
                    request.WithExpires(mytime.ToUniversalTime());

                    request.WithKey(GetRealPath(path, storageInfo, client, false));
                    request.WithVerb(Amazon.S3.Model.HttpVerb.GET);

                    string url = client.GetPreSignedURL(request);
                    ret.StatusCode = HttpStatusCode.OK;
                    ret.Url = url;
                    ret.Success = true;
                }
            }
            catch (Exception e)
            {
                ret.StatusCode = HttpStatusCode.BadRequest;
                ret.StatusDescription = e.Message;
                ret.Success = false;
            }



            return ret;
        }

        /// <summary>
        /// Starts a single-request upload and returns what the caller needs to send the bytes.
        /// x-glad-uploadcap diverts multipart work first: "s3multipart" starts or continues a
        /// multipart upload and "s3partcomplete" finishes one, each resolving its own path and
        /// settings. On versioned storage, the current file is saved before the new session is
        /// created.
        /// </summary>
        public UploadResult UploadFile(string path, string useragent)
        {
            string uploadcap = GetHdr("x-glad-uploadcap");
            userlib.GladTrace.WriteLine("[s3v3]UploadFile:" + path + "," + uploadcap);

            // Both checks are substring matches made in order, so a header containing both words
            // goes to MultiPartUploadFile.
            if (!string.IsNullOrEmpty(uploadcap) && uploadcap.IndexOf("s3multipart") != -1)
            {
                return MultiPartUploadFile(path);
            }

            if (!string.IsNullOrEmpty(uploadcap) && uploadcap.IndexOf("s3partcomplete") != -1)
            {
                return CompletePartUploadFile(path);
            }

            UploadResult ret = new UploadResult();
            ret.IsHomeDirectory = true;

            path = GetRequestObjectPath(path);
            StorageInfo storageInfo = GetInfoFromHeader();

            if (storageInfo == null)
            {
                ret.Status = HttpStatusCode.Forbidden.ToString();
                return ret;
            }


            if (storageInfo == null)
            {
                ret.Status = "fail";
                ret.Success = false;
                ret.NextStep = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return ret;
            }

            // Paths in __vers__, g_trashbin, gsync_ or containing the marker strings are uploaded
            // without a backup, so version and trash copies are not versioned themselves.
            if (storageInfo.GSD.IsInplaceVersioned() &&
                    !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                    !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                    !path.Contains("gsync_") &&
                    !path.Contains("__vers__") &&
                    !path.Contains("g_trashbin"))
            //InPlace File versioning,
            {
                Result r2 = BackupFile(path, storageInfo);
                if (r2 == null || !r2.Success)
                {
                    userlib.GladTrace.WriteLine("[s3v3]UploadFile, backup failed:" + path + "," + uploadcap);
                    ret.Reason = r2.Reason;
                    return ret;
                }
            }

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(storageInfo))
                {

                    // A given x-glad-contenttype sets the stored content type. Data-at-rest
                    // encryption requests AES256 server-side encryption, as in the other copy and
                    // upload paths.
                    string ContentType = GetHdr("x-glad-contenttype");
                    Amazon.S3.Model.PutObjectRequest ps = new Amazon.S3.Model.PutObjectRequest();
                    ps.WithBucketName(storageInfo.bucket);
                    ps.WithKey(GetRealPath(path, storageInfo, client, false));
                    if (!string.IsNullOrEmpty(ContentType))
                        ps.WithContentType(ContentType);

                    if (storageInfo.GSD.DataAtRestEncryption)
                    {
                        userlib.GladTrace.WriteLine("[S3Worker]Enable Dare");
                        ps.WithServerSideEncryptionMethod(Amazon.S3.Model.ServerSideEncryptionMethod.AES256);
                    }

                    ret = client.PutObjectCreateSession(ps);
                    ret.IsHomeDirectory = true;

                    // For a raw upload step, entries the caller must send are added with empty
                    // values when absent: Content-Type and Date go into Meta, and Content-MD5 goes
                    // into Para. All three presence checks scan Meta.
                    if (ret.Success && ret.NextStep == NEXT_STEP.STEP_UPLOAD_RAW.ToString("f"))
                    {
                        bool hasContentType = false;
                        bool hasContentMD5 = false;
                        bool hasContentDate = false;

                        foreach (NamedValue nv in ret.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                hasContentType = true;
                            }
                            else if (nv.Name.ToLower() == "content-md5")
                            {
                                hasContentMD5 = true;
                            }
                            else if (nv.Name.ToLower() == "date")
                            {
                                hasContentDate = true;
                            }

                        }

                        if (!hasContentType)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            nv.Value = "";
                            ret.Meta.Add(nv);
                        }
                        if (!hasContentMD5)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            ret.Para.Add(nv);
                        }

                        if (!hasContentDate)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            ret.Meta.Add(nv);
                        }     


                    }
                }
            }
            catch (Exception e)
            {
                // Failures are reported as Status "fail" with the exception message in NextStep,
                // the same convention the multipart methods use.
                userlib.GladTrace.WriteLine("[s3v3]UploadFile,excep:" + path + "," + uploadcap + "," + e.Message);
                ret.Status = "fail";
                ret.NextStep = e.Message;

            }


            return ret;
        }

        /// <summary>
        /// Checks a folder by requesting the metadata of its "path/" marker object. Any S3 error
        /// counts as "does not exist" with Success true, and only non-S3 errors give Success false.
        /// A folder that holds files but has no marker object therefore reports FileExist false.
        /// </summary>
        private BasicFileInfo InternalGetFolderInfo(string path, StorageInfo StorageInfo)
        {
            BasicFileInfo info = new BasicFileInfo();

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    Amazon.S3.Model.GetObjectMetadataRequest request = new Amazon.S3.Model.GetObjectMetadataRequest();
                    request.WithBucketName(StorageInfo.bucket);
                    request.WithKey(GetRealPath(path, StorageInfo, client, true) + "/");

                    Amazon.S3.Model.GetObjectMetadataResponse re = client.GetObjectMetadata(request);

                    info.Success = true;
                    info.FileExist = true;
                    info.IsFolder = true;
                    info.Size = re.ContentLength;
                    info.ETag = re.ETag;
                    info.LastModified = re.Headers["Last-Modified"];
                }

                return info;
            }
            catch (Amazon.S3.AmazonS3Exception)
            {
                info.Success = true;
                info.FileExist = false;
                return info;
            }
            catch (Exception e)
            {
                info.Success = false;
                info.Reason = e.Message;
            }

            return info;
        }

        /// <summary>
        /// Gets a file's size, ETag and Last-Modified with a metadata request on its
        /// case-normalized key. A NoSuchKey error falls back to InternalGetFolderInfo, so a folder
        /// path yields folder info.
        /// </summary>
        private BasicFileInfo InternalGetBasicFileInfo(string path, StorageInfo StorageInfo)
        {
            BasicFileInfo info = new BasicFileInfo();

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    Amazon.S3.Model.GetObjectMetadataRequest request = new Amazon.S3.Model.GetObjectMetadataRequest();
                    request.WithBucketName(StorageInfo.bucket);
                    request.WithKey(GetRealPath(path, StorageInfo, client));

                    Amazon.S3.Model.GetObjectMetadataResponse re = client.GetObjectMetadata(request);

                    info.Success = true;
                    info.FileExist = true;
                    info.Size = re.ContentLength;
                    info.ETag = re.ETag;
                    info.LastModified = re.Headers["Last-Modified"];
                }

                return info;
            }
            catch (Amazon.S3.AmazonS3Exception e1)
            {
                // Only NoSuchKey triggers the folder probe. Other S3 error codes, such as an
                // access error, are reported as a missing file.
                if (e1.ErrorCode == "NoSuchKey")
                    return InternalGetFolderInfo(path, StorageInfo);

                info.Success = true;
                info.FileExist = false;
                return info;
            }
            catch (Exception e)
            {
                info.Success = false;
                info.Reason = e.Message;
            }

            return info;
        }

        /// <summary>
        /// Public wrapper that resolves the request path and settings before the lookup.
        /// </summary>
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo info = new BasicFileInfo();

            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                info.Success = false;
                info.Reason = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return info;
            }

            return InternalGetBasicFileInfo(path, StorageInfo);
        }

        /// <summary>
        /// The capability flags are fixed and do not depend on the request or the storage settings.
        /// </summary>
        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo info = new StoragePluginInfo();
            info.FileMove = true;
            info.Success = true;

            info.SetFolderTimeStamp = false;
            info.SetTimeStamp = true;
            info.RenameFolder = true;

            info.SetLastUpdater = true;
            info.RestoreFolder = false;

            return info;
        }

        /// <summary>
        /// Folders use the same metadata route as files; the three-argument GetRealPath inside
        /// SetLastModified resolves either kind.
        /// </summary>
        public Result SetFolderLastModified(string path, DateTime d)
        {
            return SetLastModified(path, d);
        }

        /// <summary>
        /// Leaves the S3 object untouched. The time is stored as a last_modified metadata row (UTC,
        /// "u" format) under the normalized key, and Dir and ListContent show it in place of the S3
        /// time. Success is whatever AddOrUpdateFileMeta returns.
        /// </summary>
        public Result SetLastModified(string path, DateTime d)
        {
            Result Result = new Result();
            path = GetRequestObjectPath(path);
            StorageInfo storageInfo = GetInfoFromHeader();

            if (storageInfo == null)
            {
                Result.Reason = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return Result;
            }

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(storageInfo))
                {
                    string Key = GetRealPath(path, storageInfo, client);

                    Result.Success = GladDBFileMeta.AddOrUpdateFileMeta("s3", storageInfo.bucket, Key, d.ToUniversalTime().ToString("u"), "last_modified");

                }
            }
            catch (AmazonS3Exception e)
            {
                Result.Reason = e.Message;
            }
            catch (Exception e)
            {
                Result.Reason = e.Message;
            }

            return Result;
        }

        /// <summary>
        /// This worker offers no locking. These four calls only return
        /// DRIVER_FUNCTON_NOT_SUPPORTED.
        /// </summary>
        public Result LockFile(string path)
        {
            Result Result = new Result();
            Result.Reason = FAILED_REASON.DRIVER_FUNCTON_NOT_SUPPORTED.ToString();
            return Result;
        }

        public Result UnlockFile(string lockid)
        {
            Result Result = new Result();
            Result.Reason = FAILED_REASON.DRIVER_FUNCTON_NOT_SUPPORTED.ToString();
            return Result;
        }

        public Result RefreshFileLock(string lockid)
        {
            Result Result = new Result();
            Result.Reason = FAILED_REASON.DRIVER_FUNCTON_NOT_SUPPORTED.ToString();
            return Result;
        }

        public Result RenameFileWithLockId(string user, string pwd, string path, string lockid, string newname)
        {
            Result Result = new Result();
            Result.Reason = FAILED_REASON.DRIVER_FUNCTON_NOT_SUPPORTED.ToString();
            return Result;
        }

        /// <summary>
        /// Stores "&lt;UTC now in "u" format&gt;|&lt;Id&gt;" as the file's last_updater metadata.
        /// GetVersionList splits this value on '|' to recover the time and the updater GUID.
        /// </summary>
        public Result SetLastUpdaterId(string path, string Id)
        {
            Result Result = new Result();
            path = GetRequestObjectPath(path);
            StorageInfo storageInfo = GetInfoFromHeader();

            if (storageInfo == null)
            {
                Result.Reason = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return Result;
            }

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(storageInfo))
                {
                    path = GetRealPath(path, storageInfo, client, false);

                    GladDBFileMeta.AddOrUpdateFileMeta("s3", storageInfo.bucket, path, DateTime.Now.ToUniversalTime().ToString("u") + "|" + Id, "last_updater");

                    Result.Success = true;
                }
            }
            catch (AmazonS3Exception e)
            {
                Result.Reason = e.Message;
            }
            catch (Exception e)
            {
                Result.Reason = e.Message;
            }

            return Result;
        }

        /// <summary>
        /// This public overload does no work and returns a failure with RESERVED_FILENAME. Folder
        /// restore is reached through RmDir with x-glad-showdeleted=1, which calls the private
        /// overload.
        /// </summary>
        public Result RestoreFolder(string Path, string RestoreTime, bool Recursive)
        {
           
            Result Result = new Result();
            Result.Reason = FAILED_REASON.RESERVED_FILENAME.ToString();
            return Result;
        }

        /// <summary>
        /// Non-throwing form: any listing error produces an empty list.
        /// </summary>
        private List<FileNode> ListContent(string Folder, StorageInfo StorageInfo)
        {
            return ListContent(Folder, StorageInfo, false);
        }

        /// <summary>
        /// Lists one level of a folder (delimiter "/") into FileNodes with the same filtering as
        /// Dir: __vers__ hidden unless mIncludeVers is set, marker objects skipped, last_modified
        /// metadata overriding S3 times. Only the first page of results is read. With ThrowOnError
        /// false, a failure returns whatever was collected, which is an empty list when the listing
        /// itself fails.
        /// </summary>
        private List<FileNode> ListContent(string Folder, StorageInfo StorageInfo, bool ThrowOnError)
        {
            List<FileNode> nodes = new System.Collections.Generic.List<FileNode>();

            try
            {
                ListObjectsResponse re = null;
                using (Amazon.S3.AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    ListObjectsRequest request = new ListObjectsRequest();
                    request.BucketName = StorageInfo.bucket;
                    request.Delimiter = "/";

                    // Folder is rewritten to the normalized key, so metadata is fetched for the
                    // same key form Dir uses.
                    Folder = GetRealPath(Folder, StorageInfo, client, true);

                    Dictionary<string, string> metas = GladDBFileMeta.GetFolderMetas("s3", StorageInfo.bucket, Folder, "last_modified");

                    string Key = Folder;
                    if (!string.IsNullOrEmpty(Key) && !Key.EndsWith("/"))
                    {
                        Key += "/";
                    }
                    request.Prefix = Key;

                    DateTime startTime = DateTime.Now;
                    try
                    {
                        re = client.ListObjects(request);
                    }
                    catch (Exception e)
                    {
                        if (ThrowOnError)
                            throw;
                        return nodes;
                    }

                    foreach (string sn in re.CommonPrefixes)
                    {
                        FileNode Node = new FileNode(sn);
                        if (!string.IsNullOrEmpty(Node.Key) && (ClusterSettings.mIncludeVers || string.Compare(Node.Key, "__vers__") != 0))
                        {
                            nodes.Add(Node);
                        }
                    }

                    foreach (S3Object obj in re.S3Objects)
                    {
                        FileNode Node = new FileNode();
                        string Key2 = obj.Key;

                        int pos = Key2.LastIndexOf("/");
                        if (pos >= 0)
                        {
                            Key2 = Key2.Substring(pos + 1);
                        }

                        if (Key2.Length == 0 && obj.Size == 0)
                        {
                            continue;
                        }

                        Node.ETag = obj.ETag;
                        Node.Key = Key2;
                        // Unlike Dir, the S3 time string is kept as returned. A missing time is
                        // replaced by the current UTC time, so the later DateTime.Parse in
                        // GetVersionList has a value to parse.
                        if (obj.LastModified == null)
                            Node.LastModified = DateTime.Now.ToUniversalTime().ToString("u");
                        else
                            Node.LastModified = obj.LastModified;

                        Node.Size = obj.Size;
                        Node.IsFolder = obj.Key.EndsWith("/");

                        try
                        {
                            if (metas != null)
                            {
                                string hashedName = GladDBFileMeta.HashString(Key2);
                                if (metas.ContainsKey(hashedName))
                                {
                                    string lastm = metas[hashedName];
                                    if (!string.IsNullOrEmpty(lastm))
                                        Node.LastModified = lastm;
                                }
                            }
                        }
                        catch (Exception) { }

                        nodes.Add(Node);
                    }
                }
            }
            catch (Exception)
            {
                if (ThrowOnError)
                    throw;
            }

            return nodes;
        }

        private Result RestoreFolder(string path, StorageInfo StorageInfo)
        {
            Result ret = new Result();
            string subPath, parent;
            FileNode latest = null;

            int pos = path.LastIndexOf('/');
            if (pos == -1)
            {
                parent = "";
                subPath = path;
            }
            else
            {
                parent = path.Substring(0, pos + 1);
                subPath = path.Substring(pos + 1);
            }

            try
            {
                if (parent == "")
                    parent = "__vers__/";
                else
                    parent += "__vers__/";

                List<FileNode> listc = ListContent(parent, StorageInfo);
                foreach (FileNode node in listc)
                {
                    if (!node.IsFolder)
                        continue;

                    string[] list = node.Key.Split('@');
                    if (list.Length != 3)
                        continue;

                    if (string.Compare(list[0], subPath) != 0)
                        continue;

                    long ticks = Int64.Parse(list[2]);
                    node.Version = ticks;
                    if (latest == null ||
                        (node.Version > latest.Version))
                        latest = node;
                }

                if (latest == null)
                {
                    ret.Reason = FAILED_REASON.FILE_DIR_NOT_FOUND.ToString();
                    return ret;
                }

                using (AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    // Both paths get only the root-folder prefix, without case correction. The
                    // copy deletes its source once all copies succeed.
                    return RecureCopyFolder(client, StorageInfo, GetRealPath(parent + latest.Key + "/", StorageInfo), GetRealPath(path + "/", StorageInfo), DateTime.Now, false, true);

                }

            }
            catch (Exception)
            {
            }

            return ret;
        }

        private Result RestoreFileOldVersion(string path, StorageInfo StorageInfo)
        {
            Result ret = new Result();
            int pos = path.IndexOf("__vers__");
            string folder = path.Substring(0, pos);
            string subPath = path.Substring(pos + 9);

            string[] list = subPath.Split('@');

            BackupFile(folder + list[0], StorageInfo);

            return InternalMoveFileEx(path, folder + list[0], false);
        }

        /// <summary>
        /// Restores the newest saved version of a file whose path is not itself a version path. It
        /// uses the same search as RestoreFolder, but over the file entries of
        /// "&lt;parent&gt;/__vers__/". The chosen version is moved back to path, so it drops out of
        /// the version list. If none is found the result is FILE_DIR_NOT_FOUND; errors are
        /// swallowed.
        /// </summary>
        private Result RestoreFile(string path, StorageInfo StorageInfo)
        {
            Result ret = new Result();
            string subPath, parent;
            FileNode latest = null;

            if (path.Contains("__vers__"))
                return RestoreFileOldVersion(path, StorageInfo);

            int pos = path.LastIndexOf('/');
            if (pos == -1)
            {
                parent = "";
                subPath = path;
            }
            else
            {
                parent = path.Substring(0, pos + 1);
                subPath = path.Substring(pos + 1);
            }

            try
            {
                if (parent == "")
                    parent = "__vers__/";
                else
                    parent += "__vers__/";

                List<FileNode> list2 = ListContent(parent, StorageInfo);
                foreach (FileNode node in list2)
                {
                    if (node.IsFolder)
                        continue;

                    string[] list = node.Key.Split('@');
                    if (list.Length != 3)
                        continue;

                    if (string.Compare(list[0], subPath) != 0)
                        continue;

                    long ticks = Int64.Parse(list[2]);
                    node.Version = ticks;
                    if (latest == null ||
                        (node.Version > latest.Version))
                        latest = node;
                }

                if (latest == null)
                {
                    ret.Reason = FAILED_REASON.FILE_DIR_NOT_FOUND.ToString();
                    return ret;
                }

                ret = InternalMoveFileEx(parent + latest.Key, path, false);
            }
            catch (Exception)
            {
            }

            return ret;
        }

        /// <summary>
        /// Returns the stored "time|updater" value for a file, or null when there is none or any
        /// error occurs.
        /// </summary>
        private string GetLastUpdate(string Path, StorageInfo StorageInfo)
        {
            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    string Key = GetRealPath(Path, StorageInfo, client, false);
                    return GladDBFileMeta.GetFileMeta("s3", StorageInfo.bucket, Key, "last_updater");
                }
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Builds one file's version history. It first takes the live file from the parent listing,
        /// then every "&lt;name&gt;@@&lt;ticks&gt;" entry in the sibling __vers__ folder. Each
        /// entry gets Version, LastUpload and, when last_updater metadata exists, the time and
        /// updater GUID from it. An error stops the scan but still returns Success true with
        /// whatever was gathered.
        /// </summary>
        private DirResult GetVersionList(string path, StorageInfo StorageInfo)
        {
            DirResult ret = new DirResult();

            string subPath, parent;

            ret.Success = true;
            ret.Contents = new List<FileNode>();

            int pos = path.LastIndexOf('/');
            if (pos == -1)
            {
                parent = "";
                subPath = path;
            }
            else
            {
                parent = path.Substring(0, pos + 1);
                subPath = path.Substring(pos + 1);
            }

            try
            {
                List<FileNode> list1 = ListContent(parent, StorageInfo);
                foreach (FileNode node in list1)
                {
                    if (node.IsFolder)
                        continue;

                    if (string.Compare(node.Key, subPath) != 0)
                        continue;

                    //this is the original one
                    node.OrigKey = node.Key;
                    // The live file's Version comes from its listed LastModified, which may
                    // already be the stored last_modified value. A last_updater row, when present,
                    // replaces it.
                    node.Version = DateTime.Parse(node.LastModified).Ticks;
                    node.LastUpload = node.LastModified;

                    string metaInfor = GetLastUpdate(parent + node.Key, StorageInfo);
                    if (!string.IsNullOrEmpty(metaInfor))
                    {
                        string[] ttime = metaInfor.Split('|');
                        node.Version = DateTime.Parse(ttime[0]).Ticks;
                        node.LastUpload = DateTime.Parse(ttime[0]).ToUniversalTime().ToString("u");
                        try
                        {
                            node.LastUpdaterGuid = new Guid(ttime[1]);
                        }
                        catch (Exception) { }
                    }

                    ret.Contents.Add(node);
                }

                if (parent == "")
                    parent = "__vers__/";
                else
                    parent += "__vers__/";

                List<FileNode> list = ListContent(parent, StorageInfo);
                foreach (FileNode node in list)
                {
                    if (node.IsFolder)
                        continue;

                    string[] l = node.Key.Split('@');
                    if (l.Length != 3)
                        continue;

                    // OrigKey is written relative to the file's parent, for example
                    // "__vers__/b.txt@@T".
                    long ticks = Int64.Parse(l[2]);

                    node.OrigKey = "__vers__/" + l[0] + "@@" + l[2];

                    if (string.Compare(l[0], subPath) != 0)
                        continue;

                    node.Version = ticks;

                    // Without metadata, a version's times come from the ticks in its name,
                    // formatted with "u".
                    node.LastUpload = new DateTime(ticks).ToUniversalTime().ToString("u");
                    node.LastModified = node.LastUpload;

                    string metaInfor = GetLastUpdate(parent + l[0] + "@@" + l[2], StorageInfo);
                    if (!string.IsNullOrEmpty(metaInfor))
                    {
                        string[] ttime = metaInfor.Split('|');
                        node.Version = DateTime.Parse(ttime[0]).Ticks;
                        node.LastUpload = DateTime.Parse(ttime[0]).ToUniversalTime().ToString("u");
                        try
                        {
                            node.LastUpdaterGuid = new Guid(ttime[1]);
                        }
                        catch (Exception) { }
                    }

                    ret.Contents.Add(node);
                }

            }
            catch (Exception) { }

            return ret;
        }

        /// <summary>
        /// Merges saved versions into a listing for non-desktop callers. Results for desktop
        /// clients (m_Client.FromDesktopClient) and unsuccessful results pass through unchanged.
        /// Versions of names still present raise that entry's VersionCount. Versions of names no
        /// longer present set HasDeleted and, with x-glad-showdeleted=1, are added as deleted
        /// entries.
        /// </summary>
        private DirResult AdjustDirResult(DirResult dr, string folder, StorageInfo StorageInfo)
        {
            if (dr != null && dr.Success && dr.Contents != null)
            {
                if (m_Client != null && m_Client.FromDesktopClient)
                {
                    return dr;
                }
                else
                {
                }
            }
            else
            {
                return dr;
            }

            // folder is the unprefixed request path, so "" lists "__vers__/" and "docs" lists
            // "docs/__vers__/". ListContent adds the root folder itself.
            if (folder == "")
                folder = "__vers__/";
            else
                folder += "/__vers__/";

            List<FileNode> vers = ListContent(folder, StorageInfo);
            if (vers.Count == 0)
                return dr;

            // The current listing is indexed by Key so each version can be matched to its live
            // name. A later duplicate key overwrites an earlier one.
            Dictionary<string, FileNode> orignodes = new Dictionary<string, FileNode>();
            foreach (FileNode fn in dr.Contents)
            {
                orignodes[fn.Key] = fn;
            }

            string show = GetHdr("x-glad-showdeleted");
            bool ShowDeleted = false;
            if (!string.IsNullOrEmpty(show) && string.Compare(show, "1", true) == 0)
                ShowDeleted = true;

            foreach (FileNode fn in vers)
            {
                try
                {
                    // A name like "b.txt@@T" splits into ("b.txt", "", "T"). A name with fewer
                    // parts, or a non-numeric tick, throws and is skipped by the catch. The node's
                    // Key becomes the live name, and OrigKey keeps the versioned name.
                    string[] parts = fn.Key.Split('@');


                    long tick = Int64.Parse(parts[2]);

                    fn.OrigKey = fn.Key;
                    fn.Key = parts[0];
                    fn.Version = tick;

                    // A deleted name is added only once. Its entry is stored in orignodes, so
                    // later versions of the same name take the else branch and replace its details
                    // when they are newer.
                    if (!orignodes.ContainsKey(parts[0]))
                    {
                        dr.HasDeleted = true;
                        if (!ShowDeleted)
                            continue;

                        dr.Contents.Add(fn);
                        orignodes[parts[0]] = fn;
                        fn.LastOp = 'd';
                        if (fn.IsFolder)
                            fn.Context = "InplaceVer";
                    }
                    else
                    {
                        // A count that reaches 1 is raised to 2, so starting from 0, one version
                        // gives 2 and two versions give 3. Only entries marked 'd' take the newest
                        // version's size, time and tags.
                        FileNode inpalce = orignodes[parts[0]];
                        inpalce.VersionCount++;
                        if (inpalce.VersionCount == 1)
                            inpalce.VersionCount = 2;

                        if (inpalce.LastOp == 'd')
                        {
                            if (fn.Version > inpalce.Version)
                            {
                                inpalce.Version = fn.Version;
                                inpalce.OrigKey = fn.OrigKey;
                                inpalce.Size = fn.Size;
                                inpalce.LastModified = fn.LastModified;
                                inpalce.EDTTag = fn.EDTTag;
                                inpalce.ETag = fn.ETag;
                            }
                        }
                    }

                }
                catch (Exception) { }
            }

            return dr;
        }


        /// <summary>
        /// Deletes saved versions whose live name no longer exists in the folder, and keeps
        /// versions of current entries. The live listing uses ThrowOnError, so a failed listing
        /// cannot make every version look orphaned. Folder versions are deleted recursively and
        /// file versions one by one with their metadata; the first failure is returned.
        /// </summary>
        private Result PurgeFolderDeleted(string folder, StorageInfo StorageInfo)
        {
            Result ret = new Result();
            Dictionary<string, FileNode> orignodes = new Dictionary<string, FileNode>();

            List<FileNode> nodes = ListContent(folder, StorageInfo, true);
            foreach (FileNode fn in nodes)
            {
                orignodes[fn.Key] = fn;
            }

            // Follows the same "<folder>/__vers__/" rule as AdjustDirResult; an empty folder means
            // the root "__vers__/".
            if (folder == "")
                folder = "__vers__/";
            else
                folder += "/__vers__/";

            List<FileNode> vers = ListContent(folder, StorageInfo);
            if (vers.Count == 0)
            {
                ret.Success = true;
                return ret;
            }

            using (AmazonS3Client client = GetS3Client(StorageInfo))
            {
                foreach (FileNode node in vers)
                {
                    try
                    {
                        // list[0] is the live-name part of "name@@ticks". Names still present in
                        // the folder keep their versions.
                        string[] list = node.Key.Split('@');
                        if (orignodes.ContainsKey(list[0]))
                        {
                            continue;
                        }

                        // A folder version is deleted with all its nested objects. Its path gets
                        // only the root prefix, with no case normalization.
                        if (node.IsFolder)
                            ret = RecurDelFolder(GetRealPath(folder + node.Key, StorageInfo), client, StorageInfo.bucket, false);
                        else
                        {
                            try
                            {
                                Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest();
                                request.BucketName = StorageInfo.bucket;
                                string Key = GetRealPath(folder + node.Key, StorageInfo);
                                Key = Key.Replace("\\", "/");
                                request.Key = Key;

                                DeleteObjectResponse response = client.DeleteObject(request);
                                GladDBFileMeta.DeleteFileAllMeta("s3", StorageInfo.bucket, Key);
                                ret.Success = true;
                            }
                            catch (Exception e)
                            {
                                ret.Success = false;
                                ret.Reason = e.Message;
                            }
                        }

                        // Stops at the first failed delete and returns that result. Exceptions
                        // from splitting or path handling are ignored and the loop moves on.
                        if (ret == null || !(ret.Success))
                            return ret;
                    }
                    catch (Exception) { }
                }
            }


            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// Deletes every object under the Key prefix, with one multi-object delete request per
        /// listing page. A single page is deleted on this thread. When a NextMarker shows more
        /// pages, all pages are queued in an AsynTaskPoolEx and the result of WaitForResult is
        /// returned. FilesOnly adds a delimiter so only objects directly under Key are removed.
        /// </summary>
        private Result RecurDelFolder(string Key, Amazon.S3.AmazonS3Client client, string Bucket, bool FilesOnly)
        {
            Result ret = new Result();


            AsynTaskPoolEx task = null;
            string marker = null;
            try
            {
                do
                {
                    ListObjectsRequest req = new ListObjectsRequest();
                    req.WithBucketName(Bucket);
                    if (FilesOnly)
                        req.WithDelimiter("/");

                    req.WithPrefix(Key);

                    if (!string.IsNullOrEmpty(marker))
                        req.WithMarker(marker);

                    ListObjectsResponse Response = client.ListObjects(req);

                    marker = Response.NextMarker;


                    // Quiet mode asks S3 to report only the keys that failed in the multi-delete
                    // reply.
                    DeleteObjectsRequest re = new DeleteObjectsRequest();
                    re.BucketName = Bucket;
                    re.Quiet = true;
                    //add everything to it
                    foreach (S3Object so in Response.S3Objects)
                    {
                        re.AddKey(so.Key);
                    }

                    // The last page either runs directly (the single-page case) or joins the queue
                    // before the loop breaks, so once a pool exists it holds every page.
                    MultiDeleteWorkItem Item = new MultiDeleteWorkItem(client, re);
                    if (!string.IsNullOrEmpty(marker))
                    {
                        if (task == null)
                            task = new AsynTaskPoolEx();
                        task.AddTaskItem(Item);
                    }
                    else
                    {
                        if (task == null)
                            ret = Item.DoWork();
                        else
                            task.AddTaskItem(Item);
                        break;
                    }

                } while (!string.IsNullOrEmpty(marker));

                if (task != null)
                    ret = task.WaitForResult();

            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }

            return ret;
        }

        /// <summary>
        /// Copies every object under OldPath to the same relative key under NewPath: OldPath "a/",
        /// NewPath "b/" and key "a/x/y.txt" give "b/x/y.txt". Copies are queued per object and
        /// awaited together. With DeleteSrc, one multi-delete per page is collected and run only if
        /// all copies succeeded, so a failed copy leaves the source intact. FileOnly limits the
        /// copy to direct children.
        /// </summary>
        private Result RecureCopyFolder(Amazon.S3.AmazonS3Client client, StorageInfo StorageInfo, string OldPath, string NewPath, DateTime StartTime, bool FileOnly, bool DeleteSrc)
        {
            Result ret = new Result();
            AsynTaskPoolEx task = new AsynTaskPoolEx();

            string marker = null;
            // All callers pass OldPath with a trailing slash, so cutting at its length leaves a
            // relative key with no leading slash.
            int oldPathLen = OldPath.Length;

            AsynTaskPool delTask = new AsynTaskPool();

            try
            {
                do
                {
                    ListObjectsRequest req = new ListObjectsRequest();
                    req.WithBucketName(StorageInfo.bucket);

                    req.WithPrefix(OldPath);
                    if (FileOnly)
                        req.WithDelimiter("/");

                    if (!string.IsNullOrEmpty(marker))
                        req.WithMarker(marker);

                    ListObjectsResponse Response = client.ListObjects(req);

                    marker = Response.NextMarker;

                    DeleteObjectsRequest re = null;

                    if (DeleteSrc)
                    {
                        re = new DeleteObjectsRequest();
                        re.BucketName = StorageInfo.bucket;
                        re.Quiet = true;
                    }

                    foreach (S3Object obj in Response.S3Objects)
                    {
                        string Destkey = NewPath + obj.Key.Substring(oldPathLen);
                        S3CopyWorkItem Item = new S3CopyWorkItem(StorageInfo, obj.Key, Destkey, client);
                        task.AddTaskItem(Item);

                        if (re != null)
                            re.AddKey(obj.Key);
                    }

                    if (re != null)
                        delTask.AddTaskItem(new MultiDeleteWorkItem(client, re));

                } while (!string.IsNullOrEmpty(marker));


                // All copies are awaited before any delete starts. delTask runs only when every
                // copy succeeded, and its result replaces the copy result.
                ret = task.WaitForResult();
                if (ret != null && ret.Success && DeleteSrc)
                    ret = delTask.StartExecute();
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }

            return ret;
        }

        /// <summary>
        /// Recursive copy-then-delete of a folder prefix. OldPath and NewPath are expected with
        /// trailing slashes, as Rename passes them.
        /// </summary>
        public Result RenameFolder(StorageInfo StorageInfo, string OldPath, string NewPath, DateTime StartTime)
        {
            Result ret = new Result();

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    ret = RecureCopyFolder(client, StorageInfo, OldPath, NewPath, StartTime, false, true);
                    if (ret == null || !ret.Success)
                        return ret;
                }

            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }


            return ret;

        }

        /// <summary>
        /// Creates a folder as an empty object named "path/". It refuses when a listing of that
        /// prefix returns any subfolder (DIRALREADY_EXIST_AS_SUBDIR) or any object
        /// (DIR_EXIST_AS_FILE). An existing marker object is such an object, so an existing folder
        /// reports DIR_EXIST_AS_FILE. An empty path succeeds without any request.
        /// </summary>
        public static Result MkdirInternal(string path, StorageInfo StorageInfo)
        {
            Result ret = new Result();

            try
            {

                if (string.IsNullOrEmpty(path))
                {
                    ret.Success = true;
                    return ret;
                }

                string Key = path;
                if (!Key.EndsWith("/"))
                {
                    Key += "/";
                }

                using (Amazon.S3.AmazonS3Client client = GetS3Client(StorageInfo))
                {

                    ListObjectsRequest req = new ListObjectsRequest();
                    req.WithBucketName(StorageInfo.bucket);
                    req.WithDelimiter("/");
                    req.WithPrefix(GetRealPath(Key, StorageInfo, client, true));

                    ListObjectsResponse response = client.ListObjects(req);

                    if (response.CommonPrefixes != null && response.CommonPrefixes.Count != 0)
                    {
                        ret.Success = false;
                        ret.Reason = FAILED_REASON.DIRALREADY_EXIST_AS_SUBDIR.ToString("f");
                        return ret;
                    }

                    if (response.S3Objects != null && response.S3Objects.Count != 0)
                    {
                        ret.Success = false;
                        ret.Reason = FAILED_REASON.DIR_EXIST_AS_FILE.ToString("f");
                        return ret;
                    }



                    // The key is normalized without the slash and then gets "/" appended, which is
                    // the marker form InternalGetFolderInfo and ItemExists probe.
                    Amazon.S3.Model.PutObjectRequest ps = new Amazon.S3.Model.PutObjectRequest();
                    ps.WithBucketName(StorageInfo.bucket);
                    ps.WithKey(GetRealPath(path, StorageInfo, client, true) + "/");
                    MemoryStream mst = new MemoryStream();
                    ps.InputStream = mst;

                    Amazon.S3.Model.PutObjectResponse re = client.PutObject(ps);

                    ret.Success = true;
                }

            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }

            return ret;
        }

        /// <summary>
        /// Returns the object's content length, or 0 after tracing the message on any error, so a
        /// missing file and an empty file look the same.
        /// </summary>
        private static long HeadFileSize(string path, StorageInfo StorageInfo, Amazon.S3.AmazonS3Client client)
        {
            long filesize = 0;


            try
            {
                GetObjectMetadataRequest req = new GetObjectMetadataRequest();
                req.WithBucketName(StorageInfo.bucket);
                req.WithKey(GetRealPath(path, StorageInfo, client, false));

                GetObjectMetadataResponse response = client.GetObjectMetadata(req);

                filesize = response.ContentLength;
            }
            catch (Exception e)
            {
                userlib.GladTrace.WriteLine(e.Message);
                filesize = 0;
            }


            return filesize;
        }

        /// <summary>
        /// Finishes a multipart upload whose upload id comes in x-glad-uploadpara; without that
        /// header an empty result is returned. The reply gets the same Content-Type, Content-MD5
        /// and Date placeholders as UploadFile.
        /// </summary>
        public UploadResult CompletePartUploadFile(string path)
        {
            string parameter = GetHdr("x-glad-uploadpara");
            UploadResult ret = new UploadResult();

            if (string.IsNullOrEmpty(parameter))
                return ret;

            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();

            if (StorageInfo == null)
            {
                ret.Status = HttpStatusCode.Forbidden.ToString();
                return ret;
            }

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(StorageInfo))
                {

                    string ContentType = GetHdr("x-glad-contenttype");

                    Amazon.S3.Model.CompleteMultipartUploadRequest ps = new CompleteMultipartUploadRequest();
                    ps.WithBucketName(StorageInfo.bucket);
                    ps.WithKey(GetRealPath(path, StorageInfo, client, false));
                    ps.WithUploadId(parameter);

                    ret = client.CompletetMultiPartCreateSession(ps);
                    ret.IsHomeDirectory = true;

                    if (ret.Success)
                    {
                        bool hasContentType = false;
                        bool hasContentMD5 = false;
                        bool hasContentDate = false;

                        foreach (NamedValue nv in ret.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                hasContentType = true;
                            }
                            else if (nv.Name.ToLower() == "content-md5")
                            {
                                hasContentMD5 = true;
                            }
                            else if (nv.Name.ToLower() == "date")
                            {
                                hasContentDate = true;
                            }

                        }

                        if (!hasContentType)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            nv.Value = "";
                            ret.Meta.Add(nv);
                        }
                        if (!hasContentMD5)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            ret.Para.Add(nv);
                        }

                        if (!hasContentDate)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            ret.Meta.Add(nv);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ret.Status = "fail";
                ret.NextStep = e.Message;

            }


            return ret;

        }

        /// <summary>
        /// Prepares the upload of one part. up is a ';'-separated value with at least three fields:
        /// the first is the part number and the third the upload id, so "3;x;ID" asks for part 3 of
        /// upload ID. Fewer fields return an empty result. A non-numeric part number throws inside
        /// the try and is reported as "fail".
        /// </summary>
        public UploadResult UploadFilePart(string up, string path)
        {
            UploadResult ret = new UploadResult();

            string[] paras = up.Split(';');
            if (paras.Length < 3)
                return ret;

            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();

            if (StorageInfo == null)
            {
                ret.Status = HttpStatusCode.Forbidden.ToString();
                return ret;
            }

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(StorageInfo))
                {

                    string ContentType = GetHdr("x-glad-contenttype");

                    Amazon.S3.Model.UploadPartRequest ps = new UploadPartRequest();
                    ps.WithBucketName(StorageInfo.bucket);
                    ps.WithKey(GetRealPath(path, StorageInfo, client, false));
                    ps.WithPartNumber(Int32.Parse(paras[0]));
                    ps.WithUploadId(paras[2]);

                    ret = client.UploadPartCreateSession(ps);
                    ret.IsHomeDirectory = true;

                    if (ret.Success)
                    {
                        bool hasContentType = false;
                        bool hasContentMD5 = false;
                        bool hasContentDate = false;

                        foreach (NamedValue nv in ret.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                hasContentType = true;
                            }
                            else if (nv.Name.ToLower() == "content-md5")
                            {
                                hasContentMD5 = true;
                            }
                            else if (nv.Name.ToLower() == "date")
                            {
                                hasContentDate = true;
                            }

                        }

                        if (!hasContentType)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            nv.Value = "";
                            ret.Meta.Add(nv);
                        }
                        if (!hasContentMD5)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            ret.Para.Add(nv);
                        }

                        if (!hasContentDate)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            ret.Meta.Add(nv);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ret.Status = "fail";
                ret.NextStep = e.Message;

            }


            return ret;

        }

        /// <summary>
        /// Dispatches the multipart flow. With x-glad-uploadpara present the call uploads a part;
        /// otherwise it starts a new multipart upload. Only the start saves the current file under
        /// __vers__ on versioned storage and applies the content type and encryption settings.
        /// </summary>
        public UploadResult MultiPartUploadFile(string path)
        {
            UploadResult ret = new UploadResult();
            string parameter = GetHdr("x-glad-uploadpara");
            if (!string.IsNullOrEmpty(parameter))
            {
                return UploadFilePart(parameter, path);
            }

            //logic for init multi-part upload
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();

            if (StorageInfo == null)
            {
                ret.Status = HttpStatusCode.Forbidden.ToString();
                return ret;
            }

            if (StorageInfo.GSD.IsInplaceVersioned() &&
                    !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                    !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                    !path.Contains("gsync_") &&
                    !path.Contains("__vers__") &&
                    !path.Contains("g_trashbin"))
            //InPlace File versioning,
            {
                Result r2 = BackupFile(path, StorageInfo);
                if (r2 == null || !r2.Success)
                {
                    ret.Reason = r2.Reason;
                    return ret;
                }
            }


            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    string ContentType = GetHdr("x-glad-contenttype");
                    Amazon.S3.Model.InitiateMultipartUploadRequest ps = new InitiateMultipartUploadRequest();
                    ps.WithBucketName(StorageInfo.bucket);
                    ps.WithKey(GetRealPath(path, StorageInfo, client, false));
                    if (!string.IsNullOrEmpty(ContentType))
                        ps.WithContentType(ContentType);

                    if (StorageInfo.GSD.DataAtRestEncryption)
                    {
                        userlib.GladTrace.WriteLine("[S3Worker]Enable Dare");
                        ps.WithServerSideEncryptionMethod(Amazon.S3.Model.ServerSideEncryptionMethod.AES256);
                    }

                    ret = client.InitMultiPartCreateSession(ps);
                    ret.IsHomeDirectory = true;

                    if (ret.Success)
                    {
                        bool hasContentType = false;
                        bool hasContentMD5 = false;
                        bool hasContentDate = false;

                        foreach (NamedValue nv in ret.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                hasContentType = true;
                            }
                            else if (nv.Name.ToLower() == "content-md5")
                            {
                                hasContentMD5 = true;
                            }
                            else if (nv.Name.ToLower() == "date")
                            {
                                hasContentDate = true;
                            }

                        }

                        if (!hasContentType)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            nv.Value = "";
                            ret.Meta.Add(nv);
                        }
                        if (!hasContentMD5)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            ret.Para.Add(nv);
                        }

                        if (!hasContentDate)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            ret.Meta.Add(nv);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ret.Status = "fail";
                ret.NextStep = e.Message;

            }

            return ret;
        }

        /// <summary>
        /// Copies File to newname and, unless copyonly is set, deletes the source object directly,
        /// moving its metadata rows along with it. File goes through GetRequestObjectPath, and both
        /// keys are normalized as files. Success needs both responses to lack an "&lt;Error&gt;"
        /// element.
        /// </summary>
        public Result InternalMoveFile(string File, string newname, bool copyonly)
        {
            Result ret2 = new Result();

            if (string.IsNullOrEmpty(newname))
            {
                ret2.Reason = "Parameter missing";
                return ret2;
            }

            File = GetRequestObjectPath(File);

            StorageInfo storageInfo = GetInfoFromHeader();
            if (storageInfo == null)
            {
                ret2.Success = false;
                ret2.Reason = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return ret2;
            }

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(storageInfo))
                {
                    File = GetRealPath(File, storageInfo, client, false);
                    newname = GetRealPath(newname, storageInfo, client, false);

                    Amazon.S3.Model.CopyObjectRequest re = new Amazon.S3.Model.CopyObjectRequest();
                    re.WithSourceBucket(storageInfo.bucket);
                    re.WithDestinationBucket(storageInfo.bucket);


                    re.WithSourceKey(File);
                    re.WithDestinationKey(newname);

                    if (storageInfo.GSD.DataAtRestEncryption)
                    {
                        userlib.GladTrace.WriteLine("[S3Worker]Enable Dare");
                        re.WithServerSideEncryptionMethod(Amazon.S3.Model.ServerSideEncryptionMethod.AES256);
                    }

                    CopyObjectResponse rsp1 = client.CopyObject(re);
                    if (rsp1 != null && rsp1.ResponseXml.IndexOf("<Error>") == -1)
                    {
                        GladDBFileMeta.CopyFileMetas("s3", storageInfo.bucket, File, newname);

                        if (copyonly)
                        {
                            ret2.Success = true;
                        }
                        else
                        {
                            Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest();
                            request.WithBucketName(storageInfo.bucket);
                            request.WithKey(File);

                            DeleteObjectResponse response = client.DeleteObject(request);
                            GladDBFileMeta.DeleteFileAllMeta("s3", storageInfo.bucket, File);

                            if (response != null && response.ResponseXml.IndexOf("<Error>") == -1)
                            {
                                ret2.Success = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ret2.Reason = e.Message;
            }

            return ret2;
        }

        /// <summary>
        /// Same copy-and-delete as InternalMoveFile, but File is used as given, with no
        /// x-glad-altpath override. Keys are normalized with the overload that accepts either a
        /// file or a folder. The version, trash and restore code calls this with paths it has built
        /// itself.
        /// </summary>
        public Result InternalMoveFileEx(string File, string newname, bool copyonly)
        {
            Result ret2 = new Result();

            if (string.IsNullOrEmpty(newname))
            {
                ret2.Reason = "Parameter missing";
                return ret2;
            }

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                ret2.Success = false;
                ret2.Reason = FAILED_REASON.SECURITY_VALIDATION_FAIL.ToString("f");
                return ret2;
            }

            try
            {
                using (Amazon.S3.AmazonS3Client client = GetS3Client(StorageInfo))
                {

                    File = GetRealPath(File, StorageInfo, client);
                    newname = GetRealPath(newname, StorageInfo, client);

                    Amazon.S3.Model.CopyObjectRequest re = new Amazon.S3.Model.CopyObjectRequest();
                    re.WithSourceBucket(StorageInfo.bucket);
                    re.WithDestinationBucket(StorageInfo.bucket);


                    re.WithSourceKey(File);
                    re.WithDestinationKey(newname);

                    if (StorageInfo.GSD.DataAtRestEncryption)
                    {
                        userlib.GladTrace.WriteLine("[S3Worker]Enable Dare");
                        re.WithServerSideEncryptionMethod(Amazon.S3.Model.ServerSideEncryptionMethod.AES256);
                    }

                    CopyObjectResponse rsp1 = client.CopyObject(re);
                    if (rsp1 != null && rsp1.ResponseXml.IndexOf("<Error>") == -1)
                    {
                        GladDBFileMeta.CopyFileMetas("s3", StorageInfo.bucket, File, newname);

                        if (copyonly)
                        {
                            ret2.Success = true;
                        }
                        else
                        {
                            Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest();
                            request.WithBucketName(StorageInfo.bucket);
                            request.WithKey(File);

                            DeleteObjectResponse response = client.DeleteObject(request);
                            GladDBFileMeta.DeleteFileAllMeta("s3", StorageInfo.bucket, File);

                            if (response != null && response.ResponseXml.IndexOf("<Error>") == -1)
                            {
                                ret2.Success = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ret2.Reason = e.Message;
            }

            return ret2;
        }

        /// <summary>
        /// Probes a key with a metadata request. Any exception, including not-found, yields false.
        /// </summary>
        private static bool FileExists(Amazon.S3.AmazonS3Client client, StorageInfo StorageInfo, string Key)
        {
            try
            {
                Amazon.S3.Model.GetObjectMetadataRequest request = new Amazon.S3.Model.GetObjectMetadataRequest();
                request.BucketName = StorageInfo.bucket;
                request.Key = Key;

                Amazon.S3.Model.GetObjectMetadataResponse response = client.GetObjectMetadata(request);
                if (response != null)
                    return true;
            }
            catch (AmazonS3Exception) { }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// A folder is probed through its "Key/" marker object, so a folder made only of nested
        /// objects is not found here.
        /// </summary>
        private static bool ItemExists(Amazon.S3.AmazonS3Client client, StorageInfo StorageInfo, string Key, bool IsFolder)
        {
            if (IsFolder)
                return FileExists(client, StorageInfo, Key + "/");

            return FileExists(client, StorageInfo, Key);
        }

        /// <summary>
        /// Finds the stored spelling of a Key that differs only in letter case. It returns Key at
        /// once if it exists. Otherwise it normalizes the parent as a folder (recursively) and
        /// retries with that parent. Finally it lists the parent and takes the first
        /// case-insensitive match among subfolders (IsFolder) or files. With no match, the
        /// parent-corrected guess is returned. Each level can cost several metadata requests and a
        /// listing.
        /// </summary>
        private static string NormalizeKey(Amazon.S3.AmazonS3Client client, StorageInfo StorageInfo, string Key, bool IsFolder)
        {
            if (ItemExists(client, StorageInfo, Key, IsFolder))
                return Key;

            string parent = "";
            string name = "";

            string withnormaldir = "";

            int pos = Key.LastIndexOf('/');
            if (pos == -1)
            {
                name = Key;
                withnormaldir = Key;
            }
            else
            {
                // For "Docs/Report.txt" stored as "docs/report.txt", the exact probe fails, and
                // the parent "Docs" resolves to "docs" through the root listing. "docs/Report.txt"
                // still fails, but the listing of "docs/" finds "report.txt", giving
                // "docs/report.txt".
                parent = NormalizeKey(client, StorageInfo, Key.Substring(0, pos), true);
                name = Key.Substring(pos + 1);
                withnormaldir = parent + "/" + name;
            }

            if (string.Compare(withnormaldir, Key) != 0)
            {
                if (ItemExists(client, StorageInfo, withnormaldir, IsFolder))
                    return withnormaldir;
            }

            try
            {
                ListObjectsResponse re = null;
                ListObjectsRequest request = new ListObjectsRequest();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";

                string Key2 = parent;

                if (!string.IsNullOrEmpty(Key2) && !Key2.EndsWith("/"))
                {
                    Key2 += "/";
                }
                request.Prefix = Key2;

                try
                {
                    re = client.ListObjects(request);
                }
                catch (Exception e)
                {
                    // A listing failure falls back to the parent-corrected key instead of failing
                    // the caller.
                    return withnormaldir;
                }

                if (IsFolder)
                {
                    foreach (string sn in re.CommonPrefixes)
                    {
                        FileNode Node = new FileNode(sn);
                        if (string.Compare(Node.Key, name, true) == 0)
                        {
                            if (!string.IsNullOrEmpty(parent))
                                return parent + "/" + Node.Key;
                            return Node.Key;
                        }
                    }
                }
                else
                {
                    foreach (S3Object obj in re.S3Objects)
                    {
                        string Key3 = obj.Key;

                        int pos3 = Key3.LastIndexOf("/");
                        if (pos3 >= 0)
                        {
                            Key3 = Key3.Substring(pos3 + 1);
                        }

                        if (Key3.Length == 0 && obj.Size == 0)
                        {
                            continue;
                        }

                        if (string.Compare(Key3, name, true) == 0)
                        {
                            if (!string.IsNullOrEmpty(parent))
                                return parent + "/" + Key3;

                            return Key3;
                        }
                    }
                }
            }
            catch (Exception) { }

            return withnormaldir;
        }

        /// <summary>
        /// Variant for callers that do not know whether Key is a file or a folder. Existence probes
        /// try both forms, and the listing checks subfolders before files, so there a folder wins
        /// over a file with the same case-insensitive name.
        /// </summary>
        private static string NormalizeKey(Amazon.S3.AmazonS3Client client, StorageInfo StorageInfo, string Key)
        {
            if (ItemExists(client, StorageInfo, Key, false) || ItemExists(client, StorageInfo, Key, true))
                return Key;

            string parent = "";
            string name = "";

            string withnormaldir = "";

            int pos = Key.LastIndexOf('/');
            if (pos == -1)
            {
                name = Key;
                withnormaldir = Key;
            }
            else
            {
                parent = NormalizeKey(client, StorageInfo, Key.Substring(0, pos), true);
                name = Key.Substring(pos + 1);
                withnormaldir = parent + "/" + name;
            }

            if (string.Compare(withnormaldir, Key) != 0)
            {
                if (ItemExists(client, StorageInfo, withnormaldir, true) || ItemExists(client, StorageInfo, withnormaldir, false))
                    return withnormaldir;
            }

            try
            {
                ListObjectsResponse re = null;
                ListObjectsRequest request = new ListObjectsRequest();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";

                string Key2 = parent;

                if (!string.IsNullOrEmpty(Key2) && !Key2.EndsWith("/"))
                {
                    Key2 += "/";
                }
                request.Prefix = Key2;

                try
                {
                    re = client.ListObjects(request);
                }
                catch (Exception e)
                {
                    return withnormaldir;
                }

                foreach (string sn in re.CommonPrefixes)
                {
                    FileNode Node = new FileNode(sn);
                    if (string.Compare(Node.Key, name, true) == 0)
                    {
                        if (!string.IsNullOrEmpty(parent))
                            return parent + "/" + Node.Key;
                        return Node.Key;
                    }
                }

                foreach (S3Object obj in re.S3Objects)
                {
                    string Key3 = obj.Key;

                    int pos3 = Key3.LastIndexOf("/");
                    if (pos3 >= 0)
                    {
                        Key3 = Key3.Substring(pos3 + 1);
                    }

                    if (Key3.Length == 0 && obj.Size == 0)
                    {
                        continue;
                    }

                    if (string.Compare(Key3, name, true) == 0)
                    {
                        if (!string.IsNullOrEmpty(parent))
                            return parent + "/" + Key3;

                        return Key3;
                    }

                }
            }
            catch (Exception) { }

            return withnormaldir;
        }

        /// <summary>
        /// Adds the root folder, then normalizes case with any trailing slash removed and put back:
        /// "root/a/" is resolved as "root/a" and returned with "/" restored. IsFolder decides
        /// whether the last segment is matched as a folder or as a file.
        /// </summary>
        private static string GetRealPath(string path, StorageInfo StorageInfo, Amazon.S3.AmazonS3Client client, bool IsFolder)
        {
            string fulll = GetRealPath(path, StorageInfo);
            string tail = "";
            if (fulll.EndsWith("/"))
            {
                tail = "/";
                fulll = fulll.Substring(0, fulll.Length - 1);
            }
            return NormalizeKey(client, StorageInfo, fulll, IsFolder) + tail;
        }

        /// <summary>
        /// Same as the overload above, but the last segment may match either a file or a folder.
        /// </summary>
        private static string GetRealPath(string path, StorageInfo StorageInfo, Amazon.S3.AmazonS3Client client)
        {
            string fulll = GetRealPath(path, StorageInfo);
            string tail = "";
            if (fulll.EndsWith("/"))
            {
                tail = "/";
                fulll = fulll.Substring(0, fulll.Length - 1);
            }
            return NormalizeKey(client, StorageInfo, fulll) + tail;
        }
    }
}
