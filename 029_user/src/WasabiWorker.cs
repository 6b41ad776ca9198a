using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Web;
using Amazon;
using Amazon.S3;
using Amazon.S3.IO;
using Amazon.S3.Util;
using Amazon.S3.Model;
using System.Configuration;
using userlib;

namespace user
{
    /// <summary>
    /// Per-instance state is only m_Client, which supplies headers and the RawDelete,
    /// ResolveCasePath and FromDesktopClient flags; every operation otherwise rebuilds its storage
    /// settings from headers and works with its own client, so nothing store-related is cached
    /// between calls.
    /// </summary>
    public class WasabiWorker : VelteZoWorkerInterface5
    {

        #region storage plugin code

        /// <summary>
        /// Server-side copy inside the store, so the object bytes never pass through this process.
        /// Any SDK failure, such as a missing source key, propagates out of here, and each caller's
        /// own try block decides whether it becomes a Reason string or aborts a larger operation.
        /// </summary>
        public static void CopyObject(AmazonS3Client client, string sourceBucket, string sourceObjectKey, string targetBucket,string targetObjectKey)
        {
            try
            {
                var copyObjectRequest = new CopyObjectRequest();
                copyObjectRequest.SourceBucket= sourceBucket;
                copyObjectRequest.DestinationBucket = targetBucket;
                copyObjectRequest.SourceKey = sourceObjectKey;
                copyObjectRequest.DestinationKey = targetObjectKey;

                CopyObjectResponse copyObjectResponse = client.CopyObject(copyObjectRequest);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Opens a client only for this one backup, resolves path as a file (IsFolder false, so
        /// case resolution looks at objects only) and disposes the client even when the backup
        /// throws. Exceptions from path resolution or date parsing are not caught here and reach
        /// the caller.
        /// </summary>
        Result BackupFile(string path, StorageInfo StorageInfo, bool AddDeleteMark)
        {              

            AmazonS3Client client = GetS3CloneClient(StorageInfo);
            try
            {
                string RealPath = GetRealPath(path, StorageInfo, client, false);
                return BackupFileWithRealPath(RealPath, StorageInfo, AddDeleteMark, client,null);
            }
            finally
            {
                if (client != null)
                    client.Dispose();
            }
        }

        Result BackupFileWithRealPath(string path, StorageInfo StorageInfo, bool AddDeleteMark, AmazonS3Client client, BasicFileInfo bfi)
        {

            // A missing source counts as success, because there is nothing to version. Callers
            // therefore cannot tell "backed up" from "nothing to back up". An unreadable source
            // reports failure.
            if (bfi == null)
            {
                // TestFolder false: a missing key falls through only to the folder-marker check,
                // so a path that is not a stored object reads as not existing and the backup ends
                // as success without copying.
                bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, false);
                if (bfi == null || bfi.Success == false)
                {
                    Result fresult = new Result();
                    fresult.Success = false;
                    if (bfi != null)
                        fresult.Reason = bfi.Reason;
                    return fresult;
                }
                if (bfi.FileExist == false)
                {
                    Result fresult = new Result();
                    fresult.Success = true;
                    return fresult;
                }
            }

            // LastUpload decides the version name. It falls back to LastModified and then to the
            // current UTC time, so a key can always be formed even when a supplied bfi carries
            // neither value.
            if (string.IsNullOrEmpty(bfi.LastUpload))
            {
                bfi.LastUpload = bfi.LastModified;
                if (string.IsNullOrEmpty(bfi.LastUpload))
                    bfi.LastUpload = DateTime.Now.ToUniversalTime().ToString("u");
            }

            string verkey;
            // Splitting at the last slash keeps the version folder beside the file; a key without
            // any slash gets a __vers__ folder at the bucket root, e.g. report.txt becomes
            // __vers__/report.txt.
            int lastIndexofSlash = path.LastIndexOf('/');
            if (lastIndexofSlash == -1)
            {
                verkey = "__vers__/" + path;
            }
            else
            {
                verkey = path.Substring(0, lastIndexofSlash) + "/__vers__/" + path.Substring(lastIndexofSlash + 1);
            }

            // DateTime.Parse turns the trailing Z of the "u" format into local time, so the ticks
            // are local-clock ticks. Every reader of these names parses "u" text the same way, and
            // RestoreFolder converts its cutoff by the same round-trip, which keeps the tick
            // comparisons consistent.
            verkey = verkey + "@@" + DateTime.Parse(bfi.LastUpload).Ticks;

            // Copy-only move: the original stays where it is, and a failed copy comes back as a
            // Result with Reason rather than as an exception.
            return InternalMoveFileExWithRealPath(path, verkey, true, AddDeleteMark, StorageInfo,client);

        }
        
        /// <summary>
        /// Header-driven move or copy, used by DeleteFile to move a file into g_trashbin. Only the
        /// source goes through the x-glad-altpath header; newname must already be a
        /// request-relative path. Both are resolved, the object and then its metadata are copied,
        /// and for a move the source object and its metadata are deleted. In the move case Success
        /// is set only when the delete returns a response; any exception becomes Reason.
        /// </summary>
        Result InternalMoveFile(string File, string newname, bool copyonly)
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
                result.Reason = FAILED_REASON.cannotfindstorage.ToString("f");
                return result;
            }


            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    File = GetRealPath(File,StorageInfo,client);
                    newname = GetRealPath(newname, StorageInfo,client);

                    // The object copy runs before the metadata copy; if it throws, no metadata has
                    // been touched and the catch below records the message.
                    CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);

                    GladDBFileMeta.CopyFileMetas("wasabi", StorageInfo.bucket, File, newname);

                    if (copyonly)
                        result.Success = true;
                    else
                    {
                        DeleteObjectRequest dor = new DeleteObjectRequest();
                        dor.BucketName = StorageInfo.bucket;
                        dor.Key = File;
                        DeleteObjectResponse delResponse = client.DeleteObject(dor);
                        // Source metadata is removed right after the delete call, before its
                        // response is checked.
                        GladDBFileMeta.DeleteFileAllMeta("wasabi", StorageInfo.bucket, File);

                        if (delResponse != null)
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
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;

        }

        /// <summary>
        /// Upload-time backup. Unlike BackupFileWithRealPath it reports a failed lookup as success,
        /// so an unreadable current object does not stop the upload at this step, and it does not
        /// fill in a missing LastUpload. Objects above 0x80000000 bytes (2147483648) are not
        /// versioned either and also report success, so the upload replaces them without a stored
        /// copy.
        /// </summary>
        Result BackupFileWithRealPathEx(string path, StorageInfo StorageInfo, bool AddDeleteMark, AmazonS3Client client, BasicFileInfo bfi)
        {

            if (bfi == null)
            {
                bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, false);
                if (bfi == null || bfi.Success == false)
                {
                    Result fresult = new Result();
                    fresult.Success = true;
                    return fresult;
                }
                if (bfi.FileExist == false)
                {
                    Result fresult = new Result();
                    fresult.Success = true;
                    return fresult;
                }
            }
            if (bfi.Size > 0x80000000)  // 2GB
            {
                Result fresult = new Result();
                fresult.Success = true;
                return fresult;
            }

            string verkey;
            int lastIndexofSlash = path.LastIndexOf('/');
            if (lastIndexofSlash == -1)
            {
                verkey = "__vers__/" + path;
            }
            else
            {
                verkey = path.Substring(0, lastIndexofSlash) + "/__vers__/" + path.Substring(lastIndexofSlash + 1);
            }

            // With the lookup above, LastUpload is the object's stored write time, so the version
            // name records when the content being replaced was last written.
            verkey = verkey + "@@" + DateTime.Parse(bfi.LastUpload).Ticks;
            return InternalMoveFileExWithRealPath(path, verkey, true, AddDeleteMark, StorageInfo, client);

        }

        /// <summary>
        /// Core copy-or-move on already resolved keys with the caller's client, which is not
        /// disposed here. Order: copy object, copy metadata, optionally stamp last_delete on the
        /// destination, then delete the source and drop its metadata. The numbered trace tags
        /// follow that order ([1] entry, [2] after the copy, [3] after the metadata, [5] end, [4]
        /// on exception), so traces show where a failed move stopped.
        /// </summary>
        Result InternalMoveFileExWithRealPath(string File, string newname, bool copyonly, bool AddDeleteMark, StorageInfo StorageInfo, AmazonS3Client client)
        {
            Result result = new Result();
            GladTrace.WriteLine(string.Format("[wasabi][deletefile][move][1]:{0}, {1}", File, newname));
            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            try
            {
                CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);

                GladTrace.WriteLine(string.Format("[wasabi][deletefile][move][2]:{0}, {1}", File, newname));

                GladDBFileMeta.CopyFileMetas("wasabi", StorageInfo.bucket, File, newname);

                // The mark goes on the new key as "utc time|user id"; listings of the version
                // folder read it back as LastDeleteTick and LastDeleteUserId, and
                // RestorePreviousDeletedFile uses it to tell whether the file was already gone at
                // a restore time.
                if (AddDeleteMark)
                {                  
                    string UserId = GetHdr("x-glad-userid");
                    GladDBFileMeta.AddOrUpdateFileMeta("wasabi", StorageInfo.bucket, newname, DateTime.Now.ToUniversalTime().ToString("u") + "|" + UserId, "last_delete");
                }

                GladTrace.WriteLine(string.Format("[wasabi][deletefile][move][3]:{0}, {1}", File, newname));

                if (copyonly)
                    result.Success = true;
                else
                {                  
                    DeleteObjectRequest dor = new DeleteObjectRequest();
                    dor.BucketName = StorageInfo.bucket;
                    dor.Key = File;
                    // In move mode Success stays unset unless the delete returns a response, and
                    // the source metadata is dropped only in that case.
                    DeleteObjectResponse delResponse = client.DeleteObject(dor);
                    if (delResponse != null)
                    {
                        GladDBFileMeta.DeleteFileAllMeta("wasabi", StorageInfo.bucket, File);
                        result.Success = true;
                    }                   
                }

                GladTrace.WriteLine(string.Format("[wasabi][deletefile][move][5]:{0}, {1}", File, newname));
            }
            catch (Exception ex)
            {
                GladTrace.WriteLine(string.Format("[wasabi][deletefile][move][4]:{0}, {1},{2}", File, newname, ex));
                result.Reason = ex.Message;
            }

            return result;

        }

        /// <summary>
        /// Request-path variant used by the restore paths: it resolves both names itself but does
        /// not consult x-glad-altpath. Unlike InternalMoveFileExWithRealPath it always writes
        /// last_updater on the destination, so a restored file shows the restoring user and time as
        /// its latest update.
        /// </summary>
        Result InternalMoveFileEx(string File, string newname, bool copyonly, bool AddDeleteMark)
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
                result.Reason = FAILED_REASON.cannotfindstorage.ToString("f");
                return result;
            }


            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    File = GetRealPath(File, StorageInfo,client);
                    newname = GetRealPath(newname, StorageInfo,client);

                    CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);
                    GladDBFileMeta.CopyFileMetas("wasabi", StorageInfo.bucket, File, newname);
                    string UserId = GetHdr("x-glad-userid");

                    if (AddDeleteMark)
                    {
                        GladDBFileMeta.AddOrUpdateFileMeta("wasabi", StorageInfo.bucket, newname, DateTime.Now.ToUniversalTime().ToString("u") + "|" + UserId, "last_delete");
                    }

                    // Written even for copy-only calls, as "utc time|user id"; GetVersionList
                    // splits it at '|' to set Version and LastUpdaterGuid.
                    GladDBFileMeta.AddOrUpdateFileMeta("wasabi", StorageInfo.bucket, newname, DateTime.Now.ToUniversalTime().ToString("u") + "|" + UserId, "last_updater");

                    if (copyonly)
                        result.Success = true;
                    else
                    {
                        DeleteObjectRequest dor = new DeleteObjectRequest();
                        dor.BucketName = StorageInfo.bucket;
                        dor.Key = File;
                        DeleteObjectResponse delResponse = client.DeleteObject(dor);
                        if (delResponse != null)
                        {
                            GladDBFileMeta.DeleteFileAllMeta("wasabi", StorageInfo.bucket, File);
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
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;

        }

        Result RestoreFile(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();

            if (path.Contains("__vers__"))
                return RestoreFileOldVersion(path,StorageInfo);

            string deletefilename;
            string containingfolder;
            FileNode found = null;

            int lastIndexofSlash = path.LastIndexOf('/');
            if (lastIndexofSlash == -1)
            {
                containingfolder = "";
                deletefilename = path;
            }
            else
            {
                // containingfolder keeps its trailing slash so appending __vers__/ gives
                // a/__vers__/; a root-level name uses __vers__/ directly.
                containingfolder = path.Substring(0, lastIndexofSlash + 1);
                deletefilename = path.Substring(lastIndexofSlash + 1);
            }

            try
            {
                if (containingfolder == "")
                    containingfolder = "__vers__/";
                else
                    containingfolder += "__vers__/";

                List<FileNode> children = ListContent(containingfolder,StorageInfo,false);

                foreach (FileNode child in children)
                {
                    if (child.IsFolder)
                        continue;

                    // name@@ticks splits on '@' into three parts with an empty middle:
                    // report.txt@@638000000000000000 gives report.txt, empty, 638000000000000000.
                    // A name containing another '@' yields a different count and is skipped.
                    string[] partsOfName = child.Key.Split(new char[] { '@' });

                    if (partsOfName.Length != 3)
                    {
                        continue;
                    }

                    if (String.Compare(partsOfName[0], deletefilename) != 0)
                    {
                        continue;
                    }

                    // long.Parse throws on a non-numeric tail; the outer catch then ends the whole
                    // restore with the result as first built.
                    long ticks = long.Parse(partsOfName[2]);
                    child.Version = ticks;
                    if (found == null || child.Version > found.Version)
                        found = child;
                }

                if (found == null)
                {
                    result.Reason = FAILED_REASON.cannotfind.ToString();
                    return result;
                }
                // The version key is relative to the request path; InternalMoveFileEx resolves it
                // and the target and removes the version after copying, so the restored version
                // leaves the version list.
                result = InternalMoveFileEx(containingfolder + found.Key, path, false, false);
            }
            catch (Exception)
            {

            }

            return result;
        }

        Result RestoreFileOldVersion(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();

            int verindex = path.IndexOf("__vers__");
            string prefix = path.Substring(0, verindex);
            string lastpart = path.Substring(verindex+9);
            string[] Allparts = lastpart.Split(new char[] { '@' });
            // The restore proceeds only if the current file was backed up.
            Result backupResult = BackupFile(prefix + Allparts[0], StorageInfo,false);
            if (backupResult == null || backupResult.Success == false)
                return backupResult;
            result = InternalMoveFileEx(path, prefix + Allparts[0], false,false);
            return result;
        }

        /// <summary>
        /// Folders and files share the same last_modified record, keyed by the resolved path.
        /// </summary>
        public Result SetFolderLastModified(string path, DateTime d)
        {
            return SetLastModified(path, d);
        }

        /// <summary>
        /// Stores the timestamp only as a last_modified record in UTC "u" text; the object itself
        /// is not rewritten. File info and listings replace the store's own modification time with
        /// this value whenever it is present. Success is whatever AddOrUpdateFileMeta reports.
        /// </summary>
        public Result SetLastModified(string path, DateTime d)
        {
            Result result = new Result();

            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Reason = FAILED_REASON.cannotfindstorage.ToString("f");
                return result;
            }

            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                
                    string RealPath = this.GetRealPath(path, StorageInfo,client);

                    result.Success = GladDBFileMeta.AddOrUpdateFileMeta("wasabi", StorageInfo.bucket, RealPath, d.ToUniversalTime().ToString("u"), "last_modified");

                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (AmazonS3Exception s3Exception)
            {
                result.Reason = s3Exception.Message;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// On NoSuchKey or NotFound, the path is retried as a folder. Other errors report failure.
        /// </summary>
        BasicFileInfo InternalGetBasicFileInfoWithRealPath(string RealPath, StorageInfo StorageInfo, AmazonS3Client client, bool TestFolder)
        {
            // LastUpload keeps the store's own write time while LastModified may be replaced by a
            // last_modified record set through SetLastModified, so version names follow real
            // writes even when a different modification time was recorded.
            BasicFileInfo bfi = new BasicFileInfo();
            try
            {
                GetObjectMetadataRequest gmr = new GetObjectMetadataRequest();
                gmr.BucketName = StorageInfo.bucket;
                gmr.Key = RealPath;

                GetObjectMetadataResponse Meta = client.GetObjectMetadata(gmr);
                bfi.Success = true;
                bfi.FileExist = true;
                bfi.Size = Meta.ContentLength;
                bfi.ETag = Meta.ETag;
                bfi.LastModified = Meta.LastModified.ToUniversalTime().ToString("u");
                bfi.LastUpload = bfi.LastModified;
                string gladdblastmodified =  GladDBFileMeta.GetFileMeta("wasabi", StorageInfo.bucket, gmr.Key, "last_modified");
                if (!string.IsNullOrEmpty(gladdblastmodified))
                    bfi.LastModified = gladdblastmodified;
                return bfi;
            }
            catch (AmazonS3Exception ex)
            {

                GladTrace.WriteLine("[wasabi]get file info, failed:" + RealPath + "," + ex.ErrorCode);

                // A missing object may still be a folder, so the lookup continues with the
                // folder-marker check and passes TestFolder along.
                if (ex.ErrorCode == "NoSuchKey" || ex.ErrorCode == "NotFound")
                    return InternalGetFolderInfo(RealPath, StorageInfo, client, TestFolder);
                bfi.Success = false;
                bfi.Reason = ex.Message;
            }
            catch (Exception ex)
            {

                GladTrace.WriteLine("[wasabi]get file info, failed:" + RealPath + "," + ex.ToString());

                    bfi.Success = false;
                    bfi.Reason = ex.Message;
            }

            return bfi;

        }

        /// <summary>
        /// Opens and disposes its own client around the real-path lookup; failures while creating
        /// the client or resolving the path become Success false with the message.
        /// </summary>
        BasicFileInfo InternalGetBasicFileInfo(string path, StorageInfo StorageInfo, bool TestFolder)
        {
            BasicFileInfo bfi = new BasicFileInfo();
            
            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    string RealPath = GetRealPath(path, StorageInfo,client);
                   return InternalGetBasicFileInfoWithRealPath(RealPath, StorageInfo, client, TestFolder);
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (Exception ex)
            {
                bfi.Success = false;
                bfi.Reason = ex.Message;
            }

            return bfi;

        }

        /// <summary>
        /// Checks for the folder marker object, the key plus a trailing '/', as MkdirInternal
        /// creates it. When the marker is missing and TestFolder is set, a listing under the prefix
        /// decides; otherwise, and for any other S3 error code, the result is Success true with
        /// FileExist false. Other exceptions report failure.
        /// </summary>
        BasicFileInfo InternalGetFolderInfo(string RealPath, StorageInfo StorageInfo, AmazonS3Client client,bool TestFolder)
        {
            BasicFileInfo bfi = new BasicFileInfo();
            
            try
            {
                GetObjectMetadataRequest gmr = new GetObjectMetadataRequest();
                gmr.BucketName = StorageInfo.bucket;
                gmr.Key = RealPath + "/";

                GetObjectMetadataResponse response = client.GetObjectMetadata (gmr);
                bfi.Success = true;
                bfi.FileExist = true;
                bfi.IsFolder = true;
                bfi.Size = response.ContentLength;
                bfi.ETag = response.ETag;
                // The raw Last-Modified header text is used here, not the "u" format that file
                // lookups produce.
                bfi.LastModified = response.Headers["Last-Modified"];

                return bfi;
            }
            catch (AmazonS3Exception ex)
            {
                GladTrace.WriteLine("[wasabi]get folder info, failed:" + RealPath + "," + ex.ErrorCode + "," + TestFolder.ToString());
                if (TestFolder && (ex.ErrorCode == "NoSuchKey" || ex.ErrorCode == "NotFound"))
                    return InternalGetFolderInfoEx(RealPath, StorageInfo, client);
                bfi.Success = true;
                bfi.FileExist = false;
            }
            catch (Exception ex)
            {
                GladTrace.WriteLine("[wasabi]get folder info, failed:" + RealPath + "," + ex.ToString());
                bfi.Success = false;
                bfi.Reason = ex.Message;
            }

            return bfi;

        }

        /// <summary>
        /// Detects a folder that exists only through keys under RealPath/. One delimiter listing is
        /// enough: any direct object or any sub-prefix means the folder exists, and with no stored
        /// time LastModified is set to now. When nothing is found the fresh BasicFileInfo is
        /// returned with neither flag set here; an S3 error reads as not existing and other
        /// exceptions report failure.
        /// </summary>
        BasicFileInfo InternalGetFolderInfoEx(string RealPath, StorageInfo StorageInfo, AmazonS3Client client)
        {
            BasicFileInfo bfi = new BasicFileInfo();

            string foldername = RealPath + "/";
            bool found = false;

            int lastIndexofSlash = RealPath.LastIndexOf('/');
            if (lastIndexofSlash > 0)
                foldername = RealPath.Substring(lastIndexofSlash + 1) + "/";

            try
            {
                ListObjectsRequest lor = new ListObjectsRequest();
                lor.BucketName = StorageInfo.bucket;
                lor.Delimiter = "/";
                lor.Prefix = RealPath + "/";

                ListObjectsResponse response = client.ListObjects(lor);
                GladTrace.WriteLine("[wasabi]get fodler info ex:" + RealPath+","+StorageInfo.bucket+","+response.S3Objects.Count+","+response.CommonPrefixes.Count);

                if (response.S3Objects.Count != 0)
                {
                    found = true;
                }
                else if (response.CommonPrefixes.Count>0)
                {
                    found = true;
                }

                if (found)
                {
                    bfi.Success = true;
                    bfi.FileExist = true;
                    bfi.IsFolder = true;
                    bfi.LastModified = DateTime.Now.ToUniversalTime().ToString("u");
                }

                return bfi;
            }
            catch (AmazonS3Exception ex)
            {
                GladTrace.WriteLine("[wasabi]get fodler info ex, failed:" + RealPath + "," + ex.ErrorCode);
                bfi.Success = true;
                bfi.FileExist = false;
            }
            catch (Exception ex)
            {
                GladTrace.WriteLine("[wasabi]get folder info ex, failed:" + RealPath + "," + ex.ToString());
                bfi.Success = false;
                bfi.Reason = ex.Message;
            }

            return bfi;

        }

        /// <summary>
        /// Reads the last_updater record, stored as "utc time|id"; any exception during the lookup
        /// gives null, so callers skip the overlay.
        /// </summary>
        string GetLastUpdate(string Path, StorageInfo StorageInfo, AmazonS3Client client)
        {
            string retval = null;

            try
            {
                   retval = GladDBFileMeta.GetFileMeta("wasabi", StorageInfo.bucket, Path, "last_updater");
            }
            catch (Exception)
            {
                retval = null;
            }

            return retval;

        }

        /// <summary>
        /// Reads the last_delete record, stored as "utc time|user id"; any exception during the
        /// lookup gives null.
        /// </summary>
        string GetLastDelete(string Path, StorageInfo StorageInfo, AmazonS3Client client)
        {
            string retval = null;

            try
            {
                retval = GladDBFileMeta.GetFileMeta("wasabi", StorageInfo.bucket, Path, "last_delete");
            }
            catch (Exception)
            {
                retval = null;
            }

            return retval;

        }
  

        /// <summary>
        /// Builds the version list for one file: the current object, if any, followed by every
        /// matching entry in the sibling __vers__ folder. Each entry's Version starts from its
        /// store time or the ticks in its name and is replaced by the last_updater time when one
        /// exists; last_delete supplies the deleting user and time. Success is set up front and
        /// every error is swallowed, so a failure partway still returns Success with whatever was
        /// gathered.
        /// </summary>
        DirResult GetVersionList(string path, StorageInfo StorageInfo)
        {
            string filename;
            string containingfolder;

            DirResult result = new DirResult();
            result.Success =true;
            result.Contents = new List<FileNode>();

            int lastIndexofSlash = path.LastIndexOf('/');
            if (lastIndexofSlash == -1)
            {
                containingfolder = "";
                filename = path;
            }
            else
            {
                containingfolder = path.Substring(0, lastIndexofSlash + 1);
                filename = path.Substring(lastIndexofSlash + 1);
            }

            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    // Resolved as a folder: a/ keeps its trailing slash, while an empty value
                    // becomes the storage folder without one, which is why the __vers__ suffix
                    // below checks EndsWith. Example with storage folder home and names
                    // BiDirChar.Encode leaves unchanged: b.txt gives home, then home/__vers__/;
                    // a/b.txt gives home/a/, then home/a/__vers__/.
                    containingfolder = GetRealPath(containingfolder, StorageInfo, client, true);
                    List<FileNode> children = ListContentWithRealPath(containingfolder, StorageInfo, true, client);

                    foreach (FileNode child in children)
                    {
                        if (child.IsFolder)
                            continue;

                        // Exact, case-sensitive match against the requested leaf name.
                        if (String.Compare(child.Key, filename) != 0)
                        {
                            continue;
                        }

                        child.OrigKey = child.Key;
                        // Version defaults to the store's LastModified in ticks, through the same
                        // parse of "u" text used for version names.
                        child.Version = DateTime.Parse(child.LastModified).Ticks;
                        child.LastUpload = child.LastModified;

                        string lastmetadata = GetLastUpdate(containingfolder + child.Key, StorageInfo, client);
                        if (!string.IsNullOrEmpty(lastmetadata))
                        {
                            string[] lastMetaDataParts = lastmetadata.Split(new char[] { '|' });
                            // The last_updater time overrides Version and LastUpload, so ordering
                            // follows the recorded update time instead of the object's store time.
                            child.Version = DateTime.Parse(lastMetaDataParts[0]).Ticks;
                            child.LastUpload = DateTime.Parse(lastMetaDataParts[0]).ToUniversalTime().ToString("u");
                            try
                            {
                                // A second field that is not a GUID leaves LastUpdaterGuid unset;
                                // SetLastUpdaterId stores whatever Id it is given.
                                child.LastUpdaterGuid = new Guid(lastMetaDataParts[1]);
                            }
                            catch (Exception)
                            {

                            }
                        }

                        
                        try
                        {
                            lastmetadata = GetLastDelete(containingfolder + child.Key, StorageInfo, client);
                            if (!string.IsNullOrEmpty(lastmetadata))
                            {
                                string[] lastMetaDataParts = lastmetadata.Split(new char[] { '|' });
                                child.LastDeleteUserId = lastMetaDataParts[1];
                                child.LastDeleteTick = DateTime.Parse(lastMetaDataParts[0]).Ticks;
                            }
                        }
                        catch (Exception)
                        {

                        }

                        result.Contents.Add(child);

                    }

                    if (containingfolder == "")
                        containingfolder = "__vers__/";
                    else
                    {
                        if (containingfolder.EndsWith("/"))
                        {
                            containingfolder = containingfolder + "__vers__/";
                        }
                        else
                        {
                            containingfolder = containingfolder + "/__vers__/";
                        }
                    }
                    List<FileNode> versionchildren = ListContentWithRealPath(containingfolder, StorageInfo, true, client);
                    foreach (FileNode child in versionchildren)
                    {
                        if (child.IsFolder)
                            continue;

                        string[] partsOfName = child.Key.Split(new char[] { '@' });

                        if (partsOfName.Length != 3)
                        {
                            continue;
                        }

                        long ticks = long.Parse(partsOfName[2]);

                        // OrigKey is rebuilt as __vers__/name@@ticks relative to the file's
                        // folder; prefixed with that folder it forms a path that DeleteFile and
                        // RestoreFile both treat as one specific version, since they branch on
                        // __vers__.
                        child.OrigKey = "__vers__/" + partsOfName[0]+"@@"+ partsOfName[2];
                        if (String.Compare(partsOfName[0], filename) != 0)
                        {
                            continue;
                        }

                        child.Version = ticks;
                        // new DateTime(ticks) has unspecified kind, which ToUniversalTime treats
                        // as local, undoing the local conversion that produced the ticks, so
                        // LastUpload shows the original UTC time again.
                        child.LastUpload = new DateTime(ticks).ToUniversalTime().ToString("u");
                        child.LastModified = child.LastUpload;

                        // Version metadata is keyed by the full version key, where CopyFileMetas
                        // placed the original's records when the version was made.
                        string gladmeta = GladDBFileMeta.GetFileMeta("wasabi", StorageInfo.bucket, containingfolder+partsOfName[0]+"@@" + partsOfName[2], "last_modified");
                        if (!string.IsNullOrEmpty(gladmeta))
                            child.LastModified = gladmeta;


                        string lastmetadata = GetLastUpdate(containingfolder + partsOfName[0]+"@@" + partsOfName[2], StorageInfo,client);
                        if (!string.IsNullOrEmpty(lastmetadata))
                        {
                            string[] lastMetaDataParts = lastmetadata.Split(new char[] { '|' });
                            child.Version = DateTime.Parse(lastMetaDataParts[0]).Ticks;
                            child.LastUpload = DateTime.Parse(lastMetaDataParts[0]).ToUniversalTime().ToString("u");
                            try
                            {
                                child.LastUpdaterGuid = new Guid(lastMetaDataParts[1]);
                            }
                            catch (Exception)
                            {

                            }
                        }

                        try
                        {
                            lastmetadata = GetLastDelete(containingfolder + partsOfName[0] + "@@" + partsOfName[2], StorageInfo, client);
                            if (!string.IsNullOrEmpty(lastmetadata))
                            {
                                string[] lastMetaDataParts = lastmetadata.Split(new char[] { '|' });
                                child.LastDeleteUserId = lastMetaDataParts[1];
                                child.LastDeleteTick = DateTime.Parse(lastMetaDataParts[0]).Ticks;
                            }
                        }
                        catch (Exception)
                        {

                        }

                        result.Contents.Add(child);
                    }
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (Exception)
            {

            }

            return result;
        }

        /// <summary>
        /// Folds the __vers__ folder into a plain listing for the versioned view. Names that exist
        /// only as versions are deleted files: they set HasDeleted and, with x-glad-showdeleted
        /// equal to 1, are appended with LastOp 'd'. Names that also exist live get a VersionCount.
        /// Desktop clients and failed or content-less results pass through unchanged. client
        /// belongs to the caller and is not disposed here.
        /// </summary>
        DirResult AdjustDirResult(DirResult dr, string folder, StorageInfo StorageInfo, AmazonS3Client client,List<FileNode> DeletedFolders)
        {
            if (dr == null || dr.Success == false || dr.Contents == null || (m_Client != null && m_Client.FromDesktopClient))
                return dr;

            Dictionary<string, FileNode> mapofcurrentitems = new Dictionary<string, FileNode>();

            string showdeleted = GetHdr("x-glad-showdeleted");
            bool ShowDeleted = false;
            if (!string.IsNullOrEmpty(showdeleted))
            {
                if (string.Compare(showdeleted,"1",true) == 0)
                    ShowDeleted = true;
            }

            // Folders soft-deleted through RmDir were held back by Dir; when deleted items are
            // requested they are added here, marked 'd' and tagged InplaceVer.
            if (ShowDeleted)
            {
                foreach (FileNode tmpfn in DeletedFolders)
                {
                    if (mapofcurrentitems.ContainsKey(tmpfn.Key) == false)
                    {
                        dr.HasDeleted = true;
                        if (ShowDeleted == false)
                            continue;
                        dr.Contents.Add(tmpfn);

                        mapofcurrentitems[tmpfn.Key] = tmpfn;

                        tmpfn.LastOp = 'd';
                        tmpfn.Context = "InplaceVer";
                    }
                }
            }

            // folder is the resolved path: the root becomes __vers__/ and other folders get
            // /__vers__/ with exactly one slash.
            if (folder == "")
                folder = "__vers__/";
            else
            {
                if (folder.EndsWith("/"))
                    folder = folder + "__vers__/";
                else
                    folder = folder + "/__vers__/";
            }

            List<FileNode> verdir = ListContentWithRealPath(folder, StorageInfo,true, client);
            // With no versions the listing returns early and no item gets a VersionCount.
            if (verdir.Count == 0)
                return dr;

            // Live items are mapped by leaf name so each version can find its counterpart; deleted
            // folders added above are already in the map and are not replaced.
            foreach (FileNode tmpfn in dr.Contents)
            {
                if (mapofcurrentitems.ContainsKey(tmpfn.Key) == false)
                    mapofcurrentitems[tmpfn.Key] = tmpfn;
            }

            foreach (FileNode filefn in verdir)
            {
                try
                {
                    // Entries without the name@@ticks shape throw on the third part or in
                    // long.Parse and are skipped by the catch below, unchanged.
                    string[] partsOfName = filefn.Key.Split(new char[] { '@' });

                    long ticks = long.Parse(partsOfName[2]);
                    filefn.OrigKey = filefn.Key;

                    // Key becomes the plain file name while the full version name is kept in
                    // OrigKey, so a deleted file is listed under its original name.
                    filefn.Key = partsOfName[0];
                    filefn.Version = ticks;
                    if (mapofcurrentitems.ContainsKey(partsOfName[0]) == false)
                    {
                        //file is deleted, since there is no marker
                        dr.HasDeleted = true;

                        if (ShowDeleted == false)
                            continue;

                        dr.Contents.Add(filefn);
                        mapofcurrentitems[partsOfName[0]] = filefn;
                        filefn.LastOp = 'd';
                        if (filefn.IsFolder)
                            filefn.Context = "InplaceVer";
                    }
                    else
                    {
                        //file exists, update to make sure it is the latest version
                        FileNode oldinfolder = mapofcurrentitems[partsOfName[0]];
                        // Starting from 0, the first version makes the count 2, counting the live
                        // file too, and each further version adds 1; three stored versions of a
                        // live file therefore give 4.
                        oldinfolder.VersionCount = oldinfolder.VersionCount + 1;
                        if (oldinfolder.VersionCount == 1)
                            oldinfolder.VersionCount = 2;
                        // An entry already shown as deleted is updated only by newer versions, so
                        // its row describes the most recent stored copy.
                        if (oldinfolder.LastOp == 'd')
                        {
                            if (filefn.Version > oldinfolder.Version)
                            {
                                oldinfolder.Version = filefn.Version;
                                oldinfolder.OrigKey = filefn.OrigKey;
                                oldinfolder.Size = filefn.Size;
                                oldinfolder.LastModified = filefn.LastModified;
                                oldinfolder.EDTTag = filefn.EDTTag;
                                oldinfolder.ETag = filefn.ETag;
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }

            return dr;
        }

        /// <summary>
        /// Client-owning wrapper: resolves Folder in folder form and lists it. Any exception,
        /// including a failure to create the client, yields an empty list instead of an error.
        /// </summary>
        List<FileNode> ListContent(string Folder, StorageInfo StorageInfo, bool LoadMeta)
        {

            List<FileNode> result = new List<FileNode>();
            try
            {
                ListObjectsResponse response = null;
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    Folder = GetRealPath(Folder, StorageInfo,client, true);
                    return ListContentWithRealPath(Folder, StorageInfo, LoadMeta,client);
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (Exception)
            {

            }

            return result;
        }

        /// <summary>
        /// Lists one level under Folder with a '/' delimiter: sub-prefixes become folder nodes and
        /// objects become file nodes. With LoadMeta, the last_modified and last_delete records for
        /// the folder are fetched once and matched to each file by GladDBFileMeta.HashString of its
        /// leaf name. Errors return whatever was collected unless ThrowOnError is set, in which
        /// case they propagate; PurgeFolderDeleted relies on that.
        /// </summary>
        List<FileNode> ListContentWithRealPath(string Folder, StorageInfo StorageInfo, bool LoadMeta, AmazonS3Client client, bool ThrowOnError = false)
        {

            List<FileNode> result = new List<FileNode>();
            Dictionary<string, string> lastmodifiedMetas = null;
            Dictionary<string, string> lastDeleteMetas = null;
            try
            {
                ListObjectsResponse response = null;


                ListObjectsRequest lor = new ListObjectsRequest();
                lor.BucketName = StorageInfo.bucket;
                lor.Delimiter = "/";

                if (LoadMeta)
                {
                    // Both maps are keyed by hashed leaf names, not by full keys, which is why the
                    // lookups below hash FileName.
                    lastmodifiedMetas = GladDBFileMeta.GetFolderMetas("wasabi", StorageInfo.bucket, Folder, "last_modified");
                    lastDeleteMetas = GladDBFileMeta.GetFolderMetas("wasabi", StorageInfo.bucket, Folder, "last_delete");
                }

                if (!string.IsNullOrEmpty(Folder) && !Folder.EndsWith("/"))
                {
                    Folder += "/";
                }

                string prefix = Folder;
                lor.Prefix = prefix;

                try
                {
                    response = client.ListObjects(lor);
                }
                catch (Exception)
                {
                    if (ThrowOnError)
                        throw;
                    return result;
                }


                foreach (string folderName in response.CommonPrefixes)
                {

                    FileNode fn = new FileNode(folderName);
                    // The version folder itself is hidden unless ClusterSettings.mIncludeVers is
                    // set, and nodes with an empty key are dropped.
                    if (!string.IsNullOrEmpty(fn.Key) && (ClusterSettings.mIncludeVers || String.Compare(fn.Key, "__vers__") != 0))
                        result.Add(fn);
                }
                foreach (Amazon.S3.Model.S3Object obj in response.S3Objects)
                {
                    FileNode fn = new FileNode();


                    string FileName = obj.Key;
                    int lastSlashPos = FileName.LastIndexOf("/");
                    if (lastSlashPos >= 0)
                    {
                        FileName = FileName.Substring(lastSlashPos + 1);
                    }

                    // A zero-length object whose key ends in '/' is a folder marker, such as the
                    // listed folder's own marker, and is skipped; a non-empty object with such a
                    // key would still be listed, with IsFolder true.
                    if (FileName.Length == 0 && obj.Size == 0)
                        continue;

                    fn.ETag = obj.ETag;
                    fn.Key = FileName;
                    fn.LastModified = obj.LastModified.ToUniversalTime().ToString("u");

                        fn.Size = obj.Size;
                        fn.IsFolder = obj.Key.EndsWith("/");

                    // LastUpload keeps the store time even when LastModified is replaced by a
                    // last_modified record below.
                    fn.Version = DateTime.Parse(fn.LastModified).Ticks;
                    fn.LastUpload = fn.LastModified;
                        try
                        {
                            if (lastmodifiedMetas != null)
                            {
                                string hashkey = GladDBFileMeta.HashString(FileName);
                                if (lastmodifiedMetas.ContainsKey(hashkey))
                                {
                                    string lastModifiedMeta = lastmodifiedMetas[hashkey];
                                    if (!string.IsNullOrEmpty(lastModifiedMeta))
                                        fn.LastModified = lastModifiedMeta;
                                }
                            }
                        }
                        catch (Exception)
                        {

                        }

                    try
                    {
                        if (lastDeleteMetas != null)
                        {
                            string hashkey = GladDBFileMeta.HashString(FileName);
                            if (lastDeleteMetas.ContainsKey(hashkey))
                            {
                                string lastDelMeta = lastDeleteMetas[hashkey];
                                if (!string.IsNullOrEmpty(lastDelMeta))
                                {
                                    // last_delete holds "utc time|user"; a value without '|'
                                    // throws on the second part and the catch leaves the node
                                    // without delete information.
                                    string[] lastMetaDataParts = lastDelMeta.Split(new char[] { '|' });
                                    fn.LastDeleteUserId = lastMetaDataParts[1];
                                    fn.LastDeleteTick = DateTime.Parse(lastMetaDataParts[0]).Ticks;
                                }
                            }

                        }
                    }
                    catch (Exception)
                    {

                    }

                    result.Add(fn);

                }
            }
            catch (Exception)
            {
                if (ThrowOnError)
                    throw;
            }

            return result;


        }
         
        #endregion

        /// <summary>
        /// Permanently removes what the versioned view shows as deleted under one folder. First,
        /// items carrying a last_delete record (soft-deleted folders) are deleted recursively and
        /// their record is cleared on success. Then every entry in __vers__ whose base name has no
        /// live, undeleted counterpart is removed, folders recursively and files together with
        /// their metadata. Versions of live items are kept. The first failing version delete
        /// returns its Result; otherwise Success is true.
        /// </summary>
        Result PurgeFolderDeleted(string folder, StorageInfo StorageInfo)
        {
            Result result = new Result();
            Dictionary<string, FileNode> mapofcurrentitems = new Dictionary<string, FileNode>();

            AmazonS3Client client = GetS3CloneClient(StorageInfo);
            try
            {
                string realfolder = GetRealPath(folder, StorageInfo, client,true);
                List<FileNode> folderdir = ListContentWithRealPath(realfolder, StorageInfo, false, client, true);

                Dictionary<string, string> lastDeleteMetas = GladDBFileMeta.GetFolderMetas("wasabi", StorageInfo.bucket, realfolder, "last_delete");

                foreach (FileNode tmpfn in folderdir)
                {
                    string hashKeyFolder = GladDBFileMeta.HashString(tmpfn.Key);
                    // With no record map every item counts as live.
                    if (lastDeleteMetas == null || !lastDeleteMetas.ContainsKey(hashKeyFolder))
                        mapofcurrentitems[tmpfn.Key] = tmpfn;
                    else
                    {
                        // FilesOnly false lists without a delimiter, so every key under the
                        // prefix, at any depth, is deleted.
                        result = RecurDelFolder(realfolder +"/"+ tmpfn.Key+"/", client, StorageInfo.bucket,false);
                        if (result != null && result.Success)
                            GladDBFileMeta.DeleteFileMeta("wasabi", StorageInfo.bucket, realfolder +"/"+ tmpfn.Key , "last_delete");

                    }
                }

                if (realfolder == "")
                    realfolder = "__vers__/";
                else
                    realfolder = realfolder + "/__vers__/";

               
                List<FileNode> verdir = ListContentWithRealPath(realfolder, StorageInfo, false, client);
                if (verdir.Count == 0)
                {
                    result.Success = true;
                    return result;
                }

                foreach (FileNode filefn in verdir)
                {
                    try
                    {
                        string[] partsOfName = filefn.Key.Split(new char[] { '@' });

                        // The base name is the text before the first '@'; a version whose base
                        // name is in the live map belongs to an existing item and is kept.
                        if (mapofcurrentitems.ContainsKey(partsOfName[0]) == true)
                        {
                            continue;
                        }

                        if (filefn.IsFolder)
                            result = RecurDelFolder(realfolder + filefn.Key, client, StorageInfo.bucket,false);
                        else
                        {

                            try
                            {
                                DeleteObjectRequest dor = new DeleteObjectRequest();
                                dor.BucketName = StorageInfo.bucket;
                                string tmpkeyforremoveoldver = realfolder + filefn.Key;
                                // Backslashes become slashes before the delete, so the delete and
                                // the metadata removal use the same key.
                                tmpkeyforremoveoldver =  tmpkeyforremoveoldver.Replace("\\", "/");
                                dor.Key = tmpkeyforremoveoldver;
                                DeleteObjectResponse delResponse = client.DeleteObject(dor);
                                GladDBFileMeta.DeleteFileAllMeta("wasabi", StorageInfo.bucket, tmpkeyforremoveoldver);
                                result.Success = true;
                            }
                            catch (Exception ex1)
                            {
                                result.Success = false;
                                result.Reason = ex1.Message;
                            }

                        }

                        // A failure stops the purge; items already deleted stay deleted, as
                        // nothing is rolled back.
                        if (result == null || result.Success == false)
                            return result;
                    }
                    catch (Exception)
                    {

                    }
                }

            }
            finally
            {
                if (client != null)
                    client.Dispose();
            }

            result.Success = true;
            return result;           

        }

        Result RestoreFolder(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();

            string deletefoldername;
            string containingfolder;
            FileNode found = null;
            try
            {
                GladTrace.WriteLine("[wasabi][restore]" + path);

                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    path = GetRealPath(path, StorageInfo, client, true);

                    // TestFolder true lets a folder without a marker object still count as
                    // existing.
                    BasicFileInfo tmp = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, true);

                    if (tmp != null && tmp.Success && tmp.FileExist)
                    {
                        // A last_delete record on an existing folder means it was only marked
                        // deleted; removing the record makes it visible again.
                        string lastdelete = GladDBFileMeta.GetFileMeta("wasabi", StorageInfo.bucket, path, "last_delete");
                        if (!string.IsNullOrEmpty(lastdelete))
                        {
                            GladTrace.WriteLine("[wasabi][restore]"+ path + ", restore deleted folder itself");
                            result.Success = GladDBFileMeta.DeleteFileMeta("wasabi", StorageInfo.bucket, path, "last_delete");
                            return result;
                        }
                    }

                    int lastIndexofSlash = path.LastIndexOf('/');
                    if (lastIndexofSlash == -1)
                    {
                        containingfolder = "";
                        deletefoldername = path;
                    }
                    else
                    {
                        containingfolder = path.Substring(0, lastIndexofSlash + 1);
                        deletefoldername = path.Substring(lastIndexofSlash + 1);
                    }
                    
                    if (containingfolder == "" )
                        containingfolder = "__vers__/";
                    else
                        containingfolder += "__vers__/";
          

                    List<FileNode> versionfolder = ListContentWithRealPath(containingfolder, StorageInfo, false,client);
                    foreach (FileNode child in versionfolder)
                    {
                        // Only folder entries are candidates; file versions with the same base
                        // name are ignored.
                        if (!child.IsFolder)
                            continue;

                        string[] partsOfName = child.Key.Split(new char[] { '@' });

                        if (partsOfName.Length != 3)
                        {
                            continue;
                        }

                        if (String.Compare(partsOfName[0], deletefoldername) != 0)
                        {
                            continue;
                        }

                        long ticks = long.Parse(partsOfName[2]);
                        child.Version = ticks;
                        if (found == null || child.Version > found.Version)
                            found = child;
                    }

                    if (found == null)
                    {
                        result.Reason = FAILED_REASON.cannotfind.ToString();
                        return result;
                    }

                    // FileOnly false copies every nested key, and DeleteSrc removes the version's
                    // objects after all copies succeed. Example: containingfolder a/__vers__/ and
                    // found docs@@123 give OldPath a/__vers__/docs@@123/ and NewPath a/docs/, so
                    // a/__vers__/docs@@123/x.txt becomes a/docs/x.txt.
                    return RecureCopyFolder(client,StorageInfo,containingfolder + found.Key + "/", path + "/", DateTime.Now, false, true);                   
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }

            }
            catch (Exception)
            {

            }

            return result;
        }

        /// <summary>
        /// Deletes every key under the prefix Key, page by page, by queuing one DeleteWorkitem per
        /// key in an AsynTaskPoolEx and waiting for all of them at the end. An empty listing gives
        /// Success true without any task. All tasks share the caller's client; WaitForResult runs
        /// before returning, so the client is no longer needed afterwards.
        /// </summary>
        Result RecurDelFolder(string Key, AmazonS3Client client, string Bucket,bool FilesOnly)
        {
            AsynTaskPoolEx DeleteItems = null;
            
            Result Result = new Result();
            string Marker = null;

            try
            {

                do
                {
                     ListObjectsRequest lor = new ListObjectsRequest();
                     lor.BucketName = Bucket;
                     // With FilesOnly the '/' delimiter limits the listing to objects directly
                     // under Key; nested keys come back only as prefixes and are not deleted.
                     if (FilesOnly)
                       lor.Delimiter = "/";
                     lor.Prefix = Key;

                     if (!string.IsNullOrEmpty(Marker))
                         lor.Marker = Marker;

                    ListObjectsResponse response = client.ListObjects(lor);
                    // NextMarker is returned only when a Delimiter is set; without one, the last
                    // key of a truncated page is used as the marker.
                    Marker = response.NextMarker;
                    if (string.IsNullOrEmpty(Marker) && response.IsTruncated == true && response.S3Objects.Count > 0)
                        Marker = response.S3Objects[response.S3Objects.Count - 1].Key;

                    foreach (var S3Object in response.S3Objects)
                    {
                        if (DeleteItems == null)
                            DeleteItems = new AsynTaskPoolEx();
                        DeleteItems.AddTaskItem(new DeleteWorkitem(client, Bucket, S3Object.Key));                      
                    }

                    if (string.IsNullOrEmpty(Marker))
                    {
                        break;
                    }


                } while (string.IsNullOrEmpty (Marker) == false);
                

                 if (DeleteItems != null)
                   Result = DeleteItems.WaitForResult();
                 else
                     Result.Success = true;

            }
            catch (Exception ex)
            {
                Result.Reason = ex.Message;
            }

            return Result;
        }

        /// <summary>
        /// Copies every object under OldPath to the same relative key under NewPath, then
        /// optionally deletes the sources. Example: OldPath a/old/ and NewPath a/new/ turn
        /// a/old/x/y.txt into a/new/x/y.txt. Copies run in an AsynTaskPoolEx; with FileOnly the
        /// delimiter limits them to objects directly under OldPath. Deletes are only queued while
        /// listing, in a separate AsynTaskPool.
        /// </summary>
        Result RecureCopyFolder(AmazonS3Client client,StorageInfo StorageInfo,string OldPath, string NewPath,DateTime StartTime, bool FileOnly, bool DeleteSrc )
        {
            Result result = new Result();

            AsynTaskPoolEx CopyItems = new AsynTaskPoolEx();
            

            string Marker = null;
            
             // Callers pass both paths with a trailing '/', so the substring keeps exactly the
             // part below the folder.
             int oldpathlength = OldPath.Length;

             AsynTaskPool DelItems = new AsynTaskPool();


            try
            {

                do
                {
                    ListObjectsRequest lor = new ListObjectsRequest();
                    lor.BucketName = StorageInfo.bucket;
                    lor.Prefix = OldPath;
                    if (FileOnly)
                        lor.Delimiter = "/";

                    if (!string.IsNullOrEmpty(Marker))
                        lor.Marker = Marker;

                    ListObjectsResponse response = client.ListObjects(lor);

                    Marker = response.NextMarker;
                    if (string.IsNullOrEmpty(Marker) && response.IsTruncated == true && response.S3Objects.Count > 0)
                        Marker = response.S3Objects[response.S3Objects.Count - 1].Key;

                    // CopyFolderMetas runs once per listing page with identical arguments.
                    GladDBFileMeta.CopyFolderMetas("wasabi", StorageInfo.bucket, OldPath, NewPath, DeleteSrc);

                   
                    foreach (var S3Object in response.S3Objects)
                    {
                        string newkey = NewPath + S3Object.Key.Substring(oldpathlength);

                        WasabiCopyWorkItem wcwi = new WasabiCopyWorkItem(StorageInfo, S3Object.Key, newkey, client);
                        CopyItems.AddTaskItem(wcwi);

                        if (DeleteSrc)
                            DelItems.AddTaskItem(new DeleteWorkitem (client,StorageInfo.bucket, S3Object.Key));

                       
                    }

                 

                } while (string.IsNullOrEmpty(Marker) == false);

                result = CopyItems.WaitForResult();

                // Deletes start only after all copies report success; a failed copy returns its
                // result and leaves every source object in place.
                if (result != null && result.Success == true && DeleteSrc)
                    result = DelItems.StartExecute();
            }
            catch (Exception ex)
            {
                GladTrace.WriteLine("[wasabi]recur copy folder failed:" + OldPath + "===>" + NewPath + "," + ex.ToString());
                result.Reason = ex.Message;
            }

            return result;

        }

        #region IVelteZoPluginNew Members

       

        /// <summary>
        /// Locking is not offered here: LockFile, UnlockFile, RefreshFileLock and
        /// RenameFileWithLockId all return unsupported_api without touching storage.
        /// </summary>
        public Result LockFile(string path)
        {
            Result result = new Result();

            result.Reason = FAILED_REASON.unsupported_api.ToString();
            return result;
        }

        public Result UnlockFile(string lockid)
        {
            Result result = new Result();

            result.Reason = FAILED_REASON.unsupported_api.ToString();
            return result;
        }

        public Result RefreshFileLock(string lockid)
        {
            Result result = new Result();

            result.Reason = FAILED_REASON.unsupported_api.ToString();
            return result;
        }

        public Result RenameFileWithLockId(string user, string pwd, string path, string lockid, string newname)
        {
            Result result = new Result();

            result.Reason = FAILED_REASON.unsupported_api.ToString();
            return result;
        }

        /// <summary>
        /// Records "utc now|Id" as last_updater for the resolved file path; GetVersionList reads it
        /// to show the updater and to order versions. The object's existence is not checked.
        /// </summary>
        public Result SetLastUpdaterId(string path,string Id)
        {
            Result result = new Result();

            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Reason = FAILED_REASON.cannotfindstorage.ToString("f");
                return result;
            }

            try
            {

                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    path = this.GetRealPath(path, StorageInfo, client, false);

                    GladDBFileMeta.AddOrUpdateFileMeta("wasabi", StorageInfo.bucket, path, DateTime.Now.ToUniversalTime().ToString("u") + "|" + Id, "last_updater");

                    result.Success = true;
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (AmazonS3Exception s3Exception)
            {
                result.Reason = s3Exception.Message;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Rolls the files directly in a folder back to their state at RestoreTime. The listing is
        /// merged with its __vers__ entries by InternalAdjustDirResult, then each file goes through
        /// RestorePreviousFile. Files whose name contains the x-glad-filter text are moved into the
        /// version store instead. Context1 reports how many files were processed. The first restore
        /// failure aborts with Reason "key,reason", and files already restored stay restored.
        /// </summary>
        public Result RestoreFolder(string path, string RestoreTime, bool Recursive)
        {
            Result Result = new Result();


            System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]:"+path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                Result.Success = false;
                Result.Reason = FAILED_REASON.cannotfindstorage.ToString("f");
                return Result;
            }

            path = GetRequestObjectPath(path);

          

            try
            {
                int restoredcount = 0;

                // Round-tripping through UTC "u" text and Parse gives the cutoff the same
                // local-time ticks and whole-second precision as version names and listing
                // versions, so the Version < rver comparisons line up; milliseconds in the input
                // are dropped here.
                DateTime Restored = DateTime.Parse(RestoreTime);
                Restored = Restored.ToUniversalTime();
                string restoredTimeString = Restored.ToString("u");

                Restored = DateTime.Parse(restoredTimeString);


                long rver = Restored.Ticks;

                System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]:" + path+","+ restoredTimeString + ","+ rver);

                Result.Context = "";
                List<FileNode> dir = ListContent(path, StorageInfo, true);
                if (dir == null)
                {
                    System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder], bad dir result:" + path + "," + restoredTimeString + "," + rver);
                    Result.Reason = FAILED_REASON.badDatabaseResult.ToString();
                   return Result;
                }
                // Adds deleted-file entries and fills each item's VerList, newest first; its
                // version listing loads metadata, so LastDeleteTick is known for every version.
                InternalAdjustDirResult(dir, path, StorageInfo);

                string filterSetting = GetHdr("x-glad-filter");

                List<string> PurgeItems =  new List<String>();

                foreach (FileNode fn in dir)
                {

                    if (fn.IsFolder)
                    {
                        // Subfolders are not restored by this call; their names are returned
                        // '|'-joined in Context, e.g. docs|img.
                        if (!string.IsNullOrEmpty(Result.Context))
                            Result.Context += "|";
                        Result.Context += fn.Key;
                        continue;
                    }

                    // Live files have no OrigKey, so using Key makes a purge below name the file
                    // itself.
                    if (string.IsNullOrEmpty(fn.OrigKey))
                        fn.OrigKey = fn.Key;

                    if (!string.IsNullOrEmpty(filterSetting) && fn.Key.Contains(filterSetting))
                    {
                        System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]add purge item:" + path + "," + fn.Key);
                        PurgeItems.Add(fn.OrigKey);
                        continue;
                    }

                    // Folder is the request-relative path; RestorePreviousFile joins it with each
                    // key.
                    Result Restoredret = RestorePreviousFile(path, fn, rver, StorageInfo);
                    if (Restoredret.Success == false)
                    {
                        Result.Reason = fn.Key + "," + Restoredret.Reason;
                        return Result;
                    }
                    restoredcount++;
                }

                foreach (string tmpkey in PurgeItems)
                {
                    Result tmpResult = null;

                    // A purge moves the item to its version key (copy, then delete) by
                    // request-relative path; failures are only traced and do not change Success.
                    if (string.IsNullOrEmpty(path))
                        tmpResult = BackupFileForDelete(tmpkey, StorageInfo, false);
                    else
                        tmpResult = BackupFileForDelete(path + "/" + tmpkey, StorageInfo, false);

                    if (tmpResult == null)
                    {
                        System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]purge item failed:" + path + "," + tmpkey);
                    }
                    else if (tmpResult.Success == false)
                    {
                        System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]purge item failed:" + path + "," + tmpkey +","+ tmpResult.Reason);
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]purge item:" + path + "," + tmpkey);
                    }
                }

                Result.Context1 = restoredcount+"";
                Result.Success = true;
            }
            catch (Exception ex)
            {
                Result.Success = false;
                Result.Reason = ex.Message;
            }

            return Result;

        }

        /// <summary>
        /// Like BackupFile but moves: the object is copied to its version key and then deleted, so
        /// it leaves the live listing. A missing or unreadable object counts as success.
        /// </summary>
        Result BackupFileForDelete(string path, StorageInfo StorageInfo, bool AddDeleteMark)
        {

            AmazonS3Client client = GetS3CloneClient(StorageInfo);
            try
            {
                string RealPath = GetRealPath(path, StorageInfo, client, false);
                return BackupFileWithRealPathForDelete(RealPath, StorageInfo, AddDeleteMark, client, null);
            }
            finally
            {
                if (client != null)
                    client.Dispose();
            }
        }

        Result BackupFileWithRealPathForDelete(string path, StorageInfo StorageInfo, bool AddDeleteMark, AmazonS3Client client, BasicFileInfo bfi)
        {

            System.Diagnostics.Trace.WriteLine("[s3v4][BackupFileWithRealPathForDelete]" + path);

            if (bfi == null)
            {
                bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, false);
                if (bfi == null || bfi.Success == false)
                {

                    System.Diagnostics.Trace.WriteLine("[s3v4][BackupFileWithRealPathForDelete] failed to find" + path);

                    Result fresult = new Result();
                    fresult.Success = true;
                    return fresult;
                }
                if (bfi.FileExist == false)
                {
                    System.Diagnostics.Trace.WriteLine("[s3v4][BackupFileWithRealPathForDelete]not found" + path);
                    Result fresult = new Result();
                    fresult.Success = true;
                    return fresult;
                }
            }

            string verkey;
            int lastIndexofSlash = path.LastIndexOf('/');
            if (lastIndexofSlash == -1)
            {
                verkey = "__vers__/" + path;
            }
            else
            {
                verkey = path.Substring(0, lastIndexofSlash) + "/__vers__/" + path.Substring(lastIndexofSlash + 1);
            }

            // LastUpload here comes straight from the lookup with no fallback, so the version name
            // records the object's store time.
            verkey = verkey + "@@" + DateTime.Parse(bfi.LastUpload).Ticks;

            System.Diagnostics.Trace.WriteLine("[s3v4][BackupFileWithRealPathForDelete]" + path+","+verkey);

            // copyonly false: after the copy the source object and its metadata are removed.
            return InternalMoveFileExWithRealPath(path, verkey, false, AddDeleteMark, StorageInfo, client);

        }

        /// <summary>
        /// Copies an object and its metadata between two request-relative paths. It resolves them
        /// with the static GetRealPath only, so no case-insensitive lookup is made, and the client
        /// it opens serves only the copy.
        /// </summary>
        public Result InternalCopyFile(string File, string newname, StorageInfo StorageInfo)
        {
            Result result = new Result();

            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    File = GetRealPath(File,StorageInfo);
                    newname = GetRealPath(newname, StorageInfo);

                    CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);

                    GladDBFileMeta.CopyFileMetas("wasabi", StorageInfo.bucket, File, newname);

                    result.Success = true;
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;

        }

        /// <summary>
        /// Deletes one object by request-relative path, then removes all of its metadata whether or
        /// not the delete returned a response.
        /// </summary>
        public Result InternalDeleteFile(string File, StorageInfo StorageInfo)
        {
            Result result = new Result();

            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    DeleteObjectRequest dor = new DeleteObjectRequest();
                    dor.BucketName = StorageInfo.bucket;
                    // Leading and trailing slashes are trimmed; an empty result means an empty
                    // path with no storage folder configured, and the call reports success without
                    // deleting anything.
                    dor.Key = GetRealPath(File, StorageInfo).Trim(new char[]{'/'});

                    System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete[1]:{0},{1}", File, dor.Key));

                    if (string.IsNullOrEmpty(dor.Key))
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete[1]:{0},{1}, root", File, dor.Key));
                        result.Success = true;
                        return result;
                    }

                    DeleteObjectResponse delResponse = client.DeleteObject(dor);

                    if (delResponse != null)
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete:{0},{1}, result:{2},{3}", File, dor.Key,delResponse.DeleteMarker,delResponse.HttpStatusCode));
                        result.Success = true;
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete:{0},{1}, result:null", File, dor.Key));
                    }

                    GladDBFileMeta.DeleteFileAllMeta("wasabi", StorageInfo.bucket, dor.Key);                   
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete:{0},{1}", File, ex.ToString()));
                result.Reason = ex.Message;
            }

            return result;

        }

        public Result InternalBackupFileForDeleteWithTag(string path, StorageInfo StorageInfo, string LastUpload, string UserId)
        {
            string verkey;
            int lastIndexofSlash = path.LastIndexOf('/');
            if (lastIndexofSlash == -1)
            {
                verkey = "__vers__/" + path;
            }
            else
            {
                verkey = path.Substring(0, lastIndexofSlash) + "/__vers__/" + path.Substring(lastIndexofSlash + 1);
            }

            verkey = verkey + "@@" + DateTime.Parse(LastUpload).Ticks;

            System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete:{0},{1}", path, verkey));
            Result moveResult = InternalCopyFile(path, verkey, StorageInfo);
            if (moveResult.Success == false)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("[s3v4][RestoreFolder]delete:{0},{1}, failed to copy:{2}", path, verkey,moveResult.Reason));
                return moveResult;
            }

            moveResult = InternalDeleteFile(path, StorageInfo);

            return moveResult;
        }

        /// <summary>
        /// Puts back the version that was current at rver. VerList is ordered newest first, so only
        /// the first entry with Version below rver is considered and older ones are never reached.
        /// It is copied over the file only if it had not been deleted by then (LastDeleteTick 0 or
        /// after rver). Example: versions 900, 700 and 500 with rver 800 select 700; if its
        /// LastDeleteTick is 750 the file was already deleted at 800 and nothing is copied. With no
        /// older version the call succeeds without change.
        /// </summary>
        Result RestorePreviousDeletedFile(string Folder, FileNode fn, long rver, StorageInfo StorageInfo)
        {
            Result result = new Result();
            if (fn.VerList == null || fn.VerList.Count ==0 )
            {
                result.Success = true;
                return result;
            }          

            for (int i = 0; i < fn.VerList.Count; i++)
            {
                System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]RestorePreviousDeletedFile:" + Folder + "/__vers__/" + fn.VerList[i].OrigKey + "," + Folder + "/" + fn.Key + "," + rver + "," + fn.VerList[i].Version + "," + fn.VerList[i].LastDeleteTick);

                if (fn.VerList[i].Version < rver)
                {
                    System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]RestorePreviousDeletedFile, match-1:" + Folder + "/__vers__/" + fn.VerList[i].OrigKey + "," + Folder + "/" + fn.Key + "," + rver + "," + fn.VerList[i].Version + "," + fn.VerList[i].LastDeleteTick);

                    if (fn.VerList[i].LastDeleteTick == 0 || fn.VerList[i].LastDeleteTick > rver)
                    {
                        System.Diagnostics.Trace.WriteLine("[s3v4][RestoreFolder]RestorePreviousDeletedFile, match-2:" + Folder + "/__vers__/" + fn.VerList[i].OrigKey + "," + Folder + "/" + fn.Key + "," + rver + "," + fn.VerList[i].Version + "," + fn.VerList[i].LastDeleteTick);

                        // At the root there is no prefix, so the keys are __vers__/... and the
                        // bare file name.
                        string prefix = string.IsNullOrEmpty(Folder) ? "" : Folder + "/";
                        // Copy, not move: the version stays in the store and a later restore can
                        // use it again.
                        Result copyresult = InternalCopyFile(prefix + "__vers__/" + fn.VerList[i].OrigKey, prefix + fn.Key, StorageInfo);
                        if (copyresult.Success == false)
                        {
                            System.Diagnostics.Trace.WriteLine("[s3v4][RestorePreviousDeletedFile], not success:" + Folder + "/__vers__/" + fn.VerList[i].OrigKey + "," + Folder + "/" + fn.Key + ","+ copyresult.Reason);
                            return copyresult;
                        }
                    }

                    result.Success = true;
                    return result;
                }
            }

            result.Success = true;
            return result;   
        }

        /// <summary>
        /// Restores one listing entry to its state at rver. Deleted entries go straight to
        /// RestorePreviousDeletedFile. A live file newer than rver is first moved into the version
        /// store, tagged with its LastUpload and the requesting user, and then the right older
        /// version is copied back; a live file not newer than rver stays as it is.
        /// </summary>
        Result RestorePreviousFile(string Folder, FileNode fn, long rver, StorageInfo StorageInfo)
        {
            Result result = new Result();

            string UserId = GetHdr("x-glad-userid");

            if (fn.LastOp == 'd')
                return RestorePreviousDeletedFile (Folder, fn, rver, StorageInfo);

            // Entries without a Version get one from LastModifiedTime through the same UTC "u"
            // round-trip, so it stays comparable with rver.
            if (fn.Version == 0)
            {
                string lastmodifyutc = fn.LastModifiedTime.ToUniversalTime().ToString("u");
                fn.Version = DateTime.Parse(lastmodifyutc).Ticks;
            }

            System.Diagnostics.Trace.WriteLine("[s3v4][RestorePrevious]:"+fn.Key+","+ fn.Version+"," + rver);

            // A Version above rver means the live file changed after the restore time.
            if (fn.Version > rver)
            {
                // The restore copy goes ahead only once the file has been moved aside.
                Result backupResult = InternalBackupFileForDeleteWithTag((string.IsNullOrEmpty(Folder) ? "" : Folder + "/") + fn.Key, StorageInfo,fn.LastUpload,UserId);
                if (backupResult == null || backupResult.Success == false)
                    return backupResult;
                return RestorePreviousDeletedFile(Folder, fn, rver, StorageInfo);
            }
            else
            {
                result.Success = true;
            }

            return result;
        }

        /// <summary>
        /// Restore-side counterpart of AdjustDirResult, working on a plain list. Deleted files are
        /// always added, with no header check, and every item gains VerList, its stored versions
        /// sorted by Version newest first. Example: a live file with versions 900 and 500 has
        /// VerList [900, 500]; a later 700 is inserted between them.
        /// </summary>
        void InternalAdjustDirResult(List<FileNode> Contents, string folder, StorageInfo StorageInfo)
        {
            if (folder == "")
                folder = "__vers__/";
            else
                folder = folder + "/__vers__/";

            List<FileNode> verdir = ListContent(folder, StorageInfo, true);
            if (verdir.Count == 0)
                return;

            Dictionary<string, FileNode> mapofcurrentitems = new Dictionary<string, FileNode>();
            foreach (FileNode tmpfn in Contents)
            {
                mapofcurrentitems[tmpfn.Key] = tmpfn;
            }

            foreach (FileNode filefn in verdir)
            {
                try
                {
                    string[] partsOfName = filefn.Key.Split(new char[] { '@' });

                    long ticks = long.Parse(partsOfName[2]);
                    filefn.OrigKey = filefn.Key;

                    filefn.Key = partsOfName[0];
                    filefn.Version = ticks;
                    if (mapofcurrentitems.ContainsKey(partsOfName[0]) == false)
                    {
                        Contents.Add(filefn);
                        mapofcurrentitems[partsOfName[0]] = filefn;
                        filefn.LastOp = 'd';
                        if (filefn.IsFolder)
                            filefn.Context = "InplaceVer";
                        // A deleted item's VerList starts with the entry itself, so
                        // RestorePreviousDeletedFile can pick it even when it is the only stored
                        // copy.
                        filefn.VerList = new List<FileNode>();
                        filefn.VerList.Add(filefn);
                    }
                    else
                    {
                        //file exists, update to make sure it is the latest version
                        FileNode oldinfolder = mapofcurrentitems[partsOfName[0]];
                        oldinfolder.VersionCount = oldinfolder.VersionCount + 1;
                        if (oldinfolder.VersionCount == 1)
                            oldinfolder.VersionCount = 2;
                        if (oldinfolder.LastOp == 'd')
                        {
                            if (filefn.Version > oldinfolder.Version)
                            {
                                oldinfolder.Version = filefn.Version;
                                oldinfolder.OrigKey = filefn.OrigKey;
                                oldinfolder.Size = filefn.Size;
                                oldinfolder.LastModified = filefn.LastModified;
                                oldinfolder.EDTTag = filefn.EDTTag;
                                oldinfolder.ETag = filefn.ETag;

                            }
                        }

                        if (oldinfolder.VerList == null)
                        {
                            oldinfolder.VerList = new List<FileNode>();
                            oldinfolder.VerList.Add(filefn);
                        }
                        else
                        {
                            bool hasInserted = false;

                            // Inserting before the first smaller Version keeps descending order;
                            // an equal Version goes after the existing ones.
                            for (int i = 0; i < oldinfolder.VerList.Count; i++)
                            {
                                if (filefn.Version > oldinfolder.VerList[i].Version)
                                {
                                    oldinfolder.VerList.Insert(i,filefn);
                                    hasInserted = true;
                                    break;
                                }
                            }

                            if (!hasInserted)
                                oldinfolder.VerList.Add(filefn);
                        }

                    }
                }
                catch (Exception)
                {

                }
            }

        }

        #endregion

        /// <summary>
        /// Existence test by a metadata request on the exact key. Every exception, not only
        /// not-found, returns false, so a network or permission error also reads as missing.
        /// </summary>
        static bool FileExists(AmazonS3Client client, StorageInfo StorageInfo,  string Key)
        {
            try
            {

                GetObjectMetadataRequest gmr = new GetObjectMetadataRequest();
                gmr.BucketName = StorageInfo.bucket;
                gmr.Key = Key;

                GetObjectMetadataResponse response = client.GetObjectMetadata(gmr);
                if (response != null)
                    return true;
            }
            catch (AmazonS3Exception)
            {

            }
            catch (Exception)
            {

            }

            return false;
        }

        /// <summary>
        /// Folders are probed through their marker object Key/, so a folder that exists only
        /// through deeper keys reads as missing here.
        /// </summary>
        static bool ItemExists(AmazonS3Client client, StorageInfo StorageInfo, string Key, bool IsFolder)
        {
            if (IsFolder)
                return FileExists(client,StorageInfo,Key + '/');
            else
                return FileExists(client, StorageInfo,Key);
        }

        /// <summary>
        /// Maps a key to a stored key whose segments differ only in letter case. It tries the key
        /// as given, then resolves the parent recursively as a folder and tries the joined key,
        /// then lists the parent one level and compares leaf names ignoring case, objects for files
        /// and prefixes for folders. Example: Docs/Report.TXT with stored docs/report.txt: Docs
        /// resolves to docs, docs/Report.TXT is missing, and listing docs/ finds report.txt, giving
        /// docs/report.txt. Without a match the joined key is returned, so new names keep the
        /// requested leaf case.
        /// </summary>
        static string NormalizeKey(AmazonS3Client client,StorageInfo StorageInfo, string Key,bool IsFolder)
        {
            GladTrace.WriteLine("[wasabi]NormalizeKey:" + Key + "," + StorageInfo.folder+","+IsFolder);

            //root path
            if (string.IsNullOrEmpty(StorageInfo.folder) == false && String.Compare(Key, StorageInfo.folder) == 0)
                return Key;

            if (ItemExists(client,StorageInfo,Key,IsFolder))
                return Key;

            string containingfolder = "";
            string filename = "";

            string fullnamenollform = "";

            int lastIndexofSlash = Key.LastIndexOf('/');
            if (lastIndexofSlash == -1)
            {
                filename = Key;
                fullnamenollform = Key;
            }
            else
            {
                // The recursion stops at a key without '/', at the storage folder itself, or at
                // any prefix that already exists as given; each level can cost a metadata request
                // and a listing.
                containingfolder = NormalizeKey(client, StorageInfo, Key.Substring(0,lastIndexofSlash),true);

                filename = Key.Substring(lastIndexofSlash + 1);
                fullnamenollform = containingfolder +"/"+ filename;
            }

            // The joined key is probed again only when the parent's case changed.
            if (String.Compare(fullnamenollform, Key) != 0)
            {
                if (ItemExists(client, StorageInfo, fullnamenollform, IsFolder))
                    return fullnamenollform;
            }

           try
            {

                ListObjectsResponse response = null;


                ListObjectsRequest lor = new ListObjectsRequest();
                lor.BucketName = StorageInfo.bucket;
                lor.Delimiter = "/";


                string prefix = containingfolder;
                if (!string.IsNullOrEmpty(prefix) && !prefix.EndsWith("/"))
                {
                    prefix += "/";
                }

                lor.Prefix = prefix;
                
                GladTrace.WriteLine("[wasabi]NormalizeKey,list obkects:" + Key + "," + StorageInfo.bucket + ",[" + prefix + "]");

                try
                {
                    
                    response = client.ListObjects(lor);
                }
                catch (Exception)
                {
                    return fullnamenollform;
                }
                if (IsFolder)
                {
                    foreach (string tmpFolderName in response.CommonPrefixes)
                    {

                        FileNode tmp = new FileNode(tmpFolderName);
                        GladTrace.WriteLine("[wasabi]NormalizeKey:" + Key + "," + StorageInfo.folder + "," + IsFolder + "," + tmp.Key+","+filename);
                        // Case-insensitive match; when several prefixes differ only in case, the
                        // first in listing order wins.
                        if (String.Compare(tmp.Key, filename, true) == 0)
                        {
                            if (!string.IsNullOrEmpty(containingfolder))
                                return containingfolder+"/"+tmp.Key;
                            return tmp.Key;
                        }
                    }
                }
                else
                {
                    foreach (Amazon.S3.Model.S3Object obj in response.S3Objects)
                    {

                        string FileName = obj.Key; 

                        int lastSlashPos = FileName.LastIndexOf("/");
                        if (lastSlashPos >= 0)
                        {
                            FileName = FileName.Substring(lastSlashPos + 1);
                        }

                        if (FileName.Length == 0 && obj.Size == 0)
                            continue;

                        GladTrace.WriteLine("[wasabi]NormalizeKey:" + Key + "," + StorageInfo.folder + "," + IsFolder + "," + FileName + "," + filename);

                        if (String.Compare(FileName, filename, true) == 0)
                        {
                            if (!string.IsNullOrEmpty(containingfolder))
                                return containingfolder + "/" + FileName;
                            return FileName;
                           
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            return fullnamenollform;
        }

        /// <summary>
        /// Same resolution when the caller does not know whether Key is a file or a folder: each
        /// probe tries both forms, and the listing checks prefixes before objects, so a folder wins
        /// over a file of the same name.
        /// </summary>
        static string NormalizeKey(AmazonS3Client client, StorageInfo StorageInfo, string Key)
        {
            GladTrace.WriteLine("[wasabi]NormalizeKey:" + Key+","+StorageInfo.folder);
            //root path
            if (string.IsNullOrEmpty(StorageInfo.folder) == false && String.Compare(Key, StorageInfo.folder) == 0)
                return Key;


            if (ItemExists(client, StorageInfo, Key,false))
                return Key;

            if (ItemExists(client, StorageInfo, Key, true))
                return Key;

            string containingfolder = "";
            string filename = "";

            string fullnamenollform = "";

            int lastIndexofSlash = Key.LastIndexOf('/');
            if (lastIndexofSlash == -1)
            {
                filename = Key;
                fullnamenollform = Key;
            }
            else
            {
                containingfolder = NormalizeKey(client, StorageInfo, Key.Substring(0, lastIndexofSlash), true);

                filename = Key.Substring(lastIndexofSlash + 1);
                fullnamenollform = containingfolder + "/" + filename;
            }


            // Under this fixed parent value the joined key is returned without probing or listing.
            if (containingfolder == "D8F45A62-81AA-49D8-AB63-7A0BA7CC682E")
                return fullnamenollform;

            if (String.Compare(fullnamenollform, Key) != 0)
            {
                // Probes the folder form first, then the file form.
                if (ItemExists(client, StorageInfo, fullnamenollform, true) || ItemExists(client, StorageInfo, fullnamenollform, false))
                    return fullnamenollform;
            }

            try
            {

                ListObjectsResponse response = null;


                ListObjectsRequest lor = new ListObjectsRequest();
                lor.BucketName = StorageInfo.bucket;
                lor.Delimiter = "/";


                string prefix = containingfolder;
                if (!string.IsNullOrEmpty(prefix) && !prefix.EndsWith("/"))
                {
                    prefix += "/";
                }

                lor.Prefix = prefix;


                try
                {
                    response = client.ListObjects(lor);
                }
                catch (Exception)
                {
                    return fullnamenollform;
                }
                
                    foreach (string tmpFolderName in response.CommonPrefixes)
                    {

                        FileNode tmp = new FileNode(tmpFolderName);
                        if (String.Compare(tmp.Key, filename, true) == 0)
                        {
                            if (!string.IsNullOrEmpty(containingfolder))
                                return containingfolder + "/" + tmp.Key;
                            return tmp.Key;
                        }
                    }
                
                    foreach (Amazon.S3.Model.S3Object obj in response.S3Objects)
                    {

                        string FileName = obj.Key;

                        int lastSlashPos = FileName.LastIndexOf("/");
                        if (lastSlashPos >= 0)
                        {
                            FileName = FileName.Substring(lastSlashPos + 1);
                        }

                        if (FileName.Length == 0 && obj.Size == 0)
                            continue;

                        if (String.Compare(FileName, filename, true) == 0)
                        {
                            if (!string.IsNullOrEmpty(containingfolder))
                                return containingfolder + "/" + FileName;
                            return FileName;

                        }
                    }
            }
            catch (Exception)
            {

            }

            return fullnamenollform;
        }


        /// <summary>
        /// Resolves a request path to a store key: storage-folder prefix and encoding through the
        /// static overload, then, when ResolveCasePath is on, case resolution with the IsFolder
        /// hint. A trailing '/' is set aside during resolution and appended again, so folder paths
        /// keep their form. Example with storage folder home: a/ becomes home/a/, home/a is
        /// resolved, and the stored home/A/ is returned if that is the existing case.
        /// </summary>
        string GetRealPath(string path, StorageInfo StorageInfo,AmazonS3Client client,bool IsFolder)
        {
            string retval = GetRealPath(path, StorageInfo);
            if (string.IsNullOrEmpty(retval))
                return retval;
            if (!ResolveCasePath)
                return retval;

            string Extra = "";
            if (retval.EndsWith ("/"))
            {
                Extra = "/";
                retval = retval.Substring(0, retval.Length - 1);
            }

            return NormalizeKey(client, StorageInfo, retval, IsFolder) + Extra;
        }

        /// <summary>
        /// Variant without the hint: NormalizeKey then probes both file and folder forms, which
        /// costs extra requests per segment.
        /// </summary>
        string GetRealPath(string path,StorageInfo StorageInfo, AmazonS3Client client)
        {
            string retval = GetRealPath(path, StorageInfo);
                if (string.IsNullOrEmpty(retval))
                    return retval;
            if (!ResolveCasePath)
                return retval;

            string Extra = "";
            if (retval.EndsWith("/"))
            {
                Extra = "/";
                retval = retval.Substring (0,retval.Length -1);
            }

            return NormalizeKey (client, StorageInfo, retval)+Extra;
        }

        /// <summary>
        /// Prefixes the configured storage folder and collapses the double slash at the join; an
        /// empty or slash-only path maps to the folder itself, and without a folder the path is
        /// only encoded. Example: folder home and /a/b give home//a/b, then home/a/b. Every branch
        /// ends in BiDirChar.Encode, so callers always receive the encoded form.
        /// </summary>
        static string GetRealPath(string path,StorageInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.folder))
            {
                return BiDirChar.Encode(path);
            }

            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(path.Trim(new char[] { '/' })))
                return BiDirChar.Encode(info.folder);

            path = info.folder + "/" + path;
            path = path.Replace("//", "/");
            
            return BiDirChar.Encode(path);
        }


        /// <summary>
        /// Connection to the calling host; when null the worker reads headers from the current HTTP
        /// request and uses its defaults for RawDelete and ResolveCasePath.
        /// </summary>
        private VelteZo.WcfClientLibStorage m_Client = null;
        
        /// <summary>
        /// False without a host client, which keeps deletes on the backup and soft-delete paths.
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

        public WasabiWorker(VelteZo.WcfClientLibStorage client)
        {
            m_Client = client;
        }

        string GetTallanorSetting(string name)
        {
            return System.Configuration.ConfigurationManager.AppSettings[name];
        }

        /// <summary>
        /// Header values from the HTTP context are URL-decoded here, while values from m_Client are
        /// returned as it provides them. Without m_Client this needs HttpContext.Current, so a call
        /// outside a request throws.
        /// </summary>
        string GetHdr(string name)
        {
            if (m_Client == null)
                return HttpUtility.UrlDecode(HttpContext.Current.Request.Headers[name]);
            return m_Client.GetHdr(name);
        }

        /// <summary>
        /// x-glad-altpath, when present, replaces the caller's path. One leading slash is removed
        /// from whichever path is used, so /a/b and a/b address the same object; a null DefaultPath
        /// stays null.
        /// </summary>
        string GetRequestObjectPath(string DefaultPath)
        {
            string nameofKey = "x-glad-altpath";
            string tmpAltPath = GetHdr(nameofKey);
            if (!string.IsNullOrEmpty(tmpAltPath))
            {
                if (tmpAltPath.StartsWith("/"))
                {
                    tmpAltPath = tmpAltPath.Substring(1);
                }

                return tmpAltPath;
            }

            if (DefaultPath != null && DefaultPath.StartsWith("/"))
            {
                DefaultPath = DefaultPath.Substring(1);
            }
            return DefaultPath;
        }

        /// <summary>
        /// Builds StorageInfo from the XML in x-glad-storeconfig, parsed into a VelteZoDescriptor
        /// and kept as GSD. It returns null only when the header is absent, which callers turn into
        /// cannotfindstorage or Forbidden; an empty or malformed value still goes to fromXml.
        /// </summary>
        StorageInfo GetInfoFromHeader()
        {
            StorageInfo StorageInfo = new StorageInfo();
            string HeaderForStore = GetHdr("x-glad-storeconfig");
            if (HeaderForStore == null)
            {
                return null;
            }

            VelteZoDescriptor gsd = new VelteZoDescriptor();      
            gsd.fromXml(HeaderForStore);
            StorageInfo.GSD = gsd;
 
            return StorageInfo;
        }

        static AmazonS3Config GetAmazonS3ConfigByStorageInfo(StorageInfo StorageInfo)
        {
            AmazonS3Config setting = new AmazonS3Config();
            setting.UseHttp = false;
            if (!string.IsNullOrEmpty(StorageInfo.accesspoint))
            {
                if (StorageInfo.accesspoint.ToLower().StartsWith("https://"))
                {
                    setting.UseHttp = true;
                    setting.ServiceURL = StorageInfo.accesspoint;
                }
                else if (StorageInfo.accesspoint.ToLower().StartsWith("http://"))
                {
                    setting.UseHttp = true;
                    setting.ServiceURL = StorageInfo.accesspoint;
                }
            }

            return setting;
        }

        /// <summary>
        /// A new client per call, built from the stored access and secret keys; ownership passes to
        /// the caller, which disposes it in a finally.
        /// </summary>
        static AmazonS3Client GetS3CloneClient(StorageInfo StorageInfo)
        {
            
            AmazonS3Config setting = GetAmazonS3ConfigByStorageInfo(StorageInfo);
            AmazonS3Client client = new AmazonS3Client(StorageInfo.accesskey, StorageInfo.secretkey, setting);
     
            return client;
        }


        // IVelteZoWorkerInterface

        public UploadResult UploadFile(string path,string useragent)
        {
            // Upload entry point. x-glad-uploadcap containing s3multipart starts or continues a
            // multipart upload, and containing s3partcomplete completes one. Otherwise a
            // single-PUT session is prepared: the caller gets a URL, the PUT method and headers
            // and sends the bytes itself, so nothing is uploaded here. In a versioned store the
            // current object is copied to __vers__ first unless the path contains one of the
            // excluded substrings.
            string capText = GetHdr("x-glad-uploadcap");

            if (!string.IsNullOrEmpty(capText) && capText.IndexOf("s3multipart") != -1)
            {
                return MultiPartUploadFile(path);
            }
            if (!string.IsNullOrEmpty(capText) && capText.IndexOf("s3partcomplete") != -1)
            {
                return CompletePartUploadFile(path);
            }

            UploadResult result = new UploadResult();
            result.IsHomeDirectory = true;

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Status = System.Net.HttpStatusCode.Forbidden.ToString();
                return result;
            }

            try
            {
                string realpath = "";
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                   realpath = GetRealPath(path, StorageInfo, client,false);
                   // The excluded substrings (two fixed identifiers, gsync_, __vers__ and
                   // g_trashbin) keep those paths out of versioning; similar lists guard
                   // DeleteFile, MoveFile, Rename and RmDir.
                   if (StorageInfo.GSD.IsInplaceVersioned() && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") && !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("__vers__") && !path.Contains("g_trashbin"))
                   {
                       // A failed backup stops here, so no session is handed out that would
                       // replace an object without a stored copy.
                       Result fresult = BackupFileWithRealPathEx(realpath, StorageInfo, false, client, null);
                       if (fresult == null || fresult.Success == false)
                       {
                           result.Reason = fresult.Reason;
                           return result;
                       }
                    }
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }

                // The case-resolving client is already disposed; this NoHttpAmazonS3Client
                // produces the upload session whose URL and headers go back in the result.
                NoHttpAmazonS3Client  ns3client = GetNoHttpS3Client(StorageInfo);
                try
                {

                    string contentype = GetHdr("x-glad-contenttype");
                    PutObjectCreateSessionRequest putObjectCreateSessionRequestt = new PutObjectCreateSessionRequest();
                    putObjectCreateSessionRequestt.BucketName = StorageInfo.bucket; ;
                    putObjectCreateSessionRequestt.Key = realpath;
                    if (!string.IsNullOrEmpty(contentype))
                    {
                        putObjectCreateSessionRequestt.ContentType = contentype;
                    }
                    // DataAtRestEncryption in the descriptor makes the session request AES256
                    // server-side encryption.
                    if (StorageInfo.GSD.DataAtRestEncryption)
                    {
                        GladTrace.WriteLine("[S3Worker]Enable Dare");
                        putObjectCreateSessionRequestt.ServerSideEncryptionMethod = ServerSideEncryptionMethod.AES256;
                    }

                GetUploadSessionResponse response = ns3client.PutObjectCreateSession(putObjectCreateSessionRequestt);

                result.Success = true;
                result.Url = response.URL;
                result.Meta = new List<NamedValue>();
                // Every response header except host is passed back in Meta for the caller to send.
                foreach (string key in response.Headers.Keys)
                {
                    if (key == "host")
                        continue;
                    NamedValue nmv = new NamedValue();
                    nmv.Name = key;
                    nmv.Value = response.Headers[key];
                    result.Meta.Add(nmv);
                }

                result.NextStep = NEXT_STEP.useoriginalurl.ToString("f");
                result.Method = "PUT";
                result.IsHomeDirectory = true;

                // Missing Content-Type and Date entries are added to Meta with empty values and a
                // missing Content-MD5 is added to Para, so the caller always finds these names;
                // the name checks ignore case.
                if (result.Success == true && result.NextStep == "useoriginalurl")
                {
                    bool HasKey1 = false;
                    bool HasKey2 = false;
                    bool HasKey3 = false;

                    foreach (NamedValue nmvpair in result.Meta)
                    {
                        if (nmvpair.Name.ToLower() == "content-type")
                        {
                            HasKey1 = true;
                        }
                        else if (nmvpair.Name.ToLower() == "content-md5")
                        {
                            HasKey2 = true;
                        }
                        else if (nmvpair.Name.ToLower() == "date")
                        {
                            HasKey3 = true;
                        }
                        else
                        {
                        }
                    }

                    if (HasKey1 == false)
                    {
                        NamedValue nmv = new NamedValue();
                        nmv.Name = "Content-Type";
                        nmv.Value = "";
                        result.Meta.Add(nmv);
                    }

                    if (HasKey2 == false)
                    {
                        NamedValue nmv = new NamedValue();
                        nmv.Name = "Content-MD5";
                        nmv.Value = "";
                        result.Para.Add(nmv);
                    }

                    if (HasKey3 == false)
                    {
                        NamedValue nmv = new NamedValue();
                        nmv.Name = "Date";
                        nmv.Value = "";
                        result.Meta.Add(nmv);
                    }

                }

                }
                finally
                {
                    if (ns3client != null)
                        ns3client.Dispose();
                }
            }
            catch (Exception ex)
            {
                result.Status = "fail";
                result.NextStep = ex.Message;
            }

            return result;

        }

        /// <summary>
        /// Returns a presigned GET URL valid for 4 hours 30 minutes, with Expires given in UTC; the
        /// object is not fetched. The key is resolved as a file first. S3 not-found codes map to
        /// cannotfind, and other exceptions report BadRequest with the message.
        /// </summary>
        public DownloadResult CreateDownloadSession(string path)
        {
            DownloadResult result = new DownloadResult();

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.StatusCode = System.Net.HttpStatusCode.Forbidden;
                return result;
            }

            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    Amazon.S3.Model.GetPreSignedUrlRequest request = new Amazon.S3.Model.GetPreSignedUrlRequest();
                    request.BucketName = StorageInfo.bucket;

                    TimeSpan ts = new TimeSpan(4, 30, 0);
                    DateTime dt = DateTime.Now.Add(ts);

                    request.Expires = dt.ToUniversalTime();
                    request.Key = this.GetRealPath(path, StorageInfo, client,false);
                    request.Verb = HttpVerb.GET;
                    // The SDK signs an https link unless told the access point's own protocol.
                    if (!string.IsNullOrEmpty(StorageInfo.accesspoint) && StorageInfo.accesspoint.ToLower().StartsWith("http://"))
                        request.Protocol = Protocol.HTTP;

                    string url = client.GetPreSignedURL(request);

                    result.StatusCode = System.Net.HttpStatusCode.OK;
                    result.Url = url;
                    result.Success = true;
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (AmazonS3Exception s3Exception)
            {
                if (s3Exception.ErrorCode == "NoSuchKey" || s3Exception.ErrorCode == "NotFound")
                    result.Reason = FAILED_REASON.cannotfind.ToString();
                else
                    result.Reason = s3Exception.Message;

            }
            catch (Exception ex)
            {
                result.StatusCode = System.Net.HttpStatusCode.BadRequest;
                result.StatusDescription = ex.Message;
                result.Reason = ex.Message;
                result.Success = false;

            }

            return result;
        }


        /// <summary>
        /// Same endpoint settings and keys as GetS3CloneClient, but a NoHttpAmazonS3Client prepared
        /// with fixHttpHandler; it is used only to produce upload sessions, and the caller disposes
        /// it.
        /// </summary>
        static Amazon.S3.NoHttpAmazonS3Client GetNoHttpS3Client(StorageInfo StorageInfo)
        {
            AmazonS3Config setting = GetAmazonS3ConfigByStorageInfo(StorageInfo);

            NoHttpAmazonS3Client client = new NoHttpAmazonS3Client(StorageInfo.accesskey, StorageInfo.secretkey, setting);

            client.fixHttpHandler();

            return client;
        }
       

        /// <summary>
        /// Prepares the request that completes a multipart upload; x-glad-uploadpara must carry the
        /// upload id, and without it the result is returned untouched. Like the other steps it
        /// returns a URL, headers and a method (POST) instead of completing anything here. No
        /// backup is made at this step; MultiPartUploadFile did that when the upload started.
        /// </summary>
        public UploadResult CompletePartUploadFile(string path)
        {
            
            string CapDetail = GetHdr("x-glad-uploadpara");
            UploadResult result = new UploadResult();
           
            if (string.IsNullOrEmpty(CapDetail))
                return result;

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Status = System.Net.HttpStatusCode.Forbidden.ToString();
                return result;
            }

            try
            {
                string realPath = "";
                AmazonS3Client s3mclient = GetS3CloneClient(StorageInfo);
                try
                {
                    realPath = GetRealPath(path, StorageInfo, s3mclient,false);
                }
                finally
                {
                    if (s3mclient != null)
                        s3mclient.Dispose();
                }

                NoHttpAmazonS3Client  client = GetNoHttpS3Client(StorageInfo);
                try
                {

                    string contentype = GetHdr("x-glad-contenttype");

                    CompleteMultipartUploadCreateSessionRequest request = new CompleteMultipartUploadCreateSessionRequest();
                    request.BucketName = StorageInfo.bucket;
                    request.Key = realPath;
                    request.UploadId = CapDetail;

                    GetUploadSessionResponse response = client.CompleteMultipartUploadCreateSession(request);

                    result.Success = true;
                    result.Url = response.URL;

                    result.Meta = new List<NamedValue>();
                    foreach (string key in response.Headers.Keys)
                    {
                        if (key == "host")
                            continue;
                        NamedValue nmv = new NamedValue();
                        nmv.Name = key;
                        nmv.Value = response.Headers[key];
                        result.Meta.Add(nmv);
                    }



                    result.NextStep = "s3multipart-part";
                    result.Method = "POST";
                    result.IsHomeDirectory = true;



                    if (result.Success == true)
                    {
                        bool HasKey1 = false;
                        bool HasKey2 = false;
                        bool HasKey3 = false;

                        foreach (NamedValue nmvpair in result.Meta)
                        {
                            if (nmvpair.Name.ToLower() == "content-type")
                            {
                                HasKey1 = true;
                            }
                            else if (nmvpair.Name.ToLower() == "content-md5")
                            {
                                HasKey2 = true;
                            }
                            else if (nmvpair.Name.ToLower() == "date")
                            {
                                HasKey3 = true;
                            }
                            else
                            {
                            }
                        }

                        if (HasKey1 == false)
                        {
                            NamedValue nmv = new NamedValue();
                            nmv.Name = "Content-Type";
                            nmv.Value = "";
                            result.Meta.Add(nmv);
                        }

                        if (HasKey2 == false)
                        {
                            NamedValue nmv = new NamedValue();
                            nmv.Name = "Content-MD5";
                            nmv.Value = "";
                            result.Para.Add(nmv);
                        }

                        if (HasKey3 == false)
                        {
                            NamedValue nmv = new NamedValue();
                            nmv.Name = "Date";
                            nmv.Value = "";
                            result.Meta.Add(nmv);
                        }

                    }
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (Exception ex)
            {
                result.Status = "fail";
                result.NextStep = ex.Message;
            }

            return result;

        }

        /// <summary>
        /// Prepares the PUT for one part. up is semicolon-separated: field 0 is the part number and
        /// field 2 the upload id, while field 1 is not read. Example: 3;x;abc prepares part 3 of
        /// upload abc. Fewer than three fields return the result untouched, and a non-numeric part
        /// number throws inside the try and is reported as Status fail with the message in
        /// NextStep.
        /// </summary>
        public UploadResult UploadFilePart(string up,string path)
        {
            UploadResult result = new UploadResult();
            string[] args = up.Split(new char[] { ';' });

            if (args.Length < 3)
                return result;

            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Status = System.Net.HttpStatusCode.Forbidden.ToString();
                return result;
            }
            

            try
            {
                string realpath = "";
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    realpath = GetRealPath(path, StorageInfo, client,false);
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }

             

                NoHttpAmazonS3Client  uploadClient = GetNoHttpS3Client(StorageInfo);
                try
                {

                    string contentype = GetHdr("x-glad-contenttype");

                    UploadPartCreateSessionRequest uploadPartCreateSessionRequest = new UploadPartCreateSessionRequest();
                    uploadPartCreateSessionRequest.BucketName = StorageInfo.bucket; ;
                    uploadPartCreateSessionRequest.Key = realpath;
                    uploadPartCreateSessionRequest.PartNumber = int.Parse(args[0]);
                    uploadPartCreateSessionRequest.UploadId = args[2];

                    GetUploadSessionResponse response = uploadClient.UploadPartCreateSession(uploadPartCreateSessionRequest);

                    result.Success = true;
                    result.Url = response.URL;
                    result.Meta = new List<NamedValue>();
                    foreach (string key in response.Headers.Keys)
                    {
                        if (key == "host")
                            continue;
                        NamedValue nmv = new NamedValue();
                        nmv.Name = key;
                        nmv.Value = response.Headers[key];
                        result.Meta.Add(nmv);
                    }

                    result.NextStep = "s3multipart-part";
                    result.Method = "PUT";
                    result.IsHomeDirectory = true;


                    if (result.Success == true)
                    {
                        bool HasKey1 = false;
                        bool HasKey2 = false;
                        bool HasKey3 = false;

                        foreach (NamedValue nmvpair in result.Meta)
                        {
                            if (nmvpair.Name.ToLower() == "content-type")
                            {
                                HasKey1 = true;
                            }
                            else if (nmvpair.Name.ToLower() == "content-md5")
                            {
                                HasKey2 = true;
                            }
                            else if (nmvpair.Name.ToLower() == "date")
                            {
                                HasKey3 = true;
                            }
                            else
                            {
                            }
                        }

                        if (HasKey1 == false)
                        {
                            NamedValue nmv = new NamedValue();
                            nmv.Name = "Content-Type";
                            nmv.Value = "";
                            result.Meta.Add(nmv);
                        }

                        if (HasKey2 == false)
                        {
                            NamedValue nmv = new NamedValue();
                            nmv.Name = "Content-MD5";
                            nmv.Value = "";
                            result.Para.Add(nmv);
                        }

                        if (HasKey3 == false)
                        {
                            NamedValue nmv = new NamedValue();
                            nmv.Name = "Date";
                            nmv.Value = "";
                            result.Meta.Add(nmv);
                        }

                    }

                }
                finally
                {
                    if (uploadClient != null)
                        uploadClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                result.Status = "fail";
                result.NextStep = ex.Message;
            }

            return result;

        }

        /// <summary>
        /// Multipart flow, one step per call: with x-glad-uploadpara present the call is for a part
        /// and goes to UploadFilePart; without it a new multipart upload is initiated after the
        /// same versioning backup as a single upload, and the reply carries NextStep s3multipart.
        /// Completion is a separate UploadFile call with s3partcomplete.
        /// </summary>
        public UploadResult MultiPartUploadFile(string path)
        {
            UploadResult result = new UploadResult();
            string CapDetailPart = GetHdr("x-glad-uploadpara");
            if (!string.IsNullOrEmpty(CapDetailPart))
            {
                return UploadFilePart(CapDetailPart,path);
            }

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Status = System.Net.HttpStatusCode.Forbidden.ToString();
                return result;
            }

            try
            {

                string realpath = "";
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    realpath = GetRealPath(path, StorageInfo, client,false);
                   if (StorageInfo.GSD.IsInplaceVersioned() && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") && !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("__vers__") && !path.Contains("g_trashbin"))
                   {
                       Result fresult = BackupFileWithRealPathEx(realpath, StorageInfo, false, client, null);
                       if (fresult == null || fresult.Success == false)
                       {
                           result.Reason = fresult.Reason;
                           return result;
                       }
                    }
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }

                NoHttpAmazonS3Client  uploadClient = GetNoHttpS3Client(StorageInfo);
                try
                {

                    string contentype = GetHdr("x-glad-contenttype");

                    InitiateMultipartUploadRequest initiateMultipartUploadRequest = new InitiateMultipartUploadRequest();
                    initiateMultipartUploadRequest.BucketName = StorageInfo.bucket;
                    initiateMultipartUploadRequest.Key = realpath;
                    if (!string.IsNullOrEmpty(contentype))
                    {
                        initiateMultipartUploadRequest.ContentType = contentype;
                    }
                    if (StorageInfo.GSD.DataAtRestEncryption)
                    {
                        GladTrace.WriteLine("[S3Worker]Enable Dare");
                        initiateMultipartUploadRequest.ServerSideEncryptionMethod = ServerSideEncryptionMethod.AES256;
                    }
                        GetUploadSessionResponse response = uploadClient.InitiateMultipartUploadCreateSession(initiateMultipartUploadRequest);

                        result.Success = true;
                        result.Url = response.URL;

                        result.Meta = new List<NamedValue>();
                        foreach (string key in response.Headers.Keys)
                        {
                            if (key == "host")
                                continue;
                            NamedValue nmv = new NamedValue();
                            nmv.Name = key;
                            nmv.Value = response.Headers[key];
                            result.Meta.Add(nmv);
                        }



                        result.NextStep = "s3multipart";
                        result.Method = "POST";
                        result.IsHomeDirectory = true;



                        if (result.Success == true)
                        {
                            bool HasKey1 = false;
                            bool HasKey2 = false;
                            bool HasKey3 = false;

                            foreach (NamedValue nmvpair in result.Meta)
                            {
                                if (nmvpair.Name.ToLower() == "content-type")
                                {
                                    HasKey1 = true;
                                }
                                else if (nmvpair.Name.ToLower() == "content-md5")
                                {
                                    HasKey2 = true;
                                }
                                else if (nmvpair.Name.ToLower() == "date")
                                {
                                    HasKey3 = true;
                                }
                                else
                                {
                                }
                            }

                            if (HasKey1 == false)
                            {
                                NamedValue nmv = new NamedValue();
                                nmv.Name = "Content-Type";
                                nmv.Value = "";
                                result.Meta.Add(nmv);
                            }

                            if (HasKey2 == false)
                            {
                                NamedValue nmv = new NamedValue();
                                nmv.Name = "Content-MD5";
                                nmv.Value = "";
                                result.Para.Add(nmv);
                            }

                            if (HasKey3 == false)
                            {
                                NamedValue nmv = new NamedValue();
                                nmv.Name = "Date";
                                nmv.Value = "";
                                result.Meta.Add(nmv);
                            }

                        }
                }
                finally
                {
                    if (uploadClient != null)
                        uploadClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                result.Status = "fail";
                result.NextStep = ex.Message;
            }

            return result;

        }
        /// <summary>
        /// True without a host client, so case resolution and its extra requests are on by default.
        /// </summary>
        public bool ResolveCasePath
        {
            get
            {
                if (m_Client != null) return m_Client.ResolveCasePath;
                else return true;
            }
        }

        /// <summary>
        /// Runs once before the type is first used; for the edition checked here it sets the SDK's
        /// global application name, which applies to every AWS client in the process, not only to
        /// this worker's.
        /// </summary>
        static WasabiWorker()
        {
            if (TallanorCloud.IsServoEdition())
            {
                Amazon.AWSConfigs.ApplicationName = "Lannolix";
                System.Diagnostics.Trace.WriteLine("[Wasabi]User agent set");
            }           
        }


        // IVelteZoWorkerInterface
        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            // Lists one folder level. x-glad-dirfilter equal to $$verlist$$ turns the call into
            // GetVersionList for path. The incoming marker is URL-decoded and the returned
            // NextMarker URL-encoded, so paging values round-trip through the caller. Folders
            // carrying last_delete are held back into DeleteFolders, and in versioned stores
            // AdjustDirResult merges versions and deleted items afterwards.
            path = GetRequestObjectPath(path);
           
            DirResult result = new DirResult();

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.cannotfindstorage.ToString("f");
                return result;
            }


            string filterSetting = GetHdr("x-glad-dirfilter");
            if (filterSetting == "$$verlist$$")
            {
               return  GetVersionList(path, StorageInfo);
            }

            if (!string.IsNullOrEmpty (marker))
            {

                try
                {
                    marker = HttpUtility.UrlDecode(marker);
                }
                catch (Exception)
                {

                }
            }

            int iMaxKeys = 0;
            // TryParse leaves 0 on failure, and 0 or a negative value sends no MaxKeys, so the
            // store's default page size applies.
            int.TryParse(smaxKeys, out iMaxKeys);

            List<FileNode> DeleteFolders = new List<FileNode>();

            ListObjectsResponse response =null;

            AmazonS3Client client = GetS3CloneClient(StorageInfo);
            try
            {


                ListObjectsRequest lor = new ListObjectsRequest();
                lor.BucketName = StorageInfo.bucket;
                lor.Delimiter = "/";
                if (!string.IsNullOrEmpty(marker))
                    lor.Marker = marker;
                if (iMaxKeys > 0)
                lor.MaxKeys =iMaxKeys;


                path = GetRealPath(path, StorageInfo, client, true);

                string prefix = path;
                if (!string.IsNullOrEmpty(prefix) && !prefix.EndsWith("/"))
                    prefix += "/";


                // Any other dirfilter narrows the listing to keys that start with the filter text
                // before its first '.': filter report.txt under home/a/ lists the prefix
                // home/a/report. Nothing else filters, so report2.doc also matches.
                if (!string.IsNullOrEmpty(filterSetting))
                {
                    string[] partsofkeyFilter = filterSetting.Split(new char[] { '.' });
                    prefix = prefix + partsofkeyFilter[0];
                }


                lor.Prefix = prefix;

                DateTime startDT = DateTime.Now;
                try
                {
                    response = client.ListObjects(lor);
                }
                catch (Exception ex)
                {
                    result.Reason = ex.Message;
                    return result;
                }
                GladTrace.WriteLine("[s3perf]Dir:" + path + "," + (DateTime.Now - startDT).TotalMilliseconds);

                // The metadata maps for the folder are loaded once per call and matched by hashed
                // leaf name below.
                Dictionary<string, string> lastmodifiedMetas = GladDBFileMeta.GetFolderMetas("wasabi", StorageInfo.bucket, path, "last_modified");

                result.IsTruncated = response.IsTruncated;
                // The marker is encoded only when present, so an empty one stays empty.
                result.Marker = response.NextMarker;
                if (!string.IsNullOrEmpty(result.Marker))
                    result.Marker = HttpUtility.UrlEncode(response.NextMarker);
                result.Path = path;

                result.Contents = new List<FileNode>();

                Dictionary<string, string> lastdeleteMetas = GladDBFileMeta.GetFolderMetas("wasabi", StorageInfo.bucket, path, "last_delete");



                foreach (string folderName in response.CommonPrefixes)
                {

                    FileNode fn = new FileNode(folderName);
                    if (!string.IsNullOrEmpty(fn.Key)  && (ClusterSettings.mIncludeVers == true || String.Compare(fn.Key, "__vers__") != 0))
                    {

                        string fnHashKey = GladDBFileMeta.HashString(fn.Key);

                        // A last_delete record marks a soft-deleted folder: it stays out of
                        // Contents but is remembered, so AdjustDirResult can show it when deleted
                        // items are requested.
                        if (lastdeleteMetas == null || lastdeleteMetas.ContainsKey(fnHashKey) == false)
                        {
                            System.Diagnostics.Trace.WriteLine("[dir]add folder:" + path + "," + folderName);
                            //add folder meta
                            try
                            {
                                if (lastmodifiedMetas != null)
                                {
                                    
                                    if (lastmodifiedMetas.ContainsKey(fnHashKey))
                                    {
                                        string lastModifiedMeta = lastmodifiedMetas[fnHashKey];
                                        if (!string.IsNullOrEmpty(lastModifiedMeta))
                                            fn.LastModified = lastModifiedMeta;
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }

                            result.Contents.Add(fn);
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("[dir]add folder, deleted:" + path + "," + folderName);
                            result.HasDeleted = true;
                            DeleteFolders.Add(fn);

                        }
                    }
                }

                // Folder-only listings return here, before files and before the versioned merge,
                // so deleted folders are not added back in this mode.
                if (folderonly)
                {
                    result.Success = true;
                    return result;
                }

                foreach (Amazon.S3.Model.S3Object obj in response.S3Objects)
                {
                    FileNode fn = new FileNode();

                    string FileName = obj.Key;
                    int lastSlashPos = FileName.LastIndexOf("/");
                    if (lastSlashPos >= 0)
                    {
                        FileName = FileName.Substring(lastSlashPos + 1);
                    }

                    // Skips the listed folder's own zero-length marker object.
                    if (FileName.Length == 0 && obj.Size == 0)
                        continue;

                    fn.ETag = obj.ETag;
                    fn.Key = FileName;
                    fn.LastModified = obj.LastModified.ToUniversalTime().ToString("u");

                        fn.Size = obj.Size;
                        fn.IsFolder = obj.Key.EndsWith("/");

                        try
                        {
                            if (lastmodifiedMetas != null)
                            {
                                string hashkey = GladDBFileMeta.HashString(FileName);
                                if (lastmodifiedMetas.ContainsKey(hashkey))
                                {
                                    string lastModifiedMeta = lastmodifiedMetas[hashkey];
                                    if (!string.IsNullOrEmpty(lastModifiedMeta))
                                        fn.LastModified = lastModifiedMeta;
                                }
                            }
                        }
                        catch (Exception)
                        {

                        }


                    result.Contents.Add(fn);

                }

                result.Success = true;


                // The merge runs only for unfiltered listings outside __vers__ and outside the one
                // fixed identifier path.
                if (StorageInfo.GSD.IsInplaceVersioned() && string.IsNullOrEmpty(filterSetting) && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") && !path.Contains("__vers__"))
                {
                    result = AdjustDirResult(result, path, StorageInfo, client,DeleteFolders);

                }
            }
            finally
            {
                if (client != null)
                    client.Dispose();
            }
            
            
            return result;
        }

        /// <summary>
        /// Checks for storage settings, then hands the request-relative path to MkdirInternal.
        /// </summary>
        public Result MkDir(string path)
        {
            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                Result Result = new Result();
                Result.Success = false;
                Result.Reason = FAILED_REASON.cannotfindstorage.ToString("f");
                return Result;
            }


            return MkdirInternal(path, StorageInfo);
        }

        /// <summary>
        /// Removes a folder. In a versioned store outside the excluded paths, headers pick the
        /// action: x-glad-showdeleted=1 restores the folder, x-glad-purge=1 permanently removes its
        /// deleted items, and otherwise, unless RawDelete, the folder is only marked with
        /// last_delete as "utc|user" and its objects stay. All other cases delete every key under
        /// the folder prefix recursively.
        /// </summary>
        public Result RmDir(string path)
        {
            path = GetRequestObjectPath(path);
            Result result = new Result();

            GladTrace.WriteLine("[wasabi][rmdir]:" + path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.cannotfindstorage.ToString("f");

                GladTrace.WriteLine("[wasabi][rmdir]:" + path + ", no info");
                return result;
            }

            try
            {
                string realfolderpath = null;

                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    
                    if (StorageInfo.GSD.IsInplaceVersioned() && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") && !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("__vers__") && !path.Contains("g_trashbin"))
                    {
                        string showdeleted = GetHdr("x-glad-showdeleted");
                        if (!string.IsNullOrEmpty(showdeleted))
                        {
                            if (string.Compare(showdeleted, "1", true) == 0)
                            {
                                GladTrace.WriteLine("[wasabi][rmdir]:" + path + ",restore");
                                return RestoreFolder(path, StorageInfo);
                            }
                        }

                        string purge = GetHdr("x-glad-purge");
                        if (!string.IsNullOrEmpty(purge))
                        {
                            if (string.Compare(purge, "1", true) == 0)
                            {
                                GladTrace.WriteLine("[wasabi][rmdir]:" + path + ", purge");
                                return PurgeFolderDeleted(path, StorageInfo);
                            }

                        }

                        // The soft delete writes only metadata; Dir then hides the folder, and the
                        // private RestoreFolder undoes it by removing the record.
                        if (!RawDelete)
                        {
                            GladTrace.WriteLine("[wasabi][rmdir]:" + path + ", now row delete");

                            Result tmpresult = new Result();
                            realfolderpath = this.GetRealPath(path, StorageInfo, client,true);
                            string UserId = GetHdr("x-glad-userid");
                            tmpresult.Success = GladDBFileMeta.AddOrUpdateFileMeta("wasabi", StorageInfo.bucket, realfolderpath, DateTime.Now.ToUniversalTime().ToString("u") + "|" + UserId, "last_delete");

                            return tmpresult;
                        }


                    }

                    realfolderpath = this.GetRealPath(path, StorageInfo, client,true);
                    GladTrace.WriteLine("[wasabi][rmdir]:" + realfolderpath + ", recur");

                    // The trailing '/' keeps the prefix to this folder's keys; without it,
                    // deleting docs would also match a sibling such as docs2.
                    result = RecurDelFolder(realfolderpath + "/", client, StorageInfo.bucket,false);

                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }

            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Deletes one file. In a versioned store outside the excluded paths, x-glad-showdeleted=1
        /// restores instead; otherwise, unless RawDelete or the path is already inside __vers__,
        /// the file is first copied to its version key with a last_delete mark and then deleted
        /// below. In a non-versioned store, unless RawDelete or an excluded path, the file is moved
        /// into g_trashbin/ and that result is returned. The final delete removes the object and
        /// all of its metadata.
        /// </summary>
        public Result DeleteFile(string path)
        {
            Result Result = new Result();

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                Result.Success = false;
                Result.Reason = FAILED_REASON.cannotfindstorage.ToString("f");
                return Result;
            }


            string showdeleted = GetHdr("x-glad-showdeleted");
            bool ShowDeleted = false;
            if (!string.IsNullOrEmpty(showdeleted))
            {
                if (string.Compare(showdeleted, "1", true) == 0)
                    ShowDeleted = true;
            }

            if (StorageInfo.GSD.IsInplaceVersioned() && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") && !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("g_trashbin"))
            {
                if (ShowDeleted)
                    return RestoreFile(path, StorageInfo);



                // A path inside __vers__ names a stored version; it is deleted directly, which
                // removes that version for good.
                if (!path.Contains("__vers__") )
                {
                  if (!RawDelete)
                  {
                  Result = BackupFile(path, StorageInfo,true);
                  if (Result == null || Result.Success == false)
                  {
                      if (Result != null)
                      {
                        GladTrace.WriteLine(string.Format("[wasabi][deletefile][1]:{0}, {1}", path, Result.Reason));
                      }
                      return Result;
                  }
                  }
                }
               
            }
            else
            {

                if (!RawDelete)
                {

                if (!path.Contains("g_trashbin") && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") && !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("__vers__"))
                {
                    
                    Result trashresult = null;

                    // A leading slash serves as the separator, so /a/b.txt and a/b.txt both go to
                    // g_trashbin/a/b.txt.
                    if (path.StartsWith("/"))
                        trashresult = InternalMoveFile(path, "g_trashbin" + path, false);
                    else
                        trashresult = InternalMoveFile(path, "g_trashbin/" + path, false);

                    if (trashresult != null && trashresult.Success == false)
                    {
                        GladTrace.WriteLine(string.Format("[wasabi][deletefile][2]:{0}-->{1}, {2}", path, "g_trashbin/" + path, trashresult.Reason));
                    }

                    if (trashresult != null && trashresult.Success == false && trashresult.Reason != null && trashresult.Reason.Contains("larger than the maximum allowable size"))
                    {
                        // too large to move into the trash bin: delete it directly below
                    }
                    else
                    {
                        return trashresult;
                    }
                }
                }              
            }

            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    DeleteObjectRequest dor = new DeleteObjectRequest();
                    dor.BucketName = StorageInfo.bucket;
                    // The key is resolved with the case-insensitive lookup, and backslashes are
                    // turned into '/' afterwards.
                    string tmpkeyforremove = this.GetRealPath(path, StorageInfo,client);
                    tmpkeyforremove = tmpkeyforremove.Replace("\\", "/");
                    GladTrace.WriteLine("[wasabi]delete file:" + StorageInfo.bucket + "," + tmpkeyforremove);
                    dor.Key = tmpkeyforremove;
                    DeleteObjectResponse delResponse = client.DeleteObject(dor);
                    GladDBFileMeta.DeleteFileAllMeta("wasabi", StorageInfo.bucket, tmpkeyforremove);

                    // Success does not depend on the delete response; S3 deletes report success
                    // for absent keys, so a missing file is not an error here.
                    Result.Success = true;
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (Exception ex)
            {
                GladTrace.WriteLine(string.Format("[wasabi][deletefile][3]:{0}, {1}", path, ex));
                Result.Reason = ex.Message;
            }

            return Result;

        }

        /// <summary>
        /// Moves or copies one file. In a versioned store (not RawDelete, source outside the
        /// excluded paths) a move first copies the source to its version key with a delete mark and
        /// stops if that fails. The destination is also copied to its own version key so an
        /// overwritten file stays recoverable, and that result is not checked. Then the object and
        /// its metadata are copied and, for a move, the source object is deleted.
        /// </summary>
        public Result MoveFile(string File, string newname, bool copyonly)
        {
            Result result = new Result();
            
            if (string.IsNullOrEmpty (newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            File = GetRequestObjectPath(File);


            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.cannotfindstorage.ToString("f");
                return result;
            }


            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {
                    File = GetRealPath(File,StorageInfo,client);
                    newname = GetRealPath(newname, StorageInfo,client);

                    if (!RawDelete && StorageInfo.GSD.IsInplaceVersioned() && !File.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") && !File.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !File.Contains("gsync_") && !File.Contains("__vers__") && !File.Contains("g_trashbin"))
                    {
                        if (!copyonly)
                        {
                            result = BackupFileWithRealPath(File, StorageInfo, true, client, null);
                            if (result == null || result.Success == false)
                                return result;
                        }
                        // When the destination does not exist this backup succeeds without copying
                        // anything.
                        BackupFileWithRealPath(newname, StorageInfo, false, client,null);
                    }

                    CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);

                    GladDBFileMeta.CopyFileMetas("wasabi", StorageInfo.bucket, File, newname);

                    if (copyonly)
                        result.Success = true;
                    else
                    {
                        DeleteObjectRequest dor = new DeleteObjectRequest();
                        dor.BucketName = StorageInfo.bucket;
                        dor.Key = File;
                       DeleteObjectResponse delResponse = client.DeleteObject(dor);
                     
                        result.Success = true;
                    }
                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;

        }

        /// <summary>
        /// Moves or copies only the objects directly inside Folder, because FileOnly sets the
        /// delimiter, to the same names under newname; subfolders stay where they are. For a move
        /// the sources are deleted only after every copy succeeded.
        /// </summary>
        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            Result result = new Result();

            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            Folder = GetRequestObjectPath(Folder);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.cannotfindstorage.ToString("f");
                return result;
            }

            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                try
                {

                    Folder = GetRealPath(Folder,StorageInfo,client);
                    newname = GetRealPath(newname, StorageInfo,client);
                    result = RecureCopyFolder(client,StorageInfo,Folder +"/", newname +"/", DateTime.Now, true, !copyonly);

                }
                finally
                {
                    if (client != null)
                        client.Dispose();
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
                return result;
            }

            return result;

        }

        /// <summary>
        /// Renames a file or folder within its parent, with name as the new leaf. Example:
        /// home/a/old.txt and new.txt target home/a/new.txt; a path without a parent segment uses
        /// name alone. Folders are copied key by key and then removed; files are copied, backed up
        /// with a delete mark in versioned stores and then deleted.
        /// </summary>
        public Result Rename(string path, string name)
        {
            Result result = new Result();

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.cannotfindstorage.ToString("f");
                return result;
            }

                try
                {
                        AmazonS3Client client = GetS3CloneClient(StorageInfo);
                        try
                        {
                            path = this.GetRealPath(path, StorageInfo, client);
                            string filename = path +"/";
                            int lastIndexofSlash = path.LastIndexOf('/');
                            string parent = name;

                            if (lastIndexofSlash > 0)
                            {
                                parent = path.Substring(0, lastIndexofSlash+1) + name;
                                filename = path.Substring(lastIndexofSlash + 1)+"/";
                            }



                            // TestFolder true lets a folder without a marker object still be
                            // renamed.
                            BasicFileInfo bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client,true);
                            if (!bfi.Success || !bfi.FileExist)
                            {
                                GladTrace.WriteLine("[wasabi]rename, not found:"+path+","+parent);

                                result.Success = false;
                                result.Reason = FAILED_REASON.cannotfind.ToString();
                                return result;
                            }

                            BasicFileInfo newbfi = InternalGetBasicFileInfoWithRealPath(parent, StorageInfo, client, true);
                            // An existing folder at the target blocks a folder rename unless it is
                            // soft-deleted (has last_delete); for a file rename an existing target
                            // does not block.
                            if (newbfi.Success && newbfi.FileExist)
                            {
                                if (bfi.IsFolder)
                                {
                                    if (string.IsNullOrEmpty(GladDBFileMeta.GetFileMeta("wasabi", StorageInfo.bucket, parent,"last_delete")))
                                    {
                                        result.Success = false;
                                        result.Reason = FAILED_REASON.cannotrename_folderexists.ToString();
                                        return result;
                                    }
                                }
                            }

                            if (bfi.IsFolder)
                            {
                                

                                string folderkey = path;
                                if (!folderkey.EndsWith("/"))
                                {
                                    folderkey = folderkey + "/";
                                }

                                string newfolderkey = parent;
                                if (!newfolderkey.EndsWith("/"))
                                {
                                    newfolderkey = newfolderkey + "/";
                                }

                                // Moves all nested keys; the folder's own metadata record moves
                                // only when the copy step and the delete step it starts report
                                // success.
                                Result copyresult = RecureCopyFolder(client,StorageInfo, folderkey, newfolderkey,DateTime.Now, false, true);

                                if (copyresult != null && copyresult.Success)
                                {
                                    GladDBFileMeta.CopyFileMetas("wasabi", StorageInfo.bucket, path, parent);
                                    GladDBFileMeta.DeleteFileAllMeta("wasabi", StorageInfo.bucket, path);
                                }
                                return copyresult;
                            }

                            // The new object exists before the backup and the delete, so a failure
                            // after this point leaves both names present rather than neither.
                            CopyObject(client, StorageInfo.bucket, path, StorageInfo.bucket, parent);
                                
                            GladDBFileMeta.CopyFileMetas("wasabi", StorageInfo.bucket, path, parent);


                            if (StorageInfo.GSD.IsInplaceVersioned() && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") && !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("g_trashbin"))
                            {
                                if (!path.Contains("__vers__") )
                                {
                                    // The bfi from the lookup above is reused, so the version key
                                    // comes from its LastUpload without a second request.
                                    result = BackupFileWithRealPath(path, StorageInfo, true, client,bfi);
                                    if (result == null || result.Success == false)
                                        return result;
                                }
                            }

                            DeleteObjectRequest dor = new DeleteObjectRequest();
                            dor.BucketName = StorageInfo.bucket;
                            dor.Key = path;
                            DeleteObjectResponse delResponse = client.DeleteObject(dor);
                            GladDBFileMeta.DeleteFileAllMeta("wasabi", StorageInfo.bucket, path);

                            result.Success = true;
                        }
                        finally
                        {
                            if (client != null)
                                client.Dispose();
                        }
                }
                catch (Exception ex)
                {
                    result.Reason = ex.Message;
                }
            
            return result;
        }

        /// <summary>
        /// TestFolder is false, so a folder is recognized only through its marker object; a folder
        /// known only by deeper keys reports as not existing.
        /// </summary>
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo bfi = new BasicFileInfo();

            path = GetRequestObjectPath(path);


            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                bfi.Success = false;
                bfi.Reason = FAILED_REASON.cannotfindstorage.ToString("f");
                return bfi;
            }

            return InternalGetBasicFileInfo(path,StorageInfo,false);
        }

        /// <summary>
        /// Advertises the optional features this worker implements: moves, timestamps on files and
        /// folders, folder rename, last-updater records and folder restore.
        /// </summary>
        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo spinfo = new StoragePluginInfo();

            spinfo.FileMove = true;

            spinfo.Success = true;
            spinfo.SetFolderTimeStamp = true;
            spinfo.SetTimeStamp = true;
            spinfo.RenameFolder = true;
            spinfo.SetLastUpdater = true;
            spinfo.RestoreFolder = true;

            return spinfo;
        }

        /// <summary>
        /// Creates a folder as a zero-length marker object realpath/, clears any last_delete record
        /// and stamps last_modified. Before that, unless the folder is soft-deleted, the parent is
        /// listed and a folder or file whose name matches ignoring case fails with existing or
        /// existingfile. An empty path succeeds without a request.
        /// </summary>
        public Result MkdirInternal(string path,StorageInfo StorageInfo)
        {
            Result Result = new Result();

            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    Result.Success = true;
                    return Result;
                }

                AmazonS3Client client = GetS3CloneClient(StorageInfo);
                if (client == null)
                {
                    Result.Success = false;
                    Result.Reason = FAILED_REASON.connectionerror.ToString("f");
                    return Result;
                }

                string tmpPathForCheck = path;
                if (!tmpPathForCheck.EndsWith("/"))
                    tmpPathForCheck += "/";

                // The trailing '/' makes the path resolve in folder form; the slash is then
                // dropped and the key split into parent and leaf. Example: home/a/New gives
                // tmpPathForCheck home/a/, foldername New, and the last_delete lookup key
                // home/a/New.
                string parent = this.GetRealPath(tmpPathForCheck, StorageInfo, client);

                if (parent.EndsWith("/"))
                    parent = parent.Substring(0, parent.Length - 1);

                int lastIndexofSlash = parent.LastIndexOf('/');
                string foldername = "";

                if (lastIndexofSlash == -1)
                {
                    tmpPathForCheck = "/";
                    foldername = parent;
                }
                else
                {
                    tmpPathForCheck = parent.Substring(0, lastIndexofSlash) + "/";
                    foldername = parent.Substring(lastIndexofSlash + 1);
                }

                GladTrace.WriteLine("[wasabi][mkdir]check:" + tmpPathForCheck + "," + foldername);

                // A soft-deleted folder skips the existence check: creating it again revives it,
                // because its last_delete record is cleared below.
                if (string.IsNullOrEmpty(GladDBFileMeta.GetFileMeta("wasabi", StorageInfo.bucket, tmpPathForCheck+foldername, "last_delete")))
                { 
                        ListObjectsRequest lor = new ListObjectsRequest();
                        lor.BucketName = StorageInfo.bucket;
                        lor.Delimiter = "/";

                            lor.Prefix = tmpPathForCheck;

                        ListObjectsResponse response = client.ListObjects(lor);
                        if (response.CommonPrefixes != null && response.CommonPrefixes.Count != 0)
                        {
                            foreach (string folderName in response.CommonPrefixes)
                            {

                                FileNode fn = new FileNode(folderName);
                                GladTrace.WriteLine("[wasabi][mkdir]check:" + tmpPathForCheck + "," + foldername + "," + fn.Key);
                                if (String.Compare(fn.Key, foldername, true) == 0)
                                {
                                    GladTrace.WriteLine("[wasabi][mkdir]check,existings:" + tmpPathForCheck + "," + foldername + "," + fn.Key);
                                    Result.Success = false;
                                    Result.Reason = FAILED_REASON.existing.ToString("f");
                                    return Result;
                                }
                            }
                        }
                        if (response.S3Objects != null && response.S3Objects.Count != 0)
                        {
                            foreach (Amazon.S3.Model.S3Object obj in response.S3Objects)
                            {

                                FileNode fn = new FileNode(obj.Key);
                                GladTrace.WriteLine("[wasabi][mkdir]check,file:" + tmpPathForCheck + "," + foldername + "," + fn.Key);
                                if (String.Compare(fn.Key, foldername, true) == 0)
                                {
                                    GladTrace.WriteLine("[wasabi][mkdir]check,existings file:" + tmpPathForCheck + "," + foldername + "," + fn.Key);

                                    Result.Reason = FAILED_REASON.existingfile.ToString("f");
                                    Result.Success = false;
                                    return Result;
                                }
                            }
                        }

                }
                
                string realpath = this.GetRealPath(path, StorageInfo, client);


                PutObjectRequest por = new PutObjectRequest();
                por.BucketName = StorageInfo.bucket;

                por.Key = realpath + "/";

                // An empty stream makes the marker zero-length, which listings skip as the
                // folder's own marker.
                por.InputStream = new MemoryStream();
          
                PutObjectResponse presponse = client.PutObject(por);


                GladDBFileMeta.DeleteFileMeta("wasabi", StorageInfo.bucket, realpath, "last_delete");
                GladDBFileMeta.AddOrUpdateFileMeta("wasabi", StorageInfo.bucket, realpath, DateTime.Now.ToUniversalTime().ToString("u"), "last_modified");

                Result.Success = true;
            }
            catch (Exception ex)
            {
                Result.Reason = ex.Message;
            }

            return Result;

        }
    }
}
