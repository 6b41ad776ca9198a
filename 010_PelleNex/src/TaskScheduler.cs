/*
 * Keeps a static registry of running ScheduledTask objects built from the persisted ScheduledTasks
 * store. It marks the task described as "System Sync Task" as the one that receives sync
 * sub-tasks. Initialize registers a /tasks/status page on LocalWebServer and initializes the
 * store, StartTaskProcess loads and starts the tasks, and StopTaskProcess stops them and clears
 * the registry. State queries for the UI prefer live counts from ClientOSEnv and fall back to
 * SubTaskMgr table counts. Several tasks are combined by adding their numbers into shared ref
 * parameters. TaskInfo and WOSTaskScoreBoardTask are view objects whose display properties are
 * computed on each read.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Text;

//
// This is the UI about a scheduled task
//
namespace PelleNex
{
    /// <summary>
    /// A snapshot of the sync task's counters, filled by GetSyncTaskInfo; it does not change when
    /// the task later changes.
    /// </summary>
    public class TaskInfo
    {
        public SyncTaskStatus TaskState { get; set; }

        public DateTime LastRunTime { get; set; }

        public DateTime NextRunTime { get; set; }

        public Int64 TotalTaskCount { get; set; }

        public Int64 FailedCount { get; set; }

        public Int64 ProcessedCount { get; set; }

        /// <summary>
        /// Integer division truncates: 7 processed of 9 gives 700 / 9 = 77. A zero total gives 0
        /// instead of dividing by zero.
        /// </summary>
        public Int64 ProcessedPercent
        {
            get
            {
                if (TotalTaskCount == 0)
                    return 0;
                return ProcessedCount * 100 / TotalTaskCount;
            }
        }

        /// <summary>
        /// Only PAUSED, FAILED and RUNNING have their own entity string; every other state, WATIING
        /// included, shares the last one.
        /// </summary>
        public string TaskStatusIcon
        {
            get
            {
                if (TaskState == SyncTaskStatus.PAUSED)
                    return "&#x155;";
                else if (TaskState == SyncTaskStatus.FAILED)
                    return "&#x154;";
                else if (TaskState == SyncTaskStatus.RUNNING)
                    return "&#x153;";
                else
                    return "&#x156;";
            }
        }

        /// <summary>
        /// Only the FAILED text and the fallback text include the relative last and next run times;
        /// paused and running tasks show no times.
        /// </summary>
        public string TaskStatusDesc
        {
            get
            {
                if (TaskState == SyncTaskStatus.PAUSED)
                    return "Paused";
                else if (TaskState == SyncTaskStatus.FAILED)
                    return "Failed, Last Run Time: " + CommonUtilsShared.GetRelativeTimeString(LastRunTime) + ", Next Run Time: " + CommonUtilsShared.GetRelativeFutureTimeString(NextRunTime);
                else if (TaskState == SyncTaskStatus.RUNNING)
                    return "Running";
                else
                    return "Last Run Time: " + CommonUtilsShared.GetRelativeTimeString(LastRunTime) + ", Next Run Time: " + CommonUtilsShared.GetRelativeFutureTimeString(NextRunTime);
            }
        }

        public string TaskProcessedDesc
        {
            get
            {
                // The text is empty only while the task is waiting with nothing queued; a waiting
                // task with a non-zero total still shows its counts.
                if ((TaskState == SyncTaskStatus.WATIING) && (TotalTaskCount == 0))
                    return "";
                return "Total: " + TotalTaskCount.ToString() + "  Processed: " + ProcessedCount.ToString() + "    Failed: " + FailedCount.ToString();
            }
        }
    }
    
    /// <summary>
    /// One row of the task scoreboard. The caller sets the raw name, target and progress, and the
    /// Display and Icon getters map them through SubTask, CloudPath and ClientOSEnv helpers on
    /// every read.
    /// </summary>
    public class WOSTaskScoreBoardTask
    {
        public string TaskName { get; set; }

        public string TaskTarget { get; set; }

        public string TaskStatus { get; set; }

        public Int64 TotalProgress { get; set; }

        public Int64 Progress { get; set; }

        public int TaskNameCtrlWidth { get; set; }
        public string TaskNameIcon
        {
            get
            {
                return SubTask.GetTaskIcon(TaskName);
            }
        }

        public string DisplayTaskName
        {
            get
            {
                return SubTask.GetTaskDisplayName(TaskName);
            }
        }

        public string DisplayTaskTarget
        {
            get
            {
                return CloudPath.GetRelName(TaskTarget);
            }
        }

        public string IconColor
        {
            get
            {
                return "#404040";
            }
        }

        /// <summary>
        /// The color comes from ClientOSEnv on every read, unlike IconColor, which is fixed.
        /// </summary>
        public string ProgressColor
        {
            get
            {
                return ClientOSEnv.GetColor(128);
            }
        }
    }

    /// <summary>
    /// All state is static, so every caller in the process shares the same registry, sync task and
    /// subscriber list.
    /// </summary>
    public class TaskScheduler
    {
        /// <summary>
        /// Both IDs are cached after a successful lookup by description. A null result is not
        /// cached, so the next read tries again.
        /// </summary>
        static string mSystemSyncTaskId = null;
        static string mSystemSyncDownTaskId = null;
        /// <summary>
        /// Keyed by TaskId. HandleTaskStatus locks this dictionary while it reads it, and
        /// StopTaskProcess swaps in a new instance rather than clearing it.
        /// </summary>
        static Dictionary<string, ScheduledTask> mScheduledTasks = new Dictionary<string, ScheduledTask>();
        /// <summary>
        /// Set only by StartTaskProcess and cleared by StopTaskProcess. While it is null, the
        /// sync-task API below returns false, null or an empty dictionary.
        /// </summary>
        static ScheduledTask mSyncTask = null;

        /// <summary>
        /// Every add, remove and notification loop locks this list.
        /// </summary>
        static List<ITaskHandlerNotificationSubscriber> mTaskHandlerSubscribers = new List<ITaskHandlerNotificationSubscriber>();

        /// <summary>
        /// Each read while the ID is still unresolved calls GetTaskByDesc, which queries the store
        /// and writes a trace line.
        /// </summary>
        public static string SystemSyncTaskId
        {
            get
            {
                if (string.IsNullOrEmpty(mSystemSyncTaskId))
                    mSystemSyncTaskId = GetTaskByDesc("System Sync Task");
                return mSystemSyncTaskId;
            }
        }

        public static string SystemSyncDownTaskId
        {
            get
            {
                if (string.IsNullOrEmpty(mSystemSyncDownTaskId))
                    mSystemSyncDownTaskId = GetTaskByDesc("System Sync Down Task");
                return mSystemSyncDownTaskId;
            }
        }

        /// <summary>
        /// The status page is registered before the store is initialized, and the store's result
        /// becomes the return value.
        /// </summary>
        public static bool Initialize()
        {
            LocalWebServer.AddRequestHandler("/tasks/status", new HttpRequestHandler(HandleTaskStatus));
            return ScheduledTasks.Initialize();
        }

        /// <summary>
        /// The same as Initialize(), but passes InitSchema through to the store.
        /// </summary>
        public static bool Initialize(bool InitSchema)
        {
            LocalWebServer.AddRequestHandler("/tasks/status", new HttpRequestHandler(HandleTaskStatus));
            return ScheduledTasks.Initialize(InitSchema);
        }

        /// <summary>
        /// Undoes Initialize in the same order: the page is removed first, then the store is shut
        /// down.
        /// </summary>
        public static void UnInitialize()
        {
            LocalWebServer.RemoveRequestHandler("/tasks/status");
            ScheduledTasks.UnInitialize();
        }

        /// <summary>
        /// Writes one plain-text block per registered task while holding the registry lock. An
        /// empty registry gets a single line and returns from inside the lock. Any exception is
        /// traced and also sent as the response body, so the request still gets an answer.
        /// </summary>
        private static void HandleTaskStatus(HttpListenerContext context)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                lock (mScheduledTasks)
                {
                    if (mScheduledTasks.Values.Count == 0)
                    {
                        LocalWebServer.OutputToResponse(context, "text/log", "No scheduled task");
                        return;
                    }

                    foreach (ScheduledTask task in mScheduledTasks.Values)
                    {
                        sb.AppendLine("-------------------------" + task.TaskDesc + "---------------------------------------");
                        sb.AppendLine("Status: " + task.TaskState.ToString());
                        sb.AppendLine("LastRunTime: " + CommonUtilsShared.GetRelativeTimeString(task.LastRunTime));
                        sb.AppendLine("NextRunTime: " + CommonUtilsShared.GetRelativeFutureTimeString(task.NextRunTime));
                        sb.AppendLine("Total Task Count: " + task.TotalTaskCount.ToString());
                        sb.AppendLine("Processed Task Count: " + task.ProcessedCount.ToString());
                        sb.AppendLine("Failed Task Count: " + task.FailedCount.ToString());
                        sb.AppendLine("Skipped Task Count: " + task.SkipCount.ToString());
                    }
                }
                LocalWebServer.OutputToResponse(context, "text/log", sb.ToString());
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[HandleTaskStatus][ex]" + ex.ToString());
                LocalWebServer.OutputToResponse(context, "text/log", ex.ToString());
            }

        }


        /// <summary>
        /// Must follow Initialize, because it reads the task list from the store. Tasks in
        /// FAILED_NO_RETRY, DELETED or PAUSING state are neither registered nor started. The one
        /// whose description matches "System Sync Task", ignoring case, becomes mSyncTask.
        /// </summary>
        public static bool StartTaskProcess()
        {
            ClientOSEnv.DeviceTaskScheduler = new DevScheduler(); // self
            List<WOSCheduledTask> tasks = ScheduledTasks.GetScheduleTasks();

            if ((tasks != null) && (tasks.Count > 0))
            {
                GTrace.TraceI("[TS]Load Task Count:" + tasks.Count.ToString());
                foreach (WOSCheduledTask task in tasks)
                {
                    GTrace.TraceI("[TS]Load Task:" + task.TaskDesc + "," + task.TaskId);
                    if ((task.TaskState != (int)SyncTaskStatus.FAILED_NO_RETRY) && (task.TaskState != (int)SyncTaskStatus.DELETED) && (task.TaskState != (int)SyncTaskStatus.PAUSING))
                    {
                        ScheduledTask t = new ScheduledTask(task);
                        if (string.Compare(t.TaskDesc, "System Sync Task", true) == 0)
                            mSyncTask = t;
                        try
                        {
                            // A duplicate TaskId makes Add throw. The exception is swallowed, so
                            // the first task stays in the registry while the duplicate is still
                            // started below.
                            mScheduledTasks.Add(t.TaskId, t);
                        }
                        catch (Exception) { }
                        t.StartProcess();
                    }
                }
            }
            else
            {
                GTrace.TraceE("[TS]Failed to load scheduled tasks");
            }

            // Also reached when the load failed. A new sync task is created with a fresh GUID and
            // a UTC start time in the "u" format, and it is persisted before it is registered. If
            // persisting fails, the method returns false and nothing is registered or started.
            if (mSyncTask == null)
            {
                WOSCheduledTask TaskInfo = new WOSCheduledTask();
                TaskInfo.TaskId = Guid.NewGuid().ToString();
                TaskInfo.TaskName = "System Sync Task";
                TaskInfo.TaskDesc = "System Sync Task";
                TaskInfo.TaskState = (int)SyncTaskStatus.Pending;
                TaskInfo.SubState = (int)SubTaskStatus.WOS_SCH_SUBSTATE_PROCESS_SUBTASKS;
                TaskInfo.StartTime = DateTime.Now.ToUniversalTime().ToString("u");
                TaskInfo.TaskCmdLine = "SystemSYNC";
                GTrace.TraceW("[TS]Addsync sync task:" + TaskInfo.TaskId);

                if (!ScheduledTasks.AddScheduledTask(TaskInfo))
                {
                    GTrace.TraceE("[TS]failed to create sync task");
                    return false;
                }

                ScheduledTask t = new ScheduledTask(TaskInfo);
                mSyncTask = t;
                try
                {
                    mScheduledTasks.Add(t.TaskId, t);
                }
                catch (Exception) { }
                t.StartProcess();
            }
            return true;
        }

        /// <summary>
        /// Stops the tasks in registry order. An exception from any StopProcess is swallowed, which
        /// leaves the remaining tasks running and the registry and mSyncTask unchanged.
        /// </summary>
        public static void StopTaskProcess()
        {
            try
            {
                foreach (ScheduledTask t in mScheduledTasks.Values)
                {
                    t.StopProcess();
                }
                mScheduledTasks = new Dictionary<string, ScheduledTask>();
                mSyncTask = null;
            }
            catch (Exception) { }

            return;
        }

        //
        // Task Handling Notification Subscription API
        //
        public static void SubscribeToTaskHandling(ITaskHandlerNotificationSubscriber ith)
        {
            lock (mTaskHandlerSubscribers)
            {
                mTaskHandlerSubscribers.Add(ith);
            }
            
        }

        public static void UnSubscribeToTaskHandling(ITaskHandlerNotificationSubscriber ith)
        {
            lock (mTaskHandlerSubscribers)
            {
                mTaskHandlerSubscribers.Remove(ith);
            }
        }

        /// <summary>
        /// The subscribers are called while the list lock is held. An exception from one subscriber
        /// is ignored so that the others are still notified.
        /// </summary>
        public static void OnSubTaskCompleted(string TaskId, SubTask st)
        {
            lock (mTaskHandlerSubscribers)
            {
                foreach (ITaskHandlerNotificationSubscriber ith in mTaskHandlerSubscribers)
                {
                    try
                    {
                        ith.OnSubTaskCompleted(TaskId, st);
                    }
                    catch (Exception) { }
                }
            }
            return;
        }

        /// <summary>
        /// Dispatches in the same way as OnSubTaskCompleted, with the same locking and the same
        /// per-subscriber exception handling.
        /// </summary>
        public static void OnSubTaskFailed(string TaskId, SubTask st)
        {
            lock (mTaskHandlerSubscribers)
            {
                foreach (ITaskHandlerNotificationSubscriber ith in mTaskHandlerSubscribers)
                {
                    try
                    {
                        ith.OnSubTaskFailed(TaskId, st);
                    }
                    catch (Exception) { }
                }
            }

        }

        //
        // UI API
        //
        public static string GetTaskByDesc(string Desc)
        {
            WOSCheduledTask task = ScheduledTasks.GetTaskByDesc(Desc);
            if (task == null)
            {
                Trace.WriteLine("[cshell][GetTaskByDesc]failed:" + Desc);
                return null;
            }
            Trace.WriteLine("[cshell][GetTaskByDesc]" + Desc + ", " + task.TaskId);
            return task.TaskId;
        }

        /// <summary>
        /// A null or empty list from the store is returned as is. Otherwise DELETED tasks are
        /// dropped and the counters on each remaining entry are overwritten in place. Live counts
        /// from ClientOSEnv are preferred, with Pending = Total - vTotal, so Total 50 and vTotal 35
        /// give Pending 15. The SubTaskMgr table counts are used when no live info is returned.
        /// </summary>
        public static List<WOSCheduledTask> GetScheduleTasks()
        {
            List<WOSCheduledTask> AllTask = ScheduledTasks.GetScheduleTasks();
            if ((AllTask == null) || (AllTask.Count == 0))
                return AllTask;

            List<WOSCheduledTask> RetTasks = new List<WOSCheduledTask>();

            foreach (WOSCheduledTask tk in AllTask)
            {
                int Total = 0;
                int Running = 0;
                int vTotal = 0;
                int Pending = 0;
                int Failed = 0;
                int WaitVerify = 0;

                if (tk.TaskState != (int)SyncTaskStatus.DELETED)
                {
                    RetTasks.Add(tk);
                    if (ClientOSEnv.GetRunningTaskInfo(tk.TaskId, ref Total, ref Running, ref Failed, ref vTotal, ref WaitVerify))
                    {
                        tk.Total = Total;
                        tk.Pending = Total - vTotal;
                        tk.Failed = Failed;
                        tk.Running = Running;
                    }
                    else
                    {
                        SubTaskMgr.GetTaskInfo(tk.TaskId, ref Total, ref Running, ref Failed, ref Pending);
                        tk.Total = Total;
                        tk.Pending = Pending;
                        tk.Failed = Failed;
                        tk.Running = Running;
                    }
                }
            }
            return RetTasks;
        }

        /// <summary>
        /// A null or empty TaskId means the system sync task. An unknown task gives false. A
        /// DELETED task zeroes Total, Running and Failed and returns true, leaving Pending and
        /// WaitVerify as passed in. Exceptions are traced and give false.
        /// </summary>
        public static bool GetTaskStateEx(string TaskId, ref int TaskState, ref int SubTaskState, ref int Total, ref int Pending, ref int Running, ref int Failed, ref int WaitVerify)
        {
            int vTotal = 0;
            try
            {
                if (string.IsNullOrEmpty(TaskId))
                    TaskId = SystemSyncTaskId;
                WOSCheduledTask task = ScheduledTasks.GetTaskByTaskId(TaskId);
                if (task == null)
                    return false;
                TaskState = task.TaskState;
                if (task.TaskState == (int)SyncTaskStatus.DELETED) // deleted
                {
                    Total = 0;
                    Running = 0;
                    Failed = 0;
                    vTotal = 0;
                    return true;
                }
                if (ClientOSEnv.GetRunningTaskInfo(TaskId, ref Total, ref Running, ref Failed, ref vTotal, ref WaitVerify))
                {
                    Pending = Total - vTotal;
                    return true;
                }
                // The table path has no verify count, so WaitVerify is reported as 0.
                WaitVerify = 0;
                return SubTaskMgr.GetTaskInfo(TaskId, ref Total, ref Running, ref Failed, ref Pending);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][GetTaskStateEx]except:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Adds this task's numbers into the O* ref parameters instead of assigning them, so the
        /// caller can sum several tasks. The caller must zero them first. Returns false, and adds
        /// nothing, when GetTaskStateEx fails.
        /// </summary>
        public static bool GetSingleTaskStateEx(string TaskId, ref int OTaskState, ref int OTotal, ref int OProgress, ref int OECount, ref int OFailed, ref int OPending)
        {
            int vTotal = 0;
            int vProgress = 0;
            int vFailed = 0;
            int vWaitVerify = 0;
            int vRunning = 0;
            int vTaskState = 0;
            int vSubTaskState = 0;
            int vPending = 0;

            Int64 vTaskSize = 0;
            Int64 vTransSize = 0;
            int vExtra = 0;
            int vTaskBufferSize = 40960;

            int v_extra_total = 0;
            int v_extra_progress = 0;
            int v_extra_verify = 0;

            int v_extra_running = 0;
            int v_extra_failed = 0;

            if (!GetTaskStateEx(TaskId, ref vTaskState, ref vSubTaskState, ref vTotal, ref vPending, ref vRunning, ref vFailed, ref vWaitVerify))
                return false;

            // For a running task with extended info, a reported -1 counts as 0. Failures are
            // capped at the progress and then subtracted from it. Progress 40 with 5 failed gives
            // 35, and 50 failed with progress 40 gives Failed 40 and Progress 0. ECount stays 0 on
            // this path.
            if ((vTaskState == (int)SyncTaskStatus.RUNNING) && ClientOSEnv.GetSTaskInfoEx1(TaskId, ref v_extra_total, ref v_extra_running, ref v_extra_failed, ref v_extra_progress, ref v_extra_verify, ref vTaskSize, ref vTransSize, ref vTaskBufferSize))
            {
                vProgress = v_extra_progress;
                vTotal = v_extra_total;
                vFailed = v_extra_failed;
                if (vProgress == -1)
                    vProgress = 0;
                if (vTotal == -1)
                    vTotal = 0;
                if (vFailed == -1)
                    vFailed = 0;
                if (vFailed > vProgress)
                    vFailed = vProgress;
                vProgress -= vFailed;
            }
            else
            {
                if (vTotal == -1)
                    vTotal = 0;
                if (vPending == -1)
                    vPending = 0;
                if (vFailed == -1)
                    vFailed = 0;
                if (vWaitVerify == -1)
                    vWaitVerify = 0;

                // Progress is the total minus pending minus waiting-for-verify, clamped at 0: 100
                // - 60 - 10 gives 30. The running count is reported as ECount.
                vProgress = vTotal - vPending - vWaitVerify;
                if (vProgress < 0)
                    vProgress = 0;
                if (vRunning < 0)
                    vRunning = 0;
                vExtra = vRunning;
            }

            // RUNNING from any task wins. PAUSED and FAILED only replace a state that is not
            // RUNNING, so a later FAILED replaces an earlier PAUSED. For example, sync PAUSED with
            // down FAILED gives FAILED, and sync RUNNING with down PAUSED gives RUNNING.
            if ((vTaskState == (int)SyncTaskStatus.PAUSED) && (OTaskState != (int)SyncTaskStatus.RUNNING))
                OTaskState = (int)SyncTaskStatus.PAUSED;

            if ((vTaskState == (int)SyncTaskStatus.FAILED) && (OTaskState != (int)SyncTaskStatus.RUNNING))
                OTaskState = (int)SyncTaskStatus.FAILED;

            if (vTaskState == (int)SyncTaskStatus.RUNNING)
                OTaskState = (int)SyncTaskStatus.RUNNING;
            OTotal += vTotal;
            OProgress += vProgress;
            OECount += vExtra;
            OFailed += vFailed;
            // vPending is added on both paths, including the running one that did not use it.
            OPending += vPending;
            return true;
        }

        //
        // Get Combined Task State
        // based on current sync task state, for scoreboard
        //
        public static bool GetCombinedTaskStateEx(ref int TaskState, ref int Total, ref int Progress, ref int ECount, ref int Failed, ref int Pending)
        {
            TaskState = 0;
            Total = 0;
            Progress = 0;
            ECount = 0;
            Failed = 0;
            Pending = 0;

            GetSingleTaskStateEx(SystemSyncTaskId, ref TaskState, ref Total, ref Progress, ref ECount, ref Failed, ref Pending);
            GetSingleTaskStateEx(SystemSyncDownTaskId, ref TaskState, ref Total, ref Progress, ref ECount, ref Failed, ref Pending);

            return true;
        }

        public static void PauseSyncTask()
        {
            GTrace.TraceI("[TaskScheduler][PauseSyncTask]SystemSyncTaskId:" + (string.IsNullOrEmpty(SystemSyncTaskId) ? "" : SystemSyncTaskId));
            GTrace.TraceI("[TaskScheduler][PauseSyncTask]SystemSyncDownTaskId:" + (string.IsNullOrEmpty(SystemSyncDownTaskId) ? "" : SystemSyncDownTaskId));
            if (!string.IsNullOrEmpty(SystemSyncTaskId))
                PauseScheduledTask(SystemSyncTaskId);

            if (!string.IsNullOrEmpty(SystemSyncDownTaskId))
                PauseScheduledTask(SystemSyncDownTaskId);
        }

        public static void ResumeSyncTask()
        {
            GTrace.TraceI("[TaskScheduler][ResumeSyncTask]SystemSyncTaskId:" + (string.IsNullOrEmpty(SystemSyncTaskId) ? "" : SystemSyncTaskId));
            GTrace.TraceI("[TaskScheduler][ResumeSyncTask]SystemSyncDownTaskId:" + (string.IsNullOrEmpty(SystemSyncDownTaskId) ? "" : SystemSyncDownTaskId));
            if (!string.IsNullOrEmpty(SystemSyncTaskId))
                ResumeScheduledTask(SystemSyncTaskId);
            if (!string.IsNullOrEmpty(SystemSyncDownTaskId))
                ResumeScheduledTask(SystemSyncDownTaskId);
        }

        /// <summary>
        /// Writes PAUSED to the store and then notifies ClientOSEnv. The bool from SetTaskState is
        /// not checked, so only an exception turns into a failed WOSRESULT.
        /// </summary>
        public static WOSRESULT PauseScheduledTask(string TaskId)
        {
            try
            {
                ScheduledTasks.SetTaskState(TaskId, SyncTaskStatus.PAUSED);
                ClientOSEnv.OnScheduleTaskChanged();
                return new WOSRESULT(WOSRESULT.WOS_SUCCESS);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[TaskScheduler][PauseScheduledTask]:Exception:" + ex.ToString());
                return new WOSRESULT(ex);
            }
        }

        /// <summary>
        /// Both the task and its sub-task rows are reset to WATIING before the change notification.
        /// </summary>
        public static WOSRESULT ResumeScheduledTask(string TaskId)
        {
            try
            {
                ScheduledTasks.SetTaskState(TaskId, SyncTaskStatus.WATIING);
                SubTaskMgr.SetTaskState(TaskId, SyncTaskStatus.WATIING); // reset
                ClientOSEnv.OnScheduleTaskChanged();
                return new WOSRESULT(WOSRESULT.WOS_SUCCESS);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[TaskScheduler][ResumeScheduledTask]:Exception:" + ex.ToString());
                return new WOSRESULT(ex);
            }
        }

        /// <summary>
        /// Sub-task states are reset before the store is asked to run the task. No ClientOSEnv
        /// change notification is sent on this path.
        /// </summary>
        public static WOSRESULT StartNowScheduledTask(string TaskId)
        {
            try
            {
                SubTaskMgr.SetTaskStateEx(TaskId, SyncTaskStatus.WATIING);
                ScheduledTasks.StartTaskNow(TaskId);
                return new WOSRESULT(WOSRESULT.WOS_SUCCESS);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[TaskScheduler][StartNowScheduledTask]:Exception:" + ex.ToString());
                return new WOSRESULT(ex);
            }
        }

        /// <summary>
        /// Pauses first and ignores that result. Sub-task rows are closed only when the store
        /// reports the delete. Success is returned even when DeleteTask returns false; only an
        /// exception produces a failed result.
        /// </summary>
        public static WOSRESULT DeleteScheduledTask(string TaskId)
        {
            try
            {
                PauseScheduledTask(TaskId);
                if (ScheduledTasks.DeleteTask(TaskId))
                {
                    SubTaskMgr.Close(TaskId);
                }
                return new WOSRESULT(WOSRESULT.WOS_SUCCESS);
            }
            catch (Exception ex)
            {
                return new WOSRESULT(ex);
            }
        }

        //
        // System Sync Task API
        //
        public static bool AddSyncTask(string TaskName, bool checkdup, string Para1, string Para2 = "", string Para3 = "", Int64 Size = 0)
        {

            if (mSyncTask == null)
            {
                GTrace.TraceI("[Task][AddSyncTasks]mSyncTask does not exist");
                return false;
            }
            GTrace.TraceI("[Task][addSync]" + TaskName + ", " + Para1 + ", " + Para2 + ", " + Size.ToString() + ", " + checkdup.ToString());
            return mSyncTask.AddSubTask(TaskName, checkdup, Para1, Para2, Para3, Size);
        }

        /// <summary>
        /// A missing sync task is checked before an empty list; both return false, with different
        /// trace levels.
        /// </summary>
        public static bool AddSyncTasks(List<SubTask> tasks)
        {
            if (mSyncTask == null)
            {
                GTrace.TraceE("[Task][AddSyncTasks]" + (tasks == null ? 0 : tasks.Count).ToString() + ", sync task not exists");
                return false;
            }
            if ((tasks == null) || (tasks.Count == 0))
            {
                GTrace.TraceW("[Task][AddSyncTasks]empty tasks list");
                return false;
            }
            return mSyncTask.AddSyncTasks(tasks);
        }

        public static TaskInfo GetSyncTaskInfo()
        {
            if (mSyncTask == null)
            {
                GTrace.TraceI("[Task][GetSyncTaskInfo]Sync task does not exist");
                return null;
            }

            return new TaskInfo
            {
                TaskState = mSyncTask.TaskState,
                LastRunTime = mSyncTask.LastRunTime,
                NextRunTime = mSyncTask.NextRunTime,
                TotalTaskCount = mSyncTask.TotalTaskCount,
                FailedCount = mSyncTask.FailedCount,
                ProcessedCount = mSyncTask.ProcessedCount,
            };
        }

        /// <summary>
        /// Acts on the in-memory sync task object, whereas PauseScheduledTask writes a state to the
        /// store by ID.
        /// </summary>
        public static bool PauseSync()
        {
            if (mSyncTask == null)
            {
                GTrace.TraceI("[Task][PauseSync]Sync task does not exist");
                return false;
            }
            return mSyncTask.Pause();
        }

        public static bool ResumeSync()
        {
            if (mSyncTask == null)
            {
                GTrace.TraceI("[Task][ResumeSync]Sync task does not exist");
                return false;
            }
            return mSyncTask.Resume();
        }

        /// <summary>
        /// Returns the sync task's mRunningTasks field itself, so callers see later changes to it.
        /// Without a sync task, each call gets a new empty dictionary.
        /// </summary>
        public static ConcurrentDictionary<string, SubTask> GetRunningTasks()
        {
            if (mSyncTask == null)
            {
                GTrace.TraceI("[Task][GetRunningTasks]Sync task does not exist");
                return new ConcurrentDictionary<string, SubTask>();
            }
            return mSyncTask.mRunningTasks;
        }
    }
}
