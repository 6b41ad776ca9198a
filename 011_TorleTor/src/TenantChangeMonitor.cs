using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using user;

namespace TorleTor
{
    /// <summary>
    /// Watches the file-server storages of one tenant (and, when asked, its users' file-server
    /// home drives) for changes made outside the cloud and hands them to the FileChangeMonitor.
    /// Watcher callbacks only queue the raw change; ConvertCachedEvents, called from the monitor's
    /// queue thread, turns the queue into change-log events.
    /// </summary>
    public class TenantChangeMonitor
    {
        /// <summary>
        /// One watched folder: the local path and the cloud path it appears under; User is set for
        /// a home drive.
        /// </summary>
        class WatchRoot
        {
            public string LocalPath;
            public string CloudPath;
            public SingleUser User;
            public FileSystemWatcher Watcher;
            public bool Failed;
        }

        class RawChange
        {
            public WatchRoot Root;
            public string Path;
            public FileSysOperationType Type;
            public string Note;
        }

        GladTeam m_Team;
        FileChangeMonitor m_Monitor;
        bool m_MonitorHomeDrive;
        List<WatchRoot> m_Roots = new List<WatchRoot>();
        List<RawChange> m_Cached = new List<RawChange>();
        List<RawChange> m_PermChanges = new List<RawChange>();

        public TenantChangeMonitor(GladTeam gt, FileChangeMonitor Monitor, bool MonitorHomeDrive)
        {
            m_Team = gt;
            m_Monitor = Monitor;
            m_MonitorHomeDrive = MonitorHomeDrive;
        }

        public void StartWatch()
        {
            AddStorages(ClusterSettings.GetUserSettings(m_Team.DomainId, "service_storage"), null);

            if (m_MonitorHomeDrive)
            {
                List<SingleUser> users = GladCloudDomain.GetDomainUsers(m_Team.DomainId);
                if (users != null)
                {
                    foreach (SingleUser su in users)
                    {
                        string home = ClusterSettings.GetSingleUserSetting(su.UserGuid, Common.HomeStorageServiceString, "service_storage");
                        if (!string.IsNullOrEmpty(home))
                            AddStorages(new List<NamedValue> { new NamedValue(Common.HomeStorageServiceString, home) }, su);
                    }
                }
            }

            lock (m_Roots)
            {
                foreach (WatchRoot root in m_Roots)
                    Watch(root);
            }
        }

        void AddStorages(List<NamedValue> Storages, SingleUser User)
        {
            if (Storages == null)
                return;
            foreach (NamedValue nv in Storages)
            {
                try
                {
                    VelteZoDescriptor gsd = new VelteZoDescriptor();
                    gsd.fromXml(nv.Value);
                    if (string.Compare(gsd.Guid, Common.STORAGE_FILESVR, true) != 0 || string.IsNullOrEmpty(gsd.AccessPoint))
                        continue;

                    WatchRoot root = new WatchRoot();
                    root.LocalPath = string.IsNullOrEmpty(gsd.Folder) ? gsd.AccessPoint : Path.Combine(gsd.AccessPoint, gsd.Folder);
                    root.CloudPath = User == null ? gsd.Name : "";
                    root.User = User;
                    lock (m_Roots)
                        m_Roots.Add(root);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("[TenantChangeMonitor]bad storage:" + m_Team.Email + "," + nv.Name + "," + e.Message);
                }
            }
        }

        void Watch(WatchRoot root)
        {
            try
            {
                FileSystemWatcher w = new FileSystemWatcher(root.LocalPath);
                w.IncludeSubdirectories = true;
                w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.Security;
                // Mono's polling watcher, which it falls back to when no inotify instance is left, names the item by its
                // whole path (and FullPath repeats the folder); Path.Combine keeps such a name and joins a relative one.
                w.Created += (s, e) => Cache(root, Path.Combine(root.LocalPath, e.Name), FileSysOperationType.AddFile, null);
                w.Changed += (s, e) => Cache(root, Path.Combine(root.LocalPath, e.Name), FileSysOperationType.CloseAndModified, null);
                w.Deleted += (s, e) => Cache(root, Path.Combine(root.LocalPath, e.Name), FileSysOperationType.deletefile, null);
                w.Renamed += (s, e) => Cache(root, Path.Combine(root.LocalPath, e.OldName), FileSysOperationType.rename, e.Name.Substring(e.Name.LastIndexOfAny(new char[] { '/', '\\' }) + 1));
                w.Error += (s, e) =>
                {
                    Trace.WriteLine("[TenantChangeMonitor]watch failed:" + root.LocalPath + "," + e.GetException().Message);
                    root.Failed = true;
                };
                w.EnableRaisingEvents = true;
                root.Watcher = w;
                root.Failed = false;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[TenantChangeMonitor]failed to watch:" + root.LocalPath + "," + e.Message);
                root.Failed = true;
            }
        }

        void Cache(WatchRoot root, string FullPath, FileSysOperationType Type, string Note)
        {
            RawChange c = new RawChange();
            c.Root = root;
            c.Path = FullPath;
            c.Type = Type;
            c.Note = Note;
            lock (m_Cached)
                m_Cached.Add(c);
        }

        public void StopWatch()
        {
            lock (m_Roots)
            {
                foreach (WatchRoot root in m_Roots)
                {
                    if (root.Watcher != null)
                    {
                        root.Watcher.EnableRaisingEvents = false;
                        root.Watcher.Dispose();
                        root.Watcher = null;
                    }
                }
            }
        }

        /// <summary>
        /// Starts again the watches that failed, e.g. after the share was unreachable.
        /// </summary>
        public void RestartFailedWatch()
        {
            lock (m_Roots)
            {
                foreach (WatchRoot root in m_Roots)
                {
                    if (!root.Failed)
                        continue;
                    if (root.Watcher != null)
                        root.Watcher.Dispose();
                    Watch(root);
                }
            }
        }

        /// <summary>
        /// Turns the queued changes into change-log events. A change event without a file-name
        /// change on an existing folder is a permission change; those are held for
        /// SendPermChangeEvent.
        /// </summary>
        public void ConvertCachedEvents()
        {
            List<RawChange> changes;
            lock (m_Cached)
            {
                changes = m_Cached;
                m_Cached = new List<RawChange>();
            }

            foreach (RawChange c in changes)
            {
                FileSysOperationType type = c.Type;
                if (type == FileSysOperationType.CloseAndModified && Directory.Exists(c.Path))
                {
                    lock (m_PermChanges)
                        m_PermChanges.Add(c);
                    continue;
                }
                if (type == FileSysOperationType.AddFile && Directory.Exists(c.Path))
                    type = FileSysOperationType.createdir;
                Send(c, type);
            }
        }

        public void SendPermChangeEvent()
        {
            List<RawChange> changes;
            lock (m_PermChanges)
            {
                changes = m_PermChanges;
                m_PermChanges = new List<RawChange>();
            }
            foreach (RawChange c in changes)
                Send(c, FileSysOperationType.setperm);
        }

        void Send(RawChange c, FileSysOperationType Type)
        {
            string rel = c.Path.Length > c.Root.LocalPath.Length ? c.Path.Substring(c.Root.LocalPath.Length).Replace('\\', '/').TrimStart('/') : "";
            string path = string.IsNullOrEmpty(c.Root.CloudPath) ? rel : (rel.Length == 0 ? c.Root.CloudPath : c.Root.CloudPath + "/" + rel);

            if (c.Root.User != null)
                m_Monitor.Addevent(c.Root.User, path, Type, c.Note);
            else
                m_Monitor.Addevent(m_Team, path, Type, c.Note);
        }
    }
}
