/*
 * Static front end of the client-side cloud file system. Start brings up the local database and
 * lock, handle, sync, cache and change managers and registers local HTTP endpoints; Stop tears
 * them down. SMB-style file operations arrive with an opaque handle object that is cast to
 * CloudFileHandle and passed on to CloudFileHandleMgr. Listings and lookups read FileSysDB first
 * and fall back to, or refresh from, CloudFileSystem, and background work goes onto one shared
 * task pool. The HTTP handlers answer badge and attribute queries from the file manager and turn
 * context-menu commands encoded in a path into web UI commands, offline changes, refreshes and
 * lock requests.
 */
using Newtonsoft.Json;
using SMBLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using FileChangeAction = SMBLibrary.FileAction;

namespace PelleNex
{
    /// <summary>
    /// Every member is static, so there is one process-wide state: the task pool, the monitors and
    /// the quota values below.
    /// </summary>
    public class ClientFileSystem
    {
        //////////////////////////////Global var define
        static AsynTaskPool mDirTaskWorkers = new AsynTaskPool(1);
        /// <summary>
        /// The eoff command queues folders here for a subtree sync. Start starts it only on mac.
        /// </summary>
        public static OfflineFolderMonitor mOfflineMonitor = new OfflineFolderMonitor();       
        /// <summary>
        /// Start starts it only when DotNetOnlyClient is true, but Stop stops it on every call.
        /// </summary>
        public static LocalFileCacheManager mCacheMgr = new LocalFileCacheManager();
        /// <summary>
        /// Started only on mac and read by the getbadgechanges HTTP handler.
        /// </summary>
        public static BadgeMonitor mBadgeMonitor = new BadgeMonitor();

        /////////////////////////////////Public api
        public static void Start()
        {
            // The database and the file lock manager come up on every client. Everything else,
            // including the HTTP endpoints and the quota values, is set up only when
            // DotNetOnlyClient is true. The cloud lock, open-file, offline and badge monitors
            // start only on mac.
            GTrace.TraceI("[CLientFS][start]" + ClientOSEnv.DotNetOnlyClient.ToString() + "," + ClientOSEnv.DotNetOnlyClient.ToString());
            FileSysDB.Initialize();     
            FileLockMgr.Start();
            if (ClientOSEnv.DotNetOnlyClient)
            {
                CloudFileHandleMgr.Initialize();               
                SyncTaskMgr.Start();               
                FileChangeManager.Start();
                mCacheMgr.Start();
                if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
                {
                    CloudFileLockMgr.Start();
                    LocalOpenFileMgr.Start();
                    mOfflineMonitor.Start();
                    mBadgeMonitor.StartMonitoring();
                }
                // Each registered handler receives the raw HttpListenerContext and writes its own
                // response.
                LocalWebServer.AddRequestHandler("/clientfs/handles", HandleGetHandles);
                LocalWebServer.AddRequestHandler("/clientfs/status", HandleGetStatus);
                LocalWebServer.AddRequestHandler("/clientfs/fileattr", HandleGetFileAttr);
                LocalWebServer.AddRequestHandler("/clientfs/finderfileattr", HandleGetFinderFileAttr);
                LocalWebServer.AddRequestHandler("/clientfs/fileaction", HandleGetFileAction);
                LocalWebServer.AddRequestHandler("/clientfs/ensureitemexists", HandleEnusureItemExists);
                LocalWebServer.AddRequestHandler("/clientfs/getbadgechanges", HandleGetBadgeChanges);

                // The default quota is 2^30 * 1024 bytes, which is 1 TiB. It stays in force when
                // no saved value exists or the saved value fails to parse.
                ClientFileSystem.DriveQuota = (long)1 << 30;
                ClientFileSystem.DriveQuota *= 1024;
                // SavedQuota holds a count of GB, as SetQuota writes it. A stored 0 becomes 1024
                // GB, so 0 and 1024 both give 1 TiB. Example: "5" gives 5 * 2^30 = 5368709120
                // bytes.
                string Saved = CSSettings.GetSingleUserSetting("SavedQuota", "acct_info");
                if (!string.IsNullOrEmpty(Saved))
                {
                    try
                    {
                        long q = long.Parse(Saved);
                        if (q == 0)
                        {
                            q = 1024;
                        }
                        ClientFileSystem.DriveQuota = (long)1 << 30;
                        ClientFileSystem.DriveQuota *= q;
                    }
                    catch (Exception) { }
                }
                ClientFileSystem.DriveUsed = 0;
                // SavedQuotaUsed is already in bytes and is taken as is. A parse failure leaves
                // usage at 0.
                string QU = CSSettings.GetSingleUserSetting("SavedQuotaUsed", "acct_info");
                if (!string.IsNullOrEmpty(QU))
                {
                    try
                    {
                        ClientFileSystem.DriveUsed = long.Parse(QU);                   
                    }
                    catch (Exception) { }
                }
                GTrace.AuditI("[CLientFS][Quota][int]" + CommonUtilsShared.FormatBytes(ClientFileSystem.DriveQuota) + "," + CommonUtilsShared.FormatBytes(ClientFileSystem.DriveUsed));
            }
        }
            
        /// <summary>
        /// The cache manager and the task pool stop on every client. The quota reset, the removal
        /// of two handlers and the stopping of the open-file, cloud lock, change and sync managers
        /// happen only on mac. The file lock manager and the database are shut down last, after the
        /// managers above.
        /// </summary>
        public static void Stop()
        {
            mCacheMgr.Stop();
            mDirTaskWorkers.Reset();
            if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
            {
                // Usage goes back to 0 and the quota to 2^30 bytes (1 GiB). Start sets a default
                // of 1 TiB instead.
                DriveUsed = 0;
                DriveQuota = (long)1 << 30;
                LocalWebServer.RemoveRequestHandler("/clientfs/handles");
                LocalWebServer.RemoveRequestHandler("/clientfs/status");
                LocalOpenFileMgr.Stop();
                CloudFileLockMgr.Stop();
                FileChangeManager.Stop();
                SyncTaskMgr.Stop();
            }
            FileLockMgr.Stop();
            FileSysDB.UnInitialize();
        }


        /// <summary>
        /// The wrappers below take the handle as object and cast it with 'as'. Any object that is
        /// not a CloudFileHandle therefore reaches CloudFileHandleMgr as null. The manager's result
        /// is returned unchanged.
        /// </summary>
        public static WOSRESULT CreateFile(out object handle, out SMBLibrary.FileStatus fileStatus, string path, AccessMask desiredAccess, SMBLibrary.FileAttributes fileAttributes, ShareAccess shareAccess, CreateDisposition createDisposition, CreateOptions createOptions, SecurityContext securityContext)
        {
            return CloudFileHandleMgr.CreateFile(out handle, out fileStatus, path, desiredAccess, fileAttributes, shareAccess, createDisposition, createOptions, securityContext);
        }

        public static WOSRESULT CloseFileHandle(object h)
        {
            return CloudFileHandleMgr.CloseFileHandle(h as CloudFileHandle);
        }

        public static WOSRESULT GetCloudFileInfo(out CloudFileInfo result, object h)
        {
            return CloudFileHandleMgr.GetCloudFileInfo(out result, h as CloudFileHandle);
        }

        public static WOSRESULT ListDir(out List<CloudFileInfo> Contents, object h)
        {
            return CloudFileHandleMgr.ListDir(out Contents, h as CloudFileHandle);
        }

        public static WOSRESULT ReadFile(out byte[] data, object handle, long offset, int maxCount)
        {
            return CloudFileHandleMgr.ReadFile(out data, handle as CloudFileHandle, offset, maxCount);
        }

        public static WOSRESULT WriteFile(out int numberOfBytesWritten, object handle, long offset, byte[] data)
        {
            return CloudFileHandleMgr.WriteFile(out numberOfBytesWritten, handle as CloudFileHandle, offset, data);
        }

        public static WOSRESULT Rename(object handle, string newname, bool ReplaceIfExists)
        {
            return CloudFileHandleMgr.Rename(handle as CloudFileHandle, newname, ReplaceIfExists);
        }

        public static WOSRESULT SetFileBasicInfo(object handle, SMBLibrary.FileAttributes attr, DateTime CreateTime, DateTime ModifyTime, DateTime ChangeTime, DateTime AccessTime)
        {
            return CloudFileHandleMgr.SetFileBasicInfo(handle as CloudFileHandle, attr, CreateTime, ModifyTime, ChangeTime, AccessTime);
        }

        public static WOSRESULT SetEndOfFile(object handle, long offset)
        {
            return CloudFileHandleMgr.SetEndOfFile(handle as CloudFileHandle, offset);
        }

        public static WOSRESULT SetAllocationOfFile(object handle, long offset)
        {
            return CloudFileHandleMgr.SetAllocationOfFile(handle as CloudFileHandle, offset);
        }

        public static WOSRESULT SetPendingDelete(object handle, bool PendingDelete)
        {
            return CloudFileHandleMgr.SetPendingDelete(handle as CloudFileHandle, PendingDelete);
        }
        
        /// <summary>
        /// Used for log text. Returns the handle's cloud path, or "[Unknown]" for null, for any
        /// other type, or when reading the path throws.
        /// </summary>
        public static String GetFileHandlePath(object h)
        {
            try
            {
                CloudFileHandle cfh = h as CloudFileHandle;
                if (cfh != null)
                {
                    return cfh.CloudFilePath;
                }                
            }
            catch (Exception) { }
            return "[Unknown]";
        }

        /// <summary>
        /// The request is passed through as is; CancelRequest below can cancel only
        /// NotifyChangeHandle objects.
        /// </summary>
        public static WOSRESULT NotifyChange(out object ioRequest, object handle, SMBLibrary.NotifyChangeFilter completionFilter, bool watchTree, int outputBufferSize, OnNotifyChangeCompleted onNotifyChangeCompleted, object context)
        {
            return CloudFileHandleMgr.NotifyChange(out ioRequest, handle as CloudFileHandle, completionFilter, watchTree, outputBufferSize, onNotifyChangeCompleted, context);
        }

        /// <summary>
        /// Only a NotifyChangeHandle can be cancelled. Null or any other type returns WOS_BAD_PARA
        /// and does nothing.
        /// </summary>
        public static WOSRESULT CancelRequest(object handle)
        {
            if (handle == null)
            {
                return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "null handle");
            }
            if (handle is NotifyChangeHandle)
            {
                ((NotifyChangeHandle)handle).CancelRequest();
                return WOSRESULT.WR_SUCCESS;
            }
            return new WOSRESULT(WOSRESULT.WOS_BAD_PARA, "unknown handle type:" + handle.ToString());
        }

        /// <summary>
        /// Gives DisplayString for a NotifyChangeHandle, ToString for any other object, and a fixed
        /// text for null.
        /// </summary>
        public static String GetRequestDisplayString(object handle)
        {
            if (handle == null)
            {
                return "null handle";
            }
            if (handle is NotifyChangeHandle)
            {
                return ((NotifyChangeHandle)handle).DisplayString;
            }
            return handle.ToString();
        }

        /// <summary>
        /// ops picks the source. always_from_cloud goes straight to the cloud. Otherwise the
        /// database list is read, and an empty result turns into a blocking cloud sync unless ops
        /// is local_only. ondemand_sync returns the database rows at once and queues a background
        /// refresh. Example: ondemand_sync on a folder with no rows returns the cloud result
        /// synchronously, not an empty list.
        /// </summary>
        public static WOSRESULT ListDir(out List<CloudFileInfo> contents, string Container, bool background = false, ListDirOptions ops = ListDirOptions.ondemand_sync)
        {
            GTrace.TraceI("[cfs][list]" + Container);         
            if (ops == ListDirOptions.always_from_cloud)
            {
                GTrace.TraceI("[cfs][list][cloudonly]" + Container);
                return CloudFileSystem.SyncFolderList(out contents, Container, background);
            }
            // A null from the database counts as an empty folder, so the non-cloud paths never
            // hand back null.
            contents = FileSysDB.ListDir(Container);
            if (contents == null)
            {
                contents = new List<CloudFileInfo>();
            }
            if (contents.Count == 0)
            {
                if (ops == ListDirOptions.local_only)
                {
                    GTrace.TraceI("[cfs][list][localonly][empty]" + Container);
                    return WOSRESULT.WR_SUCCESS;
                }
                else
                {
                    GTrace.TraceI("[cfs][list][empty][switchtocloud]" + Container);
                    ops = ListDirOptions.always_sync_from_cloud;
                }
            }
            
            // If the cloud sync fails, contents still holds the database list, possibly empty, and
            // the failing result is returned.
            if (ops == ListDirOptions.always_sync_from_cloud)
            {
                GTrace.TraceI("[cfs][list][synccloud]" + Container);
                List<CloudFileInfo> cc;
                WOSRESULT wr = CloudFileSystem.SyncFolderList(out cc, Container, background);
                if (wr.Success)
                {
                    contents = cc;
                    return wr;
                }
                return wr;
            }
            if (ops == ListDirOptions.ondemand_sync)
            {
                GTrace.TraceI("[cfs][list][ondemand]" + Container);
                AsyncSyncDirContent(Container);
            }
            // With a non-empty database list, local_only and any other option not handled above
            // return those rows as they are.
            return WOSRESULT.WR_SUCCESS;
        }
        
        /// <summary>
        /// The file control block of an open handle is checked first, so an open file's live state
        /// takes precedence over its database row. On a database hit the access time is copied from
        /// the modify time. No cloud call is made.
        /// </summary>
        public static WOSRESULT GetFileInfo(out CloudFileInfo result, string fullPath)
        {
            WOSRESULT wr = CloudFileHandleMgr.GetFileInfoFromFCB(out result, fullPath);
            if (wr.Success)
            {
                GTrace.TraceI("[ClientFS][GetFileInfo][FCB]" + fullPath);
                return wr;
            }

            result = FileSysDB.GetCloudFileInfo(fullPath, false);
            if (result != null)
            {
                result.LastAccessTime = (long)result.LastModifyTime;              
                return WOSRESULT.WR_SUCCESS;
            }
            return WOSRESULT.WR_NOT_FOUND;
        }

        /// <summary>
        /// Runs the same two lookups as GetFileInfo. On a miss it tries once to fill the parent
        /// folder from the cloud. Temp files, and items whose container is the root, are reported
        /// not found without that round trip.
        /// </summary>
        public static WOSRESULT GetFileInfoEx(out CloudFileInfo result, string fullPath)
        {
            WOSRESULT wr = CloudFileHandleMgr.GetFileInfoFromFCB(out result, fullPath);
            if (wr.Success)
            {
                GTrace.TraceI("[ClientFS][GetFileInfoEx][FCB]" + fullPath);
                return wr;
            }

            result = FileSysDB.GetCloudFileInfo(fullPath, false);
            if (result != null)
            {
                result.LastAccessTime = (long)result.LastModifyTime;             
                return WOSRESULT.WR_SUCCESS;
            }
            if (FileFilters.IsTempFile(fullPath, false))
            {
                return WOSRESULT.WR_NOT_FOUND;
            }
            CloudPath cp = new CloudPath(fullPath);
            if (cp.Container != "/")
            {
                CloudFileInfo cfi;
                List<CloudFileInfo> contents = null;
                GTrace.TraceI("[ClientFS][GetFileInfoEx][notfound]" + fullPath + "," + cp.Container);
                cfi = FileSysDB.GetCloudFileInfo(cp.Container, false);
                // State 3 is what this method writes on the parent after a successful listing. A
                // parent already in state 3 is not listed again, so a repeated miss returns
                // WR_NOT_FOUND at once.
                if (cfi == null || cfi.State != 3)
                {
                    GTrace.TraceI("[ClientFS][GetFileInfoEx][notfound][dir]" + cp.Container);
                    if (ListDir(out contents, cp.Container, false, ListDirOptions.always_sync_from_cloud) .Success)
                    {
                        GTrace.TraceI("[ClientFS][GetFileInfoEx][notfound][dir][done]" + cp.Container);
                        // Marks the container with state 3 and the current local file time, then
                        // retries the database. If the item is still missing, the method ends with
                        // WR_NOT_FOUND; a hit on this path keeps its stored access time.
                        FileSysDB.SyncOnClose(cp.Container, 0, 0, 3, 0, 0, DateTime.Now.ToFileTime());
                        result = FileSysDB.GetCloudFileInfo(fullPath, false);
                        if (result != null)
                        {
                            return WOSRESULT.WR_SUCCESS;
                        }
                    }
                }
            }
            
            return WOSRESULT.WR_NOT_FOUND;
        }

        /// <summary>
        /// Queues a refresh of one folder on the shared pool. The ondemand_sync branch of ListDir
        /// returns before this work runs.
        /// </summary>
        static private void AsyncSyncDirContent(string Container)
        {
            mDirTaskWorkers.AddTaskItem(new AsyncDirWorker(Container));
        }     

        /// <summary>
        /// After a local directory is created, the handle manager is notified and the item's
        /// deleting and uploading flags in the database are set to 0.
        /// </summary>
        public static void OnDirectoryCreated(string FullPath)
        {
            CloudFileHandleMgr.OnDirectoryCreated(FullPath);
            FileSysDB.UpdateItemDeleting(FullPath, 0);
            FileSysDB.UpdateItemUploading(FullPath, 0);
        }

        /// <summary>
        /// In bytes. Start sets it from settings, SetQuota changes it, and Stop on mac resets it.
        /// </summary>
        public static long DriveQuota { get; set; }
        public static long DriveUsed { get; set; }
        //in GB
        public static void SetQuota(long Quota, long Used)
        {
            // Quota is a count of GB, scaled by 2^30 in long arithmetic; Used is already in bytes.
            // When Quota is 0, DriveQuota becomes 1 TiB plus Used, so DriveQuota minus DriveUsed
            // is exactly 1 TiB. Example: Quota 0, Used 500 gives 1099511628276.
            DriveQuota = Quota * 1024 * 1024 * 1024;
            DriveUsed = Used;
            if (Quota == 0)
            {
                DriveQuota = 1024L * 1024 * 1024 * 1024 + Used;
            }
            // The raw inputs are saved for Start to reload. Start maps a saved 0 to 1024 GB
            // without adding Used.
            CSSettings.AddOrUpdateUserSetting("SavedQuota", Quota.ToString(), "acct_info");
            CSSettings.AddOrUpdateUserSetting("SavedQuotaUsed", Used.ToString(), "acct_info");
            GTrace.AuditI("[CLientFS][Quota][set]" + Quota.ToString() + "," + CommonUtilsShared.FormatBytes(DriveQuota) + "," + CommonUtilsShared.FormatBytes(DriveUsed));
        }

        ///////////////////////////////////////Http interface
        private static void HandleGetFileAttr(HttpListenerContext context)
        {
            // Always answers "101" and does not read the request.
            GTrace.TraceI("[clientfs]get file attr");
            LocalWebServer.OutputToResponse(context, "text", "101");
        }

        /// <summary>
        /// Starts five minutes in the past, so the first extension command after launch passes the
        /// five-second throttle. It is shared by all commands and all paths.
        /// </summary>
        private static DateTime mLastExtCmdTime = DateTime.Now.AddMinutes(-5);
        
        /// <summary>
        /// Answers a badge query with one number as text. The path comes URL-encoded in the
        /// x-glad-path header and must lie under the shared drive root, which is stripped to give
        /// the cloud path. Paths containing "^^^" run as commands. Every error path, exceptions
        /// included, answers "0", and so does a command.
        /// </summary>
        private static void HandleGetFinderFileAttr(HttpListenerContext context)
        {
            GTrace.TraceI("[clientfs][finderattr]");
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                StreamReader reader = new StreamReader(request.InputStream);
                String RelaPath = request.Headers["x-glad-path"];
                if(string.IsNullOrEmpty(RelaPath))
                {
                    GTrace.TraceE("[finderattr][badpara]empty");
                    LocalWebServer.OutputToResponse(context, "text", "0");
                    return;
                }
                // The header is URL-decoded, and a missing leading slash is added before the root
                // prefix check.
                String FullPath = WebUtility.UrlDecode(RelaPath);
                GTrace.TraceI("[clientfs][finderattr] Path decoded "+ FullPath);
                if (!FullPath.StartsWith("/"))
                {
                    FullPath = "/" + FullPath;
                }
                if (!FullPath.StartsWith("/Users/Shared/CloudDrive"))
                {
                    GTrace.TraceE("[finderattr][badpara]not my file" + FullPath);
                    LocalWebServer.OutputToResponse(context, "text", "0");
                    return;
                }
                // Every occurrence of the root prefix is removed, and the leading slash stays.
                // Example: "/Users/Shared/CloudDrive/Docs/a.txt" becomes "/Docs/a.txt".
                FullPath = FullPath.Replace("/Users/Shared/CloudDrive", "");
                if (FullPath.Contains("^^^"))
                {
                    HandleExtensionCmd(FullPath);
                    LocalWebServer.OutputToResponse(context, "text", "0");
                    return;
                }

                // A path containing gladrootver gets the bare base value 9900009. Item values
                // start at 9900000 and never reach 9, 1009 or higher, so the two ranges cannot
                // collide.
                Int64 attr = 9900009;
                if(FullPath.Contains("gladrootver"))
                {
                    GTrace.TraceI("[finderattr][root]" );
                    LocalWebServer.OutputToResponse(context, "text", attr.ToString());
                    return;
                }
                // Only the database is consulted. An unknown item answers "0" and no cloud lookup
                // is made.
                CloudFileInfo result = FileSysDB.GetCloudFileInfo(FullPath, false);
                if (result == null)
                {
                    GTrace.TraceE("[finderattr]" + FullPath + ", none");
                    LocalWebServer.OutputToResponse(context, "text", "0");
                    return;
                }
                // The flags add up. Uploading adds 1; otherwise a file in state 3 adds 2. A folder
                // with an offline owner in FileSysDB adds 1000, plus 2 more when the setting
                // "Offline;" + owner is true. A checked-out file adds 100. Example: a checked-out
                // file in state 3, not uploading: 2 + 100 + 9900000 = 9900102.
                attr = 0;
                if (result.Uploading != 0)
                {
                    attr += 1;
                }
                else
                {
                    if(result.State == 3 && !result.IsFolder)
                    {
                        attr += 2;
                    }
                }
                if (result.IsFolder)
                {
                    string owner = FileSysDB.GetOffline(FullPath);
                    if (!string.IsNullOrEmpty(owner))
                    {
                        attr += 1000;               
                        if(WOSSettings.GetBoolean("Offline;" + owner ,false))
                        {
                            attr += 2;
                        }                   
                    }
                }else
                {
                    if(PendingCheckInMgr.isCheckedOut(FullPath))
                    {
                        attr += 100;
                    }
                }

                attr += 9900000;
                GTrace.TraceI("[finderattr][root]" + FullPath +"," +attr.ToString());         
                 
                LocalWebServer.OutputToResponse(context, "text", attr.ToString());
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[finderattr][ex]" + ex.ToString());
                LocalWebServer.OutputToResponse(context, "text", "0");
            }
        }  
        
        /// <summary>
        /// The path is split at '^'; the first piece is the item and the last is the command.
        /// Example: "/Docs/a.txt^^^share" gives "/Docs/a.txt" and "share". An empty item means the
        /// root. The item must resolve through GetFileInfo. A command arriving within five seconds
        /// of the last accepted one is dropped but still audited.
        /// </summary>
        static private void HandleExtensionCmd(string FullPath)
        {
            string[] os = FullPath.Split('^');
            string RealPath = os[0];
            string cmdStr = os[os.Length-1];
            CloudFileInfo fileInfo = null;
            if(string.IsNullOrEmpty(RealPath))
            {
                RealPath = "/";
            }

            WOSRESULT wr = GetFileInfo(out fileInfo, RealPath);
            if (!wr.Success)
            {
                GTrace.TraceE("[SMB][HandleExtensionCmd]" + RealPath + ", cmd:" + cmdStr + ", failed:"+wr.mErrorCode + "," + wr.Reason);
                return;
            }
            // The timestamp moves only when a command is accepted, so a burst of clicks runs only
            // the first one.
            if((DateTime.Now - mLastExtCmdTime).TotalSeconds > 5)
            {
                mLastExtCmdTime = DateTime.Now;
                if(cmdStr == "request")
                {
                    // Paths sent to the web UI have '#', '+' and '&' turned into '|', ':' and '^',
                    // in that order. Every web UI command below uses the same mapping.
                    WebUICmdCenter.AddWebUICmd("requestfile", RealPath.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "", "");
                }else if(cmdStr == "forceRefresh")
                {
                    // Folder refresh takes a snapshot of the database list, clears stale upload
                    // flags, syncs again from the cloud and pushes the differences to
                    // FileChangeManager. The root is passed as an empty container, so joined paths
                    // become "/name".
                    if(fileInfo.IsFolder)
                    {
                        List<CloudFileInfo> oldlist = FileSysDB.ListDir(RealPath);
                        List<CloudFileInfo> newlist = new List<CloudFileInfo>();
                        ResetFilesStateFlag(oldlist, RealPath);
                        wr = CloudFileSystem.SyncFolderList(out newlist, RealPath, false);
                        if (wr.Success)
                        {
                            // Only a non-empty diff is sent. The tray reports success whether or
                            // not anything changed.
                            List<CloudFileInfo> opList = FindDirChanges(RealPath, oldlist, newlist);
                            if (opList.Count > 0)
                            {
                                NotifyChangeManager(RealPath == "/" ? "" : RealPath, opList);
                            }                            
                            WebUICmdCenter.SysTrayNotify("Refresh succeed", CommonUtilsShared.GetFileOrContainer(RealPath), true);
                        }
                        else
                        {
                            WebUICmdCenter.SysTrayNotify("Refresh failed", CommonUtilsShared.GetFileOrContainer(RealPath), true);
                        }                        
                    }else
                    {
                        // A file refresh is refused while the file has an open handle or is
                        // checked out, and the tray message names which case applies.
                        if(CloudFileHandleMgr.IsFileOpened(RealPath))
                        {
                            WebUICmdCenter.SysTrayNotify("Refresh failed", CommonUtilsShared.GetFileOrContainer(RealPath) + " is opened", true);
                        }else if(PendingCheckInMgr.isCheckedOut(RealPath))
                        {
                            WebUICmdCenter.SysTrayNotify("Refresh failed", CommonUtilsShared.GetFileOrContainer(RealPath) + " is checked out", true);
                        }
                        else
                        {
                            // An uploading or dirty file has its upload flag cleared only when no
                            // scheduled task's subtasks reference its path, the same test
                            // ResetFilesStateFlag uses. Otherwise the tray reports the refresh as
                            // blocked by an upload.
                            if (fileInfo.IsUploading || fileInfo.IsDirty)
                            {
                                bool process = false;
                                List<WOSCheduledTask> tasks = TaskScheduler.GetScheduleTasks();
                                if (tasks == null || tasks.Count == 0)
                                {
                                    FileSysDB.UpdateItemUploading(RealPath, 0);
                                    process = true;
                                }
                                else
                                {
                                    bool isTaskExist = false;
                                    foreach (WOSCheduledTask t in tasks)
                                    {                                       
                                        if (SubTaskMgr.ExistTaskByPath(t.TaskId, RealPath))
                                        {
                                            isTaskExist = true;
                                            break;
                                        }
                                    }
                                    if (!isTaskExist)
                                    {
                                        FileSysDB.UpdateItemUploading(RealPath, 0);
                                        process = true;
                                    }
                                }
                                
                                if (process)
                                {
                                    // SyncOnClose writes state 0, keeps the stored synced offset
                                    // and size, and sets a stamp of UTC ticks one minute before
                                    // now.
                                    FileSysDB.SyncOnClose(RealPath, 0, 0, 0, (long)fileInfo.SyncedOffset, (long)fileInfo.Size, DateTime.Now.ToUniversalTime().AddMinutes(-1).Ticks);
                                    WebUICmdCenter.SysTrayNotify("Refresh succeed", CommonUtilsShared.GetFileOrContainer(RealPath), true);
                                }else
                                {
                                    WebUICmdCenter.SysTrayNotify("Refresh failed", CommonUtilsShared.GetFileOrContainer(RealPath) + " is being uploaded", true);
                                }
                            }else
                            {
                                FileSysDB.SyncOnClose(RealPath, 0, 0, 0, (long)fileInfo.SyncedOffset, (long)fileInfo.Size, DateTime.Now.ToUniversalTime().AddMinutes(-1).Ticks);
                                WebUICmdCenter.SysTrayNotify("Refresh succeed", CommonUtilsShared.GetFileOrContainer(RealPath), true);
                            }
                        }                     
                    }                   
                }else if(cmdStr == "share")
                {                    
                    if(fileInfo.IsFolder)
                    {
                        WebUICmdCenter.AddWebUICmd("sharefolder", RealPath.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "", "");
                    }else
                    {
                        WebUICmdCenter.AddWebUICmd("sharefile", RealPath.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "", "");
                    }
                }else if (cmdStr == "link")
                {
                    if (fileInfo.IsFolder)
                    {
                        WebUICmdCenter.AddWebUICmd("linkfolder", RealPath.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "", "");
                    }
                    else
                    {
                        WebUICmdCenter.AddWebUICmd("linkfile", RealPath.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "", "");
                    }
                }else if(cmdStr == "version")
                {
                    WebUICmdCenter.AddWebUICmd("manageversion", RealPath.Replace("#", "|").Replace("+", ":").Replace("&", "^"), "", "");
                }else if(string.Compare(cmdStr, "webApp", true) == 0) {                 
                    string isFolder = "";
                    if(fileInfo.IsFolder)
                    {
                        isFolder = "isFolder";
                    }                   
                    WebUICmdCenter.AddWebUICmd("openweb", RealPath.Replace("#", "|").Replace("+", ":").Replace("&", "^"), isFolder, "");
                }else if(cmdStr == "eoff")
                {
                    // eoff sets the offline flag. Only if that succeeds does it queue a subtree
                    // sync with progress shown, using the folder itself as the offline parent.
                    if(FileSysDB.UpdateItemOfflineflag(RealPath, 1))
                    {
                        mOfflineMonitor.AddSyncItem(new SyncItem() { ItemPath = RealPath, IsFolder = true, IncludeSubtree = true, OfflineParent = RealPath, ShowProgress = true} );
                        WebUICmdCenter.SysTrayNotify("Offline available enabled", RealPath, true);
                    }else
                    {
                        WebUICmdCenter.SysTrayNotify("failed", RealPath, true);
                    }
                }else if(cmdStr == "doff")
                {
                    // doff clears the flag and deletes the "Offline;" + path setting that the
                    // badge handler reads for its extra 2.
                    if(FileSysDB.UpdateItemOfflineflag(RealPath, 0))
                    {   
                        WebUICmdCenter.SysTrayNotify("Offline available disabled", RealPath, true);
                        WOSSettings.Delete("Offline;" + RealPath);
                    }else
                    {
                        WebUICmdCenter.SysTrayNotify("failed", RealPath, true);
                    }
                }else if(cmdStr == "filelock")
                {
                    // Lock and unlock only queue an item on the shared pool, so the command
                    // finishes before the lock work does.
                    mDirTaskWorkers.AddTaskItem(new AsyncCheckout(RealPath));
                }else if(cmdStr == "fileunlock")
                {
                    mDirTaskWorkers.AddTaskItem(new AsyncCheckin(RealPath));
                }
            }
            GTrace.AuditI("[SMB][HandleExtensionCmd]" + RealPath + ", cmd:" + cmdStr );
        }
        
        private static void HandleGetFileAction(HttpListenerContext context)
        {

        }

        /// <summary>
        /// Reads a JSON array of container paths from the body, in the request's declared encoding,
        /// and answers with the badge monitor's changes as JSON. Malformed JSON, or any exception
        /// from the monitor, answers Fail with the exception message.
        /// </summary>
        private static void HandleGetBadgeChanges(HttpListenerContext context)
        {
            GTrace.TraceI("[cfs][HandleGetBadgeChanges]");
            try
            {                
                // Attempt to deserialize
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    var containers = JsonConvert.DeserializeObject<List<string>>(reader.ReadToEnd());
                    var changes = JsonConvert.SerializeObject(mBadgeMonitor.CollectBadgeChanges(containers));
                    LocalWebServer.SendResponse(context, WebResultCode.Success, changes); 
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[cfs][HandleGetBadgeChanges]ex: " + ex.Message);
                LocalWebServer.SendResponse(context, WebResultCode.Fail, ex.Message);
            }
        }

        /// <summary>
        /// The body is a cloud path. If the database lacks it, the parent container is synced from
        /// the cloud once, ignoring that call's result, and the database is checked again. Success
        /// is sent only if a row exists after that.
        /// </summary>
        private static void HandleEnusureItemExists(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                StreamReader reader = new StreamReader(request.InputStream);
                String FullPath = reader.ReadToEnd();
                if (string.IsNullOrEmpty(FullPath))
                {
                    GTrace.TraceE("[EnusreItem][badpara]empty");                   
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, "Bad parameter");
                    return;
                }
                // A missing leading slash is added, as in the badge handler, so "Docs/a.txt" is
                // looked up as "/Docs/a.txt".
                if (!FullPath.StartsWith("/"))
                {
                    FullPath = "/" + FullPath;
                }

                CloudFileInfo result = FileSysDB.GetCloudFileInfo(FullPath, false);
                if(result == null)
                {
                    //try list folder world
                    GTrace.TraceE("[EnusreItem]" + FullPath + ", list from cloud");
                    List<CloudFileInfo> contents = null;
                    CloudFileSystem.SyncFolderList(out contents, CloudPath.GetContainer(FullPath), false);
                    result = FileSysDB.GetCloudFileInfo(FullPath, false);
                }
               
                if (result != null)
                {
                    GTrace.TraceI("[EnusreItem]" + FullPath + ", exist");                  
                    LocalWebServer.SendResponse(context, WebResultCode.Success, "");
                }
                else
                {
                    GTrace.TraceE("[EnusreItem]" + FullPath + ", not exits");                   
                    LocalWebServer.SendResponse(context, WebResultCode.Fail, "not found");
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[EnusreItem][ex]" + ex.ToString());
                LocalWebServer.SendResponse(context, WebResultCode.Fail, ex.ToString());
            }
        }

        /// <summary>
        /// List all handles
        /// </summary>
        /// <param name="context"></param>
        private static void HandleGetHandles(HttpListenerContext context)
        {
            // Returns the handle manager's text listing as a diagnostic log.
            String Response = CloudFileHandleMgr.GetHandles();
            MMCHandlers.OutputToResponse(context, "text/log", Response);
        }
      

        /// <summary>
        /// List all handles, locks
        /// </summary>
        /// <param name="context"></param>
        private static void HandleGetStatus(HttpListenerContext context)
        {
            // Builds one diagnostic report: handles, cloud locks and OS-level open files, each
            // under its own banner. A null open-file list leaves that section empty.
            StringBuilder result = new StringBuilder();
            result.AppendLine("*************************Handles*********************");
            String Response = CloudFileHandleMgr.GetHandles();
            result.Append(Response);

            result.AppendLine("\n\n\n*************************Locks*********************");
            result.Append(CloudFileLockMgr.GetCurrentLockString());

            result.AppendLine("\n\n\n*************************Open files*********************");
            List<DriveOpenFile> Files = LocalOSFileSys.GetAllOpenFiles();
            if(Files != null)
            {
                foreach(DriveOpenFile df in Files)
                {
                    result.AppendLine("[" + df.ProcessId.ToString() + "][" + df.ProcessName + "][" + df.FileId.ToString() + "]" + df.FilePath);
                }
            }
            MMCHandlers.OutputToResponse(context, "text/log", result.ToString());            
        }
        
        /// <summary>
        /// Like CheckVersionUpdate below, it only queues an item on the shared pool.
        /// </summary>
        public static void PurgeCache()
        {
            mDirTaskWorkers.AddTaskItem(new AsyncPurgeCache());
        }

        public static void CheckVersionUpdate()
        {
            mDirTaskWorkers.AddTaskItem(new AsyncCheckVersionUpdate());
        }

        /// <summary>
        /// Clears the uploading flag of files in contents whose upload has no scheduled task behind
        /// it. That means all of them when the scheduler has no tasks, otherwise those whose path
        /// no task's subtasks reference. Folders and files not uploading are left alone, and null
        /// or empty contents does nothing. Paths are built as container + "/" + name.
        /// </summary>
        static void ResetFilesStateFlag(List<CloudFileInfo> contents, string container)
        {
            if (contents != null && contents.Count > 0)
            {
                bool TaskEmpty = true;
                List<WOSCheduledTask> tasks = TaskScheduler.GetScheduleTasks();
                if (tasks != null && tasks.Count > 0)
                {
                    TaskEmpty = false;                   
                }
                foreach (CloudFileInfo item in contents)
                {
                    if (!item.IsFolder && item.IsUploading)
                    {
                        String targetpath = container + "/" + item.RecordName;
                        if (TaskEmpty)
                        {
                            FileSysDB.UpdateItemUploading(targetpath, 0);
                        }else
                        {
                            bool isTaskExist = false;
                            foreach (WOSCheduledTask t in tasks)
                            {                             
                                if (SubTaskMgr.ExistTaskByPath(t.TaskId, targetpath))
                                {
                                    isTaskExist = true;
                                    break;
                                }
                            }
                            if (!isTaskExist)
                            {
                                FileSysDB.UpdateItemUploading(targetpath, 0);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Diffs the database listing against a fresh cloud listing, matching names without regard
        /// to case. An old item missing from the new list becomes a delete unless it is still
        /// uploading. A pair drops out when the old item is deleting or nothing differs; otherwise
        /// the new item is marked as an update. Items left in the map follow the deletes, and
        /// new-only items keep the Operation they already carry.
        /// </summary>
        static List<CloudFileInfo> FindDirChanges(string Container, List<CloudFileInfo> listOld, List<CloudFileInfo> listNew)
        {           
            Dictionary<string, CloudFileInfo> mapNew = new Dictionary<string, CloudFileInfo>(StringComparer.OrdinalIgnoreCase);
            List<CloudFileInfo> opList = new List<CloudFileInfo>();
            if (listNew.Count > 0)
            {
                foreach (CloudFileInfo item in listNew)
                {
                    // Add throws when two new names differ only in case, and the exception ends
                    // the diff.
                    mapNew.Add(item.RecordName, item);
                }
            }
            if (listOld != null && listOld.Count != 0)
            {
                foreach (CloudFileInfo item in listOld)
                {
                    CloudFileInfo foundOne = null;
                    try
                    {
                        if (mapNew.ContainsKey(item.RecordName))
                        {
                            foundOne = mapNew[item.RecordName];
                        }
                    }
                    catch (Exception)
                    {

                    }

                    if (foundOne == null)
                    {
                        if (item.Uploading == 0)
                        {
                            item.Operation = CloudInfoOps.delete;
                            opList.Add(item);
                        }
                        continue;
                    }
                    if (item.Deleting != 0)
                    {
                        try
                        {
                            mapNew.Remove(item.RecordName);
                        }
                        catch(Exception)
                        {

                        }                       
                        continue;
                    }
                    // Compares the new CreationTime with the old LastModifyTime, plus size,
                    // permissions, attributes and ETag. Any mismatch is an update. Example: same
                    // name and ETag, but size 10 against 12, gives one update entry.
                    if (foundOne.CreationTime != item.LastModifyTime ||
                        foundOne.Size != item.Size ||
                        item.Perms != foundOne.Perms ||
                        item.dwFileAttributes != foundOne.dwFileAttributes ||
                        item.ETag != foundOne.ETag)
                    {
                        foundOne.Operation = CloudInfoOps.update;
                    }else
                    {
                        try
                        {
                            mapNew.Remove(item.RecordName);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            foreach (CloudFileInfo item in mapNew.Values)
            {
                if (item != null)
                {
                    opList.Add(item);
                }
            }
            return opList;
        }

        /// <summary>
        /// Turns each item into a change entry under Container. delete, add and update map to
        /// Removed, Added and Modified, and folders get the folder type. Any other operation
        /// produces no entry. The whole batch goes to FileChangeManager in one call.
        /// </summary>
        static void NotifyChangeManager(string Container, List<CloudFileInfo> OpList)
        {
            List<FileChangeEntry> eventList = new List<FileChangeEntry>();          
            foreach (CloudFileInfo item in OpList)
            {
                string RealPath = Container + "/" + item.RecordName;               
                ChangeEntryType itemtype = ChangeEntryType.file;
                if (item.IsFolder)
                {
                    itemtype = ChangeEntryType.folder;
                }             
                switch (item.Operation)
                {
                    case CloudInfoOps.delete:
                        eventList.Add(new FileChangeEntry(FileChangeAction.Removed, RealPath, itemtype));
                        break;
                    case CloudInfoOps.add:
                        eventList.Add(new FileChangeEntry(FileChangeAction.Added, RealPath, itemtype));
                        break;
                    case CloudInfoOps.update:
                        eventList.Add(new FileChangeEntry(FileChangeAction.Modified, RealPath, itemtype));
                        break;
                }
            }            
            FileChangeManager.OnFileChanges(eventList);
        }
    }
}
