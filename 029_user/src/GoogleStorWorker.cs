using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.IO;
using System.Diagnostics;
using System.Net;
using VelteZo;
using userlib;


namespace user
{
    /// <summary>
    /// Per-request worker whose only instance state is m_Client. When m_Client is set, it supplies
    /// request headers and the RawDelete and ResolveCasePath switches; when it is null, headers
    /// come from the current HttpContext and case resolution is on.
    /// </summary>
    public class GoogleStorWorker : VelteZoWorkerInterface5
    {
        /// <summary>
        /// Every GladDBFileMeta call in this class passes this value as its first argument, so all
        /// metadata written and read here shares it.
        /// </summary>
        private const string DB_BUCKET_DOMAIN = "googlestor";

        /// <summary>
        /// Server-side copy of one object from one key to another. Every caller in this class
        /// passes the same bucket for source and target. The response is not examined, so success
        /// means only that no exception was thrown; the exception goes back to the caller, which
        /// turns ex.Message into Result.Reason.
        /// </summary>
        public static void CopyObject(Amazon.S3.AmazonS3Client client, string sourceBucket, string sourceObjectKey, string targetBucket, string targetObjectKey)
        {
            try
            {
                Amazon.S3.Model.CopyObjectRequest request = new Amazon.S3.Model.CopyObjectRequest();
                request.SourceBucket = sourceBucket;
                request.DestinationBucket = targetBucket;
                request.SourceKey = sourceObjectKey;
                request.DestinationKey = targetObjectKey;

                Amazon.S3.Model.CopyObjectResponse response = client.CopyObject(request);
            }
            catch (Exception ex)
            {
                throw ex;   
            }
        }
        #region for inplace versining
        /// <summary>
        /// Resolves a request path to its stored key as a file (IsFolder false) and archives it
        /// through BackupFileWithRealPath, which looks the file up itself because bfi is passed as
        /// null. The client is created here and disposed in finally, so nothing below may keep it.
        /// DeleteFile calls this with AddDeleteMark true and RestoreFileOldVersion with false.
        /// </summary>
        private Result BackupFile(string path, StorageInfo StorageInfo, bool AddDeleteMark)
        {
            Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
            try
            {
                string RealPath = GetRealPath(path, StorageInfo, client, false);

                return BackupFileWithRealPath(RealPath, StorageInfo, AddDeleteMark, client, null);
            }
            finally
            {
                if (client != null) client.Dispose();
            }
        }
        /// <summary>
        /// Backs up a file already resolved to its stored key. It copies the file to its versioned
        /// name and keeps the original, because copyonly is true. When bfi is null it looks the
        /// file up first; a missing file counts as success because there is nothing to keep, and a
        /// failed lookup reports failure.
        /// </summary>
        private Result BackupFileWithRealPath(string path, StorageInfo StorageInfo, bool AddDeleteMark, Amazon.S3.AmazonS3Client client, BasicFileInfo bfi)
        {
            if (bfi == null)
            {
                bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, false);
                if (bfi == null || !bfi.Success)
                {
                    Result result1 = new Result();
                    if (bfi != null)
                        result1.Reason = bfi.Reason;
                    return result1;
                }
                if (!bfi.FileExist)
                {
                    Result result2 = new Result();
                    result2.Success = true;
                    return result2;
                }
            }

            // The version stamp falls back in order: storage upload time, then LastModified
            // (possibly a time set through SetLastModified), then the current UTC time. The
            // archive name therefore always gets a parseable time.
            if (string.IsNullOrEmpty(bfi.LastUpload))
            {
                bfi.LastUpload = bfi.LastModified;
                if (string.IsNullOrEmpty(bfi.LastUpload))
                    bfi.LastUpload = DateTime.Now.ToUniversalTime().ToString("u");
            }


            // Builds the archive key by inserting the version folder before the last segment.
            // 'a/b/doc.txt' becomes 'a/b/<VersionFolder>/doc.txt', and a key with no slash, such
            // as 'doc.txt', becomes '<VersionFolder>/doc.txt'.
            string destpath; int firstslash = path.LastIndexOf('/');
            if (firstslash == -1)
            {
                destpath = GladNodeStorage.VersionFolder + "/" + path;
            }
            else
            {
                destpath = path.Substring(0, firstslash) + "/" + GladNodeStorage.VersionFolder + "/" + path.Substring(firstslash + 1);
            }
            // Appends '@@' and the upload time in .NET ticks (100-nanosecond units), so two
            // uploads one second apart differ by 10,000,000 in the suffix. DateTime.Parse turns
            // the 'Z'-suffixed 'u' text into local time, so these are local-clock ticks.
            // GetVersionList reverses this with new DateTime(ticks).ToUniversalTime().
            destpath = destpath + "@@" + DateTime.Parse(bfi.LastUpload).Ticks.ToString();

            // copyonly is true, so the live object stays. The archive inherits the file's metadata
            // rows and, when AddDeleteMark is set, a last_delete entry.
            return InternalMoveFileExWithRealPath(path, destpath, true, AddDeleteMark, StorageInfo, client);
        }
        /// <summary>
        /// Copy-then-delete move from a request path to newname; DeleteFile uses it to move a file
        /// into g_trashbin when in-place versioning is off. Only File passes through
        /// GetRequestObjectPath, so the x-glad-altpath header replaces the source and never the
        /// destination. Both names are then resolved with the two-way GetRealPath.
        /// </summary>
        private Result InternalMoveFile(string File, string newname, bool copyonly)
        {
            Result result = new Result();
            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }
            File = GetRequestObjectPath(File);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.STORAGEINFO_MISSING.ToString("f");
                return result;
            }
            try
            {

                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    File = GetRealPath(File, StorageInfo, client);
                    newname = GetRealPath(newname, StorageInfo, client);
                    // Metadata rows are copied only after the object copy returns. If CopyObject
                    // throws, neither the object nor the metadata has changed, and the catch below
                    // reports the message.
                    CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);
                    GladDBFileMeta.CopyFileMetas(DB_BUCKET_DOMAIN, StorageInfo.bucket, File, newname);
                    if (copyonly)
                    {
                        result.Success = true;
                    }
                    else
                    {
                        Amazon.S3.Model.DeleteObjectRequest deleteRequest = new Amazon.S3.Model.DeleteObjectRequest();
                        deleteRequest.BucketName = StorageInfo.bucket;
                        deleteRequest.Key = File;
                        Amazon.S3.Model.DeleteObjectResponse deleteObjectResponse = client.DeleteObject(deleteRequest);

                        // Source metadata is dropped right after the delete call. Success is set
                        // only when a response object came back.
                        GladDBFileMeta.DeleteFileAllMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, File);
                        if (deleteObjectResponse != null)
                        {
                            result.Success = true;
                        }
                    }
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }

            }
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Archiving step used by UploadFile and MultiPartUploadFile before an overwrite. It never
        /// blocks an upload for lack of data: a failed lookup, a missing file and a file over 2 GiB
        /// all return success without archiving. Only a copy that throws inside
        /// InternalMoveFileExWithRealPath reports failure.
        /// </summary>
        private Result BackupFileWithRealPathEx(string path, StorageInfo StorageInfo, bool AddDeleteMark, Amazon.S3.AmazonS3Client client, BasicFileInfo bfi)
        {
            if (bfi == null)
            {
                bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, false);
                if (bfi == null || !bfi.Success)
                {
                    Result result1 = new Result();
                    result1.Success = true;
                    return result1;
                }
                if (!bfi.FileExist)
                {
                    Result result2 = new Result();
                    result2.Success = true;
                    return result2;
                }
            }

            // 2147483648 bytes is 2 GiB. A 3 GiB target is overwritten without its old content
            // being kept as a version.
            if (bfi.Size > 2147483648L)
            {
                Result result3 = new Result();
                result3.Success = true;
                return result3;
            }

            string destpath; int firstslash = path.LastIndexOf('/');
            if (firstslash == -1)
            {
                destpath = GladNodeStorage.VersionFolder + "/" + path;
            }
            else
            {
                destpath = path.Substring(0, firstslash) + "/" + GladNodeStorage.VersionFolder + "/" + path.Substring(firstslash + 1);
            }
            destpath = destpath + "@@" + DateTime.Parse(bfi.LastUpload).Ticks.ToString();

            return InternalMoveFileExWithRealPath(path, destpath, true, AddDeleteMark, StorageInfo, client);
        }
        /// <summary>
        /// Core copy-or-move on keys that are already resolved, using a client the caller owns and
        /// disposes. The steps run in a fixed order. First the object is copied, then its metadata
        /// rows, then newname's last_delete is optionally stamped. Unless copyonly is set, the
        /// source object is then deleted, and its metadata is dropped only after a non-null
        /// response. Any exception stops the sequence and becomes Reason, so a failure after the
        /// copy leaves both objects in place.
        /// </summary>
        private Result InternalMoveFileExWithRealPath(string File, string newname, bool copyonly, bool AddDeleteMark, StorageInfo StorageInfo, Amazon.S3.AmazonS3Client client)
        {
            Result result = new Result();
            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }
            try
            {
                CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);
                GladDBFileMeta.CopyFileMetas(DB_BUCKET_DOMAIN, StorageInfo.bucket, File, newname);

                // The stamp is 'UTC time|user id', with the id taken from the x-glad-userid
                // header. GetVersionList and ListContentWithRealPath later split it on '|' into
                // LastDeleteTick and LastDeleteUserId.
                if (AddDeleteMark)
                {
                   
                    string userId = GetHdr("x-glad-userid");
                    GladDBFileMeta.AddOrUpdateFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, newname,
                                               DateTime.Now.ToUniversalTime().ToString("u") + "|" + userId, "last_delete");
                }

                if (copyonly)
                {
                    result.Success = true;
                }
                else
                {
                    Amazon.S3.Model.DeleteObjectRequest deleteRequest = new Amazon.S3.Model.DeleteObjectRequest();
                    deleteRequest.BucketName = StorageInfo.bucket;
                    deleteRequest.Key = File;
                    Amazon.S3.Model.DeleteObjectResponse deleteObjectResponse = client.DeleteObject(deleteRequest);
                    
                    if (deleteObjectResponse != null)
                    {
                        GladDBFileMeta.DeleteFileAllMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, File);
                        result.Success = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Request-level move used by the restore paths. Both names are resolved with the two-way
        /// GetRealPath (file or folder), but neither passes through GetRequestObjectPath. After the
        /// object and metadata copy, the destination always gets a fresh last_updater entry, plus a
        /// last_delete entry when AddDeleteMark is set. With copyonly false, the source object is
        /// deleted and its metadata is removed only after a non-null response.
        /// </summary>
        private Result InternalMoveFileEx(string File, string newname, bool copyonly, bool AddDeleteMark)
        {
            Result result = new Result();
            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.STORAGEINFO_MISSING.ToString("f");
                return result;
            }
            try
            {

                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    File = GetRealPath(File, StorageInfo, client);
                    newname = GetRealPath(newname, StorageInfo, client);

                   
                    CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);
                    GladDBFileMeta.CopyFileMetas(DB_BUCKET_DOMAIN, StorageInfo.bucket, File, newname);

                  
                    // Both entries share the 'UTC time|user id' format; the user id is read once,
                    // even when only last_updater is written.
                    string userId = GetHdr("x-glad-userid");
                    if (AddDeleteMark)
                    {
                        GladDBFileMeta.AddOrUpdateFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, newname,
                                                          DateTime.Now.ToUniversalTime().ToString("u") + "|" + userId,
                                                          "last_delete");
                    }
                   
                    // The restored or moved file therefore carries the move time as its last
                    // update, and GetVersionList takes this time as the version time instead of
                    // the storage time.
                    GladDBFileMeta.AddOrUpdateFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, newname,
                                                       DateTime.Now.ToUniversalTime().ToString("u") + "|" + userId,
                                                       "last_updater");

                    if (copyonly)
                    {
                        result.Success = true;
                    }
                    else
                    {
                        Amazon.S3.Model.DeleteObjectRequest deleteRequest = new Amazon.S3.Model.DeleteObjectRequest();
                        deleteRequest.BucketName = StorageInfo.bucket;
                        deleteRequest.Key = File;
                        Amazon.S3.Model.DeleteObjectResponse deleteObjectResponse = client.DeleteObject(deleteRequest);
                       
                        if (deleteObjectResponse != null)
                        {
                            GladDBFileMeta.DeleteFileAllMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, File);
                            result.Success = true;
                        }
                    }
                }
                finally
                {
                    if (client != null)
                        client.Dispose();

                }

            }
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Brings back the newest archived copy of a file. A path that already lies inside the
        /// version folder is handed to RestoreFileOldVersion. Otherwise the version folder beside
        /// the file is listed and entries named '&lt;name&gt;@@&lt;ticks&gt;' are compared by ticks
        /// to pick the highest. The winner is moved over the live path with copyonly false, so the
        /// archive is used up. Exceptions are swallowed and leave the result unsuccessful.
        /// </summary>
        private Result RestoreFile(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();
            string RealFilename, Folder;

            FileNode LatestVersion = null;
            if (path.Contains(GladNodeStorage.VersionFolder))
                return RestoreFileOldVersion(path, StorageInfo);

            int Index = path.LastIndexOf('/');
            if (Index == -1)
            {
                Folder = "";
                RealFilename = path;
            }
            else
            {
                // Folder keeps its trailing slash: 'a/b/doc.txt' gives Folder 'a/b/' and
                // RealFilename 'doc.txt', so the version folder can be appended directly.
                Folder = path.Substring(0, Index + 1);

                RealFilename = path.Substring(Index + 1);
            }

            try
            {
                if (Folder == "")
                    Folder = GladNodeStorage.VersionFolder + "/";
                else
                    Folder += GladNodeStorage.VersionFolder + "/";

                // ListContent resolves the folder's case itself, and LoadMeta false skips the
                // metadata queries because only names are needed.
                List<FileNode> SpaceFileResult = ListContent(Folder, StorageInfo, false);

                foreach (FileNode fn in SpaceFileResult)
                {
                    if (fn.IsFolder) continue;
                    // Only names that split on VersionDelim into exactly three parts count, and
                    // the first part must equal the file name in an ordinal, case-sensitive
                    // compare; the third part holds the ticks.
                    string[] Bag = fn.Key.Split(new char[] { GladNodeStorage.VersionDelim });
                    if (Bag.Length != 3) continue;
                    if (string.Compare(Bag[0], RealFilename) != 0) continue;
                    fn.Version = long.Parse(Bag[2]);
                    // The highest ticks wins: among 'doc.txt@@100' and 'doc.txt@@300', the second
                    // is restored.
                    if (LatestVersion == null || fn.Version > LatestVersion.Version)
                        LatestVersion = fn;
                }

                if (LatestVersion == null)
                {
                    // No archive of this name exists, so there is nothing to restore.
                    result.Reason = FAILED_REASON.NOT_FOUND.ToString();
                    return result;
                }

                // The listing gives only last segments, so Folder + Key rebuilds the full archive
                // key.
                result = InternalMoveFileEx(Folder + LatestVersion.Key, path, false, false);
            }
            catch (System.Exception ex)
            {
            }
            return result;
        }
        private Result RestoreFileOldVersion(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();

            // Folder is everything before the version folder name, trailing slash included. The +1
            // skips the '/' that follows the version folder.
            int start = path.IndexOf(GladNodeStorage.VersionFolder);
            string Folder = path.Substring(0, start);
            string FileWithSuffixDelit = path.Substring(start + GladNodeStorage.VersionFolder.Length + 1);

            string[] Bag = FileWithSuffixDelit.Split(new char[] { GladNodeStorage.VersionDelim });

            // The current live file is archived first, so restoring an old version never loses the
            // newest one.
            Result backup = BackupFile(Folder + Bag[0], StorageInfo, false);
            if (backup == null || !backup.Success)
                return backup;

            // The archive is moved rather than copied, so it leaves the version folder once it
            // becomes the live file again.
            return InternalMoveFileEx(path, Folder + Bag[0], false, false);
        }
        /// <summary>
        /// Folders are stamped exactly like files, through SetLastModified.
        /// </summary>
        public Result SetFolderLastModified(string path, DateTime d)
        {
            return SetLastModified(path, d);
        }
        /// <summary>
        /// Rather than touching the object, this stores the time as a last_modified metadata entry
        /// in UTC 'u' form ('yyyy-MM-dd HH:mm:ssZ'). The file-info lookup, ListContentWithRealPath
        /// and Dir all prefer that entry over the storage time. Success is the value returned by
        /// the metadata write.
        /// </summary>
        public Result SetLastModified(string path, DateTime d)
        {
            Result result = new Result();
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Reason = FAILED_REASON.STORAGEINFO_MISSING.ToString("f");
                return result;
            }
            
            try
            {               
                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    // The two-way resolution finds the key whether the path names a file or a
                    // folder.
                    string RealPath = GetRealPath(path, StorageInfo, client);

                    result.Success = GladDBFileMeta.AddOrUpdateFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket,
                                                   RealPath,
                                                   d.ToUniversalTime().ToString("u"), "last_modified");
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }

            }
            catch (Amazon.S3.AmazonS3Exception s3Error)
            {
                result.Reason = s3Error.Message;
            }
           
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }
            
            return result;
        }
        /// <summary>
        /// Metadata lookup on a stored key. A missing object falls through to a folder check; other
        /// S3 errors report failure. LastUpload keeps the storage
        /// time, while LastModified may be replaced by the time set in the metadata store.
        /// </summary>
        private BasicFileInfo InternalGetBasicFileInfoWithRealPath(string RealPath, StorageInfo StorageInfo, Amazon.S3.AmazonS3Client client, bool TestFolder)
        {

            BasicFileInfo info = new BasicFileInfo();
            try
            {

                Amazon.S3.Model.GetObjectMetadataRequest request = new Amazon.S3.Model.GetObjectMetadataRequest();
                request.BucketName = StorageInfo.bucket;
                request.Key = RealPath;

                Amazon.S3.Model.GetObjectMetadataResponse response = client.GetObjectMetadata(request);
                info.Success = true;
                info.FileExist = true;

                info.Size = response.ContentLength;
                info.ETag = response.ETag;
                // LastModified and LastUpload both start as the storage time in UTC 'u' form; only
                // LastModified may be replaced just below.
                info.LastModified = response.LastModified.ToUniversalTime().ToString("u");
                info.LastUpload = info.LastModified;
                string s = GladDBFileMeta.GetFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, request.Key, "last_modified");
                if (!string.IsNullOrEmpty(s))
                    info.LastModified = s;

            }
            catch (Amazon.S3.AmazonS3Exception s3Error)
            {
                // Every failed lookup is traced, including the expected misses that then fall
                // through to the folder check.
                GladTrace.WriteLine("[googlestor]get file info, failed:"+RealPath+","+s3Error.ErrorCode);
                if (s3Error.ErrorCode == "NoSuchKey" || s3Error.ErrorCode == "NotFound")
                {
                    // A file miss is retried as a folder, first through the 'key/' marker object
                    // and then, when TestFolder is set, through a prefix listing.
                    return this.InternalGetFolderInfo(RealPath, StorageInfo, client, TestFolder);
                }
                info.Success = false;
                info.Reason = s3Error.Message;
            }
            catch (System.Exception ex)
            {
                GladTrace.WriteLine("[googlestor]get file info, failed:" + RealPath + "," + ex.ToString());

                info.Success = false;
                info.Reason = ex.Message;
            }
            return info;
        }
        /// <summary>
        /// Resolves the path with the two-way GetRealPath and runs the key lookup. Exceptions from
        /// client creation or resolution become Success false with the message. Its only caller,
        /// GetBasicFileInfo, passes TestFolder false, so there a folder without a marker object
        /// reads as missing.
        /// </summary>
        private BasicFileInfo InternalGetBasicFileInfo(string path, StorageInfo StorageInfo, bool TestFolder)
        {
            BasicFileInfo info = new BasicFileInfo();
            try
            {
                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    string RealPath = GetRealPath(path, StorageInfo, client);

                    return this.InternalGetBasicFileInfoWithRealPath(RealPath, StorageInfo, client, TestFolder);
                }
                finally
                {
                    if (client != null) client.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                info.Success = false;
                info.Reason = ex.Message;
                return info;
            }
        }
        /// <summary>
        /// Folder check by marker object: MkdirInternal creates a folder as the empty object
        /// 'key/', and this looks for exactly that key. LastModified here is the raw Last-Modified
        /// response header text, not the 'u' form used for files.
        /// </summary>
        private BasicFileInfo InternalGetFolderInfo(string RealPath, StorageInfo StorageInfo, Amazon.S3.AmazonS3Client client, bool TestFolder)
        {
            BasicFileInfo info = new BasicFileInfo();
            try
            {
                Amazon.S3.Model.GetObjectMetadataRequest request = new Amazon.S3.Model.GetObjectMetadataRequest();
                request.BucketName = StorageInfo.bucket;
                request.Key = RealPath + "/";

                Amazon.S3.Model.GetObjectMetadataResponse response = client.GetObjectMetadata(request);
                info.Success = true;
                info.FileExist = true;
                info.IsFolder = true;
                info.Size = response.ContentLength;
                info.ETag = response.ETag;
                info.LastModified = response.Headers["Last-Modified"];
            }
            catch (Amazon.S3.AmazonS3Exception s3Error)
            {
                GladTrace.WriteLine("[googlestor]get folder info, failed:" + RealPath + "," + s3Error.ErrorCode + ","+TestFolder.ToString());
                // Without TestFolder, a missing marker is a definite 'not found' with Success
                // true. With TestFolder, the prefix listing decides.
                if (TestFolder && (s3Error.ErrorCode == "NoSuchKey" || s3Error.ErrorCode == "NotFound"))
                {
                    return this.InternalGetFolderInfoEx(RealPath, StorageInfo, client);
                }
                info.Success = true;
                info.FileExist = false;
            }
            catch (System.Exception ex)
            {
                GladTrace.WriteLine("[googlestor]get folder info, failed:" + RealPath + "," + ex.ToString());

                info.Success = false;
                info.Reason = ex.Message;
            }

            return info;
        }
        /// <summary>
        /// Treats a path as a folder when any object or sub-prefix exists under 'path/'. This
        /// covers folders that exist only through their contents, which have no marker object. One
        /// listing page is enough because a single entry decides. A folder found this way gets the
        /// current UTC time as LastModified.
        /// </summary>
        private BasicFileInfo InternalGetFolderInfoEx(string RealPath, StorageInfo StorageInfo, Amazon.S3.AmazonS3Client client)
        {
            BasicFileInfo info = new BasicFileInfo();

            string foldername = RealPath + "/";

            bool IsFolder = false;


            int ss = RealPath.LastIndexOf('/');
            if (ss > 0)
                foldername = RealPath.Substring(ss + 1) + "/";

            try
            {
                Amazon.S3.Model.ListObjectsRequest request = new Amazon.S3.Model.ListObjectsRequest();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";
                // Prefix 'path/' with delimiter '/' returns direct children as objects and deeper
                // levels as common prefixes; either kind proves the folder.
                request.Prefix = RealPath + "/";
                Amazon.S3.Model.ListObjectsResponse odr = client.ListObjects(request);
                GladTrace.WriteLine("[googlestor]get fodler info ex:" + RealPath + "," + StorageInfo.bucket + "," + odr.S3Objects.Count+","+odr.CommonPrefixes.Count);
                if (odr.S3Objects.Count != 0)
                {
                    IsFolder = true;
                }
                else if (odr.CommonPrefixes.Count > 0)
                {
                    IsFolder = true;
                }


                if (IsFolder)
                {
                    info.Success = true;
                    info.FileExist = true;
                    info.IsFolder = true; info.LastModified = DateTime.Now.ToUniversalTime().ToString("u");
                }

            }
            catch (Amazon.S3.AmazonS3Exception s3Error)
            {
                // An S3 error from the listing reads as 'does not exist', not as a failure.
                GladTrace.WriteLine("[googlestor]get fodler info ex, failed:" + RealPath + "," + s3Error.ErrorCode);
                info.Success = true;
                info.FileExist = false;
                return info;
            }
            catch (System.Exception ex)
            {
                GladTrace.WriteLine("[googlestor]get folder info ex, failed:" + RealPath + "," + ex.ToString());

                info.Success = false;
                info.Reason = ex.Message;
            }

            return info;
        }
        /// <summary>
        /// Returns the raw last_updater entry, 'UTC time|id', or null when the lookup throws, so
        /// callers treat a store error like a missing entry.
        /// </summary>
        private string GetLastUpdate(string Path, StorageInfo StorageInfo, Amazon.S3.AmazonS3Client client)
        {
            try
            {
                return GladDBFileMeta.GetFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, Path, "last_updater");
            }
            catch (System.Exception ex)
            {
            }
            return null;
        }
        /// <summary>
        /// Returns the raw last_delete entry, 'UTC time|user id', or null when the lookup throws.
        /// </summary>
        private string GetLastDelete(string Path, StorageInfo StorageInfo, Amazon.S3.AmazonS3Client client)
        {
           
            try
            {
                return GladDBFileMeta.GetFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, Path, "last_delete");
            }
            catch (System.Exception ex)
            {
            }
            return null;
        }
        /// <summary>
        /// Answers a Dir request with the '$$verlist$$' filter by listing every version of one
        /// file. The live file, if present, comes first, then each archive named
        /// '&lt;name&gt;@@&lt;ticks&gt;' in the version folder, in listing order; nothing is
        /// sorted. Version times come from last_updater when set, otherwise from the storage time
        /// (live file) or the ticks in the name (archive). Errors are swallowed, and the result
        /// keeps Success true with whatever was collected.
        /// </summary>
        private DirResult GetVersionList(string path, StorageInfo StorageInfo)
        {
            string Filename, Folder;

            DirResult dr = new DirResult();
            dr.Success = true;
            dr.Contents = new List<FileNode>();

            int Index = path.LastIndexOf('/');
            if (Index == -1)
            {
                Folder = "";
                Filename = path;
            }
            else
            {
                Folder = path.Substring(0, Index + 1);

                Filename = path.Substring(Index + 1);
            }

            try
            {
                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    // Resolved as a folder. The trailing slash from the split survives because
                    // GetRealPath strips it for the lookup and adds it back.
                    Folder = GetRealPath(Folder, StorageInfo, client,true);
                    List<FileNode> SpaceFileResult = ListContentWithRealPath(Folder, StorageInfo, true, client);

                    foreach (FileNode fn in SpaceFileResult)
                    {
                        if (fn.IsFolder) continue;
                        if (string.Compare(fn.Key, Filename) != 0) continue;

                        // The live entry's OrigKey is its plain name; archives below get
                        // '<VersionFolder>/<name>@@<ticks>', relative to the same folder.
                        fn.OrigKey = fn.Key;
                        fn.Version = DateTime.Parse(fn.LastModified).Ticks;
                        fn.LastUpload = fn.LastModified;

                        // Metadata for the live file is keyed by its full resolved key, Folder +
                        // name.
                        string s = GetLastUpdate(Folder + fn.Key, StorageInfo, client);
                        if (!string.IsNullOrEmpty(s))
                        {
                            // The entry is 'UTC time|id'. A second part that is not a GUID string
                            // leaves LastUpdaterGuid unset instead of failing the listing.
                            string[] bag = s.Split(new char[] { '|' });
                            fn.Version = DateTime.Parse(bag[0]).Ticks;
                            fn.LastUpload = DateTime.Parse(bag[0]).ToUniversalTime().ToString("u");
                            try
                            {
                                fn.LastUpdaterGuid = new Guid(bag[1]);
                            }
                            catch (System.Exception)
                            {
                            }
                        }

                        try
                        {
                            // A last_delete entry on the live file fills the deletion fields; a
                            // malformed entry is skipped by the catch.
                            s=GetLastDelete(Folder + fn.Key, StorageInfo, client);
                            if (!string.IsNullOrEmpty(s))
                            {
                                string[] bag = s.Split(new char[] { '|' });
                                fn.LastDeleteUserId = bag[1];
                                fn.LastDeleteTick = DateTime.Parse(bag[0]).Ticks;
                            }
                        }
                        catch (System.Exception)
                        {
                        }

                        dr.Contents.Add(fn);
                    }

                    // Folder is either empty or ends with '/', so the version folder is appended
                    // without another separator.
                    if (Folder == "")
                        Folder = GladNodeStorage.VersionFolder + "/";
                    else
                        Folder += GladNodeStorage.VersionFolder + "/";

                    List<FileNode> ArchiveFileResult = ListContentWithRealPath(Folder, StorageInfo, true, client);

                    foreach (FileNode fn in ArchiveFileResult)
                    {
                        if (fn.IsFolder) continue;
                        string[] Bag = fn.Key.Split(new char[] { GladNodeStorage.VersionDelim });
                        if (Bag.Length != 3) continue;

                        long ver = long.Parse(Bag[2]);
                        // OrigKey is rebuilt with a literal '@@' and is relative to the live
                        // file's folder.
                        fn.OrigKey = GladNodeStorage.VersionFolder + "/" + Bag[0] + "@@" + Bag[2];
                        if (string.Compare(Bag[0], Filename) != 0) continue;

                        // new DateTime(ver) has unspecified kind, which ToUniversalTime treats as
                        // local. This matches the local-clock ticks that DateTime.Parse produced
                        // when the archive name was built.
                        fn.Version = ver; fn.LastUpload = new DateTime(ver).ToUniversalTime().ToString("u");
                        fn.LastModified = fn.LastUpload;
                        // Archive metadata is keyed by the full archive key;
                        // InternalMoveFileExWithRealPath filled it from the live file's rows when
                        // the archive was made.
                        string s = GladDBFileMeta.GetFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, Folder + Bag[0] + "@@" + Bag[2], "last_modified");
                        if (!string.IsNullOrEmpty(s))
                            fn.LastModified = s;

                        // A last_updater entry on the archive, copied from the live file at
                        // archive time, overrides the ticks from the name as the version time.
                        s = GetLastUpdate(Folder + Bag[0] + "@@" + Bag[2], StorageInfo, client);
                        if (!string.IsNullOrEmpty(s))
                        {
                            string[] bag = s.Split(new char[] { '|' });
                            fn.Version = DateTime.Parse(bag[0]).Ticks;
                            fn.LastUpload = DateTime.Parse(bag[0]).ToUniversalTime().ToString("u");
                            try
                            {
                                fn.LastUpdaterGuid = new Guid(bag[1]);
                            }
                            catch (System.Exception)
                            {
                            }
                        }
                        try
                        {
                            s = GetLastDelete(Folder + Bag[0] + "@@" + Bag[2], StorageInfo, client);
                            if (!string.IsNullOrEmpty(s))
                            {
                                string[] bag = s.Split(new char[] { '|' });
                                fn.LastDeleteUserId = bag[1];
                                fn.LastDeleteTick = DateTime.Parse(bag[0]).Ticks;
                            }
                        }
                        catch (System.Exception)
                        {
                        }
                        dr.Contents.Add(fn);
                    }

                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (System.Exception ex)
            {
            }
            return dr;
        }
        /// <summary>
        /// Merges in-place version data into a Dir listing. The listing is returned untouched if it
        /// failed, has no contents, or the caller is a desktop client. With x-glad-showdeleted '1',
        /// folders that Dir held back as last_delete-marked are added as deleted entries. The
        /// version folder under the listed path is then read, and each archive either raises the
        /// version count of a live name or stands for a deleted name.
        /// </summary>
        private DirResult AdjustDirResult(DirResult dr, string folder, StorageInfo StorageInfo, Amazon.S3.AmazonS3Client client, List<FileNode> DeletedFolders)
        {
            if (dr == null || !dr.Success || dr.Contents == null || (m_Client != null && m_Client.FromDesktopClient))
                return dr;

            Dictionary<string, FileNode> FileList = new Dictionary<string, FileNode>();

            // Only the exact value '1', compared case-insensitively, shows deleted items; any
            // other value or no header hides them.
            string showDeleted = GetHdr("x-glad-showdeleted");
            bool showdelete = false;
            if (!string.IsNullOrEmpty(showDeleted) && string.Compare(showDeleted, "1", true) == 0)
                showdelete = true;

            if (showdelete)
            {
                foreach (FileNode dd in DeletedFolders)
                {
                    // FileList starts empty here, so each deleted folder is added once, and later
                    // archives of the same name attach to it.
                    if (!FileList.ContainsKey(dd.Key))
                    {
                        dr.HasDeleted = true;
                        if (!showdelete)
                            continue;
                        dr.Contents.Add(dd);
                        FileList[dd.Key] = dd;

                        // LastOp 'd' marks the entry as deleted for the client; 'InplaceVer' tags
                        // folders restored through this mechanism.
                        dd.LastOp = 'd';
                        dd.Context = "InplaceVer";
                    }
                }
            }


            // Dir passes the resolved path without the slash it added for the prefix, so '/' goes
            // before the version folder; an empty path is the root.
            if (folder == "")
                folder = GladNodeStorage.VersionFolder + "/";
            else
                folder += "/" + GladNodeStorage.VersionFolder + "/";


            List<FileNode> SpaceFileResult = ListContentWithRealPath(folder, StorageInfo, true, client);

            // No archives means there is nothing to merge.
            if (SpaceFileResult.Count == 0)
                return dr;

            // Index of every entry already in the listing by key, including deleted folders added
            // above, for matching archives by base name.
            foreach (FileNode fn in dr.Contents)
            {
                if (!FileList.ContainsKey(fn.Key))
                    FileList[fn.Key] = fn;
            }
            foreach (FileNode DD in SpaceFileResult)
            {
                try
                {
                    // Bag[0] is the base name and Bag[2] the ticks. A name that does not split or
                    // parse throws, and the catch at the end of the loop skips that archive.
                    string[] Bag = DD.Key.Split(new char[] { GladNodeStorage.VersionDelim });
                    long ticks = long.Parse(Bag[2]);


                    // The archive node takes its base name as Key, so it can stand for a deleted
                    // file in the listing, while OrigKey keeps the real archive name.
                    DD.OrigKey = DD.Key;
                    DD.Key = Bag[0];
                    DD.Version = ticks;

                    if (!FileList.ContainsKey(Bag[0]))
                    {
                        // An archive of a name no longer present means something was deleted; the
                        // flag is set even when deleted items are hidden.
                        dr.HasDeleted = true;
                        if (!showdelete)
                            continue;

                        dr.Contents.Add(DD);
                        FileList[Bag[0]] = DD;

                        DD.LastOp = 'd';
                        if (DD.IsFolder)
                            DD.Context = "InplaceVer";
                    }
                    else
                    {
                        // For a live name, the count is raised per archive, and a count of 1 is
                        // bumped to 2: starting from 0, one archive gives 2 and two archives give
                        // 3.
                        FileNode node = FileList[Bag[0]];
                        node.VersionCount++;
                        if (node.VersionCount == 1)
                            node.VersionCount = 2;

                        // For an entry already shown as deleted, an archive with higher ticks
                        // replaces its version, size, times, tags and OrigKey, so the entry ends
                        // up describing the newest archive.
                        if (node.LastOp == 'd')
                        {
                            if (DD.Version > node.Version)
                            {
                                node.Version = DD.Version;
                                node.OrigKey = DD.OrigKey;
                                node.Size = DD.Size;
                                node.LastModified = DD.LastModified;
                                node.EDTTag = DD.EDTTag;
                                node.ETag = DD.ETag;
                            }
                        }
                    }

                }
                catch (System.Exception)
                {
                }
            }

            return dr;
        }
        #endregion for inplace versining
        /// <summary>
        /// Resolves Folder as a folder and lists it with ListContentWithRealPath. On any exception
        /// it returns an empty list.
        /// </summary>
        private List<FileNode> ListContent(string Folder, StorageInfo StorageInfo, bool LoadMeta)
        {
            List<FileNode> FileList = new List<FileNode>();

            try
            {
                Amazon.S3.Model.ListObjectsResponse odr = null;

                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);

                try
                {
                    Folder = GetRealPath(Folder, StorageInfo, client,true);


                    return ListContentWithRealPath(Folder, StorageInfo, LoadMeta, client);
                }
                finally
                {
                    if (client != null) client.Dispose();
                }
            }
            catch (System.Exception ex)
            {
            }
            return FileList;
        }
        /// <summary>
        /// Lists one page of Folder, a resolved key, with delimiter '/'. Sub-prefixes become folder
        /// nodes and objects become file nodes named by their last segment. With LoadMeta, the
        /// folder's last_modified and last_delete rows are loaded once and matched by
        /// GladDBFileMeta.HashString of each object's name. Errors give an empty or partial list
        /// unless ThrowOnError is set, in which case they propagate.
        /// </summary>
        private List<FileNode> ListContentWithRealPath(string Folder, StorageInfo StorageInfo, bool LoadMeta, Amazon.S3.AmazonS3Client client, bool ThrowOnError = false)
        {
            List<FileNode> FileList = new List<FileNode>();

            Dictionary<string, string> FileMetaList = null, FileMetaListForDeleted = null;
            try
            {
                Amazon.S3.Model.ListObjectsResponse odr = null;
                Amazon.S3.Model.ListObjectsRequest request = new Amazon.S3.Model.ListObjectsRequest();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";


                if (LoadMeta)
                {
                    // Metadata is loaded with the folder as given, before the trailing slash for
                    // the prefix is added.
                    FileMetaList = GladDBFileMeta.GetFolderMetas(DB_BUCKET_DOMAIN, StorageInfo.bucket, Folder, "last_modified");
                    FileMetaListForDeleted = GladDBFileMeta.GetFolderMetas(DB_BUCKET_DOMAIN, StorageInfo.bucket, Folder, "last_delete");
                }
               
                // The prefix needs a trailing '/' so that 'a/b' lists the contents of that folder
                // and not the siblings starting with 'a/b'.
                if (!string.IsNullOrEmpty(Folder) && !Folder.EndsWith("/"))
                {
                    Folder += "/";
                }

                string s = Folder;

          
                request.Prefix = s;

                DateTime t = DateTime.Now;

                try
                {
                    odr = client.ListObjects(request);
                }
                catch (System.Exception ex)
                {
                    if (ThrowOnError)
                        throw;
                    return FileList;
                }

            

                foreach (string dd in odr.CommonPrefixes)
                {
                    FileNode m_FileNode = new FileNode(dd);
                    if (string.IsNullOrEmpty(m_FileNode.Key))
                        continue;


                    // The version folder is hidden from listings unless
                    // ClusterSettings.mIncludeVers is set.
                    if (!ClusterSettings.mIncludeVers && string.Compare(m_FileNode.Key, GladNodeStorage.VersionFolder) == 0)
                        continue;
                    FileList.Add(m_FileNode);
             
                }

                foreach (Amazon.S3.Model.S3Object entry in odr.S3Objects)
                {
                    FileNode m_FileNode = new FileNode();
                    var key = entry.Key;
                    // Objects are named by the text after the last '/', so 'a/b/doc.txt' becomes
                    // 'doc.txt'.
                    var lastSegmentIndex = key.LastIndexOf("/");
                    if (lastSegmentIndex >= 0)
                    {
                        key = key.Substring(lastSegmentIndex + 1);
                    }

                    // The folder's own marker 'a/b/' has an empty last segment and zero size, so
                    // it is skipped.
                    if (key.Length == 0 && entry.Size == 0)
                        continue;
                    m_FileNode.ETag = entry.ETag;
                    m_FileNode.Key = key;
                    
                    m_FileNode.LastModified = entry.LastModified.ToUniversalTime().ToString("u");
                    m_FileNode.Size = entry.Size;
                    // A non-empty object whose key ends with '/' is still marked as a folder.
                    m_FileNode.IsFolder = entry.Key.EndsWith("/");
                    // Version and LastUpload start at the storage time in local-clock ticks; the
                    // last_modified override below changes only LastModified.
                    m_FileNode.Version = DateTime.Parse(m_FileNode.LastModified).Ticks;
                    m_FileNode.LastUpload = m_FileNode.LastModified;

                    try
                    {
                        if (FileMetaList != null)
                        {
                            // Folder metadata maps are keyed by the hash of the entry name, not by
                            // the full key.
                            string hash = GladDBFileMeta.HashString(key);
                            if (FileMetaList.ContainsKey(hash))
                            {
                                string v = FileMetaList[hash];
                                if (!string.IsNullOrEmpty(v))
                                    m_FileNode.LastModified = v;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                    }

                    try
                    {
                        if (FileMetaListForDeleted != null)
                        {
                            string hash = GladDBFileMeta.HashString(key);
                            if (FileMetaListForDeleted.ContainsKey(hash))
                            {
                                string v = FileMetaListForDeleted[hash];
                                if (!string.IsNullOrEmpty(v))
                                {
                                    // 'UTC time|user id' is split into the user id and the
                                    // deletion time in ticks; a malformed value is skipped by the
                                    // catch.
                                    string[] bag = v.Split(new char[] { '|' });
                                    m_FileNode.LastDeleteUserId = bag[1];
                                    m_FileNode.LastDeleteTick = DateTime.Parse(bag[0]).Ticks;
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                    }

                    FileList.Add(m_FileNode);
                }
            }
            catch (System.Exception ex)
            {
                if (ThrowOnError)
                    throw;
            }
            return FileList;
        }
        #region For folder purge
        /// <summary>
        /// Permanently removes what in-place versioning kept for a folder; RmDir calls it when
        /// x-glad-purge is '1'. First, each listed entry with a last_delete mark is deleted
        /// recursively as a folder prefix and its mark is removed; unmarked entries are remembered
        /// as live. Then every archive in the version folder whose base name is not live is
        /// deleted, folders recursively and files with their metadata. A failed archive delete
        /// returns that failure right away.
        /// </summary>
        private Result PurgeFolderDeleted(string folder, StorageInfo StorageInfo)
        {
            Result result = new Result();
            Dictionary<string, FileNode> FileList = new Dictionary<string, FileNode>();
            Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
            try
            {
                string RealPath = GetRealPath(folder, StorageInfo, client, true);
                // ThrowOnError is true, so a failed listing of the folder aborts the purge with an
                // exception instead of purging from an empty list.
                List<FileNode> SpaceFileResult = ListContentWithRealPath(RealPath, StorageInfo, false, client, true);

                Dictionary<string, string> FileMetaListForDeleted = GladDBFileMeta.GetFolderMetas(DB_BUCKET_DOMAIN, StorageInfo.bucket, RealPath, "last_delete");


                foreach (FileNode fn in SpaceFileResult)
                {
                    string hash = GladDBFileMeta.HashString(fn.Key);
                    // No last_delete row for the entry's name hash means the entry is live, and
                    // its archives must survive the second pass.
                    if (FileMetaListForDeleted == null || !FileMetaListForDeleted.ContainsKey(hash))
                    { 
                        FileList[fn.Key] = fn;
                        continue;
                    }

                    // The mark's key is RealPath + '/' + name, the key RmDir wrote when it marked
                    // the folder as deleted.
                    result = RecurDelFolder(RealPath + "/" + fn.Key+"/", client, StorageInfo.bucket, false);
                    if (result != null && result.Success)
                        GladDBFileMeta.DeleteFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, RealPath + "/" + fn.Key, "last_delete");

                }

                // RealPath now becomes the version folder prefix, ending in '/', so archive names
                // can be appended directly.
                if (RealPath == "")
                    RealPath = GladNodeStorage.VersionFolder+"/";
                else
                    RealPath += "/" + GladNodeStorage.VersionFolder+"/";

                List<FileNode> ArchiveFileResult = ListContentWithRealPath(RealPath, StorageInfo, false, client);
                if (ArchiveFileResult.Count == 0)
                {
                    result.Success = true;
                    return result;
                }
               
                foreach (FileNode DD in ArchiveFileResult)
                {
                    try
                    {
                        string[] Bag = DD.Key.Split(new char[] { GladNodeStorage.VersionDelim });

                        // Archives of names that are still live are kept; only versions of deleted
                        // names are purged.
                        if (FileList.ContainsKey(Bag[0])) continue;

                        if (DD.IsFolder)
                            result = RecurDelFolder(RealPath + DD.Key, client, StorageInfo.bucket, false);
                        else
                        {
                            try
                            {
                                Amazon.S3.Model.DeleteObjectRequest deleteRequest = new Amazon.S3.Model.DeleteObjectRequest();
                                deleteRequest.BucketName = StorageInfo.bucket;
                                // Backslashes become '/' before the delete, matching the key form
                                // DeleteFile uses.
                                string ss = (RealPath +DD.Key);
                                ss = ss.Replace("\\", "/"); deleteRequest.Key = ss;
                                Amazon.S3.Model.DeleteObjectResponse deleteObjectResponse = client.DeleteObject(deleteRequest);
                                GladDBFileMeta.DeleteFileAllMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, ss);
                                result.Success = true;
                            }
                            catch (System.Exception ex)
                            {
                                result.Success = false;
                                result.Reason = ex.Message;
                            }
                        }

                        // The first failed archive delete ends the purge and returns its result;
                        // the client is still disposed by the finally below.
                        if (result == null || !result.Success)
                            return result;

                    }
                    catch (System.Exception)
                    {
                    }
                }
            }
            finally
            {
                if (client != null) client.Dispose();
            }

            result.Success = true;
            return result;
        }
        /// <summary>
        /// Undeletes a folder; RmDir calls it when x-glad-showdeleted is '1'. If the folder still
        /// exists (marker or contents) and carries a last_delete mark, removing that mark is the
        /// whole restore. Otherwise the newest folder archive '&lt;name&gt;@@&lt;ticks&gt;' in the
        /// parent's version folder is chosen by ticks, its tree is copied back under the folder
        /// path, and the archive is deleted afterwards. Exceptions are swallowed and give an
        /// unsuccessful result.
        /// </summary>
        private Result RestoreFolder(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();
            string RealFilename, Folder;
            FileNode LatestVersion = null;

            
            try
            {
                GladTrace.WriteLine("[googlestor][restore]" + path);
                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    
                    path = GetRealPath(path, StorageInfo, client, true);
                  
                    // TestFolder true lets a folder that exists only through its contents count as
                    // existing.
                    BasicFileInfo bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, true);
                    if (bfi != null && bfi.Success && bfi.FileExist)
                    {
                        string s = GladDBFileMeta.GetFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, path, "last_delete");
                        if (!string.IsNullOrEmpty(s))
                        {
                            GladTrace.WriteLine("[googlestor][restore]" + path + ", restore deleted folder itself");
                            // The objects never left, so clearing the mark makes the folder
                            // visible again in Dir.
                            result.Success = GladDBFileMeta.DeleteFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, path, "last_delete");
                            return result;
                        
                        }
                    }

                    int Index = path.LastIndexOf('/');
                    if (Index == -1)
                    {
                        Folder = "";
                        RealFilename = path;
                    }
                    else
                    {
                        Folder = path.Substring(0, Index + 1);

                        RealFilename = path.Substring(Index + 1);
                    }

                    if (Folder == "")
                        Folder = GladNodeStorage.VersionFolder + "/";
                    else
                        Folder += GladNodeStorage.VersionFolder + "/";

                    List<FileNode> SpaceFileResult = ListContentWithRealPath(Folder, StorageInfo, false, client);

                    foreach (FileNode fn in SpaceFileResult)
                    {
                        // Only folder entries count here, unlike RestoreFile, which skips folders.
                        if (!fn.IsFolder) continue;
                        string[] Bag = fn.Key.Split(new char[] { GladNodeStorage.VersionDelim });
                        if (Bag.Length != 3) continue;
                        if (string.Compare(Bag[0], RealFilename) != 0) continue;
                        fn.Version = long.Parse(Bag[2]);
                        if (LatestVersion == null || fn.Version > LatestVersion.Version)
                            LatestVersion = fn;
                    }


                    if (LatestVersion == null)
                    {
                        result.Reason = FAILED_REASON.NOT_FOUND.ToString();
                        return result;
                    }

                    GladTrace.WriteLine("[googlestor][restore]" + path + ", start to restore");
                    // Both paths end with '/' as RecureCopyFolder needs, and DeleteSrc true
                    // removes the archive tree once every copy has succeeded.
                    return this.RecureCopyFolder(client, StorageInfo, Folder + LatestVersion.Key + "/", path + "/", DateTime.Now, false, true);
                }
                finally
                {
                    if (client != null)
                        client.Dispose();

                }
            }
            catch (System.Exception ex)
            {
            }
            return result;
        }
        /// <summary>
        /// Deletes every object under the prefix Key. It pages through the listing with markers and
        /// queues a GoogleStorDeleteWorkitem per key in an AsynTaskPoolEx, whose WaitForResult
        /// gives the outcome. A prefix with no objects counts as success without any delete. With
        /// FilesOnly, the '/' delimiter limits it to objects directly under Key; the callers here
        /// pass false.
        /// </summary>
        private Result RecurDelFolder(string Key, Amazon.S3.AmazonS3Client client, string Bucket, bool FilesOnly)
        {
            AsynTaskPoolEx Pool = null;
            Result result = new Result();

            string Marker = null;
          
            try
            {

                do
                {
                    Amazon.S3.Model.ListObjectsRequest listRequest = new Amazon.S3.Model.ListObjectsRequest();
                    listRequest.BucketName = Bucket;
                    if (FilesOnly)
                        listRequest.Delimiter = "/";
                    listRequest.Prefix = Key;
                    if (!string.IsNullOrEmpty(Marker))
                        listRequest.Marker = Marker;

                    Amazon.S3.Model.ListObjectsResponse odr = client.ListObjects(listRequest);
                    // S3 returns NextMarker only for delimited listings, so for a truncated page
                    // without one, the last key on the page continues the listing; no marker ends
                    // the loop.
                    Marker = odr.NextMarker;
                    if (string.IsNullOrEmpty(Marker) && odr.IsTruncated && odr.S3Objects.Count > 0)
                        Marker = odr.S3Objects[odr.S3Objects.Count - 1].Key;
                    foreach (Amazon.S3.Model.S3Object S3Object in odr.S3Objects)
                    {                       
                        if (Pool == null)
                            Pool = new AsynTaskPoolEx();

                        // The pool is created lazily, so an empty prefix never creates one.
                        Pool.AddTaskItem(new GoogleStorDeleteWorkitem(client, Bucket, S3Object.Key));                       
                     }

                    if (string.IsNullOrEmpty(Marker))
                        break;
 

                } while (!string.IsNullOrEmpty(Marker));

                if (Pool != null)
                     result = Pool.WaitForResult();
                else result.Success = true;
            }
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Copies every object under OldPath to the same relative key under NewPath through
        /// GoogleStorCopyWorkItem tasks. When DeleteSrc is set, a delete of each source is queued
        /// in a second pool that runs only after all copies succeed. Both paths must end with '/',
        /// because keys are rebuilt by cutting off OldPath's length. With OldPath 'a/x/' and
        /// NewPath 'a/y/', 'a/x/sub/f.txt' becomes 'a/y/sub/f.txt'.
        /// </summary>
        private Result RecureCopyFolder(Amazon.S3.AmazonS3Client client, StorageInfo StorageInfo, string OldPath, string NewPath, DateTime StartTime, bool FileOnly, bool DeleteSrc)
        {
            Result result = new Result();
            AsynTaskPoolEx Pool = new AsynTaskPoolEx();
            string Marker = null; int OldPathLen = OldPath.Length;

            AsynTaskPool Pool2 = new AsynTaskPool();
            
            try
            {
                do
                {
                    Amazon.S3.Model.ListObjectsRequest listRequest = new Amazon.S3.Model.ListObjectsRequest();
                    listRequest.BucketName = StorageInfo.bucket;
                    listRequest.Prefix = OldPath;
                    if (FileOnly)
                        listRequest.Delimiter = "/";
                    if (!string.IsNullOrEmpty(Marker))
                        listRequest.Marker = Marker;

                    Amazon.S3.Model.ListObjectsResponse odr = client.ListObjects(listRequest);
                    Marker = odr.NextMarker;
                    // Same marker rule as RecurDelFolder: without a delimiter, a truncated page
                    // continues from its last key.
                    if (string.IsNullOrEmpty(Marker) && odr.IsTruncated && odr.S3Objects.Count > 0)
                        Marker = odr.S3Objects[odr.S3Objects.Count - 1].Key;
                    // Folder metadata is copied, and moved when DeleteSrc is set, by one
                    // CopyFolderMetas call per listing page.
                    GladDBFileMeta.CopyFolderMetas(DB_BUCKET_DOMAIN, StorageInfo.bucket, OldPath, NewPath, DeleteSrc);
                  
                    foreach (Amazon.S3.Model.S3Object S3Object in odr.S3Objects)
                    {
                        string SubPath = NewPath + S3Object.Key.Substring(OldPathLen);

                        GoogleStorCopyWorkItem workItem = new GoogleStorCopyWorkItem(StorageInfo, S3Object.Key, SubPath, client);
                        Pool.AddTaskItem(workItem);
                        if (DeleteSrc)
                            Pool2.AddTaskItem(new GoogleStorDeleteWorkitem(client, StorageInfo.bucket, S3Object.Key));

                    }



                } while (!string.IsNullOrEmpty(Marker));

                // All copies finish before any source is deleted, so a failed copy leaves the
                // source tree intact.
                result = Pool.WaitForResult();

                if (result != null && result.Success && DeleteSrc)
                {
                    result = Pool2.StartExecute();
                }
            }
            catch (System.Exception ex)
            {
                GladTrace.WriteLine("[googlestor]recur copy folder failed:" + OldPath + "===>" + NewPath + "," + ex.ToString());
                result.Reason = ex.Message;
            }

            return result;
        }
        #endregion For folder purge
        #region passincome lock, not support yet
        /// <summary>
        /// Locking is not offered by this back-end; all four lock calls return a failure with
        /// reason NOT_SUPPORT.
        /// </summary>
        public Result LockFile(string path)
        {
            Result result = new Result();
            result.Reason = FAILED_REASON.NOT_SUPPORT.ToString();
            return result;
        }
        public Result UnlockFile(string lockid)
        {
            Result result = new Result();
            result.Reason = FAILED_REASON.NOT_SUPPORT.ToString();
            return result;
        }
        public Result RefreshFileLock(string lockid)
        {
            Result result = new Result();
            result.Reason = FAILED_REASON.NOT_SUPPORT.ToString();
            return result;
        }
        public Result RenameFileWithLockId(string user, string pwd, string path, string lockid, string newname)
        {
            Result result = new Result();

            result.Reason = FAILED_REASON.NOT_SUPPORT.ToString();
            return result;
        }
        #endregion
        /// <summary>
        /// Records who last updated a file as a last_updater entry 'UTC now|Id' on the resolved
        /// file key. GetVersionList later reads it as the version time and LastUpdaterGuid. Success
        /// is set once the write returns, whatever it returns.
        /// </summary>
        public Result SetLastUpdaterId(string path, string Id) 
        {
            Result result = new Result();
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Reason = FAILED_REASON.STORAGEINFO_MISSING.ToString("f");
                return result;
            }

            try
            {
                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    string RealPath = GetRealPath(path, StorageInfo, client,false);

                    GladDBFileMeta.AddOrUpdateFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, RealPath,
                                                       DateTime.Now.ToUniversalTime().ToString("u") + "|" + Id,
                                                       "last_updater");
                    result.Success = true;
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }

            }
            catch (Amazon.S3.AmazonS3Exception s3Error)
            {
                result.Reason = s3Error.Message;
            }

            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }
        /// <summary>
        /// Rolls every file directly in a folder back to its state at RestoreTime, on in-place
        /// versioned storage. It lists the folder with metadata, merges archives into the list with
        /// InternalAdjustDirResult, joins sub-folder names into result.Context with '|', and calls
        /// RestorePreviousFile for each file. Files whose name contains the x-glad-filter text are
        /// not restored; they are archived and removed after the loop. The first file that fails
        /// stops the run.
        /// </summary>
        public Result RestoreFolder(string path, string RestoreTime, bool Recursive) 
        {

            Result result = new Result();
            System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]:"+path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.STORAGEINFO_MISSING.ToString("f");
                return result;
            }
            path = GetRequestObjectPath(path);
            try
            {
                // The time is normalized to UTC 'u' text and parsed back, so restoreTicks use the
                // same local-clock tick scale as archive names and listed versions.
                string restoreTime = DateTime.Parse(RestoreTime).ToUniversalTime().ToString("u");
                long restoreTicks = DateTime.Parse(restoreTime).Ticks;
                System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]:" + path + "," + restoreTime + "," + restoreTicks);

                int purgeItem = 0;
                result.Context = "";
                List<FileNode> Contents = ListContent(path, StorageInfo, true);

                if (Contents == null)
                {
                    System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder], bad dir result:" + path + "," + restoreTime + "," + restoreTicks);
                    result.Reason = FAILED_REASON.S3_BAD_DIR_RESULT.ToString();
                    return result;
                }

                // Adds archives of deleted files to Contents and fills each entry's VerList,
                // newest first, which RestorePreviousDeletedFile relies on.
                InternalAdjustDirResult(Contents, path, StorageInfo);
                string dirfilter = GetHdr("x-glad-filter");
                List<string> ItemForPurge = new List<string>();

                foreach (FileNode fn in Contents)
                {
                  
                    if (fn.IsFolder)
                    {
                        // Sub-folders are not restored here; their names go back to the caller,
                        // for example 'sub1|sub2'.
                        if(!string.IsNullOrEmpty(result.Context)) result.Context +="|";
                        result.Context +=fn.Key;
                        continue;
                    }

                    // OrigKey is the archive name for entries added as deleted, and the plain name
                    // for live files.
                    if (string.IsNullOrEmpty(fn.OrigKey))
                        fn.OrigKey = fn.Key;

                    // Filtered entries are queued for purge instead of restored; filter 'tmp'
                    // queues every file whose name contains 'tmp'.
                    if (!string.IsNullOrEmpty(dirfilter) && fn.Key.Contains(dirfilter))
                    {
                        System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]add purge item:"+path+","+fn.Key);
                        ItemForPurge.Add(fn.OrigKey);
                        continue;
                    }

                    Result d1 = RestorePreviousFile(path, fn, restoreTicks, StorageInfo);

                    // The failing file's name is prefixed to the reason, and files already
                    // restored stay restored.
                    if (!d1.Success)
                    {
                        result.Reason = fn.Key + "," + d1.Reason;
                        return result;
                    }

                    // Every processed file is counted, including those RestorePreviousFile left
                    // unchanged; the count is returned in Context1.
                    purgeItem++;

                }

                // Purge failures are only traced and never fail the restore.
                foreach (string item in ItemForPurge)
                {
                    Result pr;
                    if (string.IsNullOrEmpty(path))
                        pr = BackupFileForDelete(item, StorageInfo, false);
                    else pr = BackupFileForDelete(path+"/"+item, StorageInfo, false);

                    if (pr == null)
                    {
                        System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]purge item failed:"+path+","+item);
                        continue;
                    }

                    if (!pr.Success)
                    {
                        System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]purge item failed:" + path + "," + item+","+pr.Reason);
                        continue;
                    }
                    System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]purge item:" + path + "," + item);
                }
                result.Context1 = "" + purgeItem;
                result.Success = true;
                return result;
            }
            catch (System.Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }
        /// <summary>
        /// Like BackupFile, but the archive step moves instead of copies, so the live file is gone
        /// afterwards.
        /// </summary>
        private Result BackupFileForDelete(string path, StorageInfo StorageInfo, bool AddDeleteMark)
        {
            Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
            try
            {
                string RealPath = GetRealPath(path, StorageInfo, client, false);

                return BackupFileWithRealPathForDelete(RealPath, StorageInfo, AddDeleteMark, client, null);
            }
            finally
            {
                if (client != null) client.Dispose();
            }
        }

        /// <summary>
        /// Moves a file into the version folder as '&lt;name&gt;@@&lt;ticks&gt;' and deletes the
        /// original. A failed lookup and a missing file both count as success, so an absent file is
        /// simply skipped.
        /// </summary>
        private Result BackupFileWithRealPathForDelete(string path, StorageInfo StorageInfo, bool AddDeleteMark, Amazon.S3.AmazonS3Client client, BasicFileInfo bfi)
        {
            System.Diagnostics.Trace.WriteLine("[s3v4][BackupFileWithRealPathForDelete]"+path);

            if (bfi == null)
            {
                bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, false);
                if (bfi == null || !bfi.Success)
                {
                    System.Diagnostics.Trace.WriteLine("[s3v4][BackupFileWithRealPathForDelete] failed to find" + path);

                    Result result1 = new Result();
                    result1.Success = true;
                    return result1;
                }
                if (!bfi.FileExist)
                {
                    System.Diagnostics.Trace.WriteLine("[s3v4][BackupFileWithRealPathForDelete]not found" + path);
                    Result result2 = new Result();
                    result2.Success = true;
                    return result2;
                }
            }

            string destpath; int firstslash = path.LastIndexOf('/');
            if (firstslash == -1)
            {
                destpath = GladNodeStorage.VersionFolder + "/" + path;
            }
            else
            {
                destpath = path.Substring(0, firstslash) + "/" + GladNodeStorage.VersionFolder + "/" + path.Substring(firstslash + 1);
            }
            // The ticks come from the storage upload time returned by the lookup above.
            destpath = destpath + "@@" + DateTime.Parse(bfi.LastUpload).Ticks.ToString();

            System.Diagnostics.Trace.WriteLine("[s3v4][BackupFileWithRealPathForDelete]" + path + "," + destpath);

            // copyonly false removes the live object and its metadata once the archive copy is in
            // place.
            return InternalMoveFileExWithRealPath(path, destpath, false, AddDeleteMark, StorageInfo, client);
        }
        /// <summary>
        /// Copies an object and its metadata rows within the bucket. Paths go only through the
        /// static GetRealPath, so no case resolution happens here and callers must pass keys in
        /// their stored spelling.
        /// </summary>
        public Result InternalCopyFile(string File, string newname, StorageInfo StorageInfo)
        {
            Result result = new Result();
            try
            {

                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    File = GetRealPath(File, StorageInfo);
                    newname = GetRealPath(newname, StorageInfo);
                    CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);
                    GladDBFileMeta.CopyFileMetas(DB_BUCKET_DOMAIN, StorageInfo.bucket, File, newname);

                    result.Success = true;
                }
                finally
                {
                    if (client != null) client.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Deletes one object and its metadata, without versioning or trash. The key is the static
        /// GetRealPath result with leading and trailing '/' trimmed. An empty key, the storage
        /// root, is treated as done without any request. Success needs a non-null delete response,
        /// but the metadata is removed either way.
        /// </summary>
        public Result InternalDeleteFile(string File, StorageInfo StorageInfo)
        {
            Result result = new Result();
            try
            {
                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);

                try
                {
                    Amazon.S3.Model.DeleteObjectRequest deleteRequest = new Amazon.S3.Model.DeleteObjectRequest();
                    deleteRequest.BucketName = StorageInfo.bucket;
                    deleteRequest.Key = GetRealPath(File, StorageInfo).Trim(new char[] { '/' });
                    System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete[1]:{0},{1}", File, deleteRequest.Key));
                    if (String.IsNullOrEmpty(deleteRequest.Key))
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete[1]:{0},{1}, root", File, deleteRequest.Key));
                        result.Success = true;
                        return result;
                    }

                    Amazon.S3.Model.DeleteObjectResponse deleteObjectResponse = client.DeleteObject(deleteRequest);
                    if (deleteObjectResponse != null)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete:{0},{1}, result:{2},{3}", File, deleteRequest.Key, deleteObjectResponse.DeleteMarker, deleteObjectResponse.HttpStatusCode));
                        result.Success = true;
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete:{0},{1}, result:null", File, deleteRequest.Key));
                    }
                    GladDBFileMeta.DeleteFileAllMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, deleteRequest.Key);
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }

            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete:{0},{1}", File, ex.ToString()));
                result.Reason = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Archives a file under '&lt;VersionFolder&gt;/&lt;name&gt;@@&lt;ticks&gt;', taking the
        /// ticks from the given LastUpload instead of a lookup, then deletes the live file. The
        /// copy must succeed before the delete is tried, so a failed copy leaves the file where it
        /// was.
        /// </summary>
        public Result InternalBackupFileForDeleteWithTag(string path, StorageInfo StorageInfo, string LastUpload, string UserId)
        {
            string destpath; int firstslash = path.LastIndexOf('/');
            if (firstslash == -1)
            {
                destpath = GladNodeStorage.VersionFolder + "/" + path;
            }
            else
            {
                destpath = path.Substring(0, firstslash) + "/" + GladNodeStorage.VersionFolder + "/" + path.Substring(firstslash + 1);
            }
            destpath = destpath + "@@" + DateTime.Parse(LastUpload).Ticks.ToString();
            System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete:{0},{1}", path, destpath));
            Result result = InternalCopyFile(path, destpath, StorageInfo);
            if (!result.Success)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete:{0},{1}, failed to copy:{2}", path, destpath,result.Reason));
                return result;
            }
            result = InternalDeleteFile(path, StorageInfo);
            return result;
        }

        /// <summary>
        /// Copies back the version that was current at time rver. VerList is ordered newest first,
        /// so the first entry older than rver is that version. It is restored only if it had not
        /// been deleted by then (LastDeleteTick 0 or after rver), and the scan stops at it either
        /// way. For rver 500 and versions 900, 400 and 100, version 400 is copied unless its delete
        /// tick is 500 or less.
        /// </summary>
        private Result RestorePreviousDeletedFile(string Folder, FileNode fn, long rver, StorageInfo StorageInfo)
        {
            Result result = new Result();
            // No archived versions means nothing to restore, which counts as success.
            if (fn.VerList == null || fn.VerList.Count == 0)
            {
                result.Success = true;
                return result;
            }

            for (int i = 0; i < fn.VerList.Count; i++)
            {
                System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]RestorePreviousDeletedFile:"+Folder+"/"+GladNodeStorage.VersionFolder+"/"+fn.VerList[i].OrigKey+","+Folder+"/"+fn.Key+","+rver+","+fn.VerList[i].Version+","+fn.VerList[i].LastDeleteTick);
                if (fn.VerList[i].Version < rver)
                {
                    System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]RestorePreviousDeletedFile, match-1:" + Folder + "/" + GladNodeStorage.VersionFolder + "/" + fn.VerList[i].OrigKey + "," + Folder + "/" + fn.Key + "," + rver + "," + fn.VerList[i].Version + "," + fn.VerList[i].LastDeleteTick);
                    if (fn.VerList[i].LastDeleteTick == 0 || fn.VerList[i].LastDeleteTick > rver)
                    {
                        System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]RestorePreviousDeletedFile, match-2:" + Folder + "/" + GladNodeStorage.VersionFolder + "/" + fn.VerList[i].OrigKey + "," + Folder + "/" + fn.Key + "," + rver + "," + fn.VerList[i].Version + "," + fn.VerList[i].LastDeleteTick);
                    
                        // An empty Folder is the storage root, so no separator is added.
                        string prefix = string.IsNullOrEmpty(Folder) ? "" : Folder + "/";
                        // The source is the archive addressed by its OrigKey in the folder's
                        // version folder; the target is the live name, overwritten by the copy.
                        result = InternalCopyFile(prefix + GladNodeStorage.VersionFolder + "/" + fn.VerList[i].OrigKey, prefix + fn.Key, StorageInfo);
                        if (!result.Success)
                        {
                            System.Diagnostics.Trace.WriteLine("[s3v4][RestorePreviousDeletedFile], not success:" + Folder + "/" + GladNodeStorage.VersionFolder + "/" + fn.VerList[i].OrigKey + "," + Folder + "/" + fn.Key+","+result.Reason);

                            return result;
                        }
                    }
                    // Reached also when the version existed but was already deleted at rver; the
                    // file then stays absent.
                    result.Success = true;
                    return result;
                }


            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Decides the action for each file. Entries marked deleted (LastOp 'd') go straight to
        /// RestorePreviousDeletedFile. A live file newer than rver is first archived and removed,
        /// and then its older version is copied back. A live file at or before rver is left as it
        /// is.
        /// </summary>
        private Result RestorePreviousFile(string Folder, FileNode fn, long rver, StorageInfo StorageInfo)
        {
            Result result = new Result();
            string hdr_useriid = GetHdr("x-glad-userid");

            if (fn.LastOp == 'd')
                return RestorePreviousDeletedFile(Folder, fn, rver, StorageInfo);

            // A missing Version is filled from LastModifiedTime through the same 'u' round trip,
            // so it matches the local-clock tick scale of rver.
            if (fn.Version == 0)
            {
                string s = fn.LastModifiedTime.ToUniversalTime().ToString("u");
                fn.Version = DateTime.Parse(s).Ticks;

            }

            System.Diagnostics.Trace.WriteLine("[s3v4][RestorePrevious]:" + fn.Key + "," + fn.Version + "," + rver);
            // Newer than the restore point, for example version 800 against rver 500, so the file
            // must be rolled back.
            if (fn.Version > rver)
            {
                // The older version is copied back only once the live file has been archived.
                Result backup = InternalBackupFileForDeleteWithTag((string.IsNullOrEmpty(Folder) ? "" : Folder + "/") + fn.Key, StorageInfo, fn.LastUpload, hdr_useriid);
                if (backup == null || !backup.Success)
                    return backup;
                // After the live copy is archived, the older version comes back from VerList; if
                // none is older than rver, the file stays removed.
                return RestorePreviousDeletedFile(Folder, fn, rver, StorageInfo);
            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Variant of AdjustDirResult used by the folder restore, and applied whatever the
        /// show-deleted header or client kind. It merges the folder's version folder into Contents
        /// in place. Archives of absent names become deleted entries (LastOp 'd'), and archives of
        /// live names raise VersionCount. Every entry with archives also gets a VerList sorted
        /// newest first by ticks.
        /// </summary>
        private void InternalAdjustDirResult(List<FileNode> Contents, string folder, StorageInfo StorageInfo)
        {
            if (folder == "")
                folder = GladNodeStorage.VersionFolder + "/";
            else
                folder += "/" + GladNodeStorage.VersionFolder + "/";

            // ListContent resolves the version folder's case itself, and LoadMeta true brings in
            // last_delete data, which fills LastDeleteTick on each archive.
            List<FileNode> SpaceFileResult = ListContent(folder, StorageInfo,true); 
            if (SpaceFileResult.Count == 0) 
                return;

            Dictionary<string, FileNode> FileList = new Dictionary<string, FileNode>();

            foreach (FileNode fn in Contents)
            {
                FileList[fn.Key] = fn;
            }


            foreach (FileNode DD in SpaceFileResult)
            {
                try
                {
                    // Archives whose names do not split into a base name and ticks throw here and
                    // are skipped by the catch.
                    string[] Bag = DD.Key.Split(new char[] { GladNodeStorage.VersionDelim });
                    long ticks = long.Parse(Bag[2]);
                    DD.OrigKey = DD.Key;
                    DD.Key = Bag[0];
                    DD.Version = ticks;


                    if (!FileList.ContainsKey(Bag[0]))
                    {
                        Contents.Add(DD);
                        FileList[Bag[0]] = DD;
                        DD.LastOp = 'd';
                        if (DD.IsFolder)
                            DD.Context = "InplaceVer";

                        // A deleted entry's list starts with itself, since it stands for its own
                        // archive.
                        DD.VerList = new List<FileNode>();
                        DD.VerList.Add(DD);
                    }
                    else
                    {
                        FileNode node = FileList[Bag[0]];
                        node.VersionCount++;
                        if (node.VersionCount == 1)
                            node.VersionCount = 2;
                        // For a deleted entry, a newer archive replaces the details shown, as in
                        // AdjustDirResult.
                        if (node.LastOp == 'd')
                        {
                            if (DD.Version > node.Version)
                            {
                                node.Version = DD.Version;
                                node.OrigKey = DD.OrigKey;
                                node.Size = DD.Size;
                                node.LastModified = DD.LastModified;
                                node.EDTTag = DD.EDTTag;
                                node.ETag = DD.ETag;
                            }
                        }

                        if (node.VerList == null)
                        {
                            node.VerList = new List<FileNode>();
                            node.VerList.Add(DD);                        
                        }
                        else
                        {
                            bool Inserted=false;
                           
                            // Insertion keeps VerList in descending Version order. Inserting 600
                            // into [900, 400] gives [900, 600, 400], and a value not above any
                            // entry goes to the end.
                            for (int i = 0; i < node.VerList.Count; i++)
                            {
                                if (DD.Version > node.VerList[i].Version)
                                {
                                    node.VerList.Insert(i, DD);
                                    Inserted = true;
                                    break;
                                }
                            }

                            if(!Inserted)
                                node.VerList.Add(DD);

                        }
                    }

                }
                catch (System.Exception)
                {
                }
            }
        }
        /// <summary>
        /// True when a metadata request for the exact key succeeds. Any error, including a missing
        /// key or a failed connection, reads as false.
        /// </summary>
        private static bool FileExists(Amazon.S3.AmazonS3Client client, StorageInfo StorageInfo, string Key)
        {
            try
            {
                Amazon.S3.Model.GetObjectMetadataRequest request = new Amazon.S3.Model.GetObjectMetadataRequest();
                request.BucketName = StorageInfo.bucket;
                request.Key = Key;

                Amazon.S3.Model.GetObjectMetadataResponse response = client.GetObjectMetadata(request);
                if (response != null) return true;
            }
            catch (Amazon.S3.AmazonS3Exception)
            {
              
            }
                catch (System.Exception)
            {
                
            }
            return false;
        }

        /// <summary>
        /// Folders are checked through their 'key/' marker, so a folder that exists only through
        /// its contents reads as absent here.
        /// </summary>
        private static bool ItemExists(Amazon.S3.AmazonS3Client client, StorageInfo StorageInfo, string Key, bool IsFolder)
        {
            if (IsFolder)
                return FileExists(client, StorageInfo, Key + "/");
            return FileExists(client, StorageInfo, Key);
        }
        /// <summary>
        /// Finds the stored spelling of a key whose letter case may differ from the request. The
        /// configured root folder and any key that exists as given come back unchanged. Otherwise
        /// the parent is normalized recursively as a folder, and the rebuilt key is tried. As a
        /// last step, the parent's listing is searched case-insensitively for the last segment
        /// among sub-folders (IsFolder) or objects. Example: 'Docs/Report.TXT' with stored
        /// 'docs/report.txt' first resolves the parent to 'docs', then matches 'report.txt' in the
        /// listing.
        /// </summary>
        private static string NormalizeKey(Amazon.S3.AmazonS3Client client, StorageInfo StorageInfo, string Key, bool IsFolder)
        {
            GladTrace.WriteLine("[googlestor]NormalizeKey:"+Key+","+StorageInfo.folder+","+IsFolder.ToString());
            if (!string.IsNullOrEmpty(StorageInfo.folder) && string.Compare(Key, StorageInfo.folder) == 0)
                return Key;


            if (ItemExists(client, StorageInfo, Key,IsFolder))
                return Key;


            string parent = "";
            string last = "";
            string newkey = "";
            int slash = Key.LastIndexOf('/');
            if (slash == -1)
            {
                last = Key;
                newkey = Key;
            }
            else
            {
                // Recursion climbs one segment per level, so a deep key can cost several existence
                // checks and a listing at each level.
                parent = NormalizeKey(client, StorageInfo, Key.Substring(0, slash), true);
                last = Key.Substring(slash + 1);
                newkey = parent + "/" + last;
            }


            // Retried only when the parent's spelling changed; otherwise the check above already
            // covered this key.
            if (string.Compare(newkey, Key) != 0)
            {
                if (ItemExists(client, StorageInfo, newkey, IsFolder))
                    return newkey;
            }



            try
            { 

                Amazon.S3.Model.ListObjectsResponse odr = null;
                Amazon.S3.Model.ListObjectsRequest request = new Amazon.S3.Model.ListObjectsRequest();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";
                
                string s;
                s = parent;
                if (!string.IsNullOrEmpty(s) && !s.EndsWith("/"))
                {
                    s += "/";
                }

                // The prefix is the corrected parent with a trailing '/'; an empty parent lists
                // the bucket root.
                request.Prefix = s;
                GladTrace.WriteLine("[googlestor]NormalizeKey,list obkects:" + Key + "," + StorageInfo.bucket + ",[" + s + "]");

                try
                {
                    odr = client.ListObjects(request);
                }
                catch (System.Exception ex)
                {
                    // A failed listing falls back to the rebuilt key, which keeps any correction
                    // made to the parent.
                    return newkey;
                }
                if (IsFolder)
                {
                    foreach (string dd in odr.CommonPrefixes)
                    {

                        FileNode m_FileNode = new FileNode(dd);


                        GladTrace.WriteLine("[googlestor]NormalizeKey:" + Key + "," + StorageInfo.folder + "," + IsFolder.ToString() + "," + m_FileNode.Key + "," + last);

                        // The case-insensitive compare finds the stored spelling; the first match
                        // in listing order wins.
                        if (string.Compare(m_FileNode.Key, last, true) == 0)
                        {
                            if (!string.IsNullOrEmpty(parent))
                                return parent + "/" + m_FileNode.Key;
                            return m_FileNode.Key;
                        }
                    }
                }
                else
                {
                    foreach (Amazon.S3.Model.S3Object entry in odr.S3Objects)
                    {
                        var key = entry.Key;
                        var lastSegmentIndex = key.LastIndexOf("/");
                        if (lastSegmentIndex >= 0)
                        {
                            key = key.Substring(lastSegmentIndex + 1);
                        }

                        if (key.Length == 0 && entry.Size == 0)
                            continue;


                        GladTrace.WriteLine("[googlestor]NormalizeKey:" + Key + "," + StorageInfo.folder + "," + IsFolder.ToString() + "," + key + "," + last);

                        if (string.Compare(key, last, true) == 0)
                        {
                            if (!string.IsNullOrEmpty(parent))
                                return parent + "/" + key;
                            return key;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
            }
            // No match in the listing, so the key returned has a corrected parent and the last
            // segment as requested.
            return newkey;
        }
        /// <summary>
        /// The same search for a key that may name either a file or a folder. Existence is checked
        /// both ways, and in the listing sub-folders are searched before objects, so a folder wins
        /// over a file of the same name in another case.
        /// </summary>
        private static string NormalizeKey(Amazon.S3.AmazonS3Client client, StorageInfo StorageInfo, string Key)
        {
            GladTrace.WriteLine("[googlestor]NormalizeKey:" + Key + "," + StorageInfo.folder );
            if (!string.IsNullOrEmpty(StorageInfo.folder) && string.Compare(Key, StorageInfo.folder) == 0)
                return Key;


            if (ItemExists(client, StorageInfo, Key,false) || ItemExists(client, StorageInfo, Key,true))
                return Key;


            string parent = "";
            string last = "";
            string newkey = "";
            int slash = Key.LastIndexOf('/');
            if (slash == -1)
            {
                last = Key;
                newkey = Key;
            }
            else
            {
                parent = NormalizeKey(client, StorageInfo, Key.Substring(0, slash),true);
                last = Key.Substring(slash + 1);
                newkey = parent + "/" + last;
            }

            // A parent equal to this fixed string stops the search and returns the rebuilt key
            // without further requests.
            if (parent == "D8F45A62-81AA-49D8-AB63-7A0BA7CC682E")
                return newkey;
            if (string.Compare(newkey, Key) != 0)
            {
                if (ItemExists(client, StorageInfo, newkey, true) || ItemExists(client, StorageInfo, newkey, false))
                    return newkey;
            }


            
            try
            {

                Amazon.S3.Model.ListObjectsResponse odr = null;
                Amazon.S3.Model.ListObjectsRequest request = new Amazon.S3.Model.ListObjectsRequest();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";

                string s;
                s= parent;
                if (!string.IsNullOrEmpty(s) && !s.EndsWith("/"))
                {
                    s += "/";
                }
                request.Prefix = s;

                try
                {
                    odr = client.ListObjects(request);
                }
                catch (System.Exception ex)
                {
                    return newkey;
                }

                foreach (string dd in odr.CommonPrefixes)
                {

                    FileNode m_FileNode = new FileNode(dd);


                    if (string.Compare(m_FileNode.Key, last, true) == 0)
                    {
                        if(!string.IsNullOrEmpty(parent))
                            return parent+"/"+m_FileNode.Key;
                        return m_FileNode.Key;
                    }
                }

                foreach (Amazon.S3.Model.S3Object entry in odr.S3Objects)
                {
                    var key = entry.Key;
                    var lastSegmentIndex = key.LastIndexOf("/");
                    if (lastSegmentIndex >= 0)
                    {
                        key = key.Substring(lastSegmentIndex + 1);
                    }

                    if (key.Length == 0 && entry.Size == 0)
                        continue;


                    if (string.Compare(key, last, true) == 0)
                    {
                        if(!string.IsNullOrEmpty(parent))
                            return parent+"/"+key;
                        return key;
                    }
                }
            }
            catch (System.Exception ex)
            {
            }
            return newkey;
        }
        
        /// <summary>
        /// Maps a request path to a stored key and, when ResolveCasePath is on, corrects its case
        /// with NormalizeKey for a file or a folder, as IsFolder says. A trailing '/' is removed
        /// for the lookup and put back afterwards, so 'A/B/' resolves the folder 'A/B' and might
        /// return 'a/b/'.
        /// </summary>
        private string GetRealPath(string path, StorageInfo StorageInfo, Amazon.S3.AmazonS3Client client, bool IsFolder)
        {
            string newPath = GetRealPath(path, StorageInfo);

            // An empty key, the storage root, needs no resolution.
            if (string.IsNullOrEmpty(newPath))
                return newPath;
            if (!ResolveCasePath)
                return newPath;


            string ending = "";
            if (newPath.EndsWith("/"))
            {
                ending = "/";
                newPath = newPath.Substring(0, newPath.Length - 1);
            }

            return NormalizeKey(client, StorageInfo, newPath, IsFolder) + ending;
        }
        /// <summary>
        /// Same as the overload above, but the last segment may be a file or a folder, so
        /// NormalizeKey checks both.
        /// </summary>
        private string GetRealPath(string path, StorageInfo StorageInfo, Amazon.S3.AmazonS3Client client)
        {
            string newPath = GetRealPath(path, StorageInfo);
          
            if (string.IsNullOrEmpty(newPath))
                return newPath;
            if (!ResolveCasePath)
                return newPath;


            string ending="";
            if (newPath.EndsWith("/"))
            {
                ending = "/";
                newPath = newPath.Substring(0, newPath.Length - 1);
            }

            return NormalizeKey(client, StorageInfo, newPath) + ending;
        }
        /// <summary>
        /// Prefixes the configured root folder and replaces each '//' pair with '/', then passes
        /// the result through BiDirChar.Encode. With root 'r/' and path 'a', the text before
        /// encoding is 'r/a'. Without a root, the path is only encoded.
        /// </summary>
        private static string GetRealPath(string path, StorageInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.folder))
            {
                return BiDirChar.Encode(path);
            }
            path = info.folder + "/" + path;
            path = path.Replace("//", "/");
            return BiDirChar.Encode(path);
        }
        #region ICopyWorker members
        /// <summary>
        /// When the client sets RawDelete, DeleteFile, RmDir and MoveFile skip archiving and the
        /// trash bin and remove data directly. Without a client it is false.
        /// </summary>
        public bool RawDelete
        {
            get
            {
                if (m_Client != null)
                    return m_Client.RawDelete;
                return false;
            }
        }
        #endregion
        /// <summary>
        /// When null, GetHdr reads headers from HttpContext.Current and the RawDelete and
        /// ResolveCasePath switches take their defaults.
        /// </summary>
        VelteZo.WcfClientLibStorage m_Client = null;
        public GoogleStorWorker(VelteZo.WcfClientLibStorage client)
        {
            m_Client = client;
        }
        /// <summary>
        /// Reads an appSettings entry by name; a missing entry gives null.
        /// </summary>
        private string GetTallanorSetting(string name)
        {
            return System.Configuration.ConfigurationManager.AppSettings[name];
        }
        /// <summary>
        /// Header values from HttpContext are URL-decoded here; values from m_Client are returned
        /// as the client gives them.
        /// </summary>
        private string GetHdr(string name)
        {
            if (m_Client == null)
                return System.Web.HttpUtility.UrlDecode(System.Web.HttpContext.Current.Request.Headers[name]);
            return m_Client.GetHdr(name);
        }
        /// <summary>
        /// The x-glad-altpath header, when present, replaces the caller's path. In either case one
        /// leading '/' is removed, so '/a/b' becomes 'a/b'.
        /// </summary>
        private string GetRequestObjectPath(string DefaultPath)
        {          
          
            string newPath = GetHdr("x-glad-altpath");

            if (!string.IsNullOrEmpty(newPath))
            {
                if (newPath.StartsWith("/"))
                {
                    newPath = newPath.Substring(1);
                }
                return newPath;
            }

            if (DefaultPath != null && DefaultPath.StartsWith("/"))
            {
                DefaultPath = DefaultPath.Substring(1);
            }
            return DefaultPath;
        }
        /// <summary>
        /// Builds StorageInfo from the XML descriptor in the x-glad-storeconfig header. A missing
        /// header returns null, which callers turn into STORAGEINFO_MISSING or Forbidden.
        /// </summary>
        private StorageInfo GetInfoFromHeader()
        {
            StorageInfo storeinfo = new StorageInfo();
          

            string s = GetHdr("x-glad-storeconfig");
            if (s == null)
            {
                return null;
            }

            VelteZoDescriptor GSD = new VelteZoDescriptor();
            GSD.fromXml(s);

            storeinfo.GSD = GSD;
            return storeinfo;
        }

        private static Amazon.S3.AmazonS3Config GetAmazonS3ConfigByStorageInfo(StorageInfo StorageInfo)
        {
            Amazon.S3.AmazonS3Config config = new Amazon.S3.AmazonS3Config();
            config.UseHttp = false;
            config.SignatureVersion = "2";

            if (!string.IsNullOrEmpty(StorageInfo.accesspoint))
            {
                if (StorageInfo.accesspoint.ToLower().StartsWith("https://"))
                {
                    config.UseHttp = true;
                    config.ServiceURL = StorageInfo.accesspoint;
                }
                else if (StorageInfo.accesspoint.ToLower().StartsWith("http://"))
                {
                    config.UseHttp = true;
                    config.ServiceURL = StorageInfo.accesspoint;
                }
            }
            return config;
        }
        /// <summary>
        /// Google's storage service, or the GCSServiceURL setting (as the googlestor back-end reads it).
        /// </summary>
        public static string ServiceURL = Utils.GetTallanorSetting("GCSServiceURL") ?? "https://storage.googleapis.com";
        /// <summary>
        /// Whatever the access point from the config says, the client always targets
        /// ServiceURL (storage.googleapis.com over HTTPS) with signature version 2.
        /// </summary>
        private static Amazon.S3.AmazonS3Client GetS3CloneClient(StorageInfo StorageInfo)
        {
            Amazon.S3.AmazonS3Config config = GetAmazonS3ConfigByStorageInfo(StorageInfo);
            config.UseHttp = false;
            config.ServiceURL = ServiceURL;
            config.SignatureVersion = "2";

            return new Amazon.S3.AmazonS3Client(StorageInfo.accesskey, StorageInfo.secretkey, config);
        }
        #region versioning support
        /// <summary>
        /// Starts a single-request upload and returns what the client needs to send the bytes
        /// itself: a signed URL, the headers to send, method PUT and next step CIRCLE_UPLOAD. The
        /// x-glad-uploadcap header can divert to the multipart flow ('s3multipart') or to
        /// completing one ('s3partcomplete'). On in-place versioned storage, the current object is
        /// archived first, except for paths containing either fixed GUID string, 'gsync_', the
        /// version folder or 'g_trashbin'.
        /// </summary>
        public UploadResult UploadFile(string path, string useragent)
        {
            string upPara = GetHdr("x-glad-uploadcap");
            // 's3multipart' is tested first, so a header naming both capabilities takes the
            // multipart path.
            if (!string.IsNullOrEmpty(upPara) && upPara.IndexOf("s3multipart") != -1)
            {
                return MultiPartUploadFile(path);
            }
            if (!string.IsNullOrEmpty(upPara) && upPara.IndexOf("s3partcomplete") != -1)
            {
                return CompletePartUploadFile(path);
            }
            UploadResult result = new UploadResult();
            result.IsHomeDirectory = true;

            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
           
          
            if (StorageInfo == null)
            {
                // Without storage info, the upload is refused with status Forbidden.
                result.Status = HttpStatusCode.Forbidden.ToString();
                return result;
            }
        
            try
            {
                string RealPath = "";
                
                Amazon.S3.AmazonS3Client OS_Client = GetS3CloneClient(StorageInfo);
                try
                {
                    // The key is resolved with an ordinary client, which is disposed before a
                    // second client builds the session.
                    RealPath = GetRealPath(path, StorageInfo, OS_Client, false);

                    if (StorageInfo.GSD.IsInplaceVersioned())
                    {
                        if (!path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                            !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                            !path.Contains("gsync_") &&
                            !path.Contains(GladNodeStorage.VersionFolder) &&
                            !path.Contains("g_trashbin"))
                        {
                            // The archive is made before the session is handed out, so the old
                            // content is kept before the client can overwrite it.
                            Result result1 = BackupFileWithRealPathEx(RealPath, StorageInfo, false, OS_Client, null);
                      
                            if (result1 == null || !result1.Success)
                            {
                                result.Reason = result1.Reason;
                                return result;
                            }
                          
                        }
                    }
                }
                finally
                {
                    if (OS_Client != null)
                        OS_Client.Dispose();
                }


                Amazon.S3.NoHttpAmazonS3Client client = GetNoHttpS3Client(StorageInfo);

                try
                {

                    string ContentType = GetHdr("x-glad-contenttype");

                    Amazon.S3.PutObjectCreateSessionRequest putObjRequest = new Amazon.S3.PutObjectCreateSessionRequest();

                    putObjRequest.BucketName = StorageInfo.bucket;
                    putObjRequest.Key = RealPath;
                    if (!string.IsNullOrEmpty(ContentType))
                    {
                        putObjRequest.ContentType = ContentType;
                    }

                    // Encryption at rest adds AES256 server-side encryption to the signed request.
                    if (StorageInfo.GSD.DataAtRestEncryption)
                    {
                        GladTrace.WriteLine("[S3Worker]Enable Dare");
                        putObjRequest.ServerSideEncryptionMethod = Amazon.S3.ServerSideEncryptionMethod.AES256;
                    }

                    // The session call returns a URL and headers; the file content never passes
                    // through this method.
                    Amazon.S3.GetUploadSessionResponse r = client.PutObjectCreateSession(putObjRequest);

                    result.Success = true;
                    result.Url = r.URL;
                    result.Meta = new List<NamedValue>();

                    // 'host' is dropped, and every other signed header is passed on to the client
                    // as Meta.
                    foreach (string name in r.Headers.Keys)
                    {
                        if (name == "host")
                            continue;

                        NamedValue nv = new NamedValue();
                        nv.Name = name;
                        nv.Value = r.Headers[name];
                        result.Meta.Add(nv);
                    }

                    result.NextStep = NEXT_STEP.CIRCLE_UPLOAD.ToString("f");
                    result.Method = "PUT";
                    result.IsHomeDirectory = true;

                    // Makes sure the client sees Content-Type and Date entries even when the
                    // signed headers lack them, using empty values; Content-MD5 goes into Para
                    // instead of Meta.
                    if (result.Success && result.NextStep == NEXT_STEP.CIRCLE_UPLOAD.ToString("f"))
                    {
                        bool Found_ContentType = false, Found_MD5 = false, Found_Date = false;
                        foreach (NamedValue nv in result.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                Found_ContentType = true;
                                continue;
                            }
                            if (nv.Name.ToLower() == "content-md5")
                            {
                                Found_MD5 = true;
                                continue;
                            }
                            if (nv.Name.ToLower() == "date")
                            {
                                Found_Date = true;
                                continue;
                            }
                        }
                        if (!Found_ContentType)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            nv.Value = "";
                            result.Meta.Add(nv);
                        }
                        if (!Found_MD5)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            result.Para.Add(nv);
                        }
                        if (!Found_Date)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            result.Meta.Add(nv);
                        }
                    }

                    return result;
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                // On any exception, Status is 'fail' and the message travels in NextStep.
                result.Status = "fail";
                result.NextStep = ex.Message;
            }

            return result;
        }
        #endregion - versioning support
        #region for snapshot
        /// <summary>
        /// Returns a signed GET URL for the resolved file key, valid for four and a half hours;
        /// HTTP or HTTPS follows ServiceURL. Building the URL needs no request to storage, so a
        /// missing file shows up only when the URL is used.
        /// </summary>
        public DownloadResult CreateDownloadSession(string path)
        {
            DownloadResult result = new DownloadResult();
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.StatusCode = HttpStatusCode.Forbidden;
                return result;
            }

            try
            {
                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    Amazon.S3.Model.GetPreSignedUrlRequest request = new Amazon.S3.Model.GetPreSignedUrlRequest();
                    request.BucketName = StorageInfo.bucket;
                    // The expiry is local now plus 4:30, handed to the SDK in UTC. A request at
                    // 10:00 local time gets a URL valid until 14:30 local time.
                    TimeSpan ts = new TimeSpan(4, 30, 0);
                    DateTime dt = DateTime.Now.Add(ts);
                    request.Expires = dt.ToUniversalTime();

                    request.Key = GetRealPath(path, StorageInfo, client, false);
                    request.Verb = Amazon.S3.HttpVerb.GET;
                    request.Protocol = ServiceURL.StartsWith("http:") ? Amazon.S3.Protocol.HTTP : Amazon.S3.Protocol.HTTPS;
                    string url = client.GetPreSignedURL(request);

                    result.StatusCode = HttpStatusCode.OK;
                    result.Url = url;
                    result.Success = true;
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (Amazon.S3.AmazonS3Exception s3error)
            {
                // NoSuchKey and NotFound map to NOT_FOUND, and other S3 errors keep their message.
                if (s3error.ErrorCode == "NoSuchKey" || s3error.ErrorCode == "NotFound")
                    result.Reason = FAILED_REASON.NOT_FOUND.ToString();
                else
                    result.Reason = s3error.Message;
            }
            catch (System.Exception ex)
            {
                result.StatusCode = HttpStatusCode.BadRequest;
                result.StatusDescription = ex.Message;
                result.Reason = ex.Message;
                result.Success = false;
            }
            return result;
        }
        #endregion
        #region No Http S3Client
        /// <summary>
        /// Client used only to build upload sessions, configured like GetS3CloneClient (ServiceURL,
        /// signature version 2); fixHttpHandler is called on it before it is returned.
        /// </summary>
        private static Amazon.S3.NoHttpAmazonS3Client GetNoHttpS3Client(StorageInfo StorageInfo)
        {
            Amazon.S3.AmazonS3Config config = GetAmazonS3ConfigByStorageInfo(StorageInfo);
            config.UseHttp = false;
            config.SignatureVersion = "2";
            config.ServiceURL = ServiceURL;

            Amazon.S3.NoHttpAmazonS3Client client = new Amazon.S3.NoHttpAmazonS3Client(StorageInfo.accesskey, StorageInfo.secretkey, config);
            client.fixHttpHandler();
            return client;
        }
        #endregion
        #region multipart upload functions ...

        /// <summary>
        /// Prepares the final POST that completes a multipart upload. The x-glad-uploadpara header
        /// carries the upload id, and without it an empty result is returned. The key is resolved
        /// with an ordinary client, a second client builds the signed session, and the result
        /// carries method POST and next step 's3multipart-part'.
        /// </summary>
        public UploadResult CompletePartUploadFile(string path)
        {
            UploadResult result = new UploadResult();

            string upPara = GetHdr("x-glad-uploadpara");
            if (string.IsNullOrEmpty(upPara))
                return result;
           
            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Status = HttpStatusCode.Forbidden.ToString();
                return result;
            }


            try
            {

                string RealPath = "";
                Amazon.S3.AmazonS3Client client1 = GetS3CloneClient(StorageInfo);
                try
                {
                    RealPath = GetRealPath(path, StorageInfo, client1,false);
                }
                finally
                {
                    if (client1 != null)
                        client1.Dispose();
                }



                Amazon.S3.NoHttpAmazonS3Client client = GetNoHttpS3Client(StorageInfo);

                try
                {



                    string ContentType = GetHdr("x-glad-contenttype");

                    Amazon.S3.CompleteMultipartUploadCreateSessionRequest putObjRequest = new Amazon.S3.CompleteMultipartUploadCreateSessionRequest();

                    putObjRequest.BucketName = StorageInfo.bucket;
                    putObjRequest.Key = RealPath;
                    // The upload id comes from the header unchanged; the part list is not built
                    // here.
                    putObjRequest.UploadId = upPara;

                    Amazon.S3.GetUploadSessionResponse r = client.CompleteMultipartUploadCreateSession(putObjRequest);
                    result.Success = true;
                    result.Url = r.URL;
                    result.Meta = new List<NamedValue>();

                    foreach (string name in r.Headers.Keys)
                    {
                        if (name == "host")
                            continue;

                        NamedValue nv = new NamedValue();
                        nv.Name = name;
                        nv.Value = r.Headers[name];
                        result.Meta.Add(nv);
                    }

                    result.NextStep = "s3multipart-part";
                    result.Method = "POST";
                    result.IsHomeDirectory = true;
                    if (result.Success)
                    {
                        bool Found_ContentType = false, Found_MD5 = false, Found_Date = false;
                        foreach (NamedValue nv in result.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                Found_ContentType = true;
                                continue;
                            }
                            if (nv.Name.ToLower() == "content-md5")
                            {
                                Found_MD5 = true;
                                continue;
                            }
                            if (nv.Name.ToLower() == "date")
                            {
                                Found_Date = true;
                                continue;
                            }
                        }
                        if (!Found_ContentType)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            nv.Value = "";
                            result.Meta.Add(nv);
                        }
                        if (!Found_MD5)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            result.Para.Add(nv);
                        }
                        if (!Found_Date)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            result.Meta.Add(nv);
                        }
                    }

                    return result;
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                result.Status = "fail";
                result.NextStep = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Prepares the PUT of one part of a multipart upload. up is ';'-separated with at least
        /// three fields: the part number first and the upload id third, so '3;x;abc' gives part 3
        /// of upload 'abc'. Fewer than three fields return an empty result.
        /// </summary>
        public UploadResult UploadFilePart(string up, string path)
        {
            UploadResult result = new UploadResult();
            string[] Bag = up.Split(new char[] { ';' });
            if (Bag.Length < 3) return result;

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Status = HttpStatusCode.Forbidden.ToString();
                return result;
            }

           
            try
            {

                string RealPath = "";
                Amazon.S3.AmazonS3Client client1 = GetS3CloneClient(StorageInfo);
                try
                {
                    RealPath = GetRealPath(path, StorageInfo, client1, false);
                }
                finally
                {
                    if (client1 != null)
                        client1.Dispose();
                }



                Amazon.S3.NoHttpAmazonS3Client client = GetNoHttpS3Client(StorageInfo);

                try
                {



                    string ContentType = GetHdr("x-glad-contenttype");

                    Amazon.S3.UploadPartCreateSessionRequest putObjRequest = new Amazon.S3.UploadPartCreateSessionRequest();

                    putObjRequest.BucketName = StorageInfo.bucket;
                    putObjRequest.Key = RealPath;
                    // A non-numeric part number throws, and the catch reports it as Status 'fail'.
                    putObjRequest.PartNumber = int.Parse(Bag[0]);
                    putObjRequest.UploadId = Bag[2];

                    Amazon.S3.GetUploadSessionResponse r = client.UploadPartCreateSession(putObjRequest);

                    result.Success = true;
                    result.Url = r.URL;
                    result.Meta = new List<NamedValue>();

                    foreach (string name in r.Headers.Keys)
                    {
                        if (name == "host")
                            continue;

                        NamedValue nv = new NamedValue();
                        nv.Name = name;
                        nv.Value = r.Headers[name];
                        result.Meta.Add(nv);
                    }

                    result.NextStep = "s3multipart-part";
                    result.Method = "PUT";
                    result.IsHomeDirectory = true;
                    if (result.Success)
                    {
                        bool Found_ContentType = false, Found_MD5 = false, Found_Date = false;
                        foreach (NamedValue nv in result.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                Found_ContentType = true;
                                continue;
                            }
                            if (nv.Name.ToLower() == "content-md5")
                            {
                                Found_MD5 = true;
                                continue;
                            }
                            if (nv.Name.ToLower() == "date")
                            {
                                Found_Date = true;
                                continue;
                            }
                        }
                        if (!Found_ContentType)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            nv.Value = "";
                            result.Meta.Add(nv);
                        }
                        if (!Found_MD5)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            result.Para.Add(nv);
                        }
                        if (!Found_Date)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            result.Meta.Add(nv);
                        }
                    }

                    return result;
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                result.Status = "fail";
                result.NextStep = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Entry point for the 's3multipart' capability. With an x-glad-uploadpara header, it
        /// prepares one part through UploadFilePart. Without one, it starts a new multipart upload,
        /// first archiving the current object on in-place versioned storage (same exclusions as
        /// UploadFile), and returns a signed POST with next step 's3multipart'.
        /// </summary>
        public UploadResult MultiPartUploadFile(string path)
        {
            UploadResult result = new UploadResult();

            string upPara = GetHdr("x-glad-uploadpara");
            if (!string.IsNullOrEmpty(upPara))
            {
                return UploadFilePart(upPara, path);
            }


            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Status = HttpStatusCode.Forbidden.ToString();
                return result;
            }


            try
            {

                string RealPath = "";
                Amazon.S3.AmazonS3Client client1 = GetS3CloneClient(StorageInfo);
                try
                {
                    RealPath = GetRealPath(path, StorageInfo, client1, false);
                    // Archiving happens once, when the upload starts, and not for each part.
                    if (StorageInfo.GSD.IsInplaceVersioned())
                    {
                        if (!path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                            !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                            !path.Contains("gsync_") &&
                            !path.Contains(GladNodeStorage.VersionFolder) &&
                            !path.Contains("g_trashbin"))
                        {
                            Result result1 = BackupFileWithRealPathEx(RealPath, StorageInfo, false, client1, null);

                            if (result1 == null || !result1.Success)
                            {
                                result.Reason = result1.Reason;
                                return result;
                            }

                        }
                    }
                }
                finally
                {
                    if (client1 != null)
                        client1.Dispose();
                }


                Amazon.S3.NoHttpAmazonS3Client client = GetNoHttpS3Client(StorageInfo);

                try
                {



                    string ContentType = GetHdr("x-glad-contenttype");

                    Amazon.S3.Model.InitiateMultipartUploadRequest putObjRequest = new Amazon.S3.Model.InitiateMultipartUploadRequest();

                    putObjRequest.BucketName = StorageInfo.bucket;
                    putObjRequest.Key = RealPath;
                    if (!string.IsNullOrEmpty(ContentType))
                    {
                        putObjRequest.ContentType = ContentType;
                    }

                    if (StorageInfo.GSD.DataAtRestEncryption)
                    {
                        GladTrace.WriteLine("[S3Worker]Enable Dare");
                        putObjRequest.ServerSideEncryptionMethod = Amazon.S3.ServerSideEncryptionMethod.AES256;
                    }

                    Amazon.S3.GetUploadSessionResponse r = client.InitiateMultipartUploadCreateSession(putObjRequest);
                    result.Success = true;
                    result.Url = r.URL;
                    result.Meta = new List<NamedValue>();

                    foreach (string name in r.Headers.Keys)
                    {
                        if (name == "host")
                            continue;

                        NamedValue nv = new NamedValue();
                        nv.Name = name;
                        nv.Value = r.Headers[name];
                        result.Meta.Add(nv);
                    }

                    result.NextStep = "s3multipart";
                    result.Method = "POST";
                    result.IsHomeDirectory = true;
                    if (result.Success)
                    {
                        bool Found_ContentType = false, Found_MD5 = false, Found_Date = false;
                        foreach (NamedValue nv in result.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                Found_ContentType = true;
                                continue;
                            }
                            if (nv.Name.ToLower() == "content-md5")
                            {
                                Found_MD5 = true;
                                continue;
                            }
                            if (nv.Name.ToLower() == "date")
                            {
                                Found_Date = true;
                                continue;
                            }
                        }
                        if (!Found_ContentType)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            nv.Value = "";
                            result.Meta.Add(nv);
                        }
                        if (!Found_MD5)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            result.Para.Add(nv);
                        }
                        if (!Found_Date)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            result.Meta.Add(nv);
                        }
                    }

                    return result;
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                result.Status = "fail";
                result.NextStep = ex.Message;
            }

            return result;
        }
        #endregion
        #region Storage Handle
        /// <summary>
        /// Turns case resolution through NormalizeKey on or off. Without a client it is on, so each
        /// path resolution may cost extra storage requests.
        /// </summary>
        public bool ResolveCasePath
        {
            get
            {
                if (m_Client != null)
                    return m_Client.ResolveCasePath;
                return true;
            }
        }
        /// <summary>
        /// Lists one page of a folder. An x-glad-dirfilter of '$$verlist$$' returns the file's
        /// version list instead; any other filter narrows the prefix to the text before its first
        /// '.', so 'rep.txt' lists entries starting with 'rep'. Folders marked last_delete are held
        /// back and passed to AdjustDirResult. With folderonly, objects are not listed and no merge
        /// takes place.
        /// </summary>
        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            path = GetRequestObjectPath(path);
            
            DirResult dr = new DirResult();

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                dr.Success = false; 
                dr.Reason = FAILED_REASON.STORAGEINFO_MISSING.ToString("f");
                return dr;
            }

            string dirfilter = GetHdr("x-glad-dirfilter");
            if (dirfilter == "$$verlist$$")
            {
                return GetVersionList(path, StorageInfo);
            }

            

              // The marker arrives URL-encoded; one that fails to decode is used as given.
              if (!string.IsNullOrEmpty(marker))
                {
                    try
                    {
                        marker = System.Web.HttpUtility.UrlDecode(marker);
                    }
                      catch (System.Exception)
                      {
                      }
                }

            
            int maxKeys = 0;
            // A missing or non-numeric smaxKeys leaves maxKeys 0, and the page size is left to the
            // service.
            Int32.TryParse(smaxKeys, out maxKeys);

            List<FileNode> DeletedFolders = new List<FileNode>();
            
            Amazon.S3.Model.ListObjectsResponse odr = null;

            Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
            try
            {
                Amazon.S3.Model.ListObjectsRequest request = new Amazon.S3.Model.ListObjectsRequest();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";
                if (!string.IsNullOrEmpty(marker))
                    request.Marker = marker;
                if (maxKeys > 0)
                    request.MaxKeys = maxKeys;

                // Resolved as a folder; dr.Path and the metadata queries use this resolved form.
                path = GetRealPath(path, StorageInfo, client, true);

                string s;
                s = path;
                if (!string.IsNullOrEmpty(s) && !s.EndsWith("/"))
                    s += "/";
                if (!string.IsNullOrEmpty(dirfilter))
                {
                    string[] Bag = dirfilter.Split(new char[] { '.' });
                    s += Bag[0];
                }                
                request.Prefix = s;

                DateTime t = DateTime.Now;
               
                try
                {
                    odr = client.ListObjects(request);
                }
                catch (System.Exception ex)
                {

                    dr.Reason = ex.Message;
                    return dr;
                }

                GladTrace.WriteLine("[s3perf]Dir:" + path + "," + (DateTime.Now - t).TotalMilliseconds);

                // The folder's last_modified and last_delete rows are fetched once each and
                // matched by GladDBFileMeta.HashString of every entry name.
                Dictionary<string, string> FileMetaList = GladDBFileMeta.GetFolderMetas(DB_BUCKET_DOMAIN, StorageInfo.bucket, path, "last_modified");

                // Truncation and the next marker are passed through, the marker URL-encoded;
                // NextMarker is present because the listing is delimited.
                dr.IsTruncated = odr.IsTruncated;
                dr.Marker = odr.NextMarker;
                if (!string.IsNullOrEmpty(dr.Marker))
                    dr.Marker = System.Web.HttpUtility.UrlEncode(odr.NextMarker);
                dr.Path = path;
                dr.Contents = new List<FileNode>();

                Dictionary<string, string> FileMetaListForDeleted = GladDBFileMeta.GetFolderMetas(DB_BUCKET_DOMAIN, StorageInfo.bucket, path, "last_delete");



                foreach (string dd in odr.CommonPrefixes)
                {
                    FileNode m_FileNode = new FileNode(dd);
                    if (string.IsNullOrEmpty(m_FileNode.Key))
                        continue;
                    // The version folder is hidden unless ClusterSettings.mIncludeVers is set.
                    if (!ClusterSettings.mIncludeVers && string.Compare(m_FileNode.Key, GladNodeStorage.VersionFolder) == 0)
                        continue;

                    string hash = GladDBFileMeta.HashString(m_FileNode.Key);

                    // A folder with a last_delete row is left out of the listing and kept for
                    // AdjustDirResult, which shows it only when deleted items are requested.
                    if (FileMetaListForDeleted == null || !FileMetaListForDeleted.ContainsKey(hash))
                    {
                        Trace.WriteLine("[dir]add folder:" + path + "," + dd);

                        try
                        {
                            if (FileMetaList != null && FileMetaList.ContainsKey(hash))
                            {
                                string v = FileMetaList[hash];
                                if (!string.IsNullOrEmpty(v))
                                    m_FileNode.LastModified = v;
                            }
                        }
                        catch (System.Exception)
                        {
                        }

                        dr.Contents.Add(m_FileNode);
                    }
                    else
                    {
                        Trace.WriteLine("[dir]add folder, deleted:" + path + "," + dd);
                        dr.HasDeleted = true;
                        DeletedFolders.Add(m_FileNode);
                    }
                }



                // Folder-only listings return before objects are read and before any version
                // merge.
                if(folderonly)
                {
                    dr.Success = true;
                    return dr;
                }


                foreach (Amazon.S3.Model.S3Object entry in odr.S3Objects)
                {
                    FileNode m_FileNode = new FileNode();
                    var key = entry.Key;
                    var lastSegmentIndex = key.LastIndexOf("/");
                    if (lastSegmentIndex >= 0)
                    {
                        key = key.Substring(lastSegmentIndex + 1);
                    }

                    // Skips the folder's own marker object, which has an empty last segment and
                    // zero size.
                    if (key.Length == 0 && entry.Size == 0)
                        continue;

                    m_FileNode.ETag = entry.ETag;
                    m_FileNode.Key = key;
                    DateTime d = entry.LastModified;

                    m_FileNode.LastModified = entry.LastModified.ToUniversalTime().ToString("u");
                    m_FileNode.Size = entry.Size;
                    m_FileNode.IsFolder = entry.Key.EndsWith("/");


                    try
                    {
                        if (FileMetaList != null)
                        {
                            string hash = GladDBFileMeta.HashString(key);
                            if (FileMetaList.ContainsKey(hash))
                            {
                                string v = FileMetaList[hash];
                                if (!string.IsNullOrEmpty(v))
                                    m_FileNode.LastModified = v;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                    }

                    dr.Contents.Add(m_FileNode);
                }

                dr.Success = true;
                // The merge runs only on in-place versioned storage, without a filter, and outside
                // the version folder and the first fixed GUID path.
                if (StorageInfo.GSD.IsInplaceVersioned() && string.IsNullOrEmpty(dirfilter) && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") && !path.Contains(GladNodeStorage.VersionFolder))
                {
                    dr = AdjustDirResult(dr, path, StorageInfo, client,DeletedFolders);
                }


            }
            finally
            {
                if (client != null)
                    client.Dispose();
            }
            return dr;
        }
        /// <summary>
        /// Reads the request path and storage info, then delegates to MkdirInternal.
        /// </summary>
        public Result MkDir(string path)
        {
            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                Result result = new Result();
                result.Success = false;
                result.Reason = FAILED_REASON.STORAGEINFO_MISSING.ToString("f");
                return result;
            }
            return MkdirInternal(path, StorageInfo);

        }
        /// <summary>
        /// Removes a folder. On in-place versioned storage, outside the excluded paths,
        /// x-glad-showdeleted '1' restores the folder and x-glad-purge '1' purges its deleted items
        /// and archives. Otherwise, unless RawDelete is set, the folder only gets a last_delete
        /// mark 'UTC now|user id' and nothing is deleted. All other cases delete every object under
        /// 'folder/' through RecurDelFolder.
        /// </summary>
        public Result RmDir(string path)
        {
            path = GetRequestObjectPath(path);
            Result result = new Result();
            userlib.GladTrace.WriteLine("[googlestor][rmdir]:" + path);


            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.STORAGEINFO_MISSING.ToString("f");
                userlib.GladTrace.WriteLine("[googlestor][rmdir]:" + path+", no info");
                return result;
            }

            try
            {
                string RealPath = null;
                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);

                try
                {
                    if (StorageInfo.GSD.IsInplaceVersioned())
                    {
                        if (!path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                        !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                        !path.Contains("gsync_") &&
                        !path.Contains(GladNodeStorage.VersionFolder) &&
                        !path.Contains("g_trashbin"))
                        {
                            // The show-deleted header is checked before the purge header, so a
                            // request carrying both restores.
                            string showDeleted = GetHdr("x-glad-showdeleted");
                            if (!string.IsNullOrEmpty(showDeleted) && string.Compare(showDeleted, "1", true) == 0)
                            {
                                userlib.GladTrace.WriteLine("[googlestor][rmdir]:" +path+",restore");
                                return RestoreFolder(path, StorageInfo);
                            }

                            string Purge = GetHdr("x-glad-purge");
                            if (!string.IsNullOrEmpty(Purge) && string.Compare(Purge, "1", true) == 0)
                            {
                                userlib.GladTrace.WriteLine("[googlestor][rmdir]:" + path + ", purge");
                                return PurgeFolderDeleted(path, StorageInfo);
                            }

                            // If we are in RawDelete mode, do not implemente versions
                            if (!RawDelete)
                            {

                                userlib.GladTrace.WriteLine("[googlestor][rmdir]:" + path + ", now row delete");
                                Result r = new Result();
                                // The mark is keyed by the resolved folder path without a trailing
                                // slash, which is the key PurgeFolderDeleted and RestoreFolder
                                // look for.
                                RealPath = GetRealPath(path, StorageInfo, client, true);

                                string userId = GetHdr("x-glad-userid");
                                r.Success = GladDBFileMeta.AddOrUpdateFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, RealPath,
                                                           DateTime.Now.ToUniversalTime().ToString("u") + "|" + userId, 
                                                           "last_delete");
                                return r;
                            }
                        }
                    }

                    RealPath = GetRealPath(path, StorageInfo, client, true);
                    userlib.GladTrace.WriteLine("[googlestor][rmdir]:" +RealPath+", recur");
                    // The trailing '/' keeps the prefix from matching sibling names such as
                    // 'a/b2'.
                    result = RecurDelFolder(RealPath + "/", client, StorageInfo.bucket, false);
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Deletes a file in one of several ways. On in-place versioned storage, outside the
        /// excluded paths, x-glad-showdeleted '1' restores the latest archive instead. Otherwise,
        /// unless the file is in the version folder or RawDelete is set, it is archived with a
        /// last_delete mark before the delete below. Without versioning and without RawDelete, the
        /// file is moved to 'g_trashbin/&lt;path&gt;' and that move's result is returned.
        /// Everything else is deleted directly along with its metadata.
        /// </summary>
        public Result DeleteFile(string path)
        {
            Result result = new Result();

            path = GetRequestObjectPath(path);


            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.STORAGEINFO_MISSING.ToString("f");
                return result;
            }
            string showDeleted = GetHdr("x-glad-showdeleted");
            bool RestoreFileversion = false;
            if (!string.IsNullOrEmpty(showDeleted) && string.Compare(showDeleted, "1", true) == 0)
                RestoreFileversion = true;


            if (StorageInfo.GSD.IsInplaceVersioned() &&
                        !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                        !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                        !path.Contains("gsync_") &&
                        !path.Contains("g_trashbin"))
            {
                // For showdeleted
                if (RestoreFileversion)
                    return this.RestoreFile(path, StorageInfo);

                if (!path.Contains(GladNodeStorage.VersionFolder) && !RawDelete)
                {
                    // The archive is a copy, so the live object still exists and is removed by the
                    // delete below.
                    result = BackupFile(path, StorageInfo, true);
                    if (result == null || !result.Success)
                        return result;
                }

            }
            else if (!RawDelete)
            {
              if(!path.Contains("g_trashbin") &&
                        !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                        !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                        !path.Contains("gsync_") &&
                        !path.Contains(GladNodeStorage.VersionFolder))
                { 
                Result m_MoveResult = null;
                // Either way, the trash key is 'g_trashbin/' followed by the path, with no doubled
                // slash.
                if (path.StartsWith("/"))
                    m_MoveResult = this.InternalMoveFile(path, "g_trashbin" + path, false);
                else
                    m_MoveResult = this.InternalMoveFile(path, "g_trashbin/" + path, false);
                // When the trash move failed with a 'larger than the maximum allowable size'
                // message, the file is deleted directly instead.
                if (m_MoveResult != null && !m_MoveResult.Success && m_MoveResult.Reason != null && m_MoveResult.Reason.Contains("larger than the maximum allowable size"))
                {

                }
                else
                {
                    return m_MoveResult;
                }
              }
            }


            try
            {
                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    Amazon.S3.Model.DeleteObjectRequest deleteRequest = new Amazon.S3.Model.DeleteObjectRequest();
                    deleteRequest.BucketName = StorageInfo.bucket;

                    string Key = GetRealPath(path, StorageInfo, client);
                    // Backslashes are normalized to '/' in the key.
                    Key = Key.Replace("\\", "/");
                    GladTrace.WriteLine("[googlestor]delete file:" + StorageInfo.bucket + "," + Key);

                    deleteRequest.Key = Key;
                    // Success only means the delete call did not throw.
                    Amazon.S3.Model.DeleteObjectResponse deleteObjectResponse = client.DeleteObject(deleteRequest);
                    GladDBFileMeta.DeleteFileAllMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, Key);

                    result.Success = true;
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Copies or moves one file. Only File passes through GetRequestObjectPath; newname is
        /// resolved as given. On in-place versioned storage without RawDelete, a move first
        /// archives the source with a last_delete mark, and a failure stops the move. Any existing
        /// target is archived in both move and copy. The object and its metadata are then copied,
        /// and a move deletes the source object.
        /// </summary>
        public Result MoveFile(string File, string newname, bool copyonly)
        {
            Result result = new Result();
            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            string file2 = File;
            File = GetRequestObjectPath(File);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.STORAGEINFO_MISSING.ToString("f");
                return result;
            }
            
            try
            {

                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    File = GetRealPath(File, StorageInfo, client);
                    newname = GetRealPath(newname, StorageInfo, client);


                    if (!RawDelete && StorageInfo.GSD.IsInplaceVersioned())
                    {
                        if (!File.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                        !File.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                        !File.Contains("gsync_") &&
                        !File.Contains(GladNodeStorage.VersionFolder) &&
                        !File.Contains("g_trashbin"))
                        {
                            if(!copyonly)
                            {
                                result = BackupFileWithRealPath(File, StorageInfo, true, client, null);
                                if (result == null || !result.Success)
                                    return result;
                            }
                            // Archiving the target keeps the content about to be overwritten as a
                            // version; a missing target counts as nothing to archive.
                            BackupFileWithRealPath(newname, StorageInfo, false, client, null);

                        }
                    }
                   
                    CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);
                    GladDBFileMeta.CopyFileMetas(DB_BUCKET_DOMAIN, StorageInfo.bucket, File, newname);
                    
                    if (copyonly)
                    {
                        result.Success = true;
                    }
                    else
                    {
                        Amazon.S3.Model.DeleteObjectRequest deleteRequest = new Amazon.S3.Model.DeleteObjectRequest();
                        deleteRequest.BucketName = StorageInfo.bucket;
                        deleteRequest.Key = File; 
                        Amazon.S3.Model.DeleteObjectResponse deleteObjectResponse = client.DeleteObject(deleteRequest);

                        result.Success = true;
                    }
                }
                finally
                {
                    if (client != null)
                        client.Dispose();

                }

            }
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Copies or moves the files directly in a folder to newname. Sub-folders are not included,
        /// because FileOnly adds the '/' delimiter. Both paths are resolved and given a trailing
        /// '/' for RecureCopyFolder, and with copyonly false the sources are deleted only after all
        /// copies succeed.
        /// </summary>
        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            Result result = new Result();
            string orgfolder = Folder;
            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            Folder = GetRequestObjectPath(Folder);
            orgfolder = Folder;

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.STORAGEINFO_MISSING.ToString("f");
                return result;
            }

            try
            {

                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    Folder = GetRealPath(Folder, StorageInfo, client);
                    newname = GetRealPath(newname, StorageInfo, client);
                  

                    result = RecureCopyFolder(client, StorageInfo, Folder + "/", newname + "/", DateTime.Now, true, !copyonly);

                }
                finally
                {
                    if (client != null)
                        client.Dispose();

                }


            }
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Renames a file or folder within its parent. name replaces the last segment, so
        /// 'a/b/old.txt' with 'new.txt' becomes 'a/b/new.txt'. A missing source returns NOT_FOUND,
        /// and a folder renamed onto an existing folder is refused unless that folder is marked
        /// deleted. Folders move object by object through RecureCopyFolder. Files are copied,
        /// archived on in-place versioned storage, and then deleted with their metadata.
        /// </summary>
        public Result Rename(string path, string name)
        {
            Result result = new Result();

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.STORAGEINFO_MISSING.ToString("f");
                return result;
            }

            try
            {

                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    path = GetRealPath(path, StorageInfo, client);

                    string parentfolders = path+"/";

                    int slash = path.LastIndexOf('/');

                    string newname = name;

                    if (slash > 0)
                    {
                        newname = path.Substring(0, slash + 1) + name;
                        parentfolders = path.Substring(slash + 1) + "/";
                    }

                    // TestFolder true lets a folder that exists only through its contents be
                    // found.
                    BasicFileInfo bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, true);
                    
                    if (!bfi.Success || !bfi.FileExist)
                    {
                        GladTrace.WriteLine("[googlestor]rename, not found:" + path + "," + newname);
                        result.Success = false;
                        result.Reason = FAILED_REASON.NOT_FOUND.ToString();
                        return result;
                    }

                    BasicFileInfo bfi2 = InternalGetBasicFileInfoWithRealPath(newname, StorageInfo, client, true);
                    if (bfi2.Success && bfi2.FileExist && bfi.IsFolder)
                    {
                        string s = GladDBFileMeta.GetFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, newname, "last_delete");
                        // An existing target folder blocks the rename unless it carries a
                        // last_delete mark, in which case its contents are overwritten.
                        if (string.IsNullOrEmpty(s))
                        {
                            result.Success = false;
                            result.Reason = FAILED_REASON.DESTFOLDER_ALREADY_EXISTS.ToString();
                            return result;
                        }
                    }

                    if (bfi.IsFolder)
                    {
                        string src = path;
                        if (!src.EndsWith("/")) src += "/";

                        string dest = newname;
                        if (!dest.EndsWith("/")) dest += "/";
                        Result m_Result = this.RecureCopyFolder(client, StorageInfo, src, dest, DateTime.Now, false, true);                 
                        if (m_Result != null && m_Result.Success)
                        {
                            // The folder's own metadata rows move only after every object copy and
                            // source delete has succeeded.
                            GladDBFileMeta.CopyFileMetas(DB_BUCKET_DOMAIN, StorageInfo.bucket, path, newname);
                            GladDBFileMeta.DeleteFileAllMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, path);
                        }
                        return m_Result;                      
                    }


                    CopyObject(client, StorageInfo.bucket, path, StorageInfo.bucket, newname);
                    GladDBFileMeta.CopyFileMetas(DB_BUCKET_DOMAIN, StorageInfo.bucket, path, newname);

                    if (StorageInfo.GSD.IsInplaceVersioned() &&
                        !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                        !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") &&
                        !path.Contains("gsync_") &&
                        !path.Contains("g_trashbin"))
                    {
                        if (!path.Contains(GladNodeStorage.VersionFolder))
                        {
                            // The archive is made after the copy and before the delete, from the
                            // info already fetched. A failure here returns early, leaving both the
                            // old and the new file.
                            result = BackupFileWithRealPath(path, StorageInfo, true, client, bfi);
                            if (result == null || !result.Success)
                                return result;
                        }
                    }

                    Amazon.S3.Model.DeleteObjectRequest deleteRequest = new Amazon.S3.Model.DeleteObjectRequest();
                    deleteRequest.BucketName = StorageInfo.bucket;
                    deleteRequest.Key = path;
                    Amazon.S3.Model.DeleteObjectResponse deleteObjectResponse = client.DeleteObject(deleteRequest);
                    GladDBFileMeta.DeleteFileAllMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, path);
                    result.Success = true;
                }
                finally
                {
                    if (client != null)
                        client.Dispose();

                }

            }
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }
        /// <summary>
        /// Public lookup: reads the request path and storage info, then resolves and looks up the
        /// key with TestFolder false.
        /// </summary>
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo info = new BasicFileInfo();

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                info.Success = false;
                info.Reason = FAILED_REASON.STORAGEINFO_MISSING.ToString("f");
                return info;
            }

            return InternalGetBasicFileInfo(path, StorageInfo, false);
        }
        /// <summary>
        /// Tells the host which optional operations this worker implements: moves, time stamps on
        /// files and folders, folder rename, last-updater ids and folder restore.
        /// </summary>
        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo spInfo = new StoragePluginInfo();
            spInfo.FileMove = true;
            spInfo.Success = true;
            spInfo.SetFolderTimeStamp = true;
            spInfo.SetTimeStamp = true;  
            spInfo.RenameFolder = true;
            spInfo.SetLastUpdater = true;
            spInfo.RestoreFolder = true;
            return spInfo;
        }
        /// <summary>
        /// Creates a folder as an empty marker object 'key/'. Unless the folder is marked deleted,
        /// the parent is listed first and a case-insensitive name match fails the call:
        /// ALREADY_EXISTS for a sub-folder, SAME_NAME_FILE_EXIST for an object. After the marker is
        /// written, last_delete is cleared and the UTC creation time is stored as last_modified.
        /// </summary>
        public Result MkdirInternal(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();

            try
            {
                // An empty path is the storage root, which always exists.
                if (string.IsNullOrEmpty(path))
                {
                    result.Success = true;
                    return result;
                }
                Amazon.S3.AmazonS3Client client = GetS3CloneClient(StorageInfo);
                if (client == null)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.BAD_CLIENT.ToString("f");
                    return result;
                }

                // A trailing '/' is added for resolution and stripped from the result, and the key
                // is then split into parent and name: 'a/b' gives parent 'a/' and name 'b'.
                string p1 = path; if (!p1.EndsWith("/")) p1 += "/";
                string RealPath = GetRealPath(p1, StorageInfo, client);
                if (RealPath.EndsWith("/")) RealPath = RealPath.Substring(0, RealPath.Length - 1);

                int index = RealPath.LastIndexOf('/');
                string folder = "";
                if (index == -1)
                {
                    // For a top-level name, p1 becomes '/', which serves both as the listing
                    // prefix and as the start of the metadata key checked next.
                    p1 = "/";
                    folder = RealPath;
                }
               else
                {


                    p1 = RealPath.Substring(0, index) + "/";

                    folder = RealPath.Substring(index + 1);
                }

                userlib.GladTrace.WriteLine("[googlestor][mkdir]check:" +p1+","+folder);
                // A folder marked as deleted can be re-created over its old name without the
                // existence checks.
                if (string.IsNullOrEmpty(GladDBFileMeta.GetFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, (p1 + folder), "last_delete")))
                {
                    Amazon.S3.Model.ListObjectsRequest r2 = new Amazon.S3.Model.ListObjectsRequest();
                    r2.BucketName = StorageInfo.bucket;
                    r2.Delimiter = "/";
                    r2.Prefix = p1;
                    Amazon.S3.Model.ListObjectsResponse odr2 = client.ListObjects(r2);

                    if (odr2.CommonPrefixes != null && odr2.CommonPrefixes.Count != 0)
                    {
                        foreach (string dd in odr2.CommonPrefixes)
                        {
                            FileNode m_FileNode = new FileNode(dd);

                            userlib.GladTrace.WriteLine("[googlestor][mkdir]check:" +p1+","+folder+","+m_FileNode.Key);

                            // The compare ignores case, so 'Docs' is refused when 'docs' already
                            // exists.
                            if (string.Compare(m_FileNode.Key, folder, true) == 0)
                            {
                                userlib.GladTrace.WriteLine("[googlestor][mkdir]check,existings:" + p1 + "," + folder + "," + m_FileNode.Key);
                                result.Success = false;
                                result.Reason = FAILED_REASON.ALREADY_EXISTS.ToString("f");
                                return result;
                            }
                        }
                    }

                    if (odr2.S3Objects != null && odr2.S3Objects.Count != 0)
                    {
                        foreach (Amazon.S3.Model.S3Object entry in odr2.S3Objects)
                        {
                            FileNode m_FileNode = new FileNode(entry.Key);

                            userlib.GladTrace.WriteLine("[googlestor][mkdir]check,file:" +p1+","+folder+","+m_FileNode.Key);

                            if (string.Compare(m_FileNode.Key, folder, true) == 0)
                            {
                                userlib.GladTrace.WriteLine("[googlestor][mkdir]check,existings file:" + p1 + "," + folder + "," + m_FileNode.Key);
                                result.Reason = FAILED_REASON.SAME_NAME_FILE_EXIST.ToString("f");
                                result.Success = false;
                                return result;
                            }
                        }
                    }
                }

                // The path is resolved again without the added slash; this form is the key for the
                // marker and the metadata below.
                string NewFolderPath = GetRealPath(path, StorageInfo, client);

                Amazon.S3.Model.PutObjectRequest s3Req = new Amazon.S3.Model.PutObjectRequest();
                s3Req.BucketName = StorageInfo.bucket;
                // The folder exists as this zero-length object, which is the exact key
                // InternalGetFolderInfo looks for.
                s3Req.Key = NewFolderPath + "/";
                s3Req.InputStream = new System.IO.MemoryStream();
                Amazon.S3.Model.PutObjectResponse s3Response = client.PutObject(s3Req);

                // Clearing last_delete makes a re-created folder show as live again in Dir.
                GladDBFileMeta.DeleteFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, NewFolderPath, "last_delete");
                GladDBFileMeta.AddOrUpdateFileMeta(DB_BUCKET_DOMAIN, StorageInfo.bucket, NewFolderPath,
                                                   DateTime.Now.ToUniversalTime().ToString("u"), "last_modified");
                result.Success = true;
            }
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }
        #endregion Storage Handle
    }


}
