/*
 * Runs two background workers, each on a thread its constructor starts. BackupProcessor polls
 * every 30 seconds and uses cluster settings to decide whether a daily, weekly, monthly or
 * interval backup window is open. It then backs up every loaded target into an HTML report, which
 * is audited and can be emailed. It also serves targets queued by ForceStartTarget or
 * RestoreTarget, through a queue, a dedupe index and an AutoResetEvent, while other threads read
 * progress through m_CurrentTask under m_Lock. SubscriptionWorker waits until this node should
 * handle subscriptions, then scans a change log each minute from a persisted checkpoint and passes
 * each change on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.IO;
using System.Diagnostics;
using user;

namespace TorleTor
{
    /// <summary>
    /// Owns one worker thread for its lifetime. Public methods reach it only through m_Queue and
    /// m_TargetIndex (both locked on m_TargetIndex), through m_StartEvent, and through
    /// m_CurrentTask (locked on m_Lock).
    /// </summary>
    public class BackupProcessor
    {
        private Thread m_WorkerThread;

        /// <summary>
        /// Guards m_CurrentTask, which the worker writes and the status methods read from other
        /// threads.
        /// </summary>
        private Object m_Lock = new Object();

        /// <summary>
        /// The target being backed up at this moment, or null between targets.
        /// </summary>
        GladBackupTarget m_CurrentTask = null;

        /// <summary>
        /// Start of the next backup window. For calendar schedules SetRunningTime recomputes it on
        /// every CanStart poll. It starts at construction time.
        /// </summary>
        private DateTime m_NextRunTime = DateTime.Now;
        /// <summary>
        /// In this class it appears only in trace output; start and stop decisions use
        /// m_NextRunTime.
        /// </summary>
        private DateTime m_StopTime = DateTime.Now;
       

        /// <summary>
        /// Set by the SetXxxRunningTime methods; CanStart and CanStop branch on it.
        /// </summary>
        private ScheduleType m_ScheduleType = ScheduleType.daily;

        /// <summary>
        /// An AutoResetEvent lets one wait through and then resets, so a signal consumed in the
        /// wrong wait loop has to be set again.
        /// </summary>
        private AutoResetEvent m_StartEvent = new AutoResetEvent(false);
        /// <summary>
        /// Bounds of the current report run, written into the audit trace by EndPage.
        /// </summary>
        DateTime m_StartTime;
        DateTime m_EndTime;
        /// <summary>
        /// End of the last scheduled run. The continuous schedule counts its interval from here,
        /// and since it starts at construction time the first continuous run waits one full
        /// interval.
        /// </summary>
        DateTime m_FinishTime = DateTime.Now;

        /// <summary>
        /// A new id per report page, passed to every StartBackupProcess call and to the audit
        /// record of that page.
        /// </summary>
        Guid m_ProcessId;

        /// <summary>
        /// Forced items waiting for the worker; always accessed while holding the m_TargetIndex
        /// lock.
        /// </summary>
        private Queue<TargetProcessItem> m_Queue = new Queue<TargetProcessItem>();

        /// <summary>
        /// Keyed by TargetId + "_" + SnapshotName. A key stays here from enqueue until its
        /// processing ends, so a repeated request in that time is dropped.
        /// </summary>
        private Dictionary<string, TargetProcessItem> m_TargetIndex = new Dictionary<string, TargetProcessItem>();

        /// <summary>
        /// The worker starts at once. A new Thread is a foreground thread by default, so this loop
        /// keeps the process alive.
        /// </summary>
        public BackupProcessor()
        {
            ThreadStart ts = new ThreadStart(PrcoessBackups);
            m_WorkerThread = new Thread(ts);
            m_WorkerThread.Start();
        }

        /// <summary>
        /// Per-host switch read by lowercased host name and defaulting to true. It gates only
        /// scheduled runs; signalled runs are handled before this check.
        /// </summary>
        private bool IsPrcoessEnabled()
        {
            string hostname = System.Net.Dns.GetHostName().ToLower();

            return ClusterSettings.GetBooleanValue(hostname + "_RunBgTask", true, "CloudMonitorSetting");
        }

        /// <summary>
        /// Recomputes the window before every check. With a daily start of 19, any poll between
        /// 19:00 and 19:59 on the window's day returns true.
        /// </summary>
        private bool CanStart()
        {
            SetRunningTime(false);

            DateTime now = DateTime.Now.ToLocalTime();

            // Calendar schedules compare only hour and day of month, not month or year.
            if (this.m_ScheduleType == ScheduleType.daily || m_ScheduleType == ScheduleType.monthly || m_ScheduleType == ScheduleType.weekly)
            {
                if (now.Hour == m_NextRunTime.Hour && now.Day == m_NextRunTime.Day)
                    return true;
            }
            else if (m_ScheduleType == ScheduleType.contiously)
            {
                // Continuous runs start on the first poll after m_FinishTime plus the interval.
                if (now >  m_NextRunTime)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// SetRunningTime(true) only traces for calendar schedules and keeps the window that just
        /// ran, so the checks below measure against it; continuous schedules may stop at once.
        /// </summary>
        private bool CanStop()
        {
            SetRunningTime(true);

            DateTime now = DateTime.Now.ToLocalTime();

            if (m_ScheduleType == ScheduleType.daily)
            {
                // Daily: the window closes as soon as the hour moves past the start hour.
                if (now.Hour != m_NextRunTime.Hour)
                    return true;
            }
            else if (m_ScheduleType == ScheduleType.monthly || m_ScheduleType == ScheduleType.weekly)
            {
                // Weekly and monthly also close when the day of month changes.
                if (now.Hour != m_NextRunTime.Hour || now.Day != m_NextRunTime.Day)
                    return true;
            }
            else if (m_ScheduleType == ScheduleType.contiously)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resets every total and takes a new process id, so each report and audit record covers
        /// only the targets processed after this call. The ten header cells match, in order, the
        /// ten cells ProcessBackup writes per row.
        /// </summary>
        private void StartPage(StringBuilder sb)
        {
            m_StartTime = DateTime.Now;

            m_SuccessTarget = 0;
            m_FailedTarget = 0;
            m_FileCount = 0;
            m_FileSize = 0;

            m_TotalTaskCount = 0;
            m_ProcessedTaskCount = 0;
            m_FailedTaskCount = 0;
            m_SkippedTaskCount = 0;

            m_ProcessId = Guid.NewGuid();

            sb.AppendLine("<html>");
            sb.AppendLine("<body>");
            sb.AppendLine("\t<table>");

            sb.AppendLine("\t\t<tr style='border-bottom:2px solid #cccccc;font-weight:800;'>");

            sb.AppendLine("\t\t\t<td style='padding:5px; font-weight:800;'>Status</td><td style='padding:5px;font-weight:800;'>Type</td><td style='padding:5px;font-weight:800;'>Target</td><td style='padding:5px;font-weight:800;'>StartTime</td><td style='padding:5px;font-weight:800;'>Duration</td>");

            sb.AppendLine("\t\t\t<td style='padding:5px;font-weight:800;'>File Count</td><td style='padding:5px;font-weight:800;'>Size</td><td style='padding:5px;font-weight:800;'>Total Task</td><td style='padding:5px;font-weight:800;'>Processed Task</td><td style='padding:5px;font-weight:800;'>Failed Task</td>");

            sb.AppendLine("\t</tr>");
        }

        /// <summary>
        /// Writes the audit record and, when the SendBackupEmail setting is on, emails the report.
        /// The trace joins ten values with newlines in a fixed order, and times are in UTC "u"
        /// format, so readers of the audit record depend on that order.
        /// </summary>
        private void EndPage(StringBuilder sb)
        {
            this.m_EndTime = DateTime.Now;
            string trace = "";

            trace += m_SuccessTarget + "\n" + m_FailedTarget + "\n" + m_TotalTaskCount + "\n" + m_ProcessedTaskCount + "\n" + m_FailedTaskCount + "\n" + m_SkippedTaskCount + "\n" + this.m_StartTime.ToUniversalTime().ToString("u") + "\n" + this.m_EndTime.ToUniversalTime().ToString("u") + "\n" + this.m_FileCount + "\n" + this.m_FileSize;

            GladDBAuditTrace.AddAuditTrace(this.m_ProcessId, Common.ClusterSettingId.ToString(), "Cloud Monitor", "True", AuditAction.SendCloudBackup.ToString(), trace);

            sb.AppendLine("\t</table>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");

            bool sendEmails = ClusterSettings.GetBooleanValue("SendBackupEmail", false, "backup_settings");

            // An empty BackupNotifyEmails setting falls back to the monitor's default address;
            // email goes out only when SendBackupEmail is true, which defaults to false.
            string emailAddress = ClusterSettings.GetSingleSetting("BackupNotifyEmails", "backup_settings");

            if( String.IsNullOrEmpty(emailAddress))
                emailAddress = CloudMonitor.GetEmailAddr();

            if (sendEmails)
            {
                user.EmailUtils.SendCustomerEmail(Guid.Empty, emailAddress, "Cloud Backup Run Result:" + DateTime.Now.ToLocalTime().ToString(), sb.ToString(), true, null,null );
            }
        }

        /// <summary>
        /// Worker loop: wait for a signal or an open window, run all targets into one report, then
        /// wait for the window to close. Each failed pass is logged and the loop starts again.
        /// </summary>
        public void PrcoessBackups()
        {
            Trace.WriteLine("[Backup]Backup Processer started");

            while (true)
            {
                try
                {
                    Trace.WriteLine("[Backup]Backup process is enbabled");
                    // Do the work
                    while (true)
                    {
                        //Manual start from portal or tool
                        if (m_StartEvent.WaitOne(30 * 1000))
                        {
                            // A signal with an empty queue breaks out and starts a full run at
                            // once, skipping the enabled, window and pause checks; a signal with
                            // queued items drains the queue and goes back to waiting.
                            lock (this.m_TargetIndex)
                            {
                                try
                                {
                                    if (m_Queue.Count == 0)
                                    {
                                        break;
                                    }
                                }
                                catch (Exception)
                                {
                                }                                
                            }

                            ProcessOutboundTarget();

                            continue;
                        }

                        // Reached only when the 30-second wait times out.
                        if (!IsPrcoessEnabled())
                        {
                            Trace.WriteLine("[Backup]back process is not enbabled");
                            continue;
                        }

                        if (!CanStart())
                            continue;

                        // While paused inside an open window the worker logs and keeps polling, so
                        // it can still start if the pause is lifted before the window ends.
                        if (GladBackupMgr.IsTaskPaused() == false)
                        {
                            Trace.WriteLine("[Backup]Backup start:[" + this.m_ScheduleType + "]" + this.m_NextRunTime.ToLocalTime().ToString() + "," + this.m_StopTime.ToLocalTime().ToString() + "," + DateTime.Now.ToLocalTime().ToString());
                            break;
                        }
                        else
                        {
                            Trace.WriteLine("[Backup]Backup start but paused:[" + this.m_ScheduleType + "]" + this.m_NextRunTime.ToLocalTime().ToString() + "," + this.m_StopTime.ToLocalTime().ToString() + "," + DateTime.Now.ToLocalTime().ToString());
                        }
                       
                    }

                    GladBackupMgr.SetBackupTaskStatus(GladBackupTaskStatus.running);

                    // NoDevCloudBackup set to true passes false to the loader.
                    List<GladBackupTarget> targets = GladBackupMgr.LoadBackupTargetsEx( !ClusterSettings.GetBooleanValue( "NoDevCloudBackup", false, "backup_settings" ));

                    // A null or empty target list restores the Enabled status and restarts the
                    // outer loop, which goes back to waiting.
                    if (targets == null)
                    {
                        GladBackupMgr.SetBackupTaskStatus(GladBackupTaskStatus.Enabled);

                        Trace.WriteLine("[Backup]failed to load backup targets");
                        continue;
                    }

                    if (targets.Count == 0)
                    {
                        GladBackupMgr.SetBackupTaskStatus(GladBackupTaskStatus.Enabled);

                        Trace.WriteLine("[Backup]no backup targets found");
                        continue;
                    }

                    StringBuilder sb = new StringBuilder();

                    if (targets.Count != 0)
                        StartPage(sb);

                    //Start a page
                    foreach (GladBackupTarget gt in targets)
                    {
                        // Pausing between targets ends the run early; the partial report is still
                        // closed, audited and possibly emailed.
                        if (GladBackupMgr.IsTaskPaused())
                            break;

                        // One target's exception is logged so the remaining targets still run.
                        try
                        {
                            ProcessBackup(gt, null, sb);
                        }
                        catch (Exception ex)
                        {
                           Trace.WriteLine("[Backup]gTask process excep:" + ex.Message + "," + ex.StackTrace );
                        }                        
                    }
                    //End a page

                    if (targets.Count != 0)
                        EndPage(sb);

                    // When paused, the status is left as the pausing code set it.
                    if (!GladBackupMgr.IsTaskPaused())
                    GladBackupMgr.SetBackupTaskStatus(GladBackupTaskStatus.Enabled);

                    this.m_FinishTime = DateTime.Now;

                    //wait for next run
                    while (true)
                    {
                        // This loop stops a second run in the same window, because CanStart stays
                        // true for the rest of the start hour. A signal caught here is set again
                        // so the wait at the top sees it at once.
                        if (m_StartEvent.WaitOne(30 * 1000))
                        {
                            m_StartEvent.Set();
                            break;
                        }

                        if (CanStop())
                        {
                            Trace.WriteLine("[Backup]Backup stop:[" + this.m_ScheduleType + "]" + this.m_NextRunTime.ToLocalTime().ToString() + "," + this.m_StopTime.ToLocalTime().ToString() + "," + DateTime.Now.ToLocalTime().ToString());

                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures in loading, status calls or the report are logged, and the outer
                    // loop resumes waiting.
                    Trace.WriteLine("[Backup]Task process excep:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Per-report totals: StartPage resets them, ProcessBackup adds to them, EndPage writes
        /// them to the audit trace.
        /// </summary>
        long m_SuccessTarget = 0;
        long m_FailedTarget = 0;
        long m_FileCount = 0;
        long m_FileSize = 0;
        long m_TotalTaskCount = 0;
        long m_ProcessedTaskCount = 0;
        long m_FailedTaskCount = 0;
        long m_SkippedTaskCount = 0;

        /// <summary>
        /// Runs one target, counts its outcome, adds its counters to the totals and appends one
        /// report row. Scheduled runs pass a null SnapshotName.
        /// </summary>
        public void ProcessBackup(GladBackupTarget gt, string SnapshotName, StringBuilder sb)
        {
            string failReason = "";

            // Published under m_Lock so GetCurrentStatus and GetProcessorStatus on other threads
            // can see which target is running.
            lock (this.m_Lock)
            {
                m_CurrentTask = gt;
            }

            Result rt = null;

            try
            {
                // A thrown exception is logged and leaves rt null, so it counts as a failed
                // target.
                rt = gt.StartBackupProcess(m_ProcessId, SnapshotName);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Backup]ProcessBackup:" + m_ProcessId + "=" + ex.ToString());
            }

            if (rt == null)
            {
                m_FailedTarget++;

                AddProcessAudit(gt, SeedDataAuditType.BackupFailed, "failed");
            }
            else if (rt.Success == false)
            {
                m_FailedTarget++;
                AddProcessAudit(gt, SeedDataAuditType.BackupFailed, "failed:" + rt.Reason);
                failReason = rt.Reason;
            }
            else
            {
                m_SuccessTarget++;

                AddProcessAudit(gt, SeedDataAuditType.BackupCompleted, "completed");
            }

            // File, size and task counters are added whatever the outcome.
            m_FileCount += gt.FileCount;
            m_FileSize += gt.BackupSize;

            m_TotalTaskCount += gt.TotalTaskCount;
            m_ProcessedTaskCount += gt.ProcessedCount;
            m_FailedTaskCount += gt.FailedTaskCount;
            m_SkippedTaskCount += gt.SkippedTaskCount;

            GladTeam team = GladTeamsManager.GetGladTeam( gt.TargetDomainId);

            sb.Append("<tr style='border-bottom:1px solid #f8f8f8'>");

            // The Status cell comes from the target's LastRunStatus, not from rt.
            if( gt.LastRunStatus )
                sb.Append( "<td style='padding:5px;color: green'>Success</td>" );
            else
                sb.Append( "<td style='padding:5px;color: red'>Fail</td>" );

             sb.Append( "<td style='padding:5px'>" + gt.LastRunTaskType + "</td>" );

             // Name, organization and email are HTML-encoded; the other cells are written as the
             // values' ToString output.
             if( team != null)
                sb.Append("<td style='padding:5px'>" + System.Net.WebUtility.HtmlEncode(gt.TargetName) + " - " + System.Net.WebUtility.HtmlEncode(team.Orgnization) + " (" + System.Net.WebUtility.HtmlEncode(team.Email) + ")</td>");             
             else
                 sb.Append("<td style='padding:5px'>" + System.Net.WebUtility.HtmlEncode(gt.TargetName) + "</td>");


             sb.Append("<td style='padding:5px'>" + gt.StartTime + "</td>");

             sb.Append("<td style='padding:5px'>" + gt.Duration + "</td>");

             sb.Append("<td style='padding:5px'>" + gt.FileCount + "</td>");

             sb.Append("<td style='padding:5px'>" + gt.DisplayBackupSize + "</td>");

             sb.Append("<td style='padding:5px'>" + gt.TotalTaskCount + "</td>");

             sb.Append("<td style='padding:5px'>" + gt.ProcessedCount + "</td>");

             sb.Append("<td style='padding:5px'>" + gt.FailedTaskCount + "</td>");

             sb.Append("</tr>");

            lock (this.m_Lock)
            {
                // Clearing it makes the status methods report idle again.
                m_CurrentTask = null;
            }
        }

        /// <summary>
        /// Writes a trace line tagged with the audit type.
        /// </summary>
        public void AddProcessAudit(GladBackupTarget gbt, SeedDataAuditType type, string trace)
        {
            Trace.WriteLine("[Backup][" + type.ToString() + "]" + trace);
        }

        /// <summary>
        /// With End set it only traces the current window. Otherwise it reads start and end hours
        /// (defaults 19 and 6), and int.Parse throws on a non-numeric setting.
        /// </summary>
        private void SetDailyRunningTime(bool End)
        {
            int StartTime = 19;
            int EndTime = 6;

            if (End)
            {
                 Trace.WriteLine("[Backup][end]Daily Runtime:" + m_NextRunTime.ToLocalTime().ToString() + "," + m_StopTime.ToLocalTime().ToString() );
                return;
            }

            m_ScheduleType = ScheduleType.daily;

            string startTimeStr = ClusterSettings.GetSingleSetting("StartTimeList", "backup_settings");

            if (string.IsNullOrEmpty(startTimeStr) == false)
                StartTime = int.Parse(startTimeStr);

            string endTimeStr = ClusterSettings.GetSingleSetting("EndTimeList", "backup_settings");

            if (string.IsNullOrEmpty(endTimeStr) == false)
                EndTime = int.Parse(endTimeStr);

            DateTime time = DateTime.Now.ToLocalTime();

            // The window starts at minute 1 of the start hour. With start 19: at 18:00 or 19:30, t
            // is 19:01 today (19:30 < 20:00); from 20:00 on, t + 59 minutes is not later than now,
            // so t moves to tomorrow.
            DateTime t = new DateTime(time.Year, time.Month, time.Day, StartTime, 1, 0, DateTimeKind.Local);

            if (t.AddMinutes(59) <= time)
                t = t.AddDays(1);

            m_NextRunTime = t;

            // The stop time wraps past midnight when needed: 19 to 6 gives 24 - 19 + 6 = 11 hours,
            // so 06:01 the next day; 1 to 5 gives 4 hours.
            if (EndTime > StartTime)
                m_StopTime = t.AddHours(EndTime - StartTime);
            else
                m_StopTime = t.AddHours(24 - StartTime + EndTime);

            if (End)
            {
                Trace.WriteLine("[Backup][end]Daily Runtime:" + m_NextRunTime.ToLocalTime().ToString() + "," + m_StopTime.ToLocalTime().ToString() );
            }
            else
            {
                Trace.WriteLine("[Backup]Daily Runtime:" + m_NextRunTime.ToLocalTime().ToString() + "," + m_StopTime.ToLocalTime().ToString());
            }
        }

        /// <summary>
        /// Same as the daily schedule plus a WeekDay setting, 0 (Sunday) by default.
        /// </summary>
        private void SetWeeklyRunningTime(bool End)
        {
            int StartTime = 19;
            int EndTime = 6;
            int WeekDay = 0;

            if (End)
            {
                Trace.WriteLine("[Backup][End]Weekly Runtime:" + m_NextRunTime.ToLocalTime().ToString() + "," + m_StopTime.ToLocalTime().ToString());
                return;
            }

            m_ScheduleType = ScheduleType.weekly;

            string startTimeStr = ClusterSettings.GetSingleSetting("StartTimeList", "backup_settings");

            if (string.IsNullOrEmpty(startTimeStr) == false)
                StartTime = int.Parse(startTimeStr);

            string endTimeStr = ClusterSettings.GetSingleSetting("EndTimeList", "backup_settings");

            if (string.IsNullOrEmpty(endTimeStr) == false)
                EndTime = int.Parse(endTimeStr);

            string WeekDayStr = ClusterSettings.GetSingleSetting("WeekDayList", "backup_settings");

            if (string.IsNullOrEmpty(WeekDayStr) == false)
                WeekDay = int.Parse(WeekDayStr);

            DateTime time = DateTime.Now.ToLocalTime();

            int day = 0;

            // Days until the configured weekday, where 0 is Sunday. For example, if today is
            // Friday (5) and the target is Tuesday (2), the result is 7 - (5 - 2) = 4 days. On the
            // same weekday it is 0, and the check below moves a start whose hour has already passed
            // to next week.
            if (((int)time.DayOfWeek) > WeekDay)
                day = 7 - ((int)time.DayOfWeek - WeekDay);
            else
                day = WeekDay - (int)time.DayOfWeek;

            // Moves to the target weekday at minute 1 of the start hour, and a start on today's
            // weekday whose hour has passed moves a week on.
            DateTime t = new DateTime(time.Year, time.Month, time.Day, StartTime, 1, 0, DateTimeKind.Local).AddDays(day);

            if (t.AddMinutes(59) <= time)
                t = t.AddDays(7);

            m_NextRunTime = t;

            if (EndTime > StartTime)
                m_StopTime = t.AddHours(EndTime - StartTime);
            else
                m_StopTime = t.AddHours(24 - StartTime + EndTime);

            Trace.WriteLine("[Backup]Weekly Runtime:" + m_NextRunTime.ToLocalTime().ToString() + "," + m_StopTime.ToLocalTime().ToString());
        }
         
        /// <summary>
        /// MonthDayList is zero-based: "0" becomes day 1. A day past the end of the current month
        /// makes the DateTime constructor throw, and the worker's outer catch logs it.
        /// </summary>
        private void SetMonthlyRunningTime(bool End)
        {
            int StartTime = 19;
            int EndTime = 6;
            int Day = 1;

            if (End)
            {
                Trace.WriteLine("[Backup][end]Monthly Runtime:" + m_NextRunTime.ToLocalTime().ToString() + "," + m_StopTime.ToLocalTime().ToString());
                return;
            }

            this.m_ScheduleType = ScheduleType.monthly;

            string startTimeStr = ClusterSettings.GetSingleSetting("StartTimeList", "backup_settings");

            if (string.IsNullOrEmpty(startTimeStr) == false)
                StartTime = int.Parse(startTimeStr);

            string endTimeStr = ClusterSettings.GetSingleSetting("EndTimeList", "backup_settings");

            if (string.IsNullOrEmpty(endTimeStr) == false)
                EndTime = int.Parse(endTimeStr);

            string MonthDayStr = ClusterSettings.GetSingleSetting("MonthDayList", "backup_settings");

            if (string.IsNullOrEmpty(MonthDayStr) == false)
                Day = int.Parse(MonthDayStr) + 1;            

            DateTime time = DateTime.Now.ToLocalTime();

            DateTime t = new DateTime(time.Year, time.Month, Day, StartTime, 1, 0, DateTimeKind.Local);

            // AddMonths keeps the day or clamps it to the month's last day.
            if (t.AddMinutes(59) <= time)
                t = t.AddMonths(1);

            m_NextRunTime = t;

            if (EndTime > StartTime)
                m_StopTime = t.AddHours(EndTime - StartTime);
            else
                m_StopTime = t.AddHours(24 - StartTime + EndTime);

            Trace.WriteLine("[Backup]Monthly Runtime:" + m_NextRunTime.ToLocalTime().ToString() + "," + m_StopTime.ToLocalTime().ToString());
        }

        /// <summary>
        /// TimeTypeList 0 means minutes and any other value hours; the interval defaults to 10.
        /// Both End values compute the same times.
        /// </summary>
        private void SetContinousRunningTime(bool End)
        {
            int Interval = 10;
            int unit = 0;            

            m_ScheduleType = ScheduleType.contiously;

            string unitStr = ClusterSettings.GetSingleSetting("TimeTypeList", "backup_settings");

            if (string.IsNullOrEmpty(unitStr) == false)
                unit = int.Parse(unitStr);

            string intervalStr = ClusterSettings.GetSingleSetting("BackupInterval", "backup_settings");

            if (string.IsNullOrEmpty(intervalStr) == false)
                Interval = int.Parse(intervalStr);

            if (End)
            {
                if (unit == 0)
                {
                    // Counting from m_FinishTime makes a long run push the next one back: finish
                    // at 12:00 with 10 minutes gives a next run at 12:10 and a stop at 12:12.
                    m_NextRunTime = this.m_FinishTime.AddMinutes(Interval);
                    m_StopTime = m_NextRunTime.AddMinutes(2);
                }
                else
                {
                    m_NextRunTime = this.m_FinishTime.AddHours(Interval);
                    m_StopTime = m_NextRunTime.AddMinutes(2);
                }
            }
            else
            {
                if (unit == 0)
                {
                    m_NextRunTime = this.m_FinishTime.AddMinutes(Interval);
                    m_StopTime = m_NextRunTime.AddMinutes(2);
                }
                else
                {
                    m_NextRunTime = this.m_FinishTime.AddHours(Interval);
                    m_StopTime = m_NextRunTime.AddMinutes(2);
                }
            }

            Trace.WriteLine("[Backup]continoues Runtime:" + m_NextRunTime.ToLocalTime().ToString() + "," + m_StopTime.ToLocalTime().ToString());
        }

        /// <summary>
        /// "0" or empty picks daily, "1" weekly, "2" monthly, "3" continuous; any other value
        /// changes nothing, so the previous schedule and times stay.
        /// </summary>
        private void SetRunningTime(bool End)
        {
            string scheduleType = ClusterSettings.GetSingleSetting("ScheduleType", "backup_settings");

            if (String.IsNullOrEmpty(scheduleType))
                SetDailyRunningTime(End);
            else if (scheduleType == "0")
                SetDailyRunningTime(End);
            else if (scheduleType == "1")
                SetWeeklyRunningTime(End);
            else if (scheduleType == "2")
                SetMonthlyRunningTime(End);
            else if (scheduleType == "3")
                SetContinousRunningTime(End);
        }

     

        /// <summary>
        /// Returns "" when idle, null when a different target is running, and the running target's
        /// status when TaskId matches.
        /// </summary>
        public string GetCurrentStatus(string TaskId)
        {            
            lock (m_Lock)
            {
               if( m_CurrentTask == null )
                return "";

               // new Guid throws on text that is not a GUID and normalizes its format, and the
               // comparison ignores case.
               if( String.Compare( new Guid(TaskId).ToString(), m_CurrentTask.TargetId.ToString(), true ) != 0 )
                   return null;

                return m_CurrentTask.GetCurrentStatus();
            }
        }

        /// <summary>
        /// Wakes the worker: queued items are drained, and an empty queue starts a full
        /// scheduled-style run.
        /// </summary>
        public string StartTaskNow()
        {
            m_StartEvent.Set();

            return "";
        }

        /// <summary>
        /// Drains the forced queue into one report. StartPage always resets the totals, but the
        /// report is closed only if some target was found.
        /// </summary>
        private void ProcessOutboundTarget()
        {
            StringBuilder sb = new StringBuilder();

            StartPage(sb);

            bool Process = false;

            //Start a page
            while (true)
            {
                TargetProcessItem tpi = null;

                // Items are taken one at a time under the lock, so items queued during the drain
                // are handled in the same pass.
                lock (this.m_TargetIndex)
                {
                    try
                    {
                        if (m_Queue.Count != 0)
                            tpi = m_Queue.Dequeue();
                    }
                    catch (Exception)
                    {
                        tpi = null;
                    }
                }

                if (tpi == null)
                {
                    break;
                }

                // Matches ForceStartTarget's key, since concatenating a null snapshot gives the
                // same "id_" as the "" stored in TargetProcessItem.
                string key = (tpi.TargetId + "_" + tpi.SnapshotName);

                try
                {
                    // Unknown ids are skipped. An invalid GUID throws out to the worker's outer
                    // catch, leaving later items queued until the next signal.
                    GladBackupTarget gt = GladBackupMgr.GetBackupTraget(new Guid(tpi.TargetId));

                    if (gt != null)
                    {
                        Process = true;

                        ProcessBackup(gt, tpi.SnapshotName, sb);
                    }
                }
                finally
                {
                    // Removing the key in finally lets the same target and snapshot be queued
                    // again even after a failure.
                    lock (this.m_TargetIndex)
                    {
                        try
                        {
                            this.m_TargetIndex.Remove(key);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            //End a page

            if( Process )
                EndPage(sb);            
        }

        /// <summary>
        /// TandSId must hold at least two newline-separated parts, the first a GUID. The second
        /// part plus Items is stored as the target's RestoreItems setting before the target is
        /// forced with no snapshot.
        /// </summary>
        public string RestoreTarget(string TandSId, string Items)
        {
            string[] pair = TandSId.Split(new char[] { '\n' });

            ClusterSettings.AddOrUpdateUserSetting(new Guid(pair[0]), "RestoreItems", pair[1] + "\n" + Items, "task_info");

            return this.ForceStartTarget(pair[0], null);
        }

        /// <summary>
        /// Returns "" both for a duplicate and after queuing, so callers cannot tell the two apart.
        /// A duplicate does not signal the worker again.
        /// </summary>
        public string ForceStartTarget(string TargetId, string SnapshotName)
        {
            string key = TargetId + "_" + SnapshotName;

            lock (this.m_TargetIndex)
            {
                if (this.m_TargetIndex.ContainsKey(key))
                    return "";
                TargetProcessItem tpi = new TargetProcessItem(TargetId, SnapshotName);

                m_Queue.Enqueue(tpi);

                m_TargetIndex[key] = tpi;
            }

            return StartTaskNow();
        }

        /// <summary>
        /// When idle it recomputes the schedule and returns the next run time as ticks. When busy
        /// it returns id|name|statistics|status of the running target.
        /// </summary>
        public string GetProcessorStatus()
        {
            lock (m_Lock)
            {
                if (m_CurrentTask == null)
                {
                    SetRunningTime(false);                    

                    return this.m_NextRunTime.Ticks.ToString();
                }

                return m_CurrentTask.TargetId + "|" + m_CurrentTask.TargetName + "|" + m_CurrentTask.GetCurrentStatusStastic() + "|" + m_CurrentTask.GetCurrentStatus();
            }
        }
    }
    
    public class TargetProcessItem
    {
        public string TargetId = "";
        public string SnapshotName = "";
        /// <summary>
        /// A null or empty snapshot name stays "".
        /// </summary>
        public TargetProcessItem( string targtId, string snapshotName)
        {
            this.TargetId = targtId;

            if( string.IsNullOrEmpty( snapshotName ) == false )
                this.SnapshotName = snapshotName;
        }
    }

    
    /// <summary>
    /// Single worker thread: it waits for a start condition, restores the scan checkpoint, then
    /// polls for changes every minute for good.
    /// </summary>
    public class SubscriptionWorker
    {
        /// <summary>
        /// Newest change time seen so far, used as the lower bound of the next scan; it starts at
        /// construction time unless a saved checkpoint replaces it.
        /// </summary>
        private DateTime mLastCheckTime = DateTime.Now;

        private Thread mWorkerThread = null;

        public SubscriptionWorker()
        {
            ThreadStart ts = new ThreadStart(ProcessChangeNotification);
            mWorkerThread = new Thread(ts);
            mWorkerThread.Start();
        }

        /// <summary>
        /// The app config value, overridden by a non-empty cluster setting named after the
        /// lowercased host name plus Name.
        /// </summary>
        string GetSettingStr(string Name)
        {
            string hostname = System.Net.Dns.GetHostName();

            hostname = hostname.ToLower();

            string res = System.Configuration.ConfigurationManager.AppSettings[Name];
            string nodeStr = user.ClusterSettings.GetSingleSetting(hostname + "_" + Name, "CloudMonitorSetting");

            if (string.IsNullOrEmpty(nodeStr) == false)
                res = nodeStr;

            return res; 
        }

        /// <summary>
        /// Checks every 30 seconds, first after a sleep. An explicit "true" starts at once and
        /// "false" keeps waiting. Any other value starts when this is the only worker node or the
        /// master. Errors are swallowed and retried.
        /// </summary>
        private void WaitForStart()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(30000);

                    string val = GetSettingStr("SubscriptionMgr");

                    if (string.IsNullOrEmpty(val) == false && string.Compare(val, "true", true) == 0)
                        break;

                    if (string.IsNullOrEmpty(val) == false && string.Compare(val, "false", true) == 0)
                        continue;

                    if (user.LoadBalancer.GetWorkerNodeCount() == 1)
                        break;

                    if (MasterMonitor.IsMaster())
                        break;
                }
                catch (Exception)
                {
                }
            }
        }

        private void SendChanges()
        {
            SubscriptionMgr.SendChangeNotifications();
        }

        /// <summary>
        /// Fetches changes after the checkpoint, advances the checkpoint to the newest change time,
        /// and hands each change to SubscriptionMgr.
        /// </summary>
        private void ScanChanges()
        {
            Trace.WriteLine("[Sub][ScanChanges]:" + this.mLastCheckTime + ", local check time:" + mLastCheckTime.ToString("yyyy-MM-dd HH:mm:ss.FFF"));

            // Adding 1 ms leaves out the change recorded exactly at the checkpoint, which was
            // already handled.
            List<FenraTra> array = GladReadOnlyLogginDB.ScanChanges(mLastCheckTime.AddMilliseconds(1));

            if (array == null)
                return;

            Trace.WriteLine("[Sub][ScanChanges]:" + array.Count);

            foreach (FenraTra fce in array)
            {
                DateTime changeTime;

                try
                {
                    // ChangeId is read as ticks. An out-of-range value throws, and the change's
                    // TraceTime, parsed and converted to local time, is used instead.
                    changeTime = new DateTime(fce.ChangeId);                    
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[Sub][ScanChanges]:ex:" + ex.Message + ":" + fce.FileName + "," + fce.TraceTime + "," + fce.ChangeId + "," + mLastCheckTime.ToString("yyyy-MM-dd HH:mm:ss.FFF"));

                    changeTime = DateTime.Parse(fce.TraceTime).ToLocalTime();
                }

                // Keeps the maximum, so changes returned out of order cannot move the checkpoint
                // back.
                if (changeTime > mLastCheckTime)
                    mLastCheckTime = changeTime;

                Trace.WriteLine("[Sub][ScanChanges]:" + fce.FileName + "," + fce.TraceTime + "," + changeTime.ToString("yyyy-MM-dd HH:mm:ss.FFF") + "," + mLastCheckTime.ToString("yyyy-MM-dd HH:mm:ss.FFF"));

                SubscriptionMgr.ProcessChange(fce, changeTime);
            }

            // The checkpoint is saved as UTC with a Z suffix, and only when the scan returned
            // changes.
            if (array.Count != 0)
                ClusterSettings.AddOrUpdateSetting("LastSubScanChange", mLastCheckTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.FFFZ"), "cloud_mon");
        }

        /// <summary>
        /// Each minute: scan, refresh team configuration, send notifications. Any exception is
        /// swallowed so the loop keeps running.
        /// </summary>
        private void ProcessChanges()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(60 * 1000);

                    ScanChanges();

                    GladCloudDomain.OnTeamConfigureChanged( Common.ClusterSettingBrandingId );

                    SendChanges();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The saved checkpoint is read only after WaitForStart, so it reflects what any node saved
        /// before this node took over.
        /// </summary>
        private void ProcessChangeNotification()
        {
            WaitForStart();

            string lcstime = ClusterSettings.GetSingleSetting("LastSubScanChange", "cloud_mon");

            if (string.IsNullOrEmpty(lcstime) == false)
            {
                try
                {
                    DateTime t = DateTime.Parse(lcstime);

                    // A saved time without a zone marker is treated as UTC before conversion to
                    // local time; a parse failure keeps the construction-time default.
                    if (t.Kind == DateTimeKind.Unspecified)
                        t = DateTime.SpecifyKind(t, DateTimeKind.Utc);

                    mLastCheckTime = t.ToLocalTime();
                } catch(Exception)
                {
                }
            }

            SubscriptionMgr.StartForChangeHandling();

            ProcessChanges();
        }
    }

}
