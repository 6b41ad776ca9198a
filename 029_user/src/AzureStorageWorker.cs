using System;
using System.Collections.Generic;
using System.Configuration;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using VelteZo;

namespace user
{
    /// <summary>
    /// Storage worker for Azure blob storage (endpoint /gladazure/g.svc/). The descriptor gives the
    /// account (AccessKeyId), its key (SecretKey), the container (Bucket) and the folder inside it;
    /// "*azure" stands for the account of the AzureAccessKey/AzureSecret/AzureBucket app settings.
    /// A non-empty AccessPoint is the blob endpoint to use instead of the public one. Folders are
    /// blob prefixes, kept alive by an empty "$$$.$$$" blob.
    /// </summary>
    public class AzureStorageWorker : VelteZoWorkerInterface
    {
        const string FolderMarker = "$$$.$$$";
        readonly WcfClientLibStorage m_Client;

        public AzureStorageWorker(WcfClientLibStorage client)
        {
            m_Client = client;
        }

        string GetObjectPath(string path)
        {
            string alt = m_Client.GetHdr("x-glad-altpath");
            if (!string.IsNullOrEmpty(alt))
                path = alt;
            path = (path ?? "").Trim('/');

            VelteZoDescriptor gsd = GetDescriptor();
            if (gsd != null && !string.IsNullOrEmpty(gsd.Folder))
                path = (gsd.Folder.Trim('/') + "/" + path).Trim('/');
            return path;
        }

        VelteZoDescriptor GetDescriptor()
        {
            string config = m_Client.GetHdr("x-glad-storeconfig");
            if (string.IsNullOrEmpty(config))
                return null;
            VelteZoDescriptor gsd = new VelteZoDescriptor();
            gsd.fromXml(config);
            if (gsd.AccessKeyId == "*azure")
            {
                gsd.AccessKeyId = ConfigurationManager.AppSettings["AzureAccessKey"];
                gsd.SecretKey = ConfigurationManager.AppSettings["AzureSecret"];
                gsd.Bucket = ConfigurationManager.AppSettings["AzureBucket"];
            }
            return gsd;
        }

        CloudBlobContainer GetContainer()
        {
            VelteZoDescriptor gsd = GetDescriptor();
            if (gsd == null)
                throw new Exception(FAILED_REASON.INCORRECT_CONFIGURATION.ToString());
            StorageCredentials c = new StorageCredentials(gsd.AccessKeyId, (gsd.SecretKey ?? "").Replace(" ", "+"));
            CloudBlobClient client;
            if (string.IsNullOrEmpty(gsd.AccessPoint))
                client = new CloudStorageAccount(c, true).CreateCloudBlobClient();
            else
                client = new CloudBlobClient(new Uri(gsd.AccessPoint), c);
            return client.GetContainerReference(gsd.Bucket);
        }

        static T Fail<T>(T r, string Reason) where T : Result
        {
            r.Success = false;
            r.Reason = Reason;
            return r;
        }

        static string Leaf(string name)
        {
            name = name.TrimEnd('/');
            return name.Substring(name.LastIndexOf('/') + 1);
        }

        IEnumerable<CloudBlob> ListAll(CloudBlobContainer container, string Prefix)
        {
            BlobContinuationToken token = null;
            do
            {
                BlobResultSegment seg = container.ListBlobsSegmented(Prefix, true, BlobListingDetails.None, null, token, null, null);
                foreach (IListBlobItem item in seg.Results)
                {
                    CloudBlob blob = item as CloudBlob;
                    if (blob != null)
                        yield return blob;
                }
                token = seg.ContinuationToken;
            } while (token != null);
        }

        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            DirResult dr = new DirResult();
            try
            {
                CloudBlobContainer container = GetContainer();
                string prefix = GetObjectPath(path);
                if (prefix.Length > 0)
                    prefix += "/";

                int max;
                int.TryParse(smaxKeys, out max);
                BlobContinuationToken token = null;
                if (!string.IsNullOrEmpty(marker))
                    token = new BlobContinuationToken { NextMarker = marker };

                BlobResultSegment seg = container.ListBlobsSegmented(prefix, false, BlobListingDetails.None, max > 0 ? (int?)max : null, token, null, null);
                dr.Contents = new List<FileNode>();
                foreach (IListBlobItem item in seg.Results)
                {
                    CloudBlobDirectory dir = item as CloudBlobDirectory;
                    if (dir != null)
                    {
                        FileNode fn = new FileNode(Leaf(dir.Prefix));
                        fn.IsFolder = true;
                        dr.Contents.Add(fn);
                        continue;
                    }
                    CloudBlob blob = item as CloudBlob;
                    if (folderonly || blob == null || Leaf(blob.Name) == FolderMarker)
                        continue;
                    FileNode file = new FileNode();
                    file.Key = Leaf(blob.Name);
                    file.Size = blob.Properties.Length;
                    file.ETag = blob.Properties.ETag;
                    file.LastModified = blob.Properties.LastModified.HasValue ? blob.Properties.LastModified.Value.UtcDateTime.ToString("u") : "";
                    dr.Contents.Add(file);
                }
                dr.Marker = seg.ContinuationToken == null ? null : seg.ContinuationToken.NextMarker;
                dr.IsTruncated = dr.Marker != null;
                dr.Path = path;
                dr.Success = true;
            }
            catch (Exception e)
            {
                return Fail(dr, e.Message);
            }
            return dr;
        }

        public Result MkDir(string path)
        {
            Result r = new Result();
            try
            {
                string dir = GetObjectPath(path);
                CloudBlobContainer container = GetContainer();
                if (container.ListBlobsSegmented(dir + "/", true, BlobListingDetails.None, 1, null, null, null).Results.GetEnumerator().MoveNext())
                    return Fail(r, FAILED_REASON.DIR_ALREADY_EXIST.ToString());
                container.GetBlockBlobReference(dir + "/" + FolderMarker).UploadText("");
                r.Success = true;
            }
            catch (Exception e)
            {
                return Fail(r, e.Message);
            }
            return r;
        }

        public Result RmDir(string path)
        {
            Result r = new Result();
            try
            {
                string dir = GetObjectPath(path);
                if (dir.Length == 0)
                    return Fail(r, FAILED_REASON.ACCESS_DENIED.ToString());
                CloudBlobContainer container = GetContainer();
                foreach (CloudBlob blob in new List<CloudBlob>(ListAll(container, dir + "/")))
                    blob.DeleteIfExists();
                r.Success = true;
            }
            catch (Exception e)
            {
                return Fail(r, e.Message);
            }
            return r;
        }

        public Result DeleteFile(string path)
        {
            Result r = new Result();
            try
            {
                GetContainer().GetBlobReference(GetObjectPath(path)).DeleteIfExists();
                r.Success = true;
            }
            catch (Exception e)
            {
                return Fail(r, e.Message);
            }
            return r;
        }

        /// <summary>
        /// Server-side copy inside the account; the source goes unless CopyOnly.
        /// </summary>
        static void CopyBlob(CloudBlobContainer container, CloudBlob src, string DstName, bool CopyOnly)
        {
            CloudBlockBlob dst = container.GetBlockBlobReference(DstName);
            dst.StartCopy(src.Uri);
            dst.FetchAttributes();
            while (dst.CopyState != null && dst.CopyState.Status == CopyStatus.Pending)
            {
                System.Threading.Thread.Sleep(200);
                dst.FetchAttributes();
            }
            if (dst.CopyState != null && dst.CopyState.Status != CopyStatus.Success)
                throw new Exception("copy failed:" + dst.CopyState.StatusDescription);
            if (!CopyOnly)
                src.DeleteIfExists();
        }

        public Result MoveFile(string File, string newname, bool copyonly)
        {
            Result r = new Result();
            try
            {
                CloudBlobContainer container = GetContainer();
                CloudBlob src = container.GetBlobReference(GetObjectPath(File));
                if (!src.Exists())
                    return Fail(r, FAILED_REASON.NOT_FOUND.ToString());
                CopyBlob(container, src, GetObjectPath(newname), copyonly);
                r.Success = true;
            }
            catch (Exception e)
            {
                return Fail(r, e.Message);
            }
            return r;
        }

        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            Result r = new Result();
            try
            {
                CloudBlobContainer container = GetContainer();
                string src = GetObjectPath(Folder) + "/";
                string dst = GetObjectPath(newname) + "/";
                foreach (CloudBlob blob in new List<CloudBlob>(ListAll(container, src)))
                    CopyBlob(container, blob, dst + blob.Name.Substring(src.Length), copyonly);
                r.Success = true;
            }
            catch (Exception e)
            {
                return Fail(r, e.Message);
            }
            return r;
        }

        /// <summary>
        /// Renames a file, or a folder when no blob of that name exists.
        /// </summary>
        public Result Rename(string path, string name)
        {
            string p = (path ?? "").Trim('/');
            int idx = p.LastIndexOf('/');
            string target = (idx == -1 ? "" : p.Substring(0, idx + 1)) + name;
            try
            {
                if (GetContainer().GetBlobReference(GetObjectPath(path)).Exists())
                    return MoveFile(path, target, false);
            }
            catch (Exception e)
            {
                return Fail(new Result(), e.Message);
            }
            return MoveFolderFiles(path, target, false);
        }

        string SasUrl(CloudBlob blob, SharedAccessBlobPermissions Permissions)
        {
            SharedAccessBlobPolicy policy = new SharedAccessBlobPolicy();
            policy.Permissions = Permissions;
            policy.SharedAccessStartTime = DateTimeOffset.UtcNow.AddMinutes(-5);
            policy.SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(4);
            return blob.Uri.AbsoluteUri + blob.GetSharedAccessSignature(policy);
        }

        public DownloadResult CreateDownloadSession(string path)
        {
            DownloadResult dr = new DownloadResult();
            try
            {
                CloudBlob blob = GetContainer().GetBlobReference(GetObjectPath(path));
                if (!blob.Exists())
                    return Fail(dr, FAILED_REASON.NOT_FOUND.ToString());
                dr.Url = SasUrl(blob, SharedAccessBlobPermissions.Read);
                dr.Success = true;
            }
            catch (Exception e)
            {
                return Fail(dr, e.Message);
            }
            return dr;
        }

        /// <summary>
        /// The content goes with one PUT to a write-only signed URL of the blob.
        /// </summary>
        public UploadResult UploadFile(string path, string useragent)
        {
            UploadResult ur = new UploadResult();
            try
            {
                CloudBlockBlob blob = GetContainer().GetBlockBlobReference(GetObjectPath(path));
                ur.Url = SasUrl(blob, SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.Create);
                ur.Method = "PUT";
                ur.Meta = new List<NamedValue> { new NamedValue("x-ms-blob-type", "BlockBlob") };
                ur.NextStep = NEXT_STEP.UPLOAD.ToString("f");
                ur.Status = "continue";
                ur.Success = true;
            }
            catch (Exception e)
            {
                return Fail(ur, e.Message);
            }
            return ur;
        }

        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo bfi = new BasicFileInfo();
            try
            {
                CloudBlobContainer container = GetContainer();
                string name = GetObjectPath(path);
                CloudBlob blob = container.GetBlobReference(name);
                bfi.FullPath = path;
                bfi.FileName = Leaf(name);
                if (name.Length > 0 && blob.Exists())
                {
                    bfi.FileExist = true;
                    bfi.Size = blob.Properties.Length;
                    bfi.ETag = blob.Properties.ETag;
                    bfi.LastModified = blob.Properties.LastModified.HasValue ? blob.Properties.LastModified.Value.UtcDateTime.ToString("u") : "";
                }
                else
                {
                    string prefix = name.Length == 0 ? "" : name + "/";
                    bfi.FileExist = bfi.IsFolder = name.Length == 0
                        || container.ListBlobsSegmented(prefix, true, BlobListingDetails.None, 1, null, null, null).Results.GetEnumerator().MoveNext();
                }
                bfi.Success = true;
            }
            catch (Exception e)
            {
                return Fail(bfi, e.Message);
            }
            return bfi;
        }

        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo info = new StoragePluginInfo();
            info.FileMove = true;
            info.RenameFolder = true;
            info.Success = true;
            return info;
        }
    }
}
