/*
 * Serves storage requests against Google Drive, with the connection settings carried in request
 * headers. Most public operations take the same steps in order. They resolve the object path with
 * GetRequestObjectPath and parse the descriptor header with GetInfoFromHeader. A null descriptor
 * ends the call with HTTP_MISSING_HEADER. They then prefix the configured folder with GetRealPath
 * and get a freshly authorized GDriveSvc from GetGoogleDriveSvc, which does the actual work.
 * Headers come from the WCF client when one was given to the constructor, otherwise from the
 * current HTTP request.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using System.Collections.Generic;


using System.Web; 

using Google.GData.Client;

namespace user
{
    public class GoogleDriveStorageWorker : VelteZoWorkerInterface3
    {
        /// <summary>
        /// Set to true by the static constructor, so GetStoragePluginInfo advertises SetTimeStamp
        /// and SetLastModified goes on to Drive; if it were false, SetLastModified would report
        /// success without doing anything.
        /// </summary>
        static bool m_SupportSetTimeStamp = false;
        static GoogleDriveStorageWorker()
        {
            m_SupportSetTimeStamp = true;
        }
        /// <summary>
        /// Starts from OAuthUtil's default parameters and lets the "cluster_storage" settings
        /// override ClientId, ClientSecret and RedirectUri. Names are compared case-insensitively
        /// and a later duplicate overwrites an earlier one. A null settings list leaves the
        /// defaults untouched.
        /// </summary>
        public static Google.GData.Client.OAuth2Parameters GetOAuth2Parameter()
        {
            OAuth2Parameters parameters = OAuthUtil.GetOAuth2Parameter();

            List<NamedValue> clusterSettings = ClusterSettings.GetSettings("cluster_storage");

            if (clusterSettings != null)
            {
                foreach (NamedValue namedValue in clusterSettings)
                {
                    if (string.Compare(namedValue.Name, "GoogleDriveClientId", true) == 0)
                    {
                        parameters.ClientId = namedValue.Value;
                        continue;
                    }
                    if (string.Compare(namedValue.Name, "GoogleClientSecret", true) == 0)
                    {
                        parameters.ClientSecret = namedValue.Value;
                        continue;
                    }
                    if (string.Compare(namedValue.Name, "GoogleRedirectURL", true) == 0)
                    {
                        parameters.RedirectUri = namedValue.Value;
                        continue;
                    }
                }
            }

            return parameters;
        }

        /// <summary>
        /// When null, GetHdr falls back to HttpContext.Current, so a worker built without a client
        /// must run inside an HTTP request.
        /// </summary>
        VelteZo.WcfClientLibStorage m_Client = null;
        public GoogleDriveStorageWorker(VelteZo.WcfClientLibStorage client)
        {
            m_Client = client;
        }

        string GetTallanorSetting(string name)
        {
            return System.Configuration.ConfigurationManager.AppSettings[name];
        }

        /// <summary>
        /// The HttpContext branch URL-decodes the header value, which also turns every '+' into a
        /// space; the client branch returns the value as the client gives it.
        /// </summary>
        string GetHdr(string name)
        {
            if (m_Client == null)
                return HttpUtility.UrlDecode(HttpContext.Current.Request.Headers[name]);
            return m_Client.GetHdr(name); 
        }

        /// <summary>
        /// The "x-glad-altpath" header, when present and non-empty, replaces DefaultPath. In both
        /// cases one leading slash is removed, e.g. "/docs/a.txt" becomes "docs/a.txt". A null
        /// DefaultPath with no header comes back as null.
        /// </summary>
        string GetRequestObjectPath(string DefaultPath)
        {

            string value = GetHdr("x-glad-altpath");
            if (!string.IsNullOrEmpty(value))
            {       
                if (value.StartsWith("/"))
                {
                    value = value.Substring(1);
                }
                return value;
            }
            else
            {
                if (DefaultPath != null && DefaultPath.StartsWith("/"))
                    DefaultPath = DefaultPath.Substring(1);

                return DefaultPath;
            }
        }

        /// <summary>
        /// Prefixes the descriptor's folder when one is set, then collapses doubled slashes in a
        /// single pass. For example, folder "root/" and path "a.txt" give "root//a.txt", then
        /// "root/a.txt".
        /// </summary>
        static string GetRealPath(string path, StorageInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.folder))
            {
                return path;
            }

            path = info.folder + "/" + path;
            path = path.Replace("//", "/");
            return path;
             
        }

        /// <summary>
        /// Returns null, not an empty StorageInfo, when the "x-glad-storeconfig" header is absent;
        /// every caller treats that null as the missing-header failure.
        /// </summary>
        StorageInfo GetInfoFromHeader()
        {
            StorageInfo storageInfo = new StorageInfo();
          
            string x_glad_storconfig = GetHdr("x-glad-storeconfig");          
            if (x_glad_storconfig == null)
                return null;

            VelteZoDescriptor gsd = new VelteZoDescriptor();
            gsd.fromXml(x_glad_storconfig);

            // Restores '+' characters that the URL decoding in GetHdr turns into spaces.
            // GetGoogleDriveSvc later overwrites this key with a refreshed access token.
            gsd.SecretKey = gsd.SecretKey.Replace(" ", "+");
            storageInfo.GSD = gsd;

            return storageInfo;
        }

        /// <summary>
        /// The descriptor's AccessKeyId holds the refresh token. Every call refreshes it for a new
        /// access token, which costs a round trip to the OAuth endpoint per operation. The new
        /// token is written back into StorageInfo.GSD.SecretKey, so the caller's object is changed.
        /// StorageInfo and its GSD must be non-null.
        /// </summary>
        public static GDriveSvc GetGoogleDriveSvc(StorageInfo StorageInfo)
        {

            OAuth2Parameters parameters = GetOAuth2Parameter();
            parameters.RefreshToken = StorageInfo.GSD.AccessKeyId;
            OAuthUtil.RefreshAccessToken(parameters);

            StorageInfo.GSD.SecretKey = parameters.AccessToken;
            return new GDriveSvc(StorageInfo.GSD.SecretKey, StorageInfo.GSD.AccessKeyId);
        }

        /// <summary>
        /// Describes this backend's capabilities to the caller: moves are always supported,
        /// timestamps only when the static flag is set.
        /// </summary>
        public StoragePluginInfo GetStoragePluginInfo()
        {

            StoragePluginInfo info = new StoragePluginInfo();
            
            info.FileMove = true;
            info.Success = true;

            if (m_SupportSetTimeStamp)
            {
                info.SetTimeStamp = true;
            }

            return info;
        }

        /*Return All Files/Folders in a given path */
        /*Usage : Dir_1.0 */
        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {

            // GetRequestObjectPath has already removed one leading slash; this removes a second,
            // so "//a" ends up as "a".
            path = GetRequestObjectPath(path);
            if (path != null && path.StartsWith("/"))
                path = path.Substring(1);

            Int32 _smaxKeys = 0;
            Int32.TryParse(smaxKeys, out _smaxKeys);
            
            DirResult result = new DirResult();

            StorageInfo StorageInfo = GetInfoFromHeader();
            // The descriptor header is required; without it no Drive call is attempted and the
            // reason is the enum name formatted with "f".
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.HTTP_MISSING_HEADER.ToString("f");
                return result;
            }

            path = GetRealPath(path, StorageInfo);

            GDriveSvc Svc = GetGoogleDriveSvc(StorageInfo);
            // The unparsed smaxKeys string and the marker are passed through as received, so
            // paging is left to GDriveSvc.
            return Svc.Dir(path, folderonly, marker, smaxKeys);

        }

        /*Creates a directory */
        /*Usage : MkDir_1.0 */
        public Result MkDir(string path)
        {

            Result result = new Result();
            path = GetRequestObjectPath(path);

             StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.HTTP_MISSING_HEADER.ToString("f");
                return result;
            }

            path = GetRealPath(path, StorageInfo);

            GDriveSvc Svc = GetGoogleDriveSvc(StorageInfo);
            return  Svc.MkDir(path);
        }

        /*Removes directory/deletes file */
        /*Usage : DeleteFolder_1.0 & DeleteFile_1.0 */
        public Result RmDir(string path)
        {

            // Folders and files are both removed through the same Svc.Delete call that DeleteFile
            // uses.
            Result result = new Result();
            path = GetRequestObjectPath(path);

             StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.HTTP_MISSING_HEADER.ToString("f");
                return result;
            }

            path = GetRealPath(path, StorageInfo);

            GDriveSvc Svc = GetGoogleDriveSvc(StorageInfo);
            return Svc.Delete(path);
        }

        /// <summary>
        /// Forwards unchanged to DeleteFile, so it follows the same header and path handling.
        /// </summary>
        public Result DeleteFileEx(string path)
        {
            return DeleteFile(path);
        }

        /*Deletes file */
        /*Usage : DeleteFile_1.0 */
        public Result DeleteFile(string path)
        {

            Result result = new Result();
            path = GetRequestObjectPath(path);

             StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.HTTP_MISSING_HEADER.ToString("f");
                return result;
            }

            path = GetRealPath(path, StorageInfo);

            GDriveSvc Svc = GetGoogleDriveSvc(StorageInfo);
            return Svc.Delete(path);
        }

        /*Renames a file/folder */
        /*Usage : Rename_r1 */
        public Result Rename(string path, string name)
        {

            Result result = new Result();
            // Only the source path goes through header and folder resolution; the new name reaches
            // Svc.Rename exactly as received.
            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.HTTP_MISSING_HEADER.ToString("f");
                return result;
            }
            path = GetRealPath(path, StorageInfo);

                GDriveSvc Svc = GetGoogleDriveSvc(StorageInfo);
                return Svc.Rename(path, name);
        }

        /*Starts a GET transaction */
        /*Usage : Download_1.0 */
        public DownloadResult CreateDownloadSession(string path)
        {

            DownloadResult result = new DownloadResult();
            path = GetRequestObjectPath(path);

             // Same second leading-slash strip as in Dir, done before the folder prefix is added.
             if (path != null && path.StartsWith("/"))
                path = path.Substring(1);

             StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.HTTP_MISSING_HEADER.ToString("f");
                return result;
            }
            path = GetRealPath(path, StorageInfo);

            GDriveSvc Svc = GetGoogleDriveSvc(StorageInfo);
            return Svc.DownloadFile(path);
           
        }

        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo result = new BasicFileInfo();
            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.HTTP_MISSING_HEADER.ToString("f");
                return result;
            }

            path = GetRealPath(path, StorageInfo);

            GDriveSvc Svc = GetGoogleDriveSvc(StorageInfo);
            return Svc.GetInfo(path);

        }
        /*For GoogleDrive this is the same */
        public Result SetFolderLastModified(string path, DateTime d)
        {
            // Drive sets folder and file modification times the same way, so this forwards to
            // SetLastModified.
            return SetLastModified(path, d);
        }

        public Result SetLastModified(string path, DateTime d)
        {
            Result result = new Result();

            // Checked before any header is read, so with the flag off the call succeeds even when
            // the descriptor header is missing.
            if (!m_SupportSetTimeStamp)
            {
                result.Success = true;
                return result;
            }

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.HTTP_MISSING_HEADER.ToString("f");
                return result;
            }

            path = GetRealPath(path, StorageInfo);

            GDriveSvc Svc = GetGoogleDriveSvc(StorageInfo);
            return Svc.SetLastModified(path, d);


        }

        public Result MoveFile(string File, string newname, bool copyonly)
        {
            Result result = new Result();

            // Returns before any header is read. Only Reason is set here, so Success keeps
            // whatever value a new Result starts with.
            if (String.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            File = GetRequestObjectPath(File);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.HTTP_MISSING_HEADER.ToString("f");
                return result;
            }

            File = GetRealPath(File, StorageInfo);

            GDriveSvc Svc = GetGoogleDriveSvc(StorageInfo);
            // Only the source path is resolved against the alternate-path header and folder;
            // newname is handed to Svc.Move unchanged, and copyonly decides whether the source is
            // kept.
            return Svc.Move(File, newname, copyonly);
        }

        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            Result result = new Result();

            // Same early return as MoveFile when the destination name is empty.
            if (String.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }
            Folder = GetRequestObjectPath(Folder);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.HTTP_MISSING_HEADER.ToString("f");
                return result;
            }

            Folder = GetRealPath(Folder, StorageInfo);
            GDriveSvc Svc = GetGoogleDriveSvc(StorageInfo);
            // Passes the resolved folder, the unchanged destination name and the copy flag
            // straight to GDriveSvc.
            return Svc.MoveFolderFiles(Folder, newname, copyonly);
        }

        public UploadResult UploadFile(string path, string useragent)
        {
            UploadResult result = new UploadResult();


            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.HTTP_MISSING_HEADER.ToString("f");
                return result;
            }
            path = GetRealPath(path, StorageInfo);
          
            GDriveSvc Svc = GetGoogleDriveSvc(StorageInfo);
            // Only the resolved path is passed; GDriveSvc.UploadFile obtains the content to upload
            // on its own.
            return Svc.UploadFile(path);

             
        }
    }
}
