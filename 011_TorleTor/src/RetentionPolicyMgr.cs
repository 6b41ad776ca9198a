/*
 * Runs a scheduled retention pass over the cluster's teams. It prunes old file versions, expired
 * trash and old change-log slots, and purges versioned folders whose storage setting has gone
 * after a countdown. EnforceWorker waits for a configured hour window, then hands each team to
 * EnforceRetentionPolicyForTenant, which filters by edition and day slot and calls
 * EnforcePolicyForUser for each user. That method reads the group-policy limits and pages through
 * the user's home storage, sending versioned folders to ProcessVersionedFolder and
 * ProcessVersionedFolderChangeLog before covering attached storages. Folder listings pass through
 * CloudDirEx, which merges raw entries into nodes with version lists, and RecurEnforcePolicy walks
 * those nodes folder by folder. Counters on the instance and on m_Monitor are shared by every
 * method and reset per user.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;
using user;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Diagnostics;
using System.Threading;
using VelteZo;
namespace TorleTor
{
    /// <summary>
    /// Holds the schedule settings and the running counters for a pass. The constructor sets
    /// nothing, so the owner must assign m_Monitor, and m_Purge if measure-only mode is wanted,
    /// before any enforcement method runs.
    /// </summary>
    public class RetentionPolicyMgr
    {
        Thread m_EnforceThread;
        /// <summary>
        /// Supplies logging, the m_PurgeChunks, m_PurgeHeader and m_PurgeTrashCan switches, and the
        /// tenant and user counters. It is used directly throughout the per-user path, so it must
        /// be assigned before EnforceWorker or EnforceRetentionPolicyForTenant runs.
        /// </summary>
        public CloudMonitor m_Monitor;
        /// <summary>
        /// Per-user tallies that EnforcePolicyForUser zeroes at the start of each user.
        /// EnforceVersionPolicy and EnforceTrashPolicy raise the file count, EnforceTrashPolicy
        /// raises the folder count and ProcessVersionedFolder raises the detached count. The tenant
        /// loop prints them after each user.
        /// </summary>
        public int m_PurgeDeletedFileCount = 0;
        public int m_PurgeDeletedfFolderCount = 0;
        public int m_PurgeDetachedFolder = 0;
        /// <summary>
        /// Bytes freed for the current user. This is the version sizes removed by the second pass
        /// of EnforceVersionPolicy and by EnforceTrashPolicy for files, plus
        /// StoragePurger.m_PurgedSize after a detached folder is purged.
        /// </summary>
        public long m_RecalimedSize = 0;
        /// <summary>
        /// Hour window in local time. EnforceWorker starts a round when the hour equals m_StartHour
        /// and, after the round, waits until the hour is past m_EndHour. With the defaults 1 and 4,
        /// a round starts during hour 1 and the worker then idles until hour 5 before it looks for
        /// hour 1 again.
        /// </summary>
        int m_StartHour = 1;
        int m_EndHour = 4;
        bool m_IsInstalled = false;
        /// <summary>
        /// Number of day slots that teams are spread over. The default 1 makes every team match
        /// every day, since any value modulo 1 is 0. IsEnforceSlot turns a configured 0 into 30.
        /// </summary>
        int m_EnforceInterval = 1;

        /// <summary>
        /// Bytes counted as used while folders are walked. Callers read it before and after a
        /// folder and store the difference as that folder's teamfolder_used setting.
        /// </summary>
        public long m_Used = 0;
        /// <summary>
        /// When false, the pass only measures. Detached folders are reported but not counted down
        /// or purged, version lists are trimmed only by PurgeExtraDeletionMakr, and trash is purged
        /// only if m_PurgeTrashCan is set.
        /// </summary>
        public bool m_Purge = true;

        public RetentionPolicyMgr()
        {
        }
        /// <summary>
        /// Running total of bytes found by ReportDeletedSize. ProcessVersionedFolder zeroes it
        /// before it reports a folder that is counting down to purge.
        /// </summary>
        long m_ToBeDeletedSize = 0;

        /// <summary>
        /// Endless loop for a dedicated thread. Each round rereads the settings, sleeps in
        /// ten-minute steps until the start hour, checks the Enforcer app setting, fetches the
        /// teams and enforces each one, then sleeps until the end hour has passed. An exception
        /// escaping a round is swallowed and the loop starts again at GetSetting.
        /// </summary>
        public void EnforceWorker()
        {
            System.Diagnostics.Trace.WriteLine("[Enforce]enforce started");

            while (true)
            {
                try
                {
                    GetSetting();
                    // Polled every 600 seconds, so a round starts within ten minutes of the hour
                    // turning to m_StartHour. Only the hour is compared, not minutes or date.
                    while (true)
                    {
                        DateTime now = DateTime.Now.ToLocalTime();

                        if (now.Hour == m_StartHour)
                            break;
                        System.Diagnostics.Trace.WriteLine("[Enforce]enforcer not hit start time:" + now.Hour + "," + m_StartHour);
                        System.Threading.Thread.Sleep(600 * 1000);
                    }
                    Trace.WriteLine("[Enforce]enforcer, let's kick satsrt");
                    // The Enforcer app setting must equal true, compared case-insensitively.
                    // Otherwise the worker sleeps ten minutes and restarts the round, which
                    // rereads all settings, so switching it on during the start hour still lets
                    // that hour's round run.
                    string strEnforcer = ConfigurationManager.AppSettings["Enforcer"];
                    if (string.IsNullOrEmpty(strEnforcer) || (string.Compare(strEnforcer, "true", true) != 0))
                    {
                        Trace.WriteLine("[Enforce]enforcer not enabled");
                        System.Threading.Thread.Sleep(600 * 1000);
                        continue;
                    }

                    List<GladTeam> teams = null;

                    // Up to three attempts, ten seconds apart. A null list after the third attempt
                    // leaves teams null, and the round goes straight to the end-hour wait with no
                    // team processed.
                    for (int i = 0; i < 3; i++)
                    {
                        teams = GladTeamsManager.GetAllTeams();
                        if (teams != null)
                            break;
                        System.Threading.Thread.Sleep(10 * 1000);
                    }

                    if (teams != null)
                    {
                        for (int i = 0; i < teams.Count; i++)
                        {
                            GladTeam t = teams[i];
                            Trace.WriteLine("[Enforce]processing,Enforcing:" + t.Email + "," + i + " of " + teams.Count);
                            EnforceRetentionPolicyForTenant(t);
                        }
                    }

                    Trace.WriteLine("[Enforce]enforcer,do this round, wait for tomorrow");
                    // Settings are reread so that a changed end hour applies to this wait.
                    GetSetting();
                    // Releases once the hour is past m_EndHour, so with end hour 4 at hour 5.
                    // Without this wait the outer loop would see the start hour again straight
                    // away and repeat the round within the same hour.
                    while (true)
                    {
                        DateTime now = DateTime.Now.ToLocalTime();
                        if (now.Hour > m_EndHour)
                            break;
                        System.Diagnostics.Trace.WriteLine("[Enforce]enforcer,Wait Until tomorrow:" + now.Hour + "," + m_EndHour);
                        System.Threading.Thread.Sleep(600 * 1000);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Reads the EnforcerStartHour, EnforcerEndHour and EnforcerInterval app settings into the
        /// fields and refreshes m_IsInstalled. A missing key keeps the current value. A present
        /// value that fails int.TryParse sets the field to 0, because TryParse writes 0 on failure.
        /// </summary>
        void GetSetting()
        {
            string startHour = ConfigurationManager.AppSettings["EnforcerStartHour"];
            if (!string.IsNullOrEmpty(startHour))
                int.TryParse(startHour, out m_StartHour);
            startHour = ConfigurationManager.AppSettings["EnforcerEndHour"];
            if (!string.IsNullOrEmpty(startHour))
                int.TryParse(startHour, out m_EndHour);
            startHour = ConfigurationManager.AppSettings["EnforcerInterval"];
            if (!string.IsNullOrEmpty(startHour))
                int.TryParse(startHour, out m_EnforceInterval);
            m_IsInstalled = TallanorCloud.IsInstalledApp();

            Trace.WriteLine("[Enforce]enforcerSetting, Start Hour:" + m_StartHour + ", End Hour:" + m_EndHour);
        }

        /// <summary>
        /// Spreads teams over m_EnforceInterval days. A running day number, the day of year plus
        /// 365 per year since a fixed base year, and the hash of the team email are both reduced
        /// modulo the interval, and the team is due only when they match. For example, with
        /// interval 30, if both leave remainder 7 the team runs today and is next due 30 day
        /// numbers later.
        /// </summary>
        bool IsEnforceSlot(GladTeam team)
        {
            uint currentSlot = 0;
            if (m_EnforceInterval == 0)
             m_EnforceInterval = 30;

            // Both operands are cast to uint before the modulo, so a negative email hash wraps to
            // a large positive value instead of giving a negative remainder.
            currentSlot = (uint) (((uint)(DateTime.Now.DayOfYear + ((DateTime.Now.Year - 2012) * 365))) % m_EnforceInterval);
            uint userSlot = (uint)(((uint)team.Email.GetHashCode()) % m_EnforceInterval);

            if (userSlot != currentSlot)
                Trace.WriteLine("[Enforce]CanScanTeam: mismatch:" + team.Email + ", " + userSlot + "," + currentSlot);
            else
                Trace.WriteLine("[Enforce]CanScanTeam:matched:" + team.Email + ", " + userSlot + "," + currentSlot);


            return userSlot == currentSlot;
        }

        /// <summary>
        /// A team qualifies only if its Edition is team or prem, compared case-insensitively, and
        /// today is its slot. The edition test runs first, so teams of other editions never reach
        /// IsEnforceSlot or its trace line.
        /// </summary>
        bool CanEnforce(GladTeam t)
        {
            if (string.Compare(t.Edition, "team", true) != 0 && string.Compare(t.Edition, "prem", true) != 0)
            {
                Trace.WriteLine("[Enforce]can enforce, skip no team:" + t.Email);
                return false;
            }
            if (!IsEnforceSlot(t))
            {
                Trace.WriteLine("[Enforce]can enforce, not slot:" + t.Email);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Enforces one team: it checks CanEnforce, lists the domain's users and runs
        /// EnforcePolicyForUser for each. A null user list ends the team with a log line. Each user
        /// runs inside its own try, so an exception for one user is logged and the next user still
        /// runs.
        /// </summary>
        public void EnforceRetentionPolicyForTenant(GladTeam team)
        {
            try
            {
                if (!CanEnforce(team))
                {
                    Trace.WriteLine("[Enforce]Processing user:, skipped" + team.Email);
                    return;
                }
                List<SingleUser> users = GladCloudDomain.GetDomainUsers(team.DomainId);
                if (users == null)
                {
                    Trace.WriteLine("[Enforce]Failed to enumerate user list for tenant:" + team.Email);
                    return;
                }

                if (!team.Email.ToLower().Contains("@tallanor.com") && (!team.ForceScan))
                {
                    if (users.Count > 3)
                    {
                        Trace.WriteLine("[Enforce]Processing user:, skipped for large caccount" + team.Email);
                    }
                }
                foreach (SingleUser su in users)
                {
                    try
                    {
                        Trace.WriteLine("[Enforce]Processing user+++++++++++++++++++++++++++++++++:" + su.Email);
                        EnforcePolicyForUser(su, team);
                        Trace.WriteLine("[Enforce]Processing user---------------------------------:" + su.Email + ",delete file:" + m_PurgeDeletedFileCount + ",deleted folder:" + m_PurgeDeletedfFolderCount + ",detached folder:" + m_PurgeDetachedFolder);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("[Enforce]Processing user:" + su.Email + ", exception:" + e.Message);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Applies the retention policy to one user. It zeroes the per-user counters and reads the
        /// domain's group-policy limits. It finds the home storage of the user, or of the domain
        /// for admins, and pages through the fixed root container there. Each gsync_ folder goes to
        /// ProcessVersionedFolder and ProcessVersionedFolderChangeLog and the largefile folder goes
        /// to ProcessLargeFileFolder. It then records per-folder usage and handles the user's other
        /// versioned storages.
        /// </summary>
        public void EnforcePolicyForUser(SingleUser su, GladTeam team)
        {
            string st = null;
            Guid SettingId;
            int VersionCount = 0;
            // Defaults before group policy: 90 trash days, or 10 when the team is flagged
            // ForceScan, and version count and purge days of 0 until settings say otherwise.
            int KeepDays = 90;
            int PurgeDays = 0;
            int PurgePreDays = 0;
            if (team.ForceScan)
            {
                KeepDays = 10;
            }
            // Zeroed per user so that the counts traced by the tenant loop after this call belong
            // to this user only.
            m_PurgeDeletedFileCount = 0;
            m_PurgeDeletedfFolderCount = 0;
            m_PurgeDetachedFolder = 0;
            m_RecalimedSize = 0;
            m_Used = 0;
            //default , admin level policy
            string strVersionCount = ClusterSettings.GetSingleUserSetting(su.DomainId, "VersionCount@2", "group_policy");
            if (!string.IsNullOrEmpty(strVersionCount))
                int.TryParse(strVersionCount, out VersionCount);

            string strKeepDays = ClusterSettings.GetSingleUserSetting(su.DomainId, "TrashDays@2", "group_policy");
            if (!string.IsNullOrEmpty(strKeepDays))
                int.TryParse(strKeepDays, out KeepDays);

            string strPurgeDays = ClusterSettings.GetSingleUserSetting(su.DomainId, "PurgeVerDays", "group_policy");
            if (!string.IsNullOrEmpty(strPurgeDays))
                int.TryParse(strPurgeDays, out PurgeDays);

            string strPurgePreDays = ClusterSettings.GetSingleUserSetting(su.DomainId, "PurgePreDays", "group_policy");
            if (!string.IsNullOrEmpty(strPurgePreDays))
                int.TryParse(strPurgePreDays, out PurgePreDays);

            // A version count of 0 means no limit was set, so the rule becomes keep 10 versions
            // and delete none younger than 30 days. For example, a policy PurgeDays of 7 becomes
            // 30, while 45 stays 45. An explicit version count leaves PurgeDays as read.
            if (VersionCount == 0)
            {
                VersionCount = 10;
                if (PurgeDays < 30)
                    PurgeDays = 30;
            }

            m_Monitor.Trace_I("[EnforceVersion]Processing user:" + su.Email + ", Version Count:" + VersionCount + ", Keep Days:" + KeepDays +
                ", Purge Days:" + PurgeDays + ", Purge pre days:" + strPurgePreDays);

            // Admins use the domain's storage setting and the domain id as SettingId, and other
            // users use their own guid. SettingId is where the later service_storage and
            // PendingPurgeVersionFolderEx lookups are made.
            if (su.IsAdmin)
            {
                st = ClusterSettings.GetSingleUserSetting(su.DomainId, Common.HomeStorageServiceString, "service_storage");
                SettingId = su.DomainId;
            }
            else
            {
                st = ClusterSettings.GetSingleUserSetting(su.UserGuid, Common.HomeStorageServiceString, "service_storage");
                SettingId = su.UserGuid;
            }

            if (string.IsNullOrEmpty(st))
            {
                m_Monitor.Trace_E("[Enforce]Processing user:" + su.Email + "failed, no home storage");
                return;
            }

            VelteZoDescriptor gsd = new VelteZoDescriptor();
            gsd.fromXml(st);

            // One storage client, built from an identity ticket for the user and the home storage
            // XML, is reused for every folder, change-log slot and large file handled below.
            WcfClientLibStorage client = new WcfClientLibStorage(AccessTicket.GetIdentityTicket(0, su.UserGuid), st);
            try
            {
                string Marker = null;
                while (true)
                {
                    DirResult res = null;
                    int tryCount = 0;
                    // Each page is tried up to three times, and a throwing call counts as one try.
                    // If all three fail, the method returns without reaching the attached
                    // storages. Folders on earlier pages have already been processed by then.
                    while (tryCount < 3)
                    {
                        try
                        {
                            res = client.Storage_Dir("43811DCD-8C5A-4EF9-B903-2EEA9CE88487", Marker, 0, false);
                            if (res != null && res.Success)
                                break;
                        }
                        catch (Exception exp)
                        {
                            m_Monitor.Trace_E("[Enforce]faile to enum versioned folders:" + su.Email + ", exception:" + exp.Message);
                        }
                        tryCount++;
                    }
                    if (res == null || (!res.Success))
                    {
                        if (res == null)
                            m_Monitor.Trace_E("[Enforce]faile to enum versioned folders:" + su.Email + ", null result" );
                        else
                            m_Monitor.Trace_E("[Enforce]faile to enum versioned folders:" + su.Email + ", failed:" + res.Reason);
                        return;
                    }

                    m_Monitor.Trace_I("[EnforceVersion]Processing folders:" + su.Email + "," + res.Contents);

                    foreach (FileNode fn in res.Contents)
                    {
                        if (!fn.IsFolder)
                        {
                            m_Monitor.Trace_I("[EnforceVersion]Processing folder:" + su.Email + "," + fn.Key + ", not folder");
                            continue;
                        }
                        // Only names beginning with gsync_ are treated as versioned folders. Any
                        // other folder is skipped, except one named largefile, which is walked by
                        // ProcessLargeFileFolder under the root container.
                        if (!fn.Key.StartsWith("gsync_"))
                        {
                            m_Monitor.Trace_I("[EnforceVersion]Processing folder:" + su.Email + "," + fn.Key + ", not folder");
                            if (fn.Key == "largefile")
                            {
                                ProcessLargeFileFolder(SettingId, client, "43811DCD-8C5A-4EF9-B903-2EEA9CE88487/largefile", su, team);
                            }
                            continue;
                        }

                        // Snapshot of m_Used, so that the bytes added while this folder is walked
                        // can be isolated afterwards.
                        long used = m_Used;

                        try
                        {
                            m_Monitor.Trace_I("[EnforceVersion]Processing folders, begin:" + su.Email + "," + fn.Key.Substring(6));
                            // Substring(6) strips the six-character gsync_ prefix, so
                            // ProcessVersionedFolder and the teamfolder settings see the bare name
                            // while the change-log pass gets the full key. An exception from
                            // either pass is swallowed, so usage is still recorded and the next
                            // folder still runs.
                            ProcessVersionedFolder(SettingId, client, fn.Key.Substring(6), su, VersionCount, KeepDays, team, PurgeDays, PurgePreDays);
                            ProcessVersionedFolderChangeLog(SettingId, client, fn.Key, su, team);
                            m_Monitor.Trace_I("[EnforceVersion]Processing folders, end:" + su.Email + "," + fn.Key.Substring(6));
                        }
                        catch (Exception)
                        {
                        }
                        // Stored under the domain as teamfolder_used, keyed by a slash plus the
                        // bare name; for example, gsync_Projects is stored under /Projects.
                        long this_folder_used = m_Used - used;
                        ClusterSettings.AddOrUpdateUserSetting(su.DomainId, "/" + fn.Key.Substring(6), (this_folder_used.ToString()), "teamfolder_used");

                        if (fn.Key == "gsync_69FCD26E-63FF-4E11-814A-518774F26F12") //AgentSync folder, does not count towards quota
                        {
                            // Restoring the snapshot drops this folder's bytes from the running
                            // total, although its own teamfolder_used value has already been
                            // written above.
                            m_Used = used;
                        }
                    }
                    // An empty marker means the last page has been read.
                    Marker = res.Marker;
                    if (string.IsNullOrEmpty(Marker))
                        break;
                }
            }
            catch (Exception exp)
            {
                m_Monitor.Trace_E("[Enforce]faile to enum versioned folders:" + su.Email + ", failed:" + exp.Message);
            }
            try
            {
                // Runs even when the home listing threw, since the catch above only logs. It
                // covers versioned storages other than the home one.
                ProcessAttachedVersionedStorageFileFolder(SettingId, su, team, VersionCount, KeepDays, PurgeDays, PurgePreDays);
            }
            catch (Exception exp)
            {
                m_Monitor.Trace_E("[Enforce]faile to ProcessAttachedVersionedStorageFileFolder" + su.Email + ", failed:" + exp.Message);
            }
        }

        /// <summary>
        /// Deletes change-log slots older than a retention period from a versioned folder's
        /// ChangeLog subfolder. The period starts at 15 days on an installed app and 30 otherwise,
        /// and a FileChangeLogDays@2 group policy replaces it. On an installed app, a nonzero
        /// cluster FileChangeLogDays that is smaller wins; that value also defaults to 15. So
        /// policy 20 with no cluster value gives 15, and policy 20 with cluster 10 gives 10. A
        /// final value of 0 disables purging.
        /// </summary>
        public void ProcessVersionedFolderChangeLog(System.Guid SettingId, VelteZo.WcfClientLibStorage client, string VerFolderName,
            SingleUser su, GladTeam team)
        {
            int PurgeChangeLogDays = 15;//default 15 days
            int cluderPurgeChangeLogDays = 15;

            if (!TallanorCloud.IsInstalledApp())
                PurgeChangeLogDays = 30;

            string strkeepdays = ClusterSettings.GetSingleUserSetting(team.DomainId, "FileChangeLogDays@2", "group_policy");
            if (!string.IsNullOrEmpty(strkeepdays))
                int.TryParse(strkeepdays, out PurgeChangeLogDays);

            if (TallanorCloud.IsInstalledApp())
            {
                strkeepdays = ClusterSettings.GetSingleSetting("FileChangeLogDays", "cluster_settings");
                if (!string.IsNullOrEmpty(strkeepdays))
                    int.TryParse(strkeepdays, out cluderPurgeChangeLogDays);

                if (cluderPurgeChangeLogDays != 0 && cluderPurgeChangeLogDays < PurgeChangeLogDays)
                    PurgeChangeLogDays = cluderPurgeChangeLogDays;
            }
            m_Monitor.Trace_I("[PurgeChangeLog]" + su.Email + VerFolderName + ", days to purge:" + PurgeChangeLogDays);
            if (PurgeChangeLogDays == 0)
            {
                m_Monitor.Trace_W("[PurgeChangeLog]" + su.Email + VerFolderName + ", days to purge:" + PurgeChangeLogDays + ", no purge allowed");
                return;
            }

            DateTime expired = DateTime.Now.Subtract(new TimeSpan(PurgeChangeLogDays, 0, 0, 0));

            // The cutoff time is turned into a number comparable with the numeric names of the
            // ChangeLog subfolders. The FILETIME is reduced to seconds, shifted by a fixed offset
            // and then divided by 100000, so each slot number spans 100000 of those seconds.
            long fileTimeExpired = expired.ToFileTime();
            // thought we could now go straight into the normalization
            // we have the number of 100-nanosecond intervals since 1/1/1601
            fileTimeExpired = (fileTimeExpired / 10000000) - 12935642800;

            // The cast truncates toward zero. For example, a shifted value of 250000 gives cutoff
            // 2, so only slot 1 qualifies, and slot 0 is kept anyway.
            long fileTimeExpiredDay = ((long)((double)fileTimeExpired / (double)(100000))) ; //day

            try
            {
                string Marker = null;
                while (true)
                {
                    DirResult res = null;
                    int tryCount = 0;
                    // Same paging pattern as the root listing: three tries per page, and a return
                    // once all three fail.
                    while (tryCount < 3)
                    {
                        try
                        {
                            res = client.Storage_Dir("43811DCD-8C5A-4EF9-B903-2EEA9CE88487/" + VerFolderName + "/ChangeLog", Marker, 0, false);
                            if (res != null && res.Success)
                                break;
                        }
                        catch (Exception exp)
                        {
                            Trace.WriteLine("[PurgeChangeLog]faile to enum change log folders:" + su.Email + ", exception:" + exp.Message);
                        }
                        tryCount++;
                    }
                    if (res == null || (!res.Success))
                    {
                        if (res == null)
                            Trace.WriteLine("[PurgeChangeLog]faile to enum change log folders:" + su.Email + ", null result");
                        else
                            Trace.WriteLine("[PurgeChangeLog]faile to enum change log folders:" + su.Email + ", failed:" + res.Reason);
                        return;
                    }

                    //enum change log folder
                    foreach (FileNode fn in res.Contents)
                    {
                        if (!fn.IsFolder)
                        {
                            continue; //ignore file
                        }

                        Trace.WriteLine("[PurgeChangeLog]slot:" + su.Email + ", " + fn.Key + "," + fileTimeExpiredDay);
                        try
                        {
                            // Subfolder names must parse as long. A name that does not parse
                            // throws, is logged as a bad slot and is left in place; plain files
                            // under ChangeLog are ignored.
                            long vs = long.Parse(fn.Key);
                            if (vs == 0) //0 will not be deleted
                            {
                                continue;
                            }
                            // Slots strictly below the cutoff are removed as a whole with
                            // StoragePurger.PurgeFolder, and a slot equal to the cutoff is kept.
                            if (vs < fileTimeExpiredDay)
                            {
                                m_Monitor.Trace_I("[PurgeChangeLog]purge slot:" + su.Email + ", 43811DCD-8C5A-4EF9-B903-2EEA9CE88487/" + VerFolderName + "/ChangeLog/" + fn.Key + "," + vs + "," + fileTimeExpiredDay);
                                StoragePurger.PurgeFolder(client, "43811DCD-8C5A-4EF9-B903-2EEA9CE88487/" + VerFolderName + "/ChangeLog/" + fn.Key, 0);
                            }
                        }
                        catch (Exception)
                        {
                            Trace.WriteLine("[PurgeChangeLog]bad,slot:" + su.Email + ", " + fn.Key);
                        }
                    }
                    Marker = res.Marker;
                    if (string.IsNullOrEmpty(Marker))
                        break;
                }
            }
            catch (Exception exp)
            {
                Trace.WriteLine("[PurgeChangeLog]excpetion:" + su.Email + ", failed:" + exp.Message);
            }
        }

        /// <summary>
        /// Enforces retention on a versioned folder in an attached storage, where it sits at the
        /// storage root as gsync_ plus the name. Per-folder teamfolder_retention settings replace
        /// KeepDays, VersionCount and PurgePreDays when they are present and not 0. Unlike
        /// ProcessVersionedFolder, it checks for no service_storage entry and applies no
        /// m_PurgeHeader override, so it always walks the folder.
        /// </summary>
        public void ProcessAttachedVersionedFolder(System.Guid SettingId, VelteZo.WcfClientLibStorage client, string VerFolderName,
            SingleUser su, int VersionCount, int KeepDays, GladTeam team, int PurgeDays, int PurgePreDays) //File as root folder
        {
            Trace.WriteLine("[Enforce]ProcessAttachedVersionedFolder:" + su.Email + "," + VerFolderName);
            string st = null;

            string strkeepdays = ClusterSettings.GetSingleUserSetting(su.DomainId, "/" + VerFolderName, "teamfolder_retention_keepdays");
            if (!string.IsNullOrEmpty(strkeepdays) && strkeepdays != "0")
                int.TryParse(strkeepdays, out KeepDays);

            strkeepdays = ClusterSettings.GetSingleUserSetting(su.DomainId, "/" + VerFolderName, "teamfolder_retention_keepvers");
            if (!string.IsNullOrEmpty(strkeepdays) && strkeepdays != "0")
                int.TryParse(strkeepdays, out VersionCount);

            strkeepdays = ClusterSettings.GetSingleUserSetting(su.DomainId, "/" + VerFolderName, "teamfolder_retention_purgepredays");
            if (!string.IsNullOrEmpty(strkeepdays) && strkeepdays != "0")
                int.TryParse(strkeepdays, out PurgePreDays);


            m_Monitor.Trace_I("[Enforce]ProcessAttachedVersionedFolder, versioned folder valid:" +
                su.Email + "," + VerFolderName);
            RecurEnforcePolicy(SettingId, client, "gsync_" + VerFolderName, su, VersionCount, KeepDays, PurgeDays, PurgePreDays);
        }

        /// <summary>
        /// Walks one attached versioned storage with its own client, built from the descriptor XML.
        /// The bytes it adds to m_Used are recorded as that storage's teamfolder_used value, keyed
        /// by a slash plus the storage name.
        /// </summary>
        public void ProcessAttachedVersionedStorageFileFolder(VelteZoDescriptor gsd, string StorageName, System.Guid SettingId, 
            SingleUser su, GladTeam team, int VersionCount, int KeepDays, int PurgeDays, int PurgePreDays)
        {
            Trace.WriteLine("[Enforce]ProcessAttachedVersionedStorageFileFolder:" + su.Email + "," + StorageName);
            long used = m_Used;

            WcfClientLibStorage client = new WcfClientLibStorage(AccessTicket.GetIdentityTicket(0, su.UserGuid), gsd.toXml());
            ProcessAttachedVersionedFolder(SettingId, client, StorageName, su, VersionCount, KeepDays, team, PurgeDays, PurgePreDays);

            long this_folder_used = m_Used - used;
            ClusterSettings.AddOrUpdateUserSetting(su.DomainId, "/" + StorageName, (this_folder_used.ToString()), "teamfolder_used");
        }

        /// <summary>
        /// Reads every service_storage entry under SettingId and skips the home storage by
        /// case-insensitive name. Each descriptor that reports IsVersioned is passed to the
        /// per-storage overload. A null list ends with an error log, and an exception for one entry
        /// is logged while the rest continue.
        /// </summary>
        public void ProcessAttachedVersionedStorageFileFolder(
            Guid SettingId, SingleUser su, GladTeam team, int VersionCount, int KeepDays, int PurgeDays, int PurgePreDays) //File as root folder
        {
            Trace.WriteLine("[Enforce]ProcessAttachedVersionedStorageFileFolder:" + su.Email);

            //AttachedFileStorage
            List<NamedValue> nvs = ClusterSettings.GetUserSettings(SettingId, "service_storage");
            if (nvs == null)
            {
                m_Monitor.Trace_E("[Enforce]ProcessAttachedVersionedStorageFileFolder, no storage:" + su.Email);
                return;
            }

            foreach (NamedValue nv in nvs)
            {
                try
                {
                    if (string.Compare(nv.Name, Common.HomeStorageServiceString, true) == 0)
                    {
                        //do not include usersync, handled elsewhere
                        continue;
                    }
                    VelteZoDescriptor gsd = new VelteZoDescriptor();
                    gsd.fromXml(nv.Value);
                    if (gsd.IsVersioned())
                    {
                        ProcessAttachedVersionedStorageFileFolder(gsd, nv.Name, SettingId, su, team, VersionCount, KeepDays, PurgeDays, PurgePreDays);
                    }
                }
                catch (Exception exp)
                {
                    m_Monitor.Trace_E("[Enforce]ProcessAttachedVersionedStorageFileFolder:" + su.Email + ", exception:" + exp.Message);
                }
            }
        }

        /// <summary>
        /// Walks a large-file folder recursively. In counting mode each file's size goes to the
        /// tenant and user large-file counters. With m_PurgeChunks set, each file is deleted and
        /// only files whose delete fails are counted, so the counters show what remains.
        /// </summary>
        public void ProcessLargeFileFolder(Guid SettingId, VelteZo.WcfClientLibStorage client, string Folder,
            SingleUser su, GladTeam team) //File as root folder
        {
            Trace.WriteLine("[ProcessLargeFileFolder]:" + su.Email + "," + Folder);
            DirResult dres1 = CloudDirEx(client, Folder, false, null, true);
            if (dres1 == null || (!dres1.Success))
            {
                Trace.WriteLine("[ProcessLargeFileFolder] Dir Faile:" + su.Email + "," + Folder);
                return;
            }
            foreach (FileNode fn in dres1.Contents)
            {
                if (fn.IsFolder)
                {
                    ProcessLargeFileFolder(SettingId, client, Folder + "/" + fn.Key, su, team);
                }
                else
                {
                    //Count for tenant and user
                    if (!m_Monitor.m_PurgeChunks)
                    {
                        m_Monitor.m_TenantCounter.CountLargeFile(fn.Key, fn.Size);
                        m_Monitor.m_UserCounter.CountLargeFile(fn.Key, fn.Size);
                    }
                    else
                    {
                        Result dres = client.Storage_DeleteFile(Folder + "/" + fn.Key);
                        if (dres == null || (!dres.Success))
                        {
                            m_Monitor.m_TenantCounter.CountLargeFile(fn.Key, fn.Size);
                            m_Monitor.m_UserCounter.CountLargeFile(fn.Key, fn.Size);
                        }
                    }
                }
            }
            // RmDir is issued for each folder after all of its entries, including child folders
            // and their own RmDir calls, have been handled. Its result is not checked.
            if (m_Monitor.m_PurgeChunks)
            {
                client.Storage_RmDir(Folder);
            }
        }

        /// <summary>
        /// Measures without deleting anything. It pages through the folder with up to three tries
        /// per page and recurses into subfolders. Each file's size is added to m_ToBeDeletedSize
        /// and counted as a deleted version on the tenant and user counters. It returns false only
        /// when an exception is thrown.
        /// </summary>
        public bool ReportDeletedSize(WcfClientLibStorage client, string folder)
        {
            try
            {
                string Marker = null;
                while (true)
                {
                    DirResult dirRes = null;
                    int tryCount = 0;
                    while (tryCount < 3)
                    {
                        dirRes = client.Storage_Dir(folder, Marker, 0, false);
                        if (dirRes == null || (!dirRes.Success))
                        {
                            Trace.WriteLine("[GLMon]failed purge folder:" + folder + ", dir failed:" + (dirRes == null ? "null result" : dirRes.Reason));
                        }
                        else
                            break;
                        tryCount++;
                    }
                    if (dirRes == null || (!dirRes.Success))
                    {
                        return true;
                    }

                    foreach (FileNode file in dirRes.Contents)
                    {
                        // With an empty folder the key alone is the path; otherwise folder and key
                        // are joined by a slash.
                        string fp = folder;
                        if (string.IsNullOrEmpty(fp))
                            fp += file.Key;
                        else
                            fp = fp + "/" + file.Key;
                        if (file.IsFolder)
                        {
                            ReportDeletedSize(client, fp);
                        }
                        else
                        {
                            m_ToBeDeletedSize += file.Size;
                            m_Monitor.m_TenantCounter.CountDeletedVer(file.Key, file.Size);
                            m_Monitor.m_UserCounter.CountDeletedVer(file.Key, file.Size);
                        }
                        Trace.WriteLine("[GLMon]purge item:" + fp);
                    }
                    Marker = dirRes.Marker;
                    if (string.IsNullOrEmpty(Marker))
                        break;
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Prints the byte count in the largest unit it strictly exceeds, trying 1024^3, 1024^2,
        /// 1024 and 1 in turn, with up to two decimals. For example, 1536 gives 1.5 KB. Exactly
        /// 1024 does not exceed 1024, so it prints as 1024 Bytes. Zero or a negative value falls
        /// through to 0 Bytes.
        /// </summary>
        public string FormatBytes(long bytes)
        {
            string[] Suffix = { "GB", "MB", "KB", "Bytes" };
            long i;
            for (i = (long)Math.Pow(1024, Suffix.Length - 1); i > 0; i /= 1024)
            {
                // The suffix index is recovered from i by a base-1024 logarithm: log 3 maps to GB
                // at index 0, and log 0 maps to Bytes at index 3.
                if (bytes > i) return string.Format("{0:##.##} {1}", decimal.Divide(bytes, i), Suffix[Suffix.Length - Convert.ToInt32(Math.Log(i, 1024)) - 1]);
            }
            return "0 Bytes";
        }

        /// <summary>
        /// Handles one versioned folder of the home storage. Per-folder settings can replace the
        /// limits, and then the presence of a service_storage entry for the name decides the path.
        /// With an entry the folder is live: its countdown is cleared and RecurEnforcePolicy walks
        /// it. Without one it is detached: it is only measured when m_Purge is off; otherwise a
        /// PendingPurgeVersionFolderEx counter advances once per pass and the folder is purged when
        /// the counter reaches its threshold.
        /// </summary>
        public void ProcessVersionedFolder(System.Guid SettingId, VelteZo.WcfClientLibStorage client, string VerFolderName,
            SingleUser su, int VersionCount, int KeepDays, GladTeam team, int PurgeDays, int PurgePreDays)
        {
            string st = null;

            // An empty value or 0 leaves the caller's limit. Any other value that fails to parse
            // becomes 0 through TryParse.
            string strkeepdays = ClusterSettings.GetSingleUserSetting(su.DomainId, "/" + VerFolderName, "teamfolder_retention_keepdays");
            if (!string.IsNullOrEmpty(strkeepdays) && strkeepdays != "0")
                int.TryParse(strkeepdays, out KeepDays);
            
            strkeepdays = ClusterSettings.GetSingleUserSetting(su.DomainId, "/" + VerFolderName, "teamfolder_retention_keepvers");
            if (!string.IsNullOrEmpty(strkeepdays) && strkeepdays != "0")
                int.TryParse(strkeepdays, out VersionCount);
            
            strkeepdays = ClusterSettings.GetSingleUserSetting(su.DomainId, "/" + VerFolderName, "teamfolder_retention_purgepredays");
            if (!string.IsNullOrEmpty(strkeepdays) && strkeepdays != "0")
                int.TryParse(strkeepdays, out PurgePreDays);

            // In this mode EnforceVersionPolicy also skips its PurgeDays age check, so every
            // version but the newest can go.
            if (m_Monitor.m_PurgeHeader) //keep the latest one only
                VersionCount = 1;
            m_Monitor.Trace_I("[Enforce]ProcessVersionedFolder:" + su.Email + "," + VerFolderName + ", Version Count:" + VersionCount + ", Keep Days:" + KeepDays);

            // Up to three reads in a row with no pause. The folder is treated as detached only if
            // all three come back empty.
            for (int i = 0; i < 3; i++)
            {
                st = ClusterSettings.GetSingleUserSetting(SettingId, (VerFolderName), "service_storage");
                if (!string.IsNullOrEmpty(st))
                {
                    break;
                }
            }

            if (string.IsNullOrEmpty(st))
            {
                // Counted whether or not anything gets purged, so the per-user trace shows how
                // many detached folders were found.
                m_PurgeDetachedFolder++; //count

                // In measure-only mode the folder's size goes through ReportDeletedSize and no
                // counter is written.
                if (!m_Purge)
                {
                    ReportDeletedSize(client, "43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_" + VerFolderName);
                    return;
                }

                string sPendingPurge = null;
                for (int i = 0; i < 3; i++) //we retry for three time to make sure we can delete the setting
                {
                    sPendingPurge = ClusterSettings.GetSingleUserSetting(SettingId, VerFolderName, "PendingPurgeVersionFolderEx");
                    if (!string.IsNullOrEmpty(sPendingPurge))
                    {
                        break;
                    }
                }
                // On the first pass that finds the folder detached, the counter is created at 1
                // and nothing else happens.
                if (string.IsNullOrEmpty(sPendingPurge))
                {
                    m_Monitor.Trace_W("[Enforce]ProcessVersionedFolder, init found versioned folder to be purged:" +
                        su.Email + "," + VerFolderName);
                    ClusterSettings.AddOrUpdateUserSetting(SettingId, VerFolderName, "1", "PendingPurgeVersionFolderEx");


                }
                else
                {
                    // The threshold is the larger of 10 and KeepDays. A stored value above it
                    // restarts at 1, and one that fails to parse becomes 0 and is raised to 1.
                    // With threshold 10, successive passes write 1, 2 and so on up to 10, and the
                    // pass that reads 10 purges, which is the eleventh pass that sees the folder
                    // detached.
                    int iPendingPurge = 1;
                    int pendingPurgeThreshold = 10;
                    if (KeepDays > pendingPurgeThreshold)
                        pendingPurgeThreshold = KeepDays;

                    int.TryParse(sPendingPurge, out iPendingPurge);
                    if (iPendingPurge > pendingPurgeThreshold)
                        iPendingPurge = 1;
                    if (iPendingPurge < pendingPurgeThreshold)
                    {
                        iPendingPurge++;
                        ClusterSettings.AddOrUpdateUserSetting(SettingId, VerFolderName, iPendingPurge.ToString(), "PendingPurgeVersionFolderEx");
                        Trace.WriteLine("[Enforce]ProcessVersionedFolder, versioned folder pending purge:" +
                            su.Email + "," + VerFolderName + "," + iPendingPurge);
                        
                        // Zeroed so that the report which follows covers only this folder.
                        m_ToBeDeletedSize = 0;
                        ReportDeletedSize(client, "43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_" + VerFolderName);

                        try
                        {
                            //send email if 3 days to purge
                            if (iPendingPurge >= pendingPurgeThreshold - 3)
                            {
                                // Mail is sent when the counter just written is within 3 of the
                                // threshold, so the stated remainder runs 3, 2, 1, 0. With
                                // threshold 10, counters 7 through 10 trigger it.
                                string subject = "Folder <" + VerFolderName + "> to be purged";
                                string body = "<html><body>Your folder <b>" + VerFolderName + "</b> will be purged in " + (pendingPurgeThreshold - iPendingPurge) +
                                    " day(s). <br/> Purging normally happens long after the folder has been deleted in the past. If you know that the folder <b>" + VerFolderName +
                                    "</b> is still currently in active use and shouldn't be purged, please contact your administrator, otherwise, you can discard this email.<body></html>";

                                // On an installed app, an audit entry records the three
                                // notification switches and the notice goes through
                                // SendFolderPurgeEmail. Otherwise the HTML body goes to the user
                                // and a fixed support address, with the administrator wording
                                // replaced by that address.
                                if (TallanorCloud.IsInstalledApp())
                                {
                                    bool bNoPurgeOnDelNotification = ClusterSettings.GetBooleanValue("NoPurgeTrashNotification", false, "cluster_settings");
                                    bool bNoAdminPurgeOnDelNotification = ClusterSettings.GetBooleanValue("NoPurgeTrashNotificationAdmin", false, "cluster_settings");
                                    bool bNoUserPurgeOnDelNotification = ClusterSettings.GetUserBooleabValue(su.DomainId, "NoPurgeTrashNotification", false, "group_policy");
                                    //audit trail
                                    try
                                    {
                                        GladAuditTraceMgr.AddAuditTrace(su.DomainId, su.UserGuid.ToString(), "Cloud Monitor", "Cloud Monitor", AuditAction.FolderToBePurged.ToString(), VerFolderName + ";" + bNoPurgeOnDelNotification.ToString() + ";" + bNoAdminPurgeOnDelNotification.ToString() + ";" + bNoUserPurgeOnDelNotification.ToString());
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    // If either the cluster or the group-policy opt-out is set,
                                    // only the administrator address from
                                    // CloudMonitor.GetEmailAddr is mailed, and only when the admin
                                    // opt-out is off. With neither opt-out, the user is mailed,
                                    // plus the administrator unless the admin opt-out is on.
                                    if (bNoPurgeOnDelNotification || bNoUserPurgeOnDelNotification)
                                    {
                                        if (!bNoAdminPurgeOnDelNotification)
                                            EmailUtils.SendFolderPurgeEmail(su.DomainId, CloudMonitor.GetEmailAddr(), su.Email, VerFolderName, (pendingPurgeThreshold - iPendingPurge).ToString());
                                    }
                                    else
                                    {
                                        EmailUtils.SendFolderPurgeEmail(su.DomainId, su.Email, su.Email, VerFolderName, (pendingPurgeThreshold - iPendingPurge).ToString());
                                        if (!bNoAdminPurgeOnDelNotification)
                                            EmailUtils.SendFolderPurgeEmail(su.DomainId, CloudMonitor.GetEmailAddr(), su.Email, VerFolderName, (pendingPurgeThreshold - iPendingPurge).ToString());
                                    }
                                }
                                else
                                {
                                    body = body.Replace("your administrator", "support@tallanor.com");
                                    EmailUtils.SendCustomerEmail(Guid.Empty, su.Email + ";support@tallanor.com", subject, body, true);
                                }
                            }

                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        Trace.WriteLine("[Enforce]ProcessVersionedFolder, versioned folder final purge:" +
                            su.Email + "," + VerFolderName + ",43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_" + VerFolderName);
                        // Reset first so that the value read back after PurgeFolder covers this
                        // folder only.
                        StoragePurger.m_PurgedSize = 0;
                        // On success the deletion is written to the change log under the team's
                        // domain and the freed bytes are added to m_RecalimedSize. Outside an
                        // installed app, a notice also goes to a fixed monitoring address.
                        if (StoragePurger.PurgeFolder(client, "43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_" + VerFolderName, 0))
                        {
                            GladDBFileChangeLog.AddChangeLogEntry(team.DomainId.ToString(), "Change Monitor", su.UserGuid.ToString(), FileSysOperationType.deletefolder.ToString(), VerFolderName, su.UserGuid.ToString(),
                                VerFolderName, "Policy:" + pendingPurgeThreshold, "0.0.0.0", "cloud change monitor");
                            m_RecalimedSize += StoragePurger.m_PurgedSize;
                            ClusterSettings.DeleteUserSetting(SettingId, VerFolderName, "PendingPurgeVersionFolderEx");
                            if (!TallanorCloud.IsInstalledApp())
                                EmailUtils.SendCustomerEmail(Guid.Empty, "cloudmonitor@tallanor.com", "Purged Detached Version Folder:" + su.Email + "," + VerFolderName, VerFolderName, false);
                        }
                        ClusterSettings.DeleteUserSetting(SettingId, VerFolderName, "PendingPurgeVersionFolderEx"); //We always delete, since the data has been purged
                        // The FolderPurged audit entry is added whether or not PurgeFolder
                        // reported success.
                        GladAuditTraceMgr.AddAuditTrace(su.DomainId, su.UserGuid.ToString(), "Cloud Monitor", "Cloud Monitor", AuditAction.FolderPurged.ToString(), VerFolderName);
                    }
                }
     
            }
            else
            {
                // A folder that has a storage entry again loses any pending countdown, so a later
                // detachment starts over from 1.
                ClusterSettings.DeleteUserSetting(SettingId, VerFolderName, "PendingPurgeVersionFolderEx");

                Trace.WriteLine("[Enforce]ProcessVersionedFolder, versioned folder valid:" +
                    su.Email + "," + VerFolderName);
                // Live folders are walked under the fixed root container by their gsync_ name,
                // with the possibly overridden limits.
                RecurEnforcePolicy(SettingId, client, "43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_" + VerFolderName, su, VersionCount, KeepDays, PurgeDays, PurgePreDays);
            }
        }

//hack. traverse the folder does not have attribute info, size etc.
//currently only used for reporting
        public void CountDeletedItems(bool CountDeleted, VelteZo.WcfClientLibStorage client, string Folder,
            SingleUser su)
        {
            // This only counts the contents of a deleted folder and never deletes anything. In
            // each VerList, the last index is skipped.
            DirResult dres1 = CloudDirEx(client, Folder, false, null, true);
            if (dres1 == null || (!dres1.Success))
            {
                m_Monitor.Trace_E("[Enforce]CountDeletedItems, Dir Faile:" + su.Email + "," + Folder);
                return;
            }

            foreach (FileNode fn in dres1.Contents) //traverse until delete op
            {
                if (!fn.IsFolder)
                {
                    // Bytes reach m_Used only when CountDeleted, the group-policy switch read by
                    // the caller, is on. The version counters are updated either way, and
                    // subfolders recurse with the same switch.
                    if (CountDeleted)
                        m_Used += fn.Size;
                    
                    m_Monitor.m_TenantCounter.CountDeletedVer(fn.Key, fn.Size);
                    m_Monitor.m_UserCounter.CountDeletedVer(fn.Key, fn.Size);
                    if (fn.VerList != null)
                    {
                        for (int j = 0; j < fn.VerList.Count - 1; ++j)
                        {
                            FileNode tag = fn.VerList[j]; //ignore the last one
                            m_Monitor.m_TenantCounter.CountDeletedVer(tag.Key, tag.Size);
                            m_Monitor.m_UserCounter.CountDeletedVer(tag.Key, tag.Size);
                            if (CountDeleted)
                                m_Used += tag.Size;
                        }
                    }
                }
                else
                {
                    CountDeletedItems(CountDeleted, client, Folder + "/" + fn.Key, su);
                }
            }
        }

        /// <summary>
        /// Handles one folder level and returns the paths of its live subfolders for the caller to
        /// visit. Deleted nodes (LastOp 'd') are counted as deleted versions, passed to
        /// EnforceTrashPolicy and, for folders, walked by CountDeletedItems, then skipped. Live
        /// files add their size and older versions to m_Used and the counters, then have their
        /// version list trimmed. A failed listing returns an empty list, so that branch is not
        /// descended.
        /// </summary>
        public List<string> InternalRecurEnforcePolicy(System.Guid SettingId, VelteZo.WcfClientLibStorage client, string Folder,
            SingleUser su, int VersionCount, int KeepDays, int PurgeDays, int PurgePreDays)
        {
            m_Monitor.Trace_I("[EnforceVersion]InernalRecurEnforcePolicy:" + su.Email + "," + Folder + "," + VersionCount + "," + PurgeDays + "," + PurgePreDays);
            // Read once per folder level from the domain's group policy. When on, bytes of deleted
            // items are included in m_Used.
            bool CountDeleted = ClusterSettings.GetUserBooleabValue(su.DomainId, "CountDeleted", false, "group_policy");

            // With m_PurgeTrashCan on, KeepDays 0 sends every deleted node into
            // EnforceTrashPolicy's purge branch.
            if (m_Monitor.m_PurgeTrashCan)
                KeepDays = 0;

            List<string> subfolders = new List<string>();

            DirResult dres1 = CloudDirEx(client, Folder, false, null, true);
            if (dres1 == null || (!dres1.Success))
            {
                m_Monitor.Trace_E("[Enforce]RecurEnforcePolicy, Dir Faile:" + su.Email + "," + Folder);
                return subfolders;
            }

            foreach (FileNode fn in dres1.Contents) //traverse until delete op
            {
                // For deleted nodes, every VerList entry, the last one included, counts as a
                // deleted version.
                if (fn.LastOp == 'd')
                {
                    if (fn.VerList != null)
                    {
                        foreach (FileNode fn2 in fn.VerList)
                        {
                            m_Monitor.m_TenantCounter.CountDeletedVer(fn2.Key, fn2.Size);
                            m_Monitor.m_UserCounter.CountDeletedVer(fn2.Key, fn2.Size);
                            if (CountDeleted)
                                m_Used += fn2.Size;
                        }
                    }
                    // Trash is purged when purging is on or when the trash-can switch forces it.
                    if (m_Purge || m_Monitor.m_PurgeTrashCan)
                        EnforceTrashPolicy(SettingId, client, Folder, fn, su, KeepDays);
                    // A deleted folder is counted through CountDeletedItems after the trash step
                    // and is never added to subfolders, so RecurEnforcePolicy does not walk it.
                    if (fn.IsFolder)
                    {
                        CountDeletedItems(CountDeleted, client, Folder + "/" + fn.Key, su); //a hack
                    }
                    continue; //No sense for deleted ones
                }

                // For a live file, the top size, which CloudDirEx takes from the newest
                // non-deleted entry, counts both as current data and as the top version.
                if (!fn.IsFolder)
                {
                    m_Used += fn.Size;
                    m_Monitor.m_TenantCounter.Count(fn.Key, false, fn.Size);
                    m_Monitor.m_UserCounter.Count(fn.Key, false, fn.Size);
                    m_Monitor.m_TenantCounter.CountTopVer(fn.Key, fn.Size);
                    m_Monitor.m_UserCounter.CountTopVer(fn.Key, fn.Size);
                    if (fn.VerList != null)
                    {
                        // The last index is skipped here; the file's own size was already added above.
                        for (int i = 0; i < fn.VerList.Count - 1; ++i)
                        {
                            FileNode tag = fn.VerList[i]; //ignore the last one
                            m_Monitor.m_TenantCounter.CountOldVer(tag.Key, tag.Size);
                            m_Monitor.m_UserCounter.CountOldVer(tag.Key, tag.Size);
                            m_Used += tag.Size;
                        }
                    }
                }

                // Folders are handed back to the caller instead of being recursed into here, so
                // this level's whole listing is processed before any child is opened.
                if (fn.IsFolder)
                {
                    subfolders.Add(Folder + "/" + fn.Key);
                    continue;
                }

                // VersionCount here is the number of raw entries CloudDirEx merged for the key.
                // Above the limit and with purging on, EnforceVersionPolicy trims by count and
                // age. Otherwise PurgeExtraDeletionMakr removes only deletion marks and entries
                // older than PurgePreDays.
                if (fn.VersionCount > VersionCount)
                {
                    if (m_Purge)
                        EnforceVersionPolicy(SettingId, client, Folder, fn, su, VersionCount, PurgeDays, PurgePreDays);
                    else
                        PurgeExtraDeletionMakr(SettingId, client, Folder, fn, su, VersionCount, PurgePreDays);
                }
                else
                {
                    PurgeExtraDeletionMakr(SettingId, client, Folder, fn, su, VersionCount, PurgePreDays);
                }
            }
            return subfolders;
        }

        /// <summary>
        /// Depth-first walk. Each call processes one folder through InternalRecurEnforcePolicy,
        /// then recurses into the returned subfolders in order with the same limits, so the
        /// recursion depth equals the folder nesting depth.
        /// </summary>
        public void RecurEnforcePolicy(System.Guid SettingId, VelteZo.WcfClientLibStorage client, string Folder,
            SingleUser su, int VersionCount, int KeepDays, int PurgeDays, int PurgePreDays)
        {
            m_Monitor.Trace_I("[EnforceVersion]RecurEnforcePolicy:" + su.Email + "," + Folder + "," + VersionCount + "," + PurgeDays + "," + PurgePreDays);

            // Forcing KeepDays to 0 here carries into every recursive call below.
            if (m_Monitor.m_PurgeTrashCan)
                KeepDays = 0;

            List<string> subfolders = InternalRecurEnforcePolicy(SettingId, client, Folder, su, VersionCount, KeepDays, PurgeDays, PurgePreDays);
            if (subfolders == null || subfolders.Count == 0)
                return;
            foreach (string sf in subfolders)
                RecurEnforcePolicy(SettingId, client, sf, su, VersionCount, KeepDays, PurgeDays, PurgePreDays);
        }

        /// <summary>
        /// Cleans a version list without enforcing any count. Every entry except the last is
        /// deleted if it is a deletion mark or, when PurgePreDays is not 0, if its age exceeds
        /// PurgePreDays. The first failed delete ends the method and leaves the later entries for a
        /// later pass.
        /// </summary>
        public void PurgeExtraDeletionMakr(System.Guid SettingId, VelteZo.WcfClientLibStorage client, string Folder, FileNode fn,
            SingleUser su, int VersionCount, int PurgePreDays)
        {
            Trace.WriteLine("[Enforce]" +
               "PurgeExtraDeletionMakr" +
               "--------------------------------------------:" +
               su.Email + "," +
               Folder + "," +
               fn.Key + "," +
               fn.VersionCount + "," +
               PurgePreDays);
            int iMaxPurgeable = ((int)fn.VersionCount) - VersionCount;

            if (fn.VerList != null)
            {
                for (int i = 0; i < fn.VerList.Count - 1; i++) // the vesion list contains last deletion mark
                {
                    FileNode version = fn.VerList[i];
                    // Age is measured from the later of LastModified and LastUpload. An unparsable
                    // LastUpload is ignored, while an exception from parsing LastModified goes to
                    // the caller.
                    DateTime lastModified = DateTime.Parse(version.LastModified);
                    try
                    {
                        if (!string.IsNullOrEmpty(version.LastUpload))
                        {
                            DateTime lastUpload = DateTime.Parse(version.LastUpload);
                            if (lastUpload > lastModified)
                                lastModified = lastUpload;
                        }
                    }
                    catch (Exception)
                    {
                        //if it does not exist.
                    }

                    TimeSpan ts = (DateTime.Now - lastModified);

                    // For example, PurgePreDays 60 deletes an entry whose later timestamp is 61
                    // days old. PurgePreDays 0 turns the age rule off, leaving only deletion marks
                    // to remove.
                    if (version.LastOp == 'd' ||
                             (ts.TotalDays > PurgePreDays && PurgePreDays != 0)
                             )
                    {
                        Trace.WriteLine("[Enforce]" +
                            "PurgeExtraDeletionMakr" +
                            "-purge delete mark:" +
                            su.Email + "," +
                            Folder + "," +
                            fn.Key + "," + fn.VerList[i].Version + "," +
                            fn.VerList[i].LastModified + "," +
                            fn.VerList[i].LastOp.ToString() +
                            ", " + ts.TotalDays
                            );
                        Result dres = client.Storage_DeleteFile(Folder + "/" + version.OrigKey);
                        if (dres == null || (!dres.Success))
                        {
                            return;
                        }
                        iMaxPurgeable--;
                    }
                }
            }
        }

        /// <summary>
        /// Trims one file's version list in two passes over every entry but the last, which is the
        /// newest and is never deleted here. The first pass deletes deletion marks and, if
        /// PurgePreDays is set, entries older than that, and remembers their keys. If versions are
        /// still over the limit, the second pass deletes the remaining entries oldest first,
        /// skipping any younger than PurgeDays, until the excess is gone.
        /// </summary>
        public void EnforceVersionPolicy(System.Guid SettingId, VelteZo.WcfClientLibStorage client, string Folder, FileNode fn,
            SingleUser su, int VersionCount, int PurgeDays, int PurgePreDays)
        {
            Trace.WriteLine("[Enforce]" +
                "EnforceVersionPolicy" +
                "--------------------------------------------:" +
                su.Email + "," +
                Folder + "," +
                fn.Key + "," +
                fn.VersionCount + "," +
                PurgeDays +
                "," + PurgePreDays);

            // For example, 12 stored versions with a limit of 10 gives 2. If the first pass
            // deletes one deletion mark this drops to 1, and the second pass deletes the oldest
            // entry that is at least PurgeDays old and then stops.
            int iMaxPurgeable = ((int)fn.VersionCount) - VersionCount;
            //so we have more versions than to purge
            HashSet<string> purgedKeys = new HashSet<string>();
            if (fn.VerList != null)
            {
                for (int i = 0; i < fn.VerList.Count - 1; i++) // the vesion list contains last deletion mark
                {
                    FileNode version = fn.VerList[i];
                    DateTime lastModified = DateTime.Parse(version.LastModified);
                    try
                    {
                        if (!string.IsNullOrEmpty(version.LastUpload))
                        {
                            DateTime lastUpload = DateTime.Parse(version.LastUpload);
                            if (lastUpload > lastModified)
                                lastModified = lastUpload;
                        }
                    }
                    catch (Exception)
                    {
                        //if it does not exist.
                    }

                    TimeSpan ts = (DateTime.Now - lastModified);

                    if (version.LastOp == 'd' ||
                             (ts.TotalDays > PurgePreDays && PurgePreDays != 0)
                             )
                    {
                        Trace.WriteLine("[Enforce]" +
                            "EnforceVersionPolicy" +
                            "-purge delete mark:" +
                            su.Email + "," +
                            Folder + "," +
                            fn.Key + "," + fn.VerList[i].Version + "," +
                            fn.VerList[i].LastModified + "," +
                            fn.VerList[i].LastOp.ToString() +
                            "," + ts.TotalDays
                            );
                        Result dres = client.Storage_DeleteFile(Folder + "/" + version.OrigKey);
                        if (dres == null || (!dres.Success))
                        {
                            return;
                        }
                        // Deletions in this pass do not add to m_RecalimedSize or
                        // m_PurgeDeletedFileCount; only the second pass does.
                        iMaxPurgeable--;
                        // Recorded so that the second pass does not try to delete the same object
                        // again.
                        purgedKeys.Add(version.OrigKey);
                    }
                }
            }

            if (iMaxPurgeable > 0)
            {
                if (fn.VerList != null)
                {
                    for (int i = 0; i < fn.VerList.Count - 1; i++) // the vesion list contains last deletion mark
                    {
                        FileNode version = fn.VerList[i];
                        if (purgedKeys.Contains(version.OrigKey))
                            continue;
                        // The age check is skipped when PurgeDays is 0 or m_PurgeHeader is on, so
                        // in those modes the oldest entries go regardless of age.
                        if (PurgeDays != 0 && (!m_Monitor.m_PurgeHeader))
                        {
                            try
                            {
                                // Rebuilds a FILETIME from the version number by reversing the
                                // seconds conversion and fixed offset also used in
                                // ProcessVersionedFolderChangeLog. Any failure in that conversion
                                // keeps the entry.
                                long l = (version.Version + 12935642800) * 10000000;
                                DateTime d = System.DateTime.FromFileTime(l).ToUniversalTime();
                                TimeSpan ts = DateTime.Now - d;
                                if (ts.TotalDays < PurgeDays)
                                {
                                    Trace.WriteLine("[Enforce]EnforceVersionPolicy-ignored of timestamp:" +
                                        su.Email + "," +
                                        Folder + "," +
                                        fn.Key + "," + fn.VerList[i].Version + "," +
                                        d + "," +
                                        fn.VerList[i].LastOp.ToString() +
                                        "," + ts.TotalDays +
                                        "," + PurgeDays
                                        );
                                    continue; //do not count this one
                                }
                            }
                            catch (Exception)
                            {
                                continue; //at least handle the target
                            }
                        }

                        Result dres = client.Storage_DeleteFile(Folder + "/" + version.OrigKey);
                        if (dres == null || (!dres.Success))
                        {
                            return;
                        }
                        iMaxPurgeable--;
                        m_RecalimedSize += version.Size;
                        m_PurgeDeletedFileCount++;
                        Trace.WriteLine("[Enforce]" +
                            "EnforceVersionPolicy:" +
                            su.Email + "," +
                            Folder + "," +
                            fn.Key + "," + fn.VerList[i].Version + "," +
                            fn.VerList[i].LastModified + "," +
                            fn.VerList[i].LastOp.ToString() 
                            );
                        // Stops once the excess is removed, so no more than the surplus left after
                        // the first pass is deleted here.
                        if (iMaxPurgeable <= 0)
                        { //no more purging
                            return;
                        }
                    }
                }
            }
        }

        //For purpose like task
        //we need to differentiate : deleted item or genral object
        public void EnforceTrashPolicy(System.Guid SettingId, VelteZo.WcfClientLibStorage client, string Folder, FileNode fn,
            SingleUser su, int KeepDays)
        {
            // Deletes one deleted node once it has been in the trash longer than KeepDays,
            // measured from LastModified, or at once when m_PurgeTrashCan is on. A folder is
            // purged as a whole subtree, and a file loses its stored versions one by one. Each
            // purge is written to the change log using the path after gsync_. Any exception, such
            // as an unparsable LastModified, is swallowed and the node is kept.
            if (KeepDays == 0 && !m_Monitor.m_PurgeTrashCan)
                return; //infinite
            try
            {
                DateTime lastModified = DateTime.Parse(fn.LastModified);
                TimeSpan ts = (DateTime.Now - lastModified);
                // The cast truncates, so 30.9 days counts as 30, and with KeepDays 30 the node is
                // kept until it reaches 31 days.
                int trashDays = (int)ts.TotalDays;

                if (trashDays > KeepDays || m_Monitor.m_PurgeTrashCan)
                {
                    Trace.WriteLine("[Enforce]" +
                        "EnforceTrashPolicy, xxxx:" +
                        su.Email + "," +
                        Folder + "," +
                        fn.Key + "," +
                        fn.LastModified + "," +
                        fn.LastOp.ToString() +
                        "," + trashDays +
                        "," + KeepDays);
                    if (fn.IsFolder)
                    {
                        if (StoragePurger.PurgeFolder(client, Folder + "/" + fn.Key, 0))
                        {
                            try
                            {
                                string df = Folder + "/" + fn.Key;
                                // The change-log path drops everything up to and including gsync_,
                                // so a path ending in gsync_Docs/old is logged as Docs/old.
                                int pos = df.IndexOf("gsync_");
                                if (pos != -1)
                                    df = df.Substring(pos + 6);
                                GladDBFileChangeLog.AddChangeLogEntry(su.DomainId.ToString(), "Change Monitor", su.UserGuid.ToString(), FileSysOperationType.PurgeFolder.ToString(), df, su.UserGuid.ToString(),
                                    df, "Policy:" + KeepDays, "0.0.0.0", "cloud change monitor");
                            }
                            catch (Exception)
                            {
                            }
                            // Counted only after a successful purge; a failure is logged and
                            // nothing else changes.
                            m_PurgeDeletedfFolderCount++;
                        }
                        else
                        {
                            Trace.WriteLine("[Enforce]" +
                                "EnforceTrashPolicy, xxxx, failed to delete:" +
                                su.Email + "," +
                                Folder + "," +
                                fn.Key + "," +
                                fn.LastModified + "," +
                                fn.LastOp.ToString() +
                                "," + trashDays +
                                "," + KeepDays);
                        }
                    }
                    else //this is the dead part
                    {
                        if (fn.VerList != null)
                        {
                            // Deletes entries 0 through VersionCount minus 1 of the merged list,
                            // which includes the newest entry as well.
                            for (int i = 0; i < fn.VersionCount; ++i) //All, because last one is also deleted
                            {
                                FileNode version = fn.VerList[i];
                                Result dres = client.Storage_DeleteFile(Folder + "/" + version.OrigKey);
                                Trace.WriteLine("[Enforce]EnforceTrashPolicy, purge vers :" +
                                    su.Email + "," +
                                    Folder + "," +
                                    fn.Key + "," +
                                    fn.LastModified + "," +
                                    fn.LastOp.ToString() +
                                    "," + Folder + "/" + version.OrigKey);

                                if (dres == null || (!dres.Success))
                                {
                                    Trace.WriteLine("[Enforce]" +
                                        "EnforceTrashPolicy, xxxx(file):" +
                                        su.Email + "," +
                                        Folder + "," +
                                        fn.Key + "," +
                                        fn.LastModified + "," +
                                        fn.LastOp.ToString() +
                                        "," + trashDays +
                                        "," + KeepDays +
                                        "," + (dres == null ? "null result" : dres.Reason));
                                    // A failed delete ends the method before the change-log entry
                                    // is written, so the node stays deleted in storage with its
                                    // remaining versions.
                                    return; //that is fine
                                }
                                m_PurgeDeletedFileCount++;
                                m_RecalimedSize += version.Size;
                            }
                        }
                        try
                        {
                            string df = Folder + "/" + fn.Key;
                            int pos = df.IndexOf("gsync_");
                            if (pos != -1)
                                df = df.Substring(pos + 6);
                            // For files, the text from the last @ onward is also removed from the
                            // logged path.
                            pos = df.LastIndexOf('@');
                            if (pos != -1)
                                df = df.Substring(0, pos);
                            GladDBFileChangeLog.AddChangeLogEntry(su.DomainId.ToString(), "Change Monitor", su.UserGuid.ToString(), FileSysOperationType.PurgeFile.ToString(), df, su.UserGuid.ToString(),
                                df, "Policy:" + KeepDays, "0.0.0.0", "cloud change monitor");
                        }
                        catch (Exception)
                        {
                        }
                    }                
                }
                else
                {
                    Trace.WriteLine("[Enforce]" +
                          "EnforceTrashPolicy, keep:" +
                          su.Email + "," +
                          Folder + "," +
                          fn.Key + "," +
                          fn.LastModified + "," +
                          fn.LastOp.ToString() +
                          "," + trashDays +
                          "," + KeepDays);
                }
            }
            catch (Exception)
            {
                //ignore
            }
        }

        /// <summary>
        /// Merges the raw paged listing into one node per key, with the raw entries for a key
        /// collected in VerList in ascending Version order. "ChangeLog" entries are left out. Keys
        /// containing "_$$folder$$" are folder deletion markers; they are held apart and applied to
        /// the matching folder once every page has been read. If a page fails, that page's raw
        /// result is returned as it stands instead of the merged one; an empty page ends the listing.
        /// </summary>
        DirResult CloudDirEx(VelteZo.WcfClientLibStorage client, string Container, bool folderonly, Dictionary<string, FileNode> dict, bool includeDeletedNode)
        {
            // Folder deletion markers, keyed by the text before _$$folder$$ and compared
            // case-insensitively like the main map.
            Dictionary<string, FileNode> dictDeleteFolderMap = new Dictionary<string, FileNode>(StringComparer.OrdinalIgnoreCase); //for detele folder only
            DirResult res2 = new DirResult();
            res2.Success = true;
            //Need join with file version
            res2.Contents = new List<FileNode>();
            // Every caller shown passes null, so each call builds a fresh case-insensitive map
            // from key to merged node.
            if (dict == null)
                dict = new Dictionary<string, FileNode>(StringComparer.OrdinalIgnoreCase);
            string Marker = null;
            while (true)
            {
                DirResult res = client.Storage_Dir(Container, Marker, 0, false);
                // Returning the failed page's result discards anything merged from earlier pages.
                if (!res.Success)
                {
                    return res;
                }
                if (res.Contents.Count == 0)
                {
                    break;
                }

                //Second stage merge pass
                //Get rid of file. 1 file or N File Version?
                //New Model is epoch in the past, in one folder and different file versions.
                //In this case, I need to know this and collection them, display them as file versions
                //alright, client probably need to send a list of versions to display
                //I could still handle files, but directly, if I get key miss?

                foreach (FileNode file in res.Contents) //FileName::FileVer, //A VerList could inlcude different op,.[SRC]0.3_$$file$$ -> VerList[0].Op
                {
                    if (string.Compare("ChangeLog", file.Key, true) == 0)
                    {
                        continue;
                    }

                    if (file.IsFolder)
                    {
                        try //Normally, this is OK
                        {
                            // Folder entries are stored as they arrive. A second entry with the
                            // same key makes Add throw and is dropped, so the first one listed
                            // wins.
                            if (dict != null)
                                dict.Add(file.Key, file);
                        }
                        catch (Exception)
                        { }
                    }
                    else
                    {
                        if (folderonly)
                        {
                            continue;
                        }

                        // With folderonly set, file entries including markers have already been
                        // skipped above. Otherwise a marker is held apart and takes no part in the
                        // version merge.
                        int folderidx = file.Key.IndexOf("_$$folder$$");
                        if (folderidx != -1) //this is not folder, it is file add to delete folder map, for use folder delete status
                        {
                            string child = file.Key.Substring(0, folderidx);
                            dictDeleteFolderMap.Add(child, file);
                            res2.HasDeleted = true;
                            Trace.WriteLine("[Enforce]Add delete folder mark: " + file.Key + "," + child);
                            continue;
                        }

                        FileNode fn = new FileNode(file);

                        //handle the first time gathering
                        if (dict.ContainsKey(fn.Key))
                        {
                            Trace.WriteLine("[Enforce][DirEx]already exist: " + file.Key);
                            FileNode fn2 = dict[fn.Key]; //the top one should be right?
                            //version trace, we keep the bigger order ones
                            bool inserted = false;
                            int insertpos = 0;
                            // Example: raw versions 5, 3 and 7 for one key arrive in that order. 5
                            // creates the node with VerList [5]. 3 is lower than 5, so it is
                            // inserted at index 0, giving [3, 5]. 7 is lower than neither and is
                            // appended, giving [3, 5, 7] with VersionCount 3. Only 7 is above the
                            // node's version, so the top fields end up taken from 7.
                            if (!fn2.IsFolder)
                            {
                                Trace.WriteLine("[Enforce][DirEx]already exist, no folder: " + file.Key + "," + fn2.VerList.Count);
                                //reorder the version
                                fn2.VersionCount++;
                                foreach (FileNode child in fn2.VerList)
                                {
                                    if (fn.Version < child.Version)
                                    {
                                        fn2.VerList.Insert(insertpos, fn);
                                        inserted = true;
                                        break;
                                    }
                                    // On equal versions the upload version breaks the tie, but
                                    // only when both are nonzero; otherwise the new entry goes
                                    // after the equal one.
                                    if (fn.Version == child.Version)
                                    {
                                        if ((fn.UploadVersion != 0) && (child.UploadVersion != 0) && fn.UploadVersion < child.UploadVersion)
                                        {
                                            fn2.VerList.Insert(insertpos, fn);
                                            inserted = true;
                                            break;
                                        }
                                    }
                                    insertpos++;

                                }
                                if (!inserted)
                                {
                                    fn2.VerList.Add(fn);
                                }
                            }
                            else //folder has no succint
                            {
                                if (fn.LastOp == 'd') 
                                //can not replace a folder deletion maker with fn..cause it do not have folder marker
                                //case: 1/20,folder is dirtied and deleted, 1/21, another folder with the same name is formed and deleted
                                //now the expected deletion maker can't not be created e.g. we process the 1/21 one
                                {
                                    continue;
                                }
                            }

                            // The top fields move to the newer entry. Size is kept from the
                            // previous top when the newer entry is a deletion, so a deleted file
                            // still shows its last real size.
                            if (fn.Version > fn2.Version)
                            {
                                //newer, update
                                Trace.WriteLine("[Enforce][DirEx]newer: " + file.Key);
                                fn2.Version = fn.Version;
                                fn2.ETag = fn.ETag;
                                fn2.LastOp = fn.LastOp;
                                fn2.OrigKey = fn.OrigKey;
                                fn2.LastModified = fn.LastModified;
                                if (fn.LastOp != 'd')
                                    fn2.Size = fn.Size;
                                fn2.LastUpdaterGuid = fn.LastUpdaterGuid;

                            }
                            else if (fn.Version == fn2.Version && (fn.UploadVersion != 0) && (fn2.UploadVersion != 0) && fn.UploadVersion > fn2.UploadVersion)
                            {
                                //newer, update
                                Trace.WriteLine("[Enforce][DirEx]newer with upload version: " + file.Key);
                                fn2.Version = fn.Version;
                                fn2.ETag = fn.ETag;
                                fn2.LastOp = fn.LastOp;
                                fn2.OrigKey = fn.OrigKey;
                                fn2.LastModified = fn.LastModified;
                                if (fn.LastOp != 'd')
                                    fn2.Size = fn.Size;
                                fn2.LastUpdaterGuid = fn.LastUpdaterGuid;
                            }
                            else
                            {
                                //Hacked for trash, and folder with actual file children
                                if (fn.IsFolder && fn2.LastOp == 'd')
                                {
                                    fn2.Version = fn.Version;
                                    fn2.ETag = fn.ETag;
                                    fn2.LastOp = fn.LastOp;
                                    fn2.OrigKey = fn.OrigKey;
                                    fn2.LastModified = fn.LastModified;
                                    fn2.Size = fn.Size; //here, always update
                                    fn2.LastUpdaterGuid = fn.LastUpdaterGuid;
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                Trace.WriteLine("[Enforce][DirEx]first: " + file.Key + ",[" + fn.Key + "]");
                                
                                //hack.
                                fn.VersionCount = 1;
                                // The first entry for a key starts VerList with a copy holding its
                                // key, version, size, updater, time and op, so the list always
                                // contains the first entry seen.
                                fn.VerList = new List<FileNode>(); //always create first time
                                FileNode va = new FileNode();
                                va.OrigKey = fn.OrigKey;
                                va.Version = fn.Version;
                                va.Size = fn.Size;
                                va.LastUpdaterGuid = fn.LastUpdaterGuid;
                                va.LastModified = fn.LastModified;
                                va.LastOp = fn.LastOp;
                                fn.VerList.Add(va);
                                dict.Add(fn.Key, fn);
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine("[Enforce][DirEx]new node,excep: " + file.Key + "," + e.Message + "," + e.StackTrace);
                            }
                        }
                    }
                }

                // Paging ends on an empty marker or on the literal text null.
                if (string.IsNullOrEmpty(res.Marker))
                {
                    break;
                }
                if (string.Compare(res.Marker, "null") == 0)
                {
                    break;
                }
                Marker = res.Marker;
            }//while

            try //the join of folder deletion and file deletion
            {
                //join folder seperated storage (deleted information) with folder

                foreach (FileNode value in dict.Values)
                {
                    // After all pages, a folder with a matching marker is marked deleted and takes
                    // the marker's LastModified, which EnforceTrashPolicy then uses as the start
                    // of its trash age.
                    if (value.IsFolder)
                    {
                        if (dictDeleteFolderMap.ContainsKey(value.Key))
                        {
                            FileNode fnChild = dictDeleteFolderMap[value.Key];
                            value.LastOp = 'd';
                            value.LastModified = fnChild.LastModified;
                            Trace.WriteLine("[Enforce]deleted item-1: " + value.Key);
                        }
                    }
                    if (value.LastOp == 'd')
                    {
                        Trace.WriteLine("[Enforce]deleted item : " + value.Key);
                        res2.HasDeleted = true;
                    }
                    res2.Contents.Add(value);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[Enforce]failed : " + e.Message);
            }
            return res2;
        }
    }
}
