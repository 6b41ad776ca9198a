/*
 * Serves file operations over a per-user tree whose top level is the user's registered devices,
 * and forwards each call to a remote namespace service. Each public operation takes the object
 * path, with the x-glad-altpath header overriding the argument. It parses the storage descriptor
 * from the x-glad-storeconfig header and prefixes the configured folder. NormalizePath then maps
 * the first path segment from a device host name to its instance id. The mapped path goes to a new
 * WcfClientLibStorage aimed at the descriptor's access point, and config and path failures return
 * as Reason codes.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace user
{
    /// <summary>
    /// Headers come from m_Client when one was given, otherwise from the current HTTP request.
    /// </summary>
    class BackupViewWorker : VelteZoWorkerInterface3, VelteZoWorkerInterface2, VelteZoWorkerInterface
    {
        VelteZo.WcfClientLibStorage m_Client = null;
        public BackupViewWorker(VelteZo.WcfClientLibStorage client)
        {
            m_Client = client;
        }

        /// <summary>
        /// Without a client, the header is read from HttpContext.Current and URL-decoded. With a
        /// client, the lookup is handed to it. Outside a web request with no client,
        /// HttpContext.Current is null and this throws.
        /// </summary>
        private string GetHdr(string name)
        {
            if (m_Client == null)
                return HttpUtility.UrlDecode(System.Web.HttpContext.Current.Request.Headers[name]);

            return m_Client.GetHdr(name);
        }

        /// <summary>
        /// Returns the x-glad-altpath header when it is present, otherwise DefaultPath. Either way
        /// at most one leading slash is removed, and a null DefaultPath with no header returns
        /// null.
        /// </summary>
        private string GetRequestObjectPath(string DefaultPath)
        {
            string actualobject = GetHdr("x-glad-altpath");
            if (!string.IsNullOrEmpty(actualobject))
            {
                if (actualobject.StartsWith("/"))
                {
                    actualobject = actualobject.Substring(1);
                }
                return actualobject;
            }
            else
            {
                if ((DefaultPath != null) && DefaultPath.StartsWith("/"))
                {
                    DefaultPath = DefaultPath.Substring(1);
                }
                return DefaultPath;
            }
        }

        /// <summary>
        /// Prefixes the configured folder and collapses doubled slashes. For example, folder
        /// "backup/" and path "host1/a" give "backup//host1/a", then "backup/host1/a". With no info
        /// or an empty folder, the path comes back unchanged.
        /// </summary>
        static private string GetRealPath(string path, StorageInfo info)
        {
            if ((info == null) || String.IsNullOrEmpty(info.folder))
            {
                return path;
            }

            path = info.folder + "/" + path;
            path = path.Replace("//", "/");

            return path;
        }

        /// <summary>
        /// Returns null when the x-glad-storeconfig header is absent, which callers report as
        /// INVALID_STORAGE_CONFIG. Otherwise the header's XML is parsed into a descriptor stored in
        /// GSD, and nothing here catches an exception from fromXml.
        /// </summary>
        private StorageInfo GetInfoFromHeader()
        {
            StorageInfo info = new StorageInfo();

            string hdr = GetHdr("x-glad-storeconfig");

            if (hdr == null)
            {
                return null;
            }

            VelteZoDescriptor Sd = new VelteZoDescriptor();
            Sd.fromXml(hdr);

                    info.GSD = Sd;
                    return info;
            
        }


        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {            
            DirResult r = new DirResult();

            // Strips one more leading slash. An argument "//x" with no altpath header becomes "/x"
            // in GetRequestObjectPath and "x" here.
            path = GetRequestObjectPath(path);
            if ((path != null) && (path.StartsWith("/")))
            {
                path = path.Substring(1);
            }

            StorageInfo info = GetInfoFromHeader();
            // A missing config header fails before any path work is done.
            if (info == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.INVALID_STORAGE_CONFIG.ToString("f");
                return r;
            }


            if (info.GSD == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.NEED_STORAGE_CONFIG.ToString("f");
                return r;
            }

            string RealPath = GetRealPath(path, info);



            // An empty or null real path lists the user's devices as the root. Any other path is
            // mapped through NormalizePath and listed by the service.
            if (string.IsNullOrEmpty(RealPath))
                return ListRootItems(info);
            else
                return ListNonRootItems(info, RealPath);
        }

        /// <summary>
        /// The real path must be non-empty, and its first segment must be a registered host name.
        /// For example, "host1/photos" with host1 registered as instance "i-7" becomes "i-7/photos"
        /// before Storage_MkDir sees it.
        /// </summary>
        public Result MkDir(string path)
        {
            Result r = new Result();

            path = GetRequestObjectPath(path);
            if ((path != null) && (path.StartsWith("/")))
            {
                path = path.Substring(1);
            }

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.INVALID_STORAGE_CONFIG.ToString("f");
                return r;
            }

            if (info.GSD == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.NEED_STORAGE_CONFIG.ToString("f");
                return r;
            }
            
            string RealPath = GetRealPath(path, info);

            // Path failures return without setting Success, and they use ToString() where the
            // config checks use "f". Both print the enum name.
            if (string.IsNullOrEmpty(RealPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }

            string NormalizedPath = NormalizePath(RealPath, info);            
            
            // Null here means either the device list could not be read or no device has the first
            // segment as its host name.
            if (string.IsNullOrEmpty(NormalizedPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }

            // Each call builds its own client against the descriptor's access point, with the
            // descriptor's secret key as x_glad_token. m_Client is used only for reading headers.
            VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();
            
            client.UserEndPoint = info.GSD.AccessPoint + "/namespace/n.svc/";
            client.x_glad_token = info.GSD.SecretKey;
            
            return client.Storage_MkDir(NormalizedPath);
        }

        /// <summary>
        /// Maps the path as MkDir does and forwards it to Storage_RmDir. A bare device name such as
        /// "host1" maps to the instance id alone.
        /// </summary>
        public Result RmDir(string path)
        {
            Result r = new Result();

            path = GetRequestObjectPath(path);
            if ((path != null) && (path.StartsWith("/")))
            {
                path = path.Substring(1);
            }

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.INVALID_STORAGE_CONFIG.ToString("f");
                return r;
            }

            if (info.GSD == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.NEED_STORAGE_CONFIG.ToString("f");
                return r;
            }

            string RealPath = GetRealPath(path, info);


            if (string.IsNullOrEmpty(RealPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }

            string NormalizedPath = NormalizePath(RealPath, info);

            
            if (string.IsNullOrEmpty(NormalizedPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }

     
            VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();

            client.UserEndPoint = info.GSD.AccessPoint + "/namespace/n.svc/";
            client.x_glad_token = info.GSD.SecretKey;

            return client.Storage_RmDir(NormalizedPath);
            
        }

        /// <summary>
        /// Only path is mapped. name goes to Storage_Rename unchanged, without the folder prefix or
        /// a device lookup.
        /// </summary>
        public Result Rename(string path, string name)
        {
            Result r = new Result();


            path = GetRequestObjectPath(path);
            if ((path != null) && (path.StartsWith("/")))
            {
                path = path.Substring(1);
            }

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.INVALID_STORAGE_CONFIG.ToString("f");
                return r;
            }


            if (info.GSD == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.NEED_STORAGE_CONFIG.ToString("f");
                return r;
            }

            string RealPath = GetRealPath(path, info);


            if (string.IsNullOrEmpty(RealPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }

            string NormalizedPath = NormalizePath(RealPath, info);
            
            if (string.IsNullOrEmpty(NormalizedPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }


            VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();

            client.UserEndPoint = info.GSD.AccessPoint + "/namespace/n.svc/";
            client.x_glad_token = info.GSD.SecretKey;

            return client.Storage_Rename(NormalizedPath, name); 
        }

        /// <summary>
        /// Maps the path as MkDir does and returns the Result of Storage_DeleteFile as it is.
        /// </summary>
        public Result DeleteFile(string path)
        {
            Result r = new Result();

            path = GetRequestObjectPath(path);
            if ((path != null) && (path.StartsWith("/")))
            {
                path = path.Substring(1);
            }

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.INVALID_STORAGE_CONFIG.ToString("f");
                return r;
            }


            if (info.GSD == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.NEED_STORAGE_CONFIG.ToString("f");
                return r;
            }

            string RealPath = GetRealPath(path, info);



            if (string.IsNullOrEmpty(RealPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }

            string NormalizedPath = NormalizePath(RealPath, info);
         
            if (string.IsNullOrEmpty(NormalizedPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }

            VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();

            client.UserEndPoint = info.GSD.AccessPoint + "/namespace/n.svc/";
            client.x_glad_token = info.GSD.SecretKey;

            return client.Storage_DeleteFile(NormalizedPath);
        }

        /// <summary>
        /// Source and target are full paths, each mapped on its own, and the target must also begin
        /// with a registered host name. For example, File "host1/a.txt" and newname "/host2/b.txt"
        /// become "i-1/a.txt" and "i-2/b.txt", and copyonly is passed through.
        /// </summary>
        public Result MoveFile(string File, string newname, bool copyonly)
        {
            Result r = new Result();


            string path = GetRequestObjectPath(File);
            if ((path != null) && (path.StartsWith("/")))
            {
                path = path.Substring(1);
            }

            string newname2 = newname;
            // The altpath header can replace File but never newname, which only has one leading
            // slash removed.
            if ((newname2 != null) && (newname2.StartsWith("/")))
            {
                newname2 = newname2.Substring(1);
            }

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.INVALID_STORAGE_CONFIG.ToString("f");
                return r;
            }


            if (info.GSD == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.NEED_STORAGE_CONFIG.ToString("f");
                return r;
            }



            string RealPath = GetRealPath(path, info);

            string NormalizedPath = null;

            if (string.IsNullOrEmpty(RealPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }

            
            NormalizedPath = NormalizePath(RealPath, info);
            
            if (string.IsNullOrEmpty(NormalizedPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }


            string RealNewName = GetRealPath(newname2, info);

            string NormalizedNewName = null;

            if (string.IsNullOrEmpty(RealNewName))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }

            NormalizedNewName = NormalizePath(RealNewName, info);
            
            if (string.IsNullOrEmpty(NormalizedNewName))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }


            VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();

            client.UserEndPoint = info.GSD.AccessPoint + "/namespace/n.svc/";
            client.x_glad_token = info.GSD.SecretKey;

            return client.Storage_MoveFile(NormalizedPath, NormalizedNewName, copyonly);
        }

        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            return null;
        }

        

        /// <summary>
        /// Maps the path as MkDir does and returns the service's download session result directly.
        /// </summary>
        public DownloadResult CreateDownloadSession(string path)
        {
            DownloadResult r = new DownloadResult();
            path = GetRequestObjectPath(path);
            if ((path != null) && (path.StartsWith("/")))
            {
                path = path.Substring(1);
            }


            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.INVALID_STORAGE_CONFIG.ToString("f");
                return r;
            }


            if (info.GSD == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.NEED_STORAGE_CONFIG.ToString("f");
                return r;
            }



            string RealPath = GetRealPath(path, info);

            string NormlaizedPath = null;

            if (string.IsNullOrEmpty(RealPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }
                        
            NormlaizedPath = NormalizePath(RealPath, info);
            
            if (string.IsNullOrEmpty(NormlaizedPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }


            VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();

            client.UserEndPoint = info.GSD.AccessPoint + "/namespace/n.svc/";
            client.x_glad_token = info.GSD.SecretKey;

            return client.Storage_CreateDownloadSession(NormlaizedPath);
        }

        /// <summary>
        /// The timestamp is passed through unchanged; only the path is mapped.
        /// </summary>
        public Result SetFolderLastModified(string path, DateTime d)
        {
            Result r = new Result();
            path = GetRequestObjectPath(path);
            if ((path != null) && (path.StartsWith("/")))
            {
                path = path.Substring(1);
            }


            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.INVALID_STORAGE_CONFIG.ToString("f");
                return r;
            }


            if (info.GSD == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.NEED_STORAGE_CONFIG.ToString("f");
                return r;
            }

           

            string RealPath = GetRealPath(path, info);


            string NormalizedPath = null;


            if (string.IsNullOrEmpty(RealPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }


            NormalizedPath = NormalizePath(RealPath, info);
            


            if (string.IsNullOrEmpty(NormalizedPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }


            VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();

            client.UserEndPoint = info.GSD.AccessPoint + "/namespace/n.svc/";
            client.x_glad_token = info.GSD.SecretKey;

            return client.Storage_SetFolderLastModified(NormalizedPath, d); 
        }

        /// <summary>
        /// File counterpart of SetFolderLastModified, with the same path checks.
        /// </summary>
        public Result SetLastModified(string path, DateTime d)
        {
            Result r = new Result();
            path = GetRequestObjectPath(path);
            if ((path != null) && (path.StartsWith("/")))
            {
                path = path.Substring(1);
            }


            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.INVALID_STORAGE_CONFIG.ToString("f");
                return r;
            }


            if (info.GSD == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.NEED_STORAGE_CONFIG.ToString("f");
                return r;
            }



            string RealPath = GetRealPath(path, info);


            string NormalizedPath = null;


            if (string.IsNullOrEmpty(RealPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }


            NormalizedPath = NormalizePath(RealPath, info);
           

            if (string.IsNullOrEmpty(NormalizedPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }


            VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();

            client.UserEndPoint = info.GSD.AccessPoint + "/namespace/n.svc/";
            client.x_glad_token = info.GSD.SecretKey;

            return client.Storage_SetLastModified(NormalizedPath, d); 
        }

        /// <summary>
        /// Makes no service call. It returns the URL, method and headers a client needs to PUT the
        /// content to the proxied upload endpoint itself. The mapped path travels in
        /// x-glad-altpath, the same header GetRequestObjectPath reads, and the secret key travels
        /// in x-glad-token.
        /// </summary>
        public UploadResult UploadFile(string path, string useragent)
        {
            UploadResult r = new UploadResult();
            path = GetRequestObjectPath(path);
            if ((path != null) && (path.StartsWith("/")))
            {
                path = path.Substring(1);
            }



            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.INVALID_STORAGE_CONFIG.ToString("f");
                return r;
            }


            if (info.GSD == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.NEED_STORAGE_CONFIG.ToString("f");
                return r;
            }


            string RealPath = GetRealPath(path, info);

            string NormlaizedPath = null;

            if (string.IsNullOrEmpty(RealPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }


            
            NormlaizedPath = NormalizePath(RealPath, info);
           


            if (string.IsNullOrEmpty(NormlaizedPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }

            r.Url = info.GSD.AccessPoint + "/storage/proxiedupload.up";
            r.Method = "PUT";

            r.Meta = new List<NamedValue>();
            NamedValue nValue = new NamedValue();
            nValue.Name = "x-glad-token";
            nValue.Value = info.GSD.SecretKey;
            r.Meta.Add(nValue);

           


            nValue = new NamedValue();
            nValue.Name = "x-glad-altpath";
            nValue.Value = NormlaizedPath;
            r.Meta.Add(nValue);

            r.Success = true;
            return r;
        }

        /// <summary>
        /// Returns the service's file info for the mapped path; config and path failures are
        /// reported on a new BasicFileInfo.
        /// </summary>
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo r = new BasicFileInfo();
            path = GetRequestObjectPath(path);
            if ((path != null) && (path.StartsWith("/")))
            {
                path = path.Substring(1);
            }


            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.INVALID_STORAGE_CONFIG.ToString("f");
                return r;
            }


            if (info.GSD == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.NEED_STORAGE_CONFIG.ToString("f");
                return r;
            }


            string RealPath = GetRealPath(path, info);

            string NormlaizedPath = null;

            if (string.IsNullOrEmpty(RealPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }



            NormlaizedPath = NormalizePath(RealPath, info);
            


            if (string.IsNullOrEmpty(NormlaizedPath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }




            VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();

            client.UserEndPoint = info.GSD.AccessPoint + "/namespace/n.svc/";
            client.x_glad_token = info.GSD.SecretKey;

            return client.Storage_GetBasicFileInfo(NormlaizedPath); 
        }

        /// <summary>
        /// Returns constant capability flags. No headers are read, so this works without a storage
        /// config.
        /// </summary>
        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo r = new StoragePluginInfo();
            r.FileMove = false;
            r.Success = true;
            r.SetFolderTimeStamp = true;
            r.SetTimeStamp = true; 
            return r;
        }

        /// <summary>
        /// Builds the root listing with one folder node per registered device. Each node is keyed
        /// by host name, so a client path built from Key maps back to the instance id in
        /// NormalizePath. AccessKeyId must be a GUID string, because new Guid throws otherwise and
        /// nothing here catches it.
        /// </summary>
        private DirResult ListRootItems(StorageInfo sinfo)
        {
            DirResult r = new DirResult();

            List<GladDBDeviceNode> l = GladDBDevices.GetUserDevices(new Guid(sinfo.GSD.AccessKeyId));
            if (l == null)
            {
                r.Reason = FAILED_REASON.CANT_RETRIEVE_DEVICE_LIST.ToString();
                return r;
            }

            r.Contents = new List<FileNode>();

            foreach (GladDBDeviceNode d in l)
            {
                FileNode f = new FileNode();
                f.IsFolder = true;
                f.Key = d.HostName;
                // No stored timestamp is used; every listing reports the current local time.
                f.LastModified = DateTime.Now.ToString();
                f.Size = 0;
                f.Context = d.InstanceId;
                f.DisplayName = d.InstanceId;
                f.AliasLocation = "";
                f.Attribute = 3;
                // Clears the write bit from whatever Perm starts as, so device folders are not
                // offered as writable.
                f.Perm &= ~FileItemPermFlag.GLAD_PERM_WRITE;            
                r.Contents.Add(f);
            }

            r.Success = true;
            return r;
        }

        /// <summary>
        /// Maps realPath and asks the service for that directory; Dir reaches this only with a
        /// non-empty realPath.
        /// </summary>
        private DirResult ListNonRootItems(StorageInfo sinfo, string realPath)
        {
            DirResult r = new DirResult();

            string absolutepath = NormalizePath(realPath, sinfo);
            
            
            if (string.IsNullOrEmpty(absolutepath))
            {
                r.Reason = FAILED_REASON.INVALID_PATH.ToString();
                return r;
            }


            VelteZo.WcfClientLibStorage client = new VelteZo.WcfClientLibStorage();

            client.UserEndPoint = sinfo.GSD.AccessPoint + "/namespace/n.svc/";
            client.x_glad_token = sinfo.GSD.SecretKey;

            return client.Storage_Dir(absolutepath, null, 0, false); 
        }

        /// <summary>
        /// Turns "host/rest" into "instanceId/rest" using the user's device list. Slashes are
        /// trimmed from both ends, the text before the first slash is the device name, and the rest
        /// keeps its leading slash. So "/host1/docs/a.txt/" with host1 as "i-9" gives
        /// "i-9/docs/a.txt", and "host1" alone gives "i-9".
        /// </summary>
        private string NormalizePath(string path, StorageInfo sinfo)
        {
            // The device list is fetched on every call from the same source ListRootItems uses, so
            // root listings and path mapping agree. A null list makes the whole mapping return
            // null.
            List<GladDBDeviceNode> l = GladDBDevices.GetUserDevices(new Guid(sinfo.GSD.AccessKeyId));

            if (l == null)
                return null;

            path = path.Trim(new char[] { '/' });

            int FirstSlash = path.IndexOf('/');

            string DeviceName = null;
            string Path2 = null;

            if (FirstSlash < 0)
            {
                DeviceName = path;
            }
            else
            {
                DeviceName = path.Substring(0, FirstSlash);
                Path2 = path.Substring(FirstSlash);
            }

            string InstanceId = null;

            foreach (GladDBDeviceNode n in l)
            {
                // string.Compare with no options is case-sensitive and culture-aware, so "Host1"
                // does not match "host1". If host names repeat, the first matching device wins.
                if (string.Compare(n.HostName, DeviceName) == 0)
                {
                    InstanceId = n.InstanceId;
                    break;
                }
            }

            // A device with an empty instance id is treated the same as no match.
            if (string.IsNullOrEmpty(InstanceId))
                return null;


            if (String.IsNullOrEmpty(Path2))
                return InstanceId;


            return InstanceId + Path2;
            
        }
    }
}
