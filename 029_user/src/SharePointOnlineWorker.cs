using System;
using System.IO;
using System.Net;
using System.Web;
using VelteZo;
using System.Diagnostics;

namespace user
{
    /// <summary>
    /// SharePointOnlineWorker.cs; Provides access to Microsoft SharePoint Online.
    /// </summary>
    public class SharePointOnlineWorker : VelteZoWorkerInterface
    {
        /// <summary>
        /// When null, headers are read from the current ASP.NET request instead of through the
        /// client.
        /// </summary>
        private readonly WcfClientLibStorage m_Client = null;

        /// <summary>
        /// Initializes <see cref="SharePointOnlineWorker"/> for web server.
        /// </summary>
        /// <param name="client">Store client access.</param>
        public SharePointOnlineWorker(WcfClientLibStorage client)
        {
            this.m_Client = client;
        }

        #region "Common Methods"

        /// <summary>
        /// The "x-glad-altpath" header, when present, overrides the path argument. Either way one
        /// leading slash is removed, so "/a/b" becomes "a/b"; a null default stays null.
        /// </summary>
        string GetRequestObjectPath(string DefaultPath)
        {
            string path1 = this.GetHdr("x-glad-altpath");
            if (!string.IsNullOrEmpty(path1))
            {
                if (path1.StartsWith("/"))
                    path1 = path1.Substring(1);
                return path1;
            }
            if (DefaultPath != null)
            {
                if (DefaultPath.StartsWith("/"))
                    DefaultPath = DefaultPath.Substring(1);
            }
            return DefaultPath;
        }
        /// <summary>
        /// Prefixes the configured storage folder, e.g. folder "docs/" and path "a.txt" give
        /// "docs//a.txt", collapsed to "docs/a.txt". Only one pass of the "//" replacement is made,
        /// so "///" leaves "//".
        /// </summary>
        private static string GetRealPath(string path, StorageInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.folder))
                return path;    // No Changes

            path = info.folder + "/" + path;
            path = path.Replace("//", "/");

            return path;
        }
        /// <summary>
        /// Returns null only when the store-config header is absent; every caller treats null as
        /// GSD_HDR_NOT_FOUND.
        /// </summary>
        private StorageInfo GetInfoFromHeader()
        {
            var result = new StorageInfo();
            var hdr = this.GetHdr("x-glad-storeconfig");
            if (hdr == null)
                return null;

            var gsd = new VelteZoDescriptor();
            gsd.fromXml(hdr);

            result.GSD = gsd;
            // Impersonation
            if (!string.IsNullOrEmpty(gsd.StorageRegion) && string.Compare(gsd.StorageRegion, "Impersonation") == 0)
            {
                Trace.WriteLine("[SharePointOnlineClient]Impersonation mode");
                // In impersonation mode the descriptor's key and secret are replaced by the first
                // two lines of the decrypted user token. Fewer than three lines, or a decrypt
                // failure, leaves the descriptor values unchanged and is only traced.
                var token = this.GetHdr("x-glad-ltoken");
                if (!string.IsNullOrEmpty(token))
                {
                    try
                    {
                        // Spaces are turned back into "+", since URL decoding of the header turns
                        // "+" into a space.
                        var usr = AccessTicket.Decrypt(token.Replace(" ", "+"), 0);
                        Trace.WriteLine("[SharePointOnlineClient]Impersonation mode:token decrypted");
                        var parts = usr.Split('\n');
                        if (parts.Length >= 3)
                        {
                            result.GSD.AccessKeyId = parts[0];
                            result.GSD.SecretKey = parts[1];
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("[SharePointOnlineClient]Impersonation mode:" + e.Message);
                    }
                }
                else
                    Trace.WriteLine("[SharePointOnlineClient]Impersonation mode:no user token");
            }

            // Runs after impersonation, so a stored refresh token wins over both the descriptor
            // value and the impersonated key. A Guid that is not a valid Guid makes this throw.
            var refreshToken = SharePointTokenOverride.Get(gsd.Guid);
            if (!string.IsNullOrWhiteSpace(refreshToken))
                gsd.AccessKeyId = refreshToken; // Stored token exists. Use it instead of the refresh token in the storage descriptor

            return result;
        }
        private string GetHdr(string name)
        {
            if (m_Client == null)
                return HttpUtility.UrlDecode(HttpContext.Current.Request.Headers[name]);

            return m_Client.GetHdr(name);
        }

        #endregion

        #region "Methods"

        /// <summary>
        /// Lists folders and files.
        /// </summary>
        /// <param name="path">The folder to list.</param>
        /// <param name="folderonly">true to list folders only; otherwise, false to also list files.</param>
        /// <param name="marker">The object key to start with when listing objects in a bucket.</param>
        /// <param name="smaxKeys">Sets the maximum number of keys returned per call - as a string.</param>
        /// <returns>A <see cref="DirResult"/> object containing the folders and files.</returns>
        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            // GetRequestObjectPath already strips one leading slash; this strips a second, so
            // "//a" becomes "a".
            path = this.GetRequestObjectPath(path);
            if (path != null && path.StartsWith("/"))
                path = path.Substring(1);

            var result = new DirResult();

            var info = this.GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.GSD_HDR_NOT_FOUND.ToString("f");
            }
            else
            {
                var realPath = GetRealPath(path, info);

                try
                {
                    // ClientInvoke replaces the result object, so on success Path is set on the
                    // client's result.
                    result = ClientInvoke(info.GSD, c => c.ListDir(realPath));
                }
                catch (WebException wex)
                {
                    Trace.WriteLine("failed : " + wex.Message);
                    // When the server returned an error body, that body text becomes the reason
                    // instead of the exception message.
                    Stream stream = wex.Response != null ? wex.Response.GetResponseStream() : null;
                    if (stream == null)
                    {
                        result.Reason = wex.Message;
                        return result;
                    }
                    var reader = new StreamReader(stream);
                    var s = reader.ReadToEnd();
                    result.Reason = s;
                    return result;
                }
                catch (Exception ee)
                {
                    result.Reason = ee.Message;
                    return result;
                }

                result.Path = path;
            }

            return result;
        }

        /// <summary>
        /// Create directory
        /// </summary>
        /// <param name="path">The directory path to create.</param>
        /// <returns>Result object.</returns>
        public Result MkDir(string path)
        {
            path = this.GetRequestObjectPath(path);

            var info = this.GetInfoFromHeader();

            if (info == null)
                return new Result { Success = false, Reason = FAILED_REASON.GSD_HDR_NOT_FOUND.ToString("f") };

            // The root folder id is passed through even though MkdirInternal does not use it.
            var rid = this.GetHdr("x-glad-vendor"); // Root ID Folder

            return MkdirInternal(path, info, rid);
        }

        /// <summary>
        /// Delete directory.
        /// </summary>
        /// <param name="path">The directory path to delete.</param>
        /// <returns>Result object.</returns>
        public Result RmDir(string path)
        {
            return this.DeleteResource(path);
        }

        /// <summary>
        /// Delete file.
        /// </summary>
        /// <param name="path">The file path to delete.</param>
        /// <returns>Result object.</returns>
        public Result DeleteFile(string path)
        {
            return this.DeleteResource(path);
        }

        /// <summary>Move file.</summary>
        /// <param name="File">The file path to move.</param>
        /// <param name="newname">The destination file path.</param>
        /// <param name="copyonly">true to copy the file and not move the file;otherwise, false.</param>
        /// <returns>Result object.</returns>
        public Result MoveFile(string File, string newname, bool copyonly)
        {
            var filePath = this.GetRequestObjectPath(File);

            var info = this.GetInfoFromHeader();
            if (info == null)
                return new Result { Success = false, Reason = FAILED_REASON.GSD_HDR_NOT_FOUND.ToString("f") };
            var result = new Result();

            try
            {
                // Only the source path goes through the alt-path header; the destination uses
                // newname as given, both under the storage folder.
                var from = GetRealPath(filePath, info);
                var into = GetRealPath(newname, info);
                result.Success = this.ClientInvoke(info.GSD, c => c.CopyOrMoveFile(from, into, copyonly));
            }
            catch (Exception eee)
            {
                result.Reason = eee.Message;
            }

            return result;
        }

        /// <summary>Move folder files.</summary>
        /// <param name="Folder">The folder path to move.</param>
        /// <param name="newname">The destination folder path.</param>
        /// <param name="copyonly">true to copy the folder and not move it; otherwise, false.</param>
        /// <returns>Result object.</returns>
        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            // Returns a default result without calling the client.
            return new Result();
        }

        /// <summary>Rename file or directory</summary>
        /// <param name="path">The file or folder path to rename.</param>
        /// <param name="name">The new name.</param>
        /// <returns>Result object.</returns>
        public Result Rename(string path, string name)
        {
            var result = new Result();
            path = this.GetRequestObjectPath(path);

            var info = this.GetInfoFromHeader();

            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.GSD_HDR_NOT_FOUND.ToString("f");
                return result;
            }

            try
            {
                var fromObjectPath = GetRealPath(path, info);
                var into = name;

                // If the new name is full path - it will not work - need to exrtact the name and create a full path
                var k1 = fromObjectPath.LastIndexOf('/');
                // The new name is joined to the source's parent folder, e.g. "docs/a.txt" renamed
                // to "b.txt" gives "docs/b.txt". With no slash, or one only at position 0, the
                // bare name is used.
                if (k1 > 0)
                {
                    into = fromObjectPath.Substring(0, k1 + 1) + name;
                }

                result.Success = this.ClientInvoke(info.GSD, c => c.Rename(fromObjectPath, into));
            }
            catch (Exception eee)
            {
                result.Reason = eee.Message;
            }

            return result;
        }
        #endregion

        /// <summary>
        /// Create a pre-authentication request. This will allow someone to download the file using a Pre-authenticated object.
        /// </summary>
        /// <param name="path">The file path to download.</param>
        /// <returns>A <see cref="DownloadResult"/> object.</returns>
        public DownloadResult CreateDownloadSession(string path)
        {
            return this.CreateDownloadSessionCommon(path);
        }

        /// <summary>
        /// Upload a file using REST API. Use this method to pre-check the upload, that the target file do not exist and eventually for any other pre-check and return something to be used in the upload.
        /// </summary>
        /// <param name="path">The file path to upload.</param>
        /// <param name="useragent">The client user agent</param>
        /// <returns>An <see cref="UploadResult"/> object.</returns>
        public UploadResult UploadFile(string path, string useragent)
        {
            var uploadResult = new UploadResult { IsHomeDirectory = true };
            // Clients reporting "html4browser" are refused before any header or client work.
            if (useragent != null && useragent == "html4browser")
            {
                uploadResult.Success = false;
                uploadResult.Reason = FAILED_REASON.S3_HTML_FILE_LIMIT.ToString("f");
                return uploadResult;
            }
            path = this.GetRequestObjectPath(path);

            var info = this.GetInfoFromHeader();
            if (info == null)
            {
                uploadResult.Status = HttpStatusCode.Forbidden.ToString();

                return uploadResult;
            }

            try
            {
                path = GetRealPath(path, info);

                // If the real path is an empty string
                if (string.IsNullOrEmpty(path))
                {
                    uploadResult.Success = true;
                    return uploadResult;
                }

                return ClientInvoke(info.GSD, c => c.GetUploadSession(path));
            }
            catch (Exception eee)
            {

                uploadResult.Status = "fail";
                uploadResult.NextStep = eee.Message;
            }

            return uploadResult;
        }

        #region "GetBasicFileInfo, GetStoragePluginInfo"

        /// <summary>
        /// Gets basic file or folder information.
        /// </summary>
        /// <param name="path">The file or folder path.</param>
        /// <returns>A <see cref="BasicFileInfo"/> object.</returns>
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            var result = new BasicFileInfo();

            path = this.GetRequestObjectPath(path);

            var info = this.GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.GSD_HDR_NOT_FOUND.ToString("f");
                return result;
            }
            try
            {
                path = GetRealPath(path, info);
                if (string.IsNullOrEmpty(path))
                {
                    result.Success = true;
                    return result;
                }

                return ClientInvoke(info.GSD,c => c.GetBasicFileInfo(path));
            }
            catch (WebException wex)
            {
                Trace.WriteLine("failed : " + wex.Message);
                Stream stream = wex.Response != null ? wex.Response.GetResponseStream() : null;
                if (stream == null)
                {
                    result.Reason = wex.Message;
                    return result;
                }
                var reader = new StreamReader(stream);
                var s = reader.ReadToEnd();
                result.Reason = s;

            }
            catch (Exception)
            {
                result.Success = true;
                result.FileExist = false;
            }
            return result;
        }

        /// <summary>
        /// Gets the storage plugin info.
        /// </summary>
        /// <returns>A <see cref="StoragePluginInfo"/> object.</returns>
        public StoragePluginInfo GetStoragePluginInfo()
        {
            var result = new StoragePluginInfo
            {
                FileMove = false,
                Success = true
            };
            return result;
        }
        #endregion

        /// <summary>Create a directory on SharePoint Online as specified by path.</summary>
        /// <param name="path">The directory path.</param>
        /// <param name="StorageInfo">The <see cref="StorageInfo"/>.</param>
        /// <param name="rid">The root folder identity.</param>
        /// <returns>Result object.</returns>
        public Result MkdirInternal(string path, StorageInfo StorageInfo, string rid)
        {
            var result = new Result();

            var realPath = GetRealPath(path, StorageInfo);

            try
            {
                // Empty means the root, which already exists.
                if(string.IsNullOrEmpty(realPath))
                {
                    result.Success = true;
                    return result;
                }

                result.Success = this.ClientInvoke(StorageInfo.GSD, c => c.MkCol(realPath));
            }
            catch (Exception eee)
            {
                result.Reason = eee.Message;
            }

            return result;
        }

        /// <summary>Deletes a folder or a file on SharePoint Online.</summary>
        /// <param name="path">The folder or file path.</param>
        /// <returns>Result object.</returns>
        private Result DeleteResource(string path)
        {
            // Object name
            path = this.GetRequestObjectPath(path);

            var result = new Result();

            // Get Storage information from header
            var info = this.GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.GSD_HDR_NOT_FOUND.ToString("f");
                return result;
            }

            // Get the real path on SharePoint
            try
            {
                var realpath = GetRealPath(path, info);
                if (string.IsNullOrEmpty(realpath))
                {
                    result.Success = true;
                    return result;
                }
                // The true flag is passed to the client for both files and folders.
                result.Success = this.ClientInvoke(info.GSD, c => c.Delete(realpath, true));
            }
            catch (Exception eee)
            {
                result.Reason = eee.Message;
            }

            return result;
        }

        /// <summary>
        /// Helper method to create a download session using REST API using pre-authentication request.
        /// </summary>
        /// <param name="path">The file path to download.</param>
        /// <returns>A <see cref="DownloadResult"/> object.</returns>
        private DownloadResult CreateDownloadSessionCommon(string path)
        {
            var useragent = this.GetHdr("x-glad-useragent");
            var downloadResult = new DownloadResult();
            if (useragent != null && useragent == "html4browser")
            {
                downloadResult.Success = false;
                downloadResult.Reason = FAILED_REASON.S3_HTML_FILE_LIMIT.ToString("f");
                return downloadResult;
            }

            path = this.GetRequestObjectPath(path);

            // fix for the Tallanor client vs server
            if (path != null && path.StartsWith("/"))
                path = path.Substring(1);

            var info = this.GetInfoFromHeader();
            if (info == null)
            {
                downloadResult.Success = false;
                downloadResult.StatusCode = HttpStatusCode.Forbidden;

                return downloadResult;
            }
            path = GetRealPath(path, info);

            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    downloadResult.Success = true;
                    return downloadResult;
                }

                return ClientInvoke(info.GSD, c => c.GetDownloadSession(path));
            }
            catch (Exception eee)
            {
                downloadResult.Success = false;
                downloadResult.Reason = eee.Message;
            }

            return downloadResult;
        }

        /// <summary>
        /// Calls an action on a new SharePoint Online client and ensures that the refresh token does not get lost.
        /// If the token has been updated the new token is saved using SharePointTokenOverride.
        /// </summary>
        /// <typeparam name="T">Type of result of the action.</typeparam>
        /// <param name="gsd">Tallanor storage descriptor.</param>
        /// <param name="action">Action to call on client.</param>
        /// <returns>Result of the action.</returns>
        private T ClientInvoke<T>(VelteZoDescriptor gsd, Func<SharePointOnlineClient, T> action)
        {
            // A new client per call, built from the current descriptor token; whatever token the
            // client ends with is checked afterwards.
            SharePointOnlineClient client = new SharePointOnlineClient(gsd.Bucket, gsd.AccessKeyId, gsd.UserName);

            try
            {
                return action(client);
            }
            finally
            {
                if (!string.Equals(client.OriginalRefreshToken, client.RefreshToken, StringComparison.Ordinal))
                {
                    Trace.WriteLine(string.Format("[{0}] Refresh token changed. Now updating storage descriptor.", "SharePointOnlineClient"));
                    try
                    {
                        SharePointTokenOverride.Set(gsd.Guid, client.RefreshToken);
                        Trace.WriteLine(string.Format("[{0}] Successfully saved refresh token for '{1}'.", "SharePointOnlineWorker", gsd.Bucket));
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(string.Format("[{0}] Failed to save refresh token for '{1}'. Exception: {2}", "SharePointOnlineWorker", gsd.Bucket, ex));
                    }
                }
            }
        }
    }
}
