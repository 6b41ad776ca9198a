using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using user;

namespace TorleTor
{
    /// <summary>
    /// The cloud monitor: the console host of the server's background workers, and the scan context
    /// the retention policy reports to. Main creates the workers; each starts its own foreground
    /// thread, so the process runs until it is killed. The settings the workers read are the
    /// appSettings of CloudMonitor.exe.config and the cluster settings tagged "CloudMonitorSetting".
    /// </summary>
    public class CloudMonitor
    {
        /// <summary>
        /// Purge modes of a scan: chunks deletes the large-file folders, header keeps only the
        /// latest version of each file, trash can empties the trash whatever its age.
        /// </summary>
        public bool m_PurgeChunks = false;
        public bool m_PurgeHeader = false;
        public bool m_PurgeTrashCan = false;

        /// <summary>
        /// A forced scan runs outside the tenant's day slot, with the shorter trash default.
        /// </summary>
        public bool m_ForceScan = false;

        /// <summary>
        /// The background task that asked for the scan; warnings and errors go to its log.
        /// </summary>
        public GladBackgroundTask m_ScanTask = null;

        public StorageCounter m_TenantCounter = new StorageCounter();
        public StorageCounter m_UserCounter = new StorageCounter();

        public CloudMonitor(bool PurgeChunks, bool PurgeHeader, bool PurgeTrashCan)
        {
            m_PurgeChunks = PurgeChunks;
            m_PurgeHeader = PurgeHeader;
            m_PurgeTrashCan = PurgeTrashCan;
        }

        public static void Main(string[] args)
        {
            Trace.WriteLine("[CloudMonitor]started:" + System.Net.Dns.GetHostName().ToLower());
            // A backup holds its source downloads open while it uploads to the backup server, often the same node,
            // so the workers' calls are not held to two connections a host.
            System.Net.ServicePointManager.DefaultConnectionLimit = 1000;

            new TaskProcessor();
            new ProfileMgr();
            new BackupProcessor();
            new SubscriptionWorker();
            new FileChangeMonitor();
            new PerfMonitor();

            RetentionPolicyMgr enforcer = new RetentionPolicyMgr();
            enforcer.m_Monitor = new CloudMonitor(false, false, false);
            new Thread(new ThreadStart(enforcer.EnforceWorker)).Start();
        }

        /// <summary>
        /// The address the monitor's own reports go to.
        /// </summary>
        public static string GetEmailAddr()
        {
            return RansomeWareProtectionSubscriber.GetEmailAddr();
        }

        /// <summary>
        /// Scans one tenant now, user by user: the retention policies with this monitor's purge
        /// modes, counted into m_TenantCounter and m_UserCounter. Throws when the users cannot be
        /// listed.
        /// </summary>
        public void ScanTenant(GladTeam team)
        {
            if (m_ForceScan)
                team.ForceScan = true;

            List<SingleUser> users = GladCloudDomain.GetDomainUsers(team.DomainId);
            if (users == null)
                throw new Exception("failed to list the users of " + team.Email);

            RetentionPolicyMgr rpm = new RetentionPolicyMgr();
            rpm.m_Monitor = this;
            m_TenantCounter = new StorageCounter();
            long reclaimed = 0;
            foreach (SingleUser su in users)
            {
                m_UserCounter = new StorageCounter();
                rpm.EnforcePolicyForUser(su, team);
                reclaimed += rpm.m_RecalimedSize;
                Trace_I("[Scan]user:" + su.Email + "," + m_UserCounter);
            }

            Trace.WriteLine("[Scan]tenant:" + team.Email + "," + m_TenantCounter);
            if (m_ScanTask != null)
                m_ScanTask.AddLogEntry("[info]" + team.Email + ": " + m_TenantCounter + ", reclaimed " + reclaimed + " bytes");
        }

        public void Trace_I(string Message)
        {
            Trace.WriteLine(Message);
        }

        public void Trace_W(string Message)
        {
            Trace.WriteLine("[warning]" + Message);
            if (m_ScanTask != null)
                m_ScanTask.AddLogEntry("[warning]" + Message);
        }

        public void Trace_E(string Message)
        {
            Trace.WriteLine("[error]" + Message);
            if (m_ScanTask != null)
                m_ScanTask.AddLogEntry("[error]" + Message);
        }
    }
}
