/*
 * Carries out the VelteZo storage worker operations on top of OneDriveClient: listing, mkdir,
 * delete, rename, move, copy, download and upload links, and file info. Each public operation
 * reads request headers through GetHdr and normalises the object path with GetRequestObjectPath.
 * It then builds StorageInfo from the x-glad-storeconfig header, adds the configured folder with
 * GetRealPath, and gets a client from OneDriveClientFactory. Without that header every storage
 * operation stops early, most with UNABLE_OBTAIN_STORAGE_KEY and downloads and uploads with
 * Forbidden. Most failures are reported through Success and Reason fields rather than thrown.
 */
using VelteZo;
using System;
using System.Collections.Generic;
using System.ServiceModel.Web;
using System.Web;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Configuration;

namespace user
{
    public class OneDriveWorker : VelteZoWorkerInterface
    {
        /// <summary>
        /// Optional source of request headers; when null, GetHdr reads the current HTTP request
        /// instead.
        /// </summary>
        private readonly WcfClientLibStorage m_Client = null;

        public OneDriveWorker(WcfClientLibStorage client)
        {
            m_Client = client;
        }

        /// <summary>
        /// Reads app config only, unlike OneDriveClientFactory.GetSetting, which checks cluster
        /// settings first.
        /// </summary>
        private static string GetTallanorSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }

        /// <summary>
        /// A non-empty x-glad-altpath header overrides the passed path entirely. Either way one
        /// leading slash is dropped, so "/a/b" and "a/b" both give "a/b"; a null path with no
        /// header stays null.
        /// </summary>
        private string GetRequestObjectPath(string path)
        {
            string altPath = GetHdr("x-glad-altpath");
            if (!string.IsNullOrEmpty(altPath))
            {
                if (altPath.StartsWith("/")) { altPath = altPath.Substring(1); }
                return altPath;
            }

            if (path != null && path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            return path;
        }

        /// <summary>
        /// Prefixes the storage folder and collapses the double slash, so folder "root" or "root/"
        /// with "docs/a" gives "root/docs/a". With no folder the path is returned unchanged; an
        /// empty path with folder "root" gives "root/".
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
        /// Returns null when the x-glad-storeconfig header is absent, which callers treat as a
        /// missing storage key; the header text is parsed as XML into a VelteZoDescriptor.
        /// </summary>
        private StorageInfo GetInfoFromHeader()
        {
            StorageInfo StorageInfo = new StorageInfo();

            string storageConfig = GetHdr("x-glad-storeconfig");
            if (storageConfig == null) return null;

            VelteZoDescriptor GSD = new VelteZoDescriptor();
            GSD.fromXml(storageConfig);

            // An access key id of "*" means the worker's own AccessKey, Secret and Bucket app
            // settings replace those from the header.
            if (GSD.AccessKeyId == "*")
            {
                string accessKey = GetTallanorSetting("AccessKey");
                string secret = GetTallanorSetting("Secret");
                string bucket = GetTallanorSetting("Bucket");

                GSD.AccessKeyId = accessKey;
                GSD.SecretKey = secret;
                GSD.Bucket = bucket;
            }

            StorageInfo.GSD = GSD;

            return StorageInfo;
        }

        private string GetHdr(string name)
        {
            if (m_Client != null)
                return m_Client.GetHdr(name);

            return HttpContext.Current.Request.Headers[name];
        }

        /// <summary>
        /// Splits at the last slash: "a/b/c.txt" gives "a/b" and "c.txt". "c.txt" or "/c.txt"
        /// (slash at index 0) gives an empty parent and the whole path as short name. "a/b/" gives
        /// parent "a/b" and an empty short name.
        /// </summary>
        private static void GetParentAndShortName(string path, out string parent, out string shortName)
        {
            int pos = path.LastIndexOf("/");
            if (pos <= 0)
            {
                parent = "";
                shortName = path;
            }
            else
            {
                parent = path.Substring(0, pos);

                if (path.EndsWith("/"))
                {
                    shortName = "";
                }
                else
                {
                    shortName = path.Substring(pos + 1);
                }
            }
        }

        /// <summary>
        /// Lists a folder across all result pages and marks it read-only when it is Shared or lies
        /// under Shared/. DirResult.Path keeps the path without the storage folder prefix; only the
        /// OneDrive request uses the real path.
        /// </summary>
        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            path = GetRequestObjectPath(path);

            if (path != null && path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            DirResult DirResult = new DirResult();

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                DirResult.Success = false;
                DirResult.Reason = FAILED_REASON.UNABLE_OBTAIN_STORAGE_KEY.ToString("f");
                return DirResult;
            }

            try
            {
                OneDriveClient client = OneDriveClientFactory.GetOneDriveClient(StorageInfo);
                string requestPath = GetRealPath(path, StorageInfo);
                OneDriveItemsResult result = client.Dir(requestPath);
                bool writeable = true;
                // The comparison is case-sensitive, so only the exact "Shared" prefix disables
                // writing for the listing and every node in it.
                if (
                    string.Compare(path, "Shared") == 0
                    || path.StartsWith("Shared/")
                ){
                    writeable = false;
                }
                DirResult.NTFSCanWrite = writeable;
                DirResult.Contents = new List<FileNode>();
                ProcessResult(client, path, result, DirResult, writeable);
                // At the drive root, where the real path is empty, a Shared folder entry is
                // appended after the listed items. It carries the text Shared as vendor data
                // rather than an item id.
                if (string.IsNullOrEmpty(requestPath))
                {
                    var node = new FileNode
                    {
                        Key = @"Shared",
                        IsFolder = true,
                        ItemVendorData = @"Shared",
                    };
                    DirResult.Contents.Add(node);
                }
            }
            catch (WebException webEx)
            {
                // Reading the error body is best effort; any failure while reading it falls
                // through to the generic WebException message.
                try
                {
                    HttpWebResponse response = (HttpWebResponse)webEx.Response;
                    if (response != null)
                    {
                        using (Stream data = response.GetResponseStream())
                        using (var reader = new StreamReader(data))
                        {
                            string txt = reader.ReadToEnd();
                            // An invalid_grant body, in either spelling, means the refresh token
                            // can no longer be redeemed, so the user is asked to update the
                            // storage config.
                            if (txt != null && (txt.Contains("invalid_grant") || txt.Contains("invalid grant")))
                            {
                                DirResult.Success = false;
                                DirResult.Reason = "OAuth token expired, please update your storage config in 'My Account' page.";
                                return DirResult;
                            }
                        }
                    }
                }
                catch (Exception) { }
                DirResult.Success = false;
                DirResult.Reason = webEx.Message;
                return DirResult;
            }
            catch (Exception e)
            {
                DirResult.Reason = e.Message;
                return DirResult;
            }

            DirResult.Path = path;
            DirResult.Success = true;

            return DirResult;
        }

        /// <summary>
        /// Fills in the first page, then requests nextLink pages until the link is empty or a page
        /// comes back without items; ContinueDir errors propagate to Dir's handlers.
        /// </summary>
        private void ProcessResult(OneDriveClient client, string path, OneDriveItemsResult items, DirResult dir, bool writeable)
        {
            FillInResult(path, items, dir, writeable);

            while (!string.IsNullOrEmpty(items.nextLink))
            {
                try
                {
                    items = client.ContinueDir(items.nextLink);
                    if (items != null && items.value != null)
                    {
                        FillInResult(path, items, dir, writeable);
                    }
                    else
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Converts each OneDrive item to a FileNode and restores encoded names: a leading comma
        /// becomes a dot, and "(23)" and "(2b)" become "#" and "+", so ",cfg(23)1" becomes
        /// ".cfg#1".
        /// </summary>
        private void FillInResult(string path, OneDriveItemsResult items, DirResult dir, bool writeable)
        {
            foreach (var item in items.value)
            {
                FileNode node = new FileNode();
                if (item.name.StartsWith(","))
                    node.Key = @"." + item.name.Substring(1);
                else
                    node.Key = item.name;
                node.Key = node.Key.Replace("(23)", "#").Replace("(2b)", "+");

                if (string.IsNullOrEmpty(node.Key))
                {
                    continue;
                }

                node.IsFolder = item.folder != null;
                if (!node.IsFolder)
                {
                    // The ETag is the modification timestamp text followed by the size, so it
                    // changes when either changes; folders get none.
                    node.ETag = item.lastModifiedDateTime + item.size.ToString();
                }

                // Both OrigKey and ItemVendorData carry the OneDrive item id rather than the path.
                node.OrigKey = item.id;

                DateTime dateTemp;
                if (!string.IsNullOrEmpty(item.lastModifiedDateTime))
                {
                    // If parsing fails, dateTemp keeps its default value, and that value is what
                    // gets formatted.
                    DateTime.TryParse(item.lastModifiedDateTime, out dateTemp);
                    // The "u" pattern yields a sortable UTC string ending in Z.
                    node.LastModified = dateTemp.ToUniversalTime().ToString(@"u");
                }
                else
                {
                    // Items without a timestamp get the current time.
                    node.LastModified = DateTime.Now.ToUniversalTime().ToString(@"u");
                }

                if (node.IsFolder)
                {
                    node.Size = 0;
                }
                else
                {
                    node.Size = item.size;
                }

                node.NTFSCanWrite = writeable;
                node.ItemVendorData = item.id;

                dir.Contents.Add(node);
            }
        }

        /// <summary>
        /// The x-glad-vendor header value is passed to MkdirInternal as its rid argument.
        /// </summary>
        public Result MkDir(string path)
        {
            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null) return new Result { Success = false, Reason = FAILED_REASON.UNABLE_OBTAIN_STORAGE_KEY.ToString("f") };

            string RID = GetHdr("x-glad-vendor");
            return MkdirInternal(path, StorageInfo, RID);
        }

        /// <summary>
        /// Folders and files take the same delete path, through DeleteResource.
        /// </summary>
        public Result RmDir(string path)
        {
            return DeleteResource(path);
        }

        public Result DeleteFile(string path)
        {
            return DeleteResource(path);
        }

        /// <summary>
        /// Renames the item at the real path to the bare name given; the name does not go through
        /// GetRealPath. On an exception Success keeps its default and Reason holds the message.
        /// </summary>
        public Result Rename(string path, string name)
        {
            Result result = new Result();
            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.UNABLE_OBTAIN_STORAGE_KEY.ToString("f");
                return result;
            }

            try
            {
                OneDriveClient client = OneDriveClientFactory.GetOneDriveClient(StorageInfo);

                string realPath = GetRealPath(path, StorageInfo);
                result.Success = client.Rename(realPath, name);
            }
            catch (System.Exception e)
            {
                result.Reason = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns a direct download URL from OneDrive instead of streaming the content; the
        /// html4browser user agent is refused before any path or storage work.
        /// </summary>
        public DownloadResult CreateDownloadSession(string path)
        {
            string userAgent = GetHdr("x-glad-useragent");
            
            DownloadResult DownloadResult = new DownloadResult();
            if (userAgent != null && userAgent == "html4browser")
            {
                DownloadResult.Success = false;
                DownloadResult.Reason = FAILED_REASON.NO_DOWNLOAD_WITH_HTML4BROWSER.ToString("f");
                return DownloadResult;
            }

            path = GetRequestObjectPath(path);

            if (path != null && path.StartsWith("/")) path = path.Substring(1);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                DownloadResult.Success = false;
                // A missing storage config is reported as 403 with no Reason text.
                DownloadResult.StatusCode = HttpStatusCode.Forbidden;
                return DownloadResult;
            }

            path = GetRealPath(path, StorageInfo);
            try
            {
                OneDriveClient client = OneDriveClientFactory.GetOneDriveClient(StorageInfo);
                DownloadResult.Url = client.GetDownloadLink(path);

                DownloadResult.Success = true;                
                DownloadResult.StatusCode = HttpStatusCode.OK;
            }
            catch (System.Exception ex)
            {
                // Errors become 400, with the exception message as both status description and
                // reason.
                DownloadResult.StatusCode = HttpStatusCode.BadRequest;
                DownloadResult.StatusDescription = ex.Message;
                DownloadResult.Success = false;
                DownloadResult.Reason = ex.Message;
            }

            return DownloadResult;
        }

        /// <summary>
        /// A null item gives Success false with no Reason and FileExist left at its default, while
        /// an exception sets FileExist false and the message.
        /// </summary>
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo basicFileInfo = new BasicFileInfo();
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                basicFileInfo.Success = false;
                basicFileInfo.Reason = FAILED_REASON.UNABLE_OBTAIN_STORAGE_KEY.ToString("f");
                return basicFileInfo;
            }
            try
            {
                string realPath = GetRealPath(path, StorageInfo);

                OneDriveClient client = OneDriveClientFactory.GetOneDriveClient(StorageInfo);
                OneDriveItem item = client.GetItem(realPath);
                if (item == null)
                {
                    basicFileInfo.Success = false;
                    return basicFileInfo;
                }

                basicFileInfo.Success = true;
                basicFileInfo.FileExist = true;
                // LastModified is OneDrive's raw timestamp text, not the "u" format that Dir
                // produces.
                basicFileInfo.LastModified = item.lastModifiedDateTime;
                basicFileInfo.IsFolder = item.folder != null;
                basicFileInfo.Size = item.size;

                return basicFileInfo;
            }
            catch (System.Exception ex)
            {
                basicFileInfo.Success = false;
                basicFileInfo.FileExist = false;
                basicFileInfo.Reason = ex.Message;
                return basicFileInfo;
            }
        }

        /// <summary>
        /// Reports FileMove as supported; no other capability flags are set here.
        /// </summary>
        public StoragePluginInfo GetStoragePluginInfo()
        {
            return new StoragePluginInfo { FileMove = true, Success = true };
        }

        /// <summary>
        /// Copies one item to the parent folder and short name of newname and, unless copyonly,
        /// deletes the source only after a successful copy. newname goes through GetRealPath only,
        /// so it gets the folder prefix but neither the alt-path header nor leading-slash removal.
        /// </summary>
        public Result MoveFile(string file, string newname, bool copyonly)
        {
            Result result = new Result();

            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }
            file = GetRequestObjectPath(file);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.UNABLE_OBTAIN_STORAGE_KEY.ToString("f");
                return result;
            }

            file = GetRealPath(file, StorageInfo);
            newname = GetRealPath(newname, StorageInfo);

            string parent, shortName;
            GetParentAndShortName(newname, out parent, out shortName);
            try
            {
                OneDriveClient client = OneDriveClientFactory.GetOneDriveClient(StorageInfo);
                // For example, newname "docs/b.txt" with folder "root" copies to parent
                // "root/docs" under the name "b.txt".
                result.Success = client.Copy(file, parent, shortName);
                if (result.Success && !copyonly)
                    client.Delete(file);
            }
            catch (Exception e)
            {
                result.Reason = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Copies or moves the items directly inside Folder into the folder newname, keeping each
        /// name. It walks the items from one Dir call and stops at the first failed copy with
        /// Success false; items handled before that stay copied or moved.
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
                result.Reason = FAILED_REASON.UNABLE_OBTAIN_STORAGE_KEY.ToString("f");
                return result;
            }

            Folder = GetRealPath(Folder, StorageInfo);
            newname = GetRealPath(newname, StorageInfo);

            try
            {
                OneDriveClient client = OneDriveClientFactory.GetOneDriveClient(StorageInfo);
                OneDriveItemsResult files = client.Dir(Folder);
                foreach (var f in files.value)
                {
                    if (!client.Copy(Folder + "/" + f.name, newname, f.name))
                        return result;
                    if (!copyonly)
                        client.Delete(Folder + "/" + f.name);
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
        /// Creates an OneDrive upload session for the path and returns its URL for a single PUT of
        /// the whole body. The Content-Range covers every byte counted by the x-glad-size header.
        /// IsHomeDirectory is set at construction, so early exits carry it too.
        /// </summary>
        public UploadResult UploadFile(string path, string useragent)
        {
            UploadResult UploadResult = new UploadResult() { IsHomeDirectory = true };
            if (useragent != null && useragent == "html4browser")
            {
                UploadResult.Success = false;
                UploadResult.Reason = FAILED_REASON.NO_UPLOAD_WITH_HTML4BROWSER.ToString("f");
                return UploadResult;
            }

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                UploadResult.Status = HttpStatusCode.Forbidden.ToString();
                return UploadResult;
            }

            try
            {
                OneDriveClient client = OneDriveClientFactory.GetOneDriveClient(StorageInfo);

                string realPath = GetRealPath(path, StorageInfo);
                string parent;
                string shortName;
                GetParentAndShortName(realPath, out parent, out shortName);
                string sessionUrl = client.GetUploadLink(realPath, shortName);

                UploadResult.Method = "PUT";
                UploadResult.Url = sessionUrl;
                UploadResult.IsHomeDirectory = true;
                UploadResult.Status = "continue";
                UploadResult.Success = true;

                UploadResult.Meta = new List<NamedValue>();

                string strTemp = GetHdr("x-glad-size");
                // The size header must be present and numeric; otherwise long.Parse throws and the
                // generic handler marks the upload as failed.
                long totalSize = long.Parse(strTemp);

                // For a size of 1000 the value is "bytes 0-999/1000", since the last byte index is
                // inclusive.
                var namedValue = new NamedValue()
                {
                    Name = "Content-Range",
                    Value = "bytes 0-" + (totalSize-1) + "/" + strTemp,
                };

                UploadResult.Meta.Add(namedValue);

                UploadResult.NextStep = NEXT_STEP.UPLOAD.ToString("f");
                
            }
            catch (WebException webEx)
            {
                // A WebException only writes the response body to the trace; nothing is added to
                // the result, whose Success keeps its default.
                HttpWebResponse response = (HttpWebResponse)webEx.Response;
                if (response != null)
                {
                    Stream data = response.GetResponseStream();
                    using (StreamReader reader = new StreamReader(data))
                    {
                        string txt = reader.ReadToEnd();
                        if (!string.IsNullOrEmpty(txt))
                        {
                            System.Diagnostics.Trace.WriteLine(txt);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Other exceptions also set 400 on the outgoing WCF response and put the message
                // in NextStep, alongside a fail status.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
                WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;
                UploadResult.Status = "fail";
                UploadResult.NextStep = ex.Message;
            }

            return UploadResult;
        }

        /// <summary>
        /// Static, so it needs StorageInfo passed in rather than read from headers. An empty real
        /// path is the drive root and counts as success without calling OneDrive; otherwise the
        /// folder is created under its parent.
        /// </summary>
        public static Result MkdirInternal(string path, StorageInfo info, string rid)
        {
            Result result = new Result();
            string realPath = GetRealPath(path, info);

            try
            {
                if (string.IsNullOrEmpty(realPath))
                {
                    result.Success = true;
                    return result;
                }

                string parent;
                string shortName;
                GetParentAndShortName(realPath, out parent, out shortName);

                OneDriveClient client = OneDriveClientFactory.GetOneDriveClient(info);
                result.Success = client.MkDir(parent, shortName);
            }
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Shared by RmDir and DeleteFile, so files and folders both go through one Delete call on
        /// the real path.
        /// </summary>
        private Result DeleteResource(string path)
        {
            path = GetRequestObjectPath(path);

            Result result = new Result();

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.UNABLE_OBTAIN_STORAGE_KEY.ToString("f");
                return result;
            }

            try
            {
                string realPath = GetRealPath(path, StorageInfo);

                OneDriveClient client = OneDriveClientFactory.GetOneDriveClient(StorageInfo);
                result.Success = client.Delete(realPath);
            }
            catch (System.Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }
    }
}
