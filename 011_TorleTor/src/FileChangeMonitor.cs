/*
 * Watches file changes for every team and batches the resulting change events into a change log.
 * The constructor starts two threads. One waits until the per-host setting enables monitoring,
 * then creates a TenantChangeMonitor per team and polls every 30 seconds, restarting all monitors
 * when the storage version changes. The other drains the pending events every 5 seconds. The
 * Addevent overloads drop temporary-file noise, then either send an event at once or merge it by
 * key into m_PendingEvents under m_EventQueueLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;

using user;

using System.Diagnostics;

namespace TorleTor
{
    public class FileChangeMonitor
    {
        Thread m_SettingChangeMonitorThread = null;
        /// <summary>
        /// Runs QueueWoker, which writes out m_PendingEvents every 5 seconds.
        /// </summary>
        Thread m_ChangeLogThread = null;
        Thread m_PermThread = null;

        /// <summary>
        /// Tenant monitors keyed by team DomainId. StopMonitoring replaces this with an empty
        /// dictionary rather than clearing it, so a loop already iterating the old one finishes
        /// over the old monitors.
        /// </summary>
        Dictionary<Guid, TenantChangeMonitor> m_TenantMonitors = new Dictionary<Guid, TenantChangeMonitor>();

        /// <summary>
        /// Events waiting to be written, keyed by ChangeEvent.Key so that repeated operations on
        /// one key collapse into a single entry. Every reader swaps in a new dictionary under
        /// m_EventQueueLock and writes the old one outside the lock.
        /// </summary>
        Dictionary<string, ChangeEvent> m_PendingEvents = new Dictionary<string, ChangeEvent>();
        object m_EventQueueLock = new object();

        /// <summary>
        /// Both threads start at once and loop forever; Stop stops the tenant watchers but does not
        /// end these loops.
        /// </summary>
        public FileChangeMonitor()
        {
            ThreadStart routine = new ThreadStart(MonitorSettingWorker);
            m_SettingChangeMonitorThread = new Thread(routine); 
            m_SettingChangeMonitorThread.Start();
            
            routine = new ThreadStart(QueueWoker);
            m_ChangeLogThread = new Thread(routine);
            m_ChangeLogThread.Start();
        }

        public void Stop()
        {
            Trace.WriteLine("[FileChangeMonitor][stop]");
            StopMonitoring();
        }

        /// <summary>
        /// Every 30 seconds asks each tenant monitor to send permission change events. Because the
        /// whole foreach sits in one try, an exception from one monitor skips the remaining
        /// monitors until the next round.
        /// </summary>
        public void SetPermMonitorWoker()
        {
            Trace.WriteLine("[FileChangeMonitor]SetPermMonitorWoker");
            while (true)
            {
                try
                {
                    Thread.Sleep(30 * 1000);
                }
                catch (Exception)
                {
                }
                try
                {
                    foreach (TenantChangeMonitor tenantMonitor in m_TenantMonitors.Values)
                    {
                        tenantMonitor.SendPermChangeEvent();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Storage-setting version recorded when the monitors last started, compared on each poll
        /// to detect a change. A null setting is stored as "" so the comparison needs no null
        /// check.
        /// </summary>
        string m_LastStartVer = "";

        /// <summary>
        /// While the host setting disables monitoring, this rechecks every 30 seconds. Once
        /// enabled, it starts the monitors and enters MonitorSettingChanges, which returns only
        /// after monitoring is disabled again; the loop then goes back to waiting.
        /// </summary>
        public void MonitorSettingWorker()
        {
            Trace.WriteLine("[FileChangeMonitor]FileChangeMonitor");
            while (true)
            {
                if (MonitorChange() == false)
                {
                    try
                    {
                        Thread.Sleep(30 * 1000);
                    }
                    catch (Exception)
                    {
                    }
                    continue;
                }

                Trace.WriteLine("[FileChangeMonitor]FileChangeMonitor started");
                StartMonitor();
                MonitorSettingChanges();
            }
        }

        public void QueueWoker()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(5 * 1000);
                }
                catch (Exception)
                {
                }

                // One failing tenant monitor ends the conversion pass for the rest in this round,
                // since the try wraps the whole loop.
                try
                {
                    foreach (TenantChangeMonitor tenantMonitor in m_TenantMonitors.Values)
                    {
                        tenantMonitor.ConvertCachedEvents();
                    }
                }
                catch (Exception)
                {
                }
                
                Dictionary<string, ChangeEvent> LastEvents = null;

                try
                {
                    // Only the swap is done under the lock, so Addevent callers wait for the swap
                    // and not for the database write.
                    lock (m_EventQueueLock)
                    {
                        LastEvents = m_PendingEvents;
                        m_PendingEvents = new Dictionary<string, ChangeEvent>();
                    }

                    // If this write throws, the swapped-out events are not put back into the
                    // queue.
                    GladDBFileChangeLog.AddChangeEvents(LastEvents);
                }
                catch (Exception)
                {
                }
                
            }
        }

        /// <summary>
        /// Case-insensitive suffix test on the whole name: "Report.DOCX" gives true, while "a.docm"
        /// or "a.doc.bak" gives false.
        /// </summary>
        public bool IsOfficeFile(string Name)
        {
            string lowered = Name.ToLower();
            if (lowered.EndsWith(".doc") || lowered.EndsWith(".docx") || lowered.EndsWith(".xls") || lowered.EndsWith(".xlsx"))
                return true;

            return false;
        }


        /// <summary>
        /// Filters out temporary-file noise, rewrites renames away from .tmp files into
        /// modifications, then sends the event directly or queues it. The queue is flushed early
        /// from the caller's thread once it passes 100 entries.
        /// </summary>
        public void Addevent(GladTeam gt, string Path, FileSysOperationType Type,string Note = null)
        {
            ChangeEvent oneEvent = null;

            // Any exception during filtering is swallowed, and the event is still recorded with
            // Path, Type and Note as they stood when it was thrown.
            try
            {
                // Any path containing "__vers__" anywhere is ignored.
                if (Path.Contains("__vers__"))
                    return;

                if (Type == FileSysOperationType.rename)
                {
                    // Note holds the new name here; a rename whose target ends in .tmp is dropped.
                    if (string.IsNullOrEmpty(Note) == false && Note.ToLower().EndsWith(".tmp"))
                    {
                        //skip CreateAndOvewriteTmpAndRename
                        return;
                    }

                    // For .doc/.docx/.xls/.xlsx paths, a rename to a name with no dot, or one
                    // starting with "~$", is dropped.
                    if (IsOfficeFile(Path))
                    {
                        if (Note.Contains(".") == false || Note.StartsWith("~$"))
                        {
                            //office temporary files.
                            return;
                        }
                    }
                    else
                    {
                        // For other files, the path is split at its last '/' into folder and file
                        // name.
                        int L1Index = Path.LastIndexOf('/');

                        string front = null;
                        string last = null;
                        if(L1Index == -1)
                        {
                            front = "";
                            last = Path;
                        }
                        else
                        {
                            front = Path.Substring(0, L1Index);
                            last = Path.Substring(L1Index + 1);
                        }

                        // When the old name is a .tmp file, the rename is recorded as a
                        // modification of the target. Example: Path "a/b/x1.tmp", Note
                        // "report.txt" becomes CloseAndModified on "a/b/report.txt", and with Path
                        // "x1.tmp" it becomes "report.txt".
                        if (last.ToLower().EndsWith(".tmp"))
                        {
                            Type = FileSysOperationType.CloseAndModified;

                            if (string.IsNullOrEmpty(front))
                                Path = Note;
                            else
                                Path = front + "/" + Note;
                            
                            // The note is cleared because its name is now part of Path.
                            Note = null;
                        }
                    }
                }
                else if (Type == FileSysOperationType.AddFile ||
                    Type == FileSysOperationType.CloseAndModified)
                {
                    // Creating or closing a .tmp file produces no event.
                    if (Path.ToLower().EndsWith(".tmp"))
                    {
                        Trace.WriteLine("[FileChangeMonitor]ignore:" + gt.Email + "," + Path + "," + Type);
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }

            oneEvent = new ChangeEvent(gt, Path, Type);
            oneEvent.m_Note = Note; 
            
            // When CanBatch returns true, the event is sent immediately and never enters
            // m_PendingEvents.
            if (GladDBFileChangeLog.CanBatch())
            {
                oneEvent.SendEvent();
                return;
            }

            Dictionary<string, ChangeEvent> LastEvents = null;
            lock (m_EventQueueLock)
            {
                try
                {
                    // For a key already queued, the first event object is kept and only its last
                    // operation type is updated. For example, AddFile then CloseAndModified on one
                    // key leaves one entry that ends in CloseAndModified.
                    if(m_PendingEvents.ContainsKey(oneEvent.Key))
                    {
                        m_PendingEvents[oneEvent.Key].SetLastOpType(Type);
                    }
                    else
                    {
                        Trace.WriteLine("[FileChangeMonitor]AddEvent:" + gt.Email + "," + Path + "," + Type);
                        m_PendingEvents[oneEvent.Key] = oneEvent;
                    }
                }
                catch (Exception excep)
                {
                    Trace.WriteLine("[FileChangeMonitor]Addevent:" + excep.Message);
                }

                // The 101st distinct key triggers a flush from this thread instead of waiting for
                // QueueWoker. The write runs after the lock is released.
                if (m_PendingEvents.Values.Count > 100)
                {
                    try
                    {
                        LastEvents = m_PendingEvents;
                        m_PendingEvents = new Dictionary<string, ChangeEvent>();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            try
            {
                if (LastEvents != null)
                    GladDBFileChangeLog.AddChangeEvents(LastEvents);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies the same rename and .tmp filtering as the GladTeam overload, but without the
        /// "__vers__" check. It traces every event before the batching decision, including ones
        /// already merged into an existing key.
        /// </summary>
        public void Addevent(SingleUser su, string Path, FileSysOperationType Type, string Note = null)
        {
            Dictionary<string, ChangeEvent> LastEvents = null;

            try
            {
                if (Type == FileSysOperationType.rename)
                {
                    if (string.IsNullOrEmpty(Note) == false && Note.ToLower().EndsWith(".tmp"))
                    {
                        //skip CreateAndOvewriteTmpAndRename
                        return;
                    }

                    if (IsOfficeFile(Path))
                    {
                        if (Note.Contains(".") == false || Note.StartsWith("~$"))
                        {
                            //office temporary files.
                            return;
                        }
                    }
                    else
                    {
                        int L1Index = Path.LastIndexOf('/');

                        string front = null;
                        string last = null;
                        if (L1Index == -1)
                        {
                            front = "";
                            last = Path;
                        }
                        else
                        {
                            front = Path.Substring(0, L1Index);
                            last = Path.Substring(L1Index + 1);
                        }

                        if (last.ToLower().EndsWith(".tmp"))
                        {
                            Type = FileSysOperationType.CloseAndModified;

                            if (string.IsNullOrEmpty(front))
                                Path = Note;
                            else
                                Path = front + "/" + Note;

                            Note = null;
                        }
                    }
                }
                else if (Type == FileSysOperationType.AddFile ||
                    Type == FileSysOperationType.CloseAndModified)
                {
                    if (Path.ToLower().EndsWith(".tmp"))
                    {
                        Trace.WriteLine("[FileChangeMonitor]ignore:" + su.Email + "," + Path + "," + Type);
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }

            ChangeEvent oneEvent = new ChangeEvent(su, Path, Type);
            oneEvent.m_Note = Note; 
            
            Trace.WriteLine("[FileChangeMonitor]AddEvent:" + su.Email + "," + Path + "," + Type);



            if (GladDBFileChangeLog.CanBatch())
            {
                oneEvent.SendEvent();
                return;
            }

            lock (m_EventQueueLock)
            {
                try
                {
                    if (m_PendingEvents.ContainsKey(oneEvent.Key))
                    {
                        m_PendingEvents[oneEvent.Key].SetLastOpType(Type);
                    }
                    else
                    {
                        m_PendingEvents[oneEvent.Key] = oneEvent;
                    }
                }
                catch (Exception excep)
                {
                    Trace.WriteLine("[FileChangeMonitor]Addevent:" + excep.Message);
                }

                if (m_PendingEvents.Values.Count > 100)
                {
                    try
                    {
                        LastEvents = m_PendingEvents;
                        m_PendingEvents = new Dictionary<string, ChangeEvent>();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            try
            {
                if (LastEvents != null)
                    GladDBFileChangeLog.AddChangeEvents(LastEvents);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The pending queue is flushed to the change log when monitoring stops or restarts.
        /// </summary>
        void StopMonitoring()
        {
            // Watchers are stopped before the final flush. Events added after the swap below stay
            // in the new dictionary until the next QueueWoker pass.
            foreach (TenantChangeMonitor tenantMonitor in m_TenantMonitors.Values)
            {
                tenantMonitor.StopWatch();
            }

            m_TenantMonitors = new Dictionary<Guid, TenantChangeMonitor>();

            Dictionary<string, ChangeEvent> LastEvents = null;
            lock (m_EventQueueLock)
            {
                LastEvents = m_PendingEvents;
                m_PendingEvents = new Dictionary<string, ChangeEvent>();
            }

            try
            {
                GladDBFileChangeLog.AddChangeEvents(LastEvents);
            }
            catch (Exception)
            {
            }

            Trace.WriteLine("[FileChangeMonitor]MonitorSettingChanges, stop monitoring");
        }

        public void RestartFailedWatch()
        {
            // Each monitor has its own try, so one failure does not keep the others from being
            // restarted.
            foreach (TenantChangeMonitor tenantMonitor in m_TenantMonitors.Values)
            {
                try
                {
                    tenantMonitor.RestartFailedWatch();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Every 30 seconds this restarts failed watches and rechecks the host setting, returning
        /// once monitoring is disabled. It also compares the storage version and does a full stop
        /// and start when it differs, for example "" recorded and "3" read.
        /// </summary>
        void MonitorSettingChanges()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(30 * 1000);
                }
                catch (Exception)
                {
                }

                RestartFailedWatch();

                if (MonitorChange() == false)
                {
                    StopMonitoring();
                    //exit this thread
                    return ;
                }

                // A null setting is normalized to "" as in StartMonitor, so a still-missing
                // setting does not count as a change.
                string ver = ClusterSettings.GetSingleSetting("add_remove_storage", "cluster_setting_change");
                if (ver == null)
                    ver = "";

                Trace.WriteLine("[FileChangeMonitor]MonitorSettingChanges, check settings:" + ver + "," + m_LastStartVer);
                if (ver != m_LastStartVer)
                {
                    // The version is recorded before the restart, and StartMonitor overwrites it
                    // again with the value it reads.
                    m_LastStartVer = ver;

                    Trace.WriteLine("[FileChangeMonitor]MonitorSettingChanges, settings changed");
                    StopMonitoring();
                    StartMonitor();
                }
            }
        }

        void StartMonitor()
        {
            List<GladTeam> teams = null;
            // Up to three attempts to load the teams, each failure followed by a 10-second wait
            // (about 30 seconds in all if every attempt fails).
            for (int i = 0; i < 3; i++)
            {
                teams = GladTeamsManager.GetAllTeams();
                if (teams != null)
                {
                    break;
                }

                Thread.Sleep(10 * 1000);
            }

            // With no teams, no monitors are created. MonitorSettingChanges still runs, and its
            // next start happens only when the version changes.
            if (teams == null)
                return;

            // The version is recorded at start so that the next poll in MonitorSettingChanges
            // compares against it.
            m_LastStartVer = ClusterSettings.GetSingleSetting("add_remove_storage", "cluster_setting_change");
            if (m_LastStartVer == null)
                m_LastStartVer = "";

            foreach (GladTeam gt in teams)
            {
                try
                {
                    Trace.WriteLine("[FileChangeMonitor]Starting:" + gt.Email);
                    // The home-drive setting is read once per team, so each team gets its own
                    // cluster settings lookup.
                    TenantChangeMonitor tcm = new TenantChangeMonitor(gt, this, MonitorHomeDriveChange());
                    m_TenantMonitors[gt.DomainId] = tcm;
                    tcm.StartWatch();
                }
                catch (Exception excep)
                {
                    // A failure for one team is traced and the remaining teams are still started.
                    Trace.WriteLine("[FileChangeMonitor]FileChangeMonitor, excep:" + excep.Message);
                }
            }

        }

        /// <summary>
        /// Reads the "&lt;hostname&gt;_ChangeMonitor" entry for this host. A missing or empty value
        /// enables monitoring; otherwise only a case-insensitive "true" does, so "TRUE" enables and
        /// "yes" disables.
        /// </summary>
        bool MonitorChange()
        {
            string hostname = System.Net.Dns.GetHostName().ToLower();
            string entry = hostname + "_ChangeMonitor";
            string value = ClusterSettings.GetSingleSetting(entry, "CloudMonitorSetting");

            if (string.IsNullOrEmpty(value))
                return true;

            return string.Compare(value, "true", true) == 0;
        }

        /// <summary>
        /// Same rule as MonitorChange, applied to the "&lt;hostname&gt;_HChangeMonitor" entry. The
        /// result is passed to each TenantChangeMonitor.
        /// </summary>
        bool MonitorHomeDriveChange()
        {
            string hostname = System.Net.Dns.GetHostName().ToLower();
            string entry = hostname + "_HChangeMonitor";
            string value = ClusterSettings.GetSingleSetting(entry, "CloudMonitorSetting");

            if (string.IsNullOrEmpty(value))
                return true;

            return string.Compare(value, "true", true) == 0;
        }


    }
}
