using System;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using FileChangeAction = SMBLibrary.FileAction;

namespace PelleNex
{
    /// <summary>
    /// Polls the server for file change events, refreshes cache times and forwards the resulting
    /// entries to subscribers; a single static instance is managed through Start and Stop.
    /// </summary>
    public class FileChangeManager
    {
        private EventWaitHandle mWaitEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        private List<FileSystemChangeSubscriberInterface> mChangeSubscribers = new List<FileSystemChangeSubscriberInterface>();
        private Thread mMonitorThread;
        private int mMonitorInterval = 1000 * 15;
        /// <summary>
        /// Starting a year back makes ChangesPollingNormal report false until the first successful
        /// poll.
        /// </summary>
        private DateTime mLastChangeTime = DateTime.Now.AddYears(-1);
        private long LastFileChangeIndex = 0;
        private bool mEnd;

        /// <summary>
        /// Action names from the server are matched without regard to case.
        /// </summary>
        private Dictionary<string, FileChangeLogEntryHandler> mHandlerMap = new Dictionary<string, FileChangeLogEntryHandler>(StringComparer.OrdinalIgnoreCase);

        public FileChangeManager()
        {
            InitializeHandlerMap();
            mMonitorThread = new Thread(MonitorWorker);
            mMonitorThread.Start();
        }

        protected void InitializeHandlerMap()
        {
            mHandlerMap.Add("dummy", HandleDummyChangeEntry);
            mHandlerMap.Add("deleteuser", HandleDeleteUser);
            mHandlerMap.Add("cmdchannel", HandleOpenCommandChannel);
            mHandlerMap.Add("linked_folder_added", HandleLinkFolderAdded);
            mHandlerMap.Add("linked_folder_removed", HandleLinkFolderRemove);
            mHandlerMap.Add("wipe", HandleWipeDevice);
            mHandlerMap.Add("deletefile", HandleDeleteFile);
            mHandlerMap.Add("deletefolder", HandleDeleteFolder);
            mHandlerMap.Add("createdir", HandleCreateFolder);
            mHandlerMap.Add("rename", HandleRename);
            mHandlerMap.Add("setperm", HandleSetPerm);
            mHandlerMap.Add("movefile", HandleMoveFile);
            mHandlerMap.Add("movefolderfiles", HandleMoveFolderFiles);
            mHandlerMap.Add("copyfolderfiles", HandleCopyFolderFiles);
            mHandlerMap.Add("updatefile", HandleUpdateFile);
            mHandlerMap.Add("updatefolder", HandleUpdateFolder);
            // Team folder updates are treated as folder creations, and restores as file updates.
            mHandlerMap.Add("updateteamfolder", HandleCreateFolder);
            mHandlerMap.Add("restore", HandleUpdateFile);
        }
        private void ProcessFileChanges(List<user.FenraTra> FileChanges)
        {
            // Kept to decide afterwards whether the highest change id must be persisted.
            long OrgLastIndex = LastFileChangeIndex;
            if (FileChanges == null || FileChanges.Count == 0)
            {
                return;
            }
            List<FileChangeEntry> lstChanges = new List<FileChangeEntry>();
            foreach (var fce in FileChanges)
            {
                // The index advances for every entry, including skipped and unknown ones, so they
                // are not fetched again on the next poll.
                if (fce.ChangeId > LastFileChangeIndex)
                {
                    LastFileChangeIndex = fce.ChangeId;
                }

                if (fce.ResolvedFileName.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487/largefile"))
                {
                    continue;//skip large file folder
                }
                if (fce.ResolvedFileName.Contains("D8F45A62-81AA-49D8-AB63-7A0BA7CC682E/"))
                {
                    GTrace.TraceE("[ChangeMgr][change][ignore]" + fce.ResolvedFileName);
                    continue;// ignore cloud file system log folder
                }

                FileChangeLogEntryHandler cb = null;
                // StopMonitor replaces the map with an empty one, after which every action is
                // logged as a bad command.
                lock (mHandlerMap)
                {
                    try
                    {
                        if (mHandlerMap.ContainsKey(fce.Action))
                            cb = mHandlerMap[fce.Action];
                    }
                    catch (Exception ) { }
                }

                if (cb == null)
                {
                    GTrace.TraceE("[ChangeMgr][change][badcmd]" + fce.Action + "," + fce.UserEmail + "," + fce.ResolvedFileName);
                    continue;
                }
                // Dummy entries only advance the change index; they produce no change.
                if (fce.Action == "dummy") continue;


                // Handlers assume rooted paths, e.g. "docs/a.txt" becomes "/docs/a.txt".
                if (!fce.ResolvedFileName.StartsWith("/"))
                {
                    fce.ResolvedFileName = "/" + fce.ResolvedFileName;
                }

                GTrace.TraceI("[ChangeMgr][change]" + fce.Action + "," + fce.UserEmail + "," + fce.ResolvedFileName + "," + fce.ResolvedUserId + "," + ClientCtrl.SessionUserId);

                cb(fce, lstChanges);
            }
            if (OrgLastIndex != LastFileChangeIndex)
            {
                // Persisted only when it moved, so the next start resumes from the last seen
                // change.
                WOSUserSettings.SetString("LastFileChangeIndex", LastFileChangeIndex.ToString());
            }

            foreach (var fc in lstChanges)
            {
                // Marks every entry as originating from the cloud before subscribers see it.
                fc.ChangeFromCloud = true;
            }
            OnChanges(lstChanges);
        }
        private void HandleDummyChangeEntry(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
        }

        private void HandleDeleteUser(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
        }
        /// <summary>
        /// Opens the command channel only when the entry's id, without its leading slash, matches
        /// this instance id, compared case-insensitively.
        /// </summary>
        private void HandleOpenCommandChannel(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
            string SID = gfc.ResolvedFileName;
            if (gfc.ResolvedFileName.StartsWith("/"))
            {
                SID = gfc.ResolvedFileName.Substring(1);//skip leading /
            }
            if (string.Compare(SID, ClientCtrl.InstanceId, true) == 0)
            {
                GTrace.TraceI("[cmd]open channel");
                CloudPorxy.NotifyCommandChannelOpen();
            }
            else
            {
                GTrace.TraceI("[cmd]open channel, wrong hid:" + SID + "," + ClientCtrl.InstanceId);
            }
        }
        private void HandleWipeDevice(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
        }
        private void HandleLinkFolderAdded(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
            try
            {
                AttachedFolderMgr.LoadCloudAttachedFolders(true);
                WebUICmdCenter.SysTrayNotify("Linked Folder ", gfc.Trace + " linked to local", true);
            }
            catch (Exception ex) { GTrace.TraceException("[cmd]", ex); }
        }
        private void HandleLinkFolderRemove(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
            AttachedFolderMgr.LoadCloudAttachedFolders(true);
            WebUICmdCenter.SysTrayNotify("Linked Folder ", gfc.Trace + " unlinked", true);
        }
        private void HandleDeleteFile(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
            ResetParentFolderCacheTime(gfc.ResolvedFileName);
            changes.Add(new FileChangeEntry(FileChangeAction.Removed, gfc.ResolvedFileName, ChangeEntryType.file, gfc.ChangeId));

            LocalCachedFile.DeleteCacheFile(gfc.ResolvedFileName, 0, true);

        }
        private void HandleDeleteFolder(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
            ResetParentFolderCacheTime(gfc.ResolvedFileName);
            changes.Add(new FileChangeEntry(FileChangeAction.Removed, gfc.ResolvedFileName, ChangeEntryType.folder, gfc.ChangeId));
        }
        private void HandleCreateFolder(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
            ResetParentFolderCacheTime(gfc.ResolvedFileName);
            changes.Add(new FileChangeEntry(FileChangeAction.Added, gfc.ResolvedFileName, ChangeEntryType.folder, gfc.ChangeId));
        }
        /// <summary>
        /// A Trace starting with "^^" carries the old name in the same container; it yields an
        /// old-name and new-name pair, e.g. "/a/new.txt" with "^^old.txt" gives "/a/old.txt".
        /// </summary>
        private void HandleRename(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
            ResetParentFolderCacheTime(gfc.ResolvedFileName);
            if (gfc.Trace.StartsWith("^^"))
            {
                var path = new CloudPath(gfc.ResolvedFileName);
                string oldFile = null;
                if (string.IsNullOrEmpty(path.Container) || path.Container == "/")
                {
                    oldFile = "/" + gfc.Trace.Substring(2);
                }
                else
                {
                    oldFile = path.Container + "/" + gfc.Trace.Substring(2);
                }

                GTrace.TraceI("[ChangeMgr][change][rename]" + oldFile + "===>" + gfc.ResolvedFileName);
                changes.Add(new FileChangeEntry(FileChangeAction.RenamedOldName, oldFile,
                    ChangeEntryType.unknown, gfc.ChangeId));
                changes.Add(new FileChangeEntry(FileChangeAction.RenamedNewName, gfc.ResolvedFileName,
                    ChangeEntryType.unknown, oldFile, gfc.ChangeId));
            }
            else
            {
                GTrace.TraceI("[ChangeMgr][change][rename]" + gfc.ResolvedFileName + "===>" + gfc.Trace);
            }
        }
        private void HandleSetPerm(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
            ResetParentFolderCacheTime(gfc.ResolvedFileName);
        }

        /// <summary>
        /// Here Trace is used directly as the added path, while GetDestFilePath decides which
        /// destination folder cache is reset.
        /// </summary>
        private void HandleMoveFile(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
            var DestFile = GetDestFilePath(gfc);
            if (!string.IsNullOrEmpty(DestFile))
            {
                ResetParentFolderCacheTime(DestFile);
            }
            ResetParentFolderCacheTime(gfc.ResolvedFileName);
            changes.Add(new FileChangeEntry(FileChangeAction.Removed, gfc.ResolvedFileName,
                ChangeEntryType.file, gfc.ChangeId));
            changes.Add(new FileChangeEntry(FileChangeAction.Added, gfc.Trace,
                ChangeEntryType.file, gfc.ChangeId));
        }
        private void HandleMoveFolderFiles(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
            var DestFile = GetDestFilePath(gfc);
            if (!string.IsNullOrEmpty(DestFile))
            {
                ResetItemCacheTime(DestFile);
            }
            ResetItemCacheTime(gfc.ResolvedFileName);
            GTrace.TraceI("[ChangeMgr][change][movefolefiles]" + gfc.ResolvedFileName + "===>" + DestFile);
            changes.Add(new FileChangeEntry(FileChangeAction.RenamedOldName, gfc.ResolvedFileName,
                ChangeEntryType.folder, gfc.ChangeId));
            changes.Add(new FileChangeEntry(FileChangeAction.RenamedNewName, DestFile,
                ChangeEntryType.folder, gfc.ResolvedFileName, CloudChangeAction.movefolderfiles, gfc.ChangeId));
        }
        private void HandleCopyFolderFiles(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
            var DestFile = GetDestFilePath(gfc);
            GTrace.TraceI("[ChangeMgr][change][copyfolerfiles]" + gfc.ResolvedFileName + "===>" + DestFile);
            changes.Add(new FileChangeEntry(FileChangeAction.RenamedOldName, gfc.ResolvedFileName,
                ChangeEntryType.folder, gfc.ChangeId));
            changes.Add(new FileChangeEntry(FileChangeAction.RenamedNewName, DestFile,
                ChangeEntryType.folder, gfc.ResolvedFileName, CloudChangeAction.copyfolderfiles, gfc.ChangeId));
        }

        private void HandleUpdateFile(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
            ResetItemCacheTime(gfc.ResolvedFileName);
            GTrace.TraceI("[ChangeMgr][change][updatefile]" + gfc.ResolvedFileName);
            ResetParentFolderCacheTime(gfc.ResolvedFileName);
            // Only the database time is reset here; the cached content is kept for the last-write
            // timestamp check.
            ResetItemCacheTimeDBOnly(gfc.ResolvedFileName);//do not really erase cache because lastwritetimestamp will handle the changed
            // A file not yet known locally is reported as added rather than modified.
            if ((FileSysDB.GetCloudFileInfo(gfc.ResolvedFileName, false) == null))
            {
                changes.Add(new FileChangeEntry(FileChangeAction.Added, gfc.ResolvedFileName,
                    ChangeEntryType.file, gfc.ChangeId));
            }
            else
            {
                changes.Add(new FileChangeEntry(FileChangeAction.Modified, gfc.ResolvedFileName,
                    ChangeEntryType.file, gfc.ChangeId));
            }
        }

        private void HandleUpdateFolder(user.FenraTra gfc, List<FileChangeEntry> changes)
        {
            ResetItemCacheTime(gfc.ResolvedFileName);
            changes.Add(new FileChangeEntry(FileChangeAction.Modified, gfc.ResolvedFileName,
                ChangeEntryType.folder, gfc.ChangeId));
        }

        private string NormalizedPath(string UserId, string OrigPath)
        {
            if (!OrigPath.StartsWith("/") && OrigPath != "/")
            {
                return "/" + OrigPath;
            }
            return OrigPath;
        }
        /// <summary>
        /// Setting a cache time a year in the past makes the parent folder count as stale, so it is
        /// read again.
        /// </summary>
        public static void ResetParentFolderCacheTime(string FullPath)
        {
            string ParentFolder = CloudPath.GetContainer(FullPath);
            var old = DateTime.Now.AddYears(-1);
            FileSysDB.UpdateItemCacheTime(ParentFolder, old);
            CloudFileHandleMgr.UpdateFCBCacheTime(ParentFolder, old);
        }
        private void ResetItemCacheTime(string FullPath)
        {
            var old = DateTime.Now.AddYears(-1);
            FileSysDB.UpdateItemCacheTime(FullPath, old);
            CloudFileHandleMgr.UpdateFCBCacheTime(FullPath, old);
        }
        private void ResetItemCacheTimeDBOnly(string FullPath)
        {
            var old = DateTime.Now.AddYears(-1);
            GTrace.TraceI("[cache][change]" + FullPath + ", reset");
            FileSysDB.UpdateItemCacheTime(FullPath, old);
        }
        /// <summary>
        /// Trace may be "x:/dest" (a rooted destination after the colon) or "^^name" (a name in the
        /// source's container); any other form gives null.
        /// </summary>
        private string GetDestFilePath(user.FenraTra gfc)
        {
            if (string.IsNullOrEmpty(gfc.Trace)) return null;

            var parts = gfc.Trace.Split(':');
            if (parts.Length == 2)
            {
                if (parts[1].StartsWith("/"))
                {
                    return parts[1];
                }
                else
                {
                    return "/" + parts[1];
                }
            }

            if (gfc.Trace.StartsWith("^^"))//move between containers, will have 2 entries, one in src and one in dest
            {
                var container = CloudPath.GetContainer(gfc.ResolvedFileName);
                if (container == "/")
                {
                    return "/" + gfc.Trace.Substring(2);
                }
                else
                {
                    return container + "/" + gfc.Trace.Substring(2);
                }
            }

            return null;
        }

        /// <summary>
        /// Loads the saved change index, then polls until StopMonitor signals the event; a bad
        /// saved value leaves the index at zero.
        /// </summary>
        public void MonitorWorker()
        {
            try
            {
                var strIndex = WOSUserSettings.GetString("LastFileChangeIndex");
                if (!string.IsNullOrEmpty(strIndex))
                {
                    try
                    {
                        LastFileChangeIndex = long.Parse(strIndex);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ChangeMgr][poll]get last change id ex:" + ex.ToString());
            }

            GTrace.TraceI("[ChangeMgr][poll]Interval:" + mMonitorInterval.ToString() + "," + mEnd.ToString());
            while (!mEnd)
            {
                try
                {
                    // The wait doubles as the poll delay; a signal ends the loop at once.
                    if (mWaitEvent.WaitOne(mMonitorInterval, false))
                    {
                        GTrace.TraceW("[ChangeMgr][poll]exit with notification");
                        break;
                    }
                }
                catch (Exception) { }

                string TaskStateHex = "";
                try
                {
                    int n1ActiveTask = 0, n2QueuedTask = 0, n3ReadyTask = 0, n4SuspendTask = 0, n5DisableTask = 0;
                    int hex = 0;
                    if (TaskScheduler.GetCombinedTaskStateEx(ref hex, ref n1ActiveTask, ref n2QueuedTask, ref n3ReadyTask, ref n4SuspendTask, ref n5DisableTask))
                    {
                        TaskStateHex = hex.ToString() ?? "";
                    }
                }
                catch (Exception) { }

                user.SysPollResult rpcPSR = NamespaceAPI.XAPollSysStatus(LastFileChangeIndex, TaskStateHex);
                if (rpcPSR == null)
                {
                    GTrace.TraceE("[ChangeMgr][poll]null result");
                    // A null result retries after the current interval, without changing it.
                    continue;
                }

                // The server sets the next delay, even for a failed poll.
                mMonitorInterval = (int)rpcPSR.PollingInterval;
                if (!rpcPSR.Success)
                {
                    GTrace.TraceE("[ChangeMgr][poll]failed:" + rpcPSR.Reason);
                    if (rpcPSR.Reason == user.FAILED_REASON.INVALID_TOKEN_EXPIRED.ToString())
                    {
                        WebUICmdCenter.SysTrayNotify("Token Expired", "Relogin please", false);
                        WebUICmdCenter.AddWebUICmd("signout", "", "", "");
                        // After an expired token the signout command is queued and polling slows
                        // to once a minute, overriding the server interval.
                        mMonitorInterval = 60000;
                    }
                    continue;
                }

                if (rpcPSR.FileChanges != null)
                {
                    GTrace.TraceI("[ChangeMgr][poll]" + rpcPSR.FileChanges.Count.ToString());
                }

                // Only successful polls count toward ChangesPollingNormal.
                mLastChangeTime = DateTime.Now;
                ClientFileSystem.SetQuota(rpcPSR.Quota, rpcPSR.Used);
                ProcessFileChanges(rpcPSR.FileChanges);
            }
        }

        public bool ChangesPollingNormal()
        {
            // Polling counts as healthy if a successful poll happened within the last ten minutes.
            if ((DateTime.Now - mLastChangeTime).TotalMinutes > 10)
            {
                return false;
            }
            return true;

        }

        public void StopMonitor()
        {
            // The event is set before Join so that the worker leaves its wait instead of finishing
            // the full interval.
            mWaitEvent.Set();
            mHandlerMap = new Dictionary<string, FileChangeLogEntryHandler>(StringComparer.OrdinalIgnoreCase);
            if (mMonitorThread != null)
            {
                mMonitorThread.Join();
                mMonitorThread = null;
            }
            GTrace.TraceE("[ChangeMgr]Stopped");
        }

        public void SubscribeToChange(FileSystemChangeSubscriberInterface dcs)
        {
            lock (mChangeSubscribers)
            {
                mChangeSubscribers.Add(dcs);
            }

        }
        public void UnsubscribeChange(FileSystemChangeSubscriberInterface dcs)
        {
            lock (mChangeSubscribers)
            {
                mChangeSubscribers.Remove(dcs);
            }
        }
        public void OnChanges(List<FileChangeEntry> changes)
        {
            if (changes == null || changes.Count == 0)
            {
                return;
            }

            GTrace.TraceI("[ChangeMgr][OnChanges]" + changes.Count.ToString());
            lock (mChangeSubscribers)
            {
                // Subscribers run under the lock, so one that subscribes or unsubscribes from
                // another thread waits until delivery finishes.
                foreach (var s in mChangeSubscribers)
                {
                    s.OnChanges(changes);
                }
            }
        }


        private static FileChangeManager mFCMgr;
        public static bool Start()
        {
            GTrace.TraceI("[ChangeMgr]Start");
            // Each call builds a new manager with its own polling thread, and the previous
            // instance is not stopped.
            mFCMgr = new FileChangeManager();
            return true;
        }
        public static void Stop()
        {
            if (mFCMgr != null)
            {
                mFCMgr.StopMonitor();
                mFCMgr = null;
            }
        }

        public static void Subscribe(FileSystemChangeSubscriberInterface dcs)
        {
            if (mFCMgr == null) return;
            mFCMgr.SubscribeToChange(dcs);
        }
        public static void Unsubscribe(FileSystemChangeSubscriberInterface dcs)
        {
            if (mFCMgr == null) return;
            mFCMgr.UnsubscribeChange(dcs);
        }
        public static void OnFileChanges(List<FileChangeEntry> list)
        {
            if (mFCMgr == null) return;
            mFCMgr.OnChanges(list);
        }

        public static bool ChangeNotificationEnabled()
        {
            if (mFCMgr == null) return false;
            return mFCMgr.ChangesPollingNormal();
        }
    }
}
