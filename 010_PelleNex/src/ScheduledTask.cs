/*
 * Runs one sync job's queue of subtasks, stored in a SubtaskTable keyed by the task id, on a
 * dedicated worker thread. StartProcess registers the command handlers and starts the worker
 * unless the task is paused. The worker wakes when its 10-second wait times out or when AddSubTask
 * or AddSyncTasks signal it. It then pages through stored subtask indexes in adaptive windows and
 * dispatches each subtask by its command name: PUT and DOWNLOAD are handed to a shared
 * AsyncScheduleTaskHandler, and other commands run inline once async work drains. Each handler
 * writes its outcome into the SubTask; finished subtasks are buffered and written back to the
 * table in groups of ten, and the public counters are resynced from the table around every round.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using user;
using FileChangeAction = SMBLibrary.FileAction;


namespace PelleNex
{
    /// <summary>
    /// Signature shared by every command handler; a handler reports its outcome by setting
    /// TaskState and Reason on the SubTask it receives rather than by returning a value.
    /// </summary>
    delegate void ScheduledSubTaskHandler(SubTask st);

    /// <summary>
    /// One instance owns one task's subtask table, worker thread and counters, and passes itself as
    /// this to the AsyncScheduleTaskHandler it creates, matching the interface it implements.
    /// </summary>
    public class ScheduledTask : AsyncScheduleTaskHandlerInterface
    {
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        public string TaskDesc { get; set; }
        public SyncTaskStatus TaskState { get; set; }
        public SubTaskStatus SubTaskState { get; set; }
        public DateTime LastRunTime { get; set; }
        public DateTime NextRunTime { get; set; }
        /// <summary>
        /// Derived only from TaskState: Pause sets that state and Resume replaces it, and the
        /// window loop in InternalProcessSubTasks polls this to stop between windows.
        /// </summary>
        public bool Paused
        {
            get { 
                return TaskState == SyncTaskStatus.Paused; 
            }
        }

        /// <summary>
        /// Overwritten wholesale by SyncWithDB from table figures; PendingTaskCount treats -1 in
        /// either this or the processed counter as no figure and reports 0.
        /// </summary>
        private long mTotalTaskCount;
        public long TotalTaskCount
        {
            get
            {
                return mTotalTaskCount;
            }
            set
            {
                mTotalTaskCount = value;
            }
        }
        private long mFailedCount;
        public long FailedCount
        {
            get
            {
                return mFailedCount;
            }
            set
            {
                mFailedCount = value;
            }
        }

        /// <summary>
        /// Incremented by AddFinishedTask for every handled subtask, then replaced by the table's
        /// figure on the next SyncWithDB, so between syncs it can run ahead of the stored value.
        /// </summary>
        protected long mProcessedCount;
        public long ProcessedCount
        {
            get { return mProcessedCount; }
            set
            {
                mProcessedCount = value;
            }
        }

        /// <summary>
        /// Total minus processed, e.g. 50 and 20 give 30; if either counter is -1 the result is 0
        /// instead of a difference.
        /// </summary>
        public long PendingTaskCount
        {
            get
            {
                if (mTotalTaskCount == -1 || mProcessedCount == -1)
                {
                    return 0;
                }
                else
                {
                    return mTotalTaskCount - mProcessedCount;
                }
            }
        }
        private long mSkipCount;
        public long SkipCount
        {
            get
            {
                return mSkipCount;
            }
            set
            {
                mSkipCount = value;
            }
        }
        /// <summary>
        /// Persistent store of this task's subtasks, created per TaskId in the WOSCheduledTask
        /// constructor and not assigned by the default constructor; AddSubTask and AddSyncTasks
        /// also lock on this object to serialize index assignment.
        /// </summary>
        private SubtaskTable mSubtaskTable;
        /// <summary>
        /// Last index handed to a new subtask; seeded from the table's maximum in StartProcess and
        /// pre-incremented on each add, so new subtasks sort after every stored one.
        /// </summary>
        private long mNextTaskIndex;
        /// <summary>
        /// Auto-reset, so one Set releases one WaitOne in the worker and then clears itself;
        /// NotifyScheduleEvent sets it only while the worker is waiting, and StopProcess sets it to
        /// end the wait early.
        /// </summary>
        private EventWaitHandle mScheduleEvent = new EventWaitHandle(false, EventResetMode.AutoReset, null);

        private Thread mThread;
        /// <summary>
        /// Command name to handler, compared case-insensitively, so "put" and "PUT" reach the same
        /// handler.
        /// </summary>
        private Dictionary<string, ScheduledSubTaskHandler> mCmdMap = new Dictionary<string, ScheduledSubTaskHandler>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Commands mapped to true are handed to the async handler; a false entry, or a command
        /// missing here, runs inline on the worker thread.
        /// </summary>
        private Dictionary<string, bool> mAsyncCmdMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Created lazily by the first async-routed command with a second argument of 5 and kept
        /// afterwards; null until then, which the drain steps check before calling WaitAllDone.
        /// </summary>
        private AsyncScheduleTaskHandler mAsyncHandler;
        /// <summary>
        /// Uploads in flight keyed by cloud path (Para1); HandlePUT adds an entry before uploading
        /// and removes it afterwards, and TryAdd just returns false if that path is already
        /// present.
        /// </summary>
        public ConcurrentDictionary<string, SubTask> mRunningTasks = new ConcurrentDictionary<string, SubTask>();
        protected List<SubTask> mSubTasks = new List<SubTask>();
        /// <summary>
        /// Finished subtasks not yet written back to the table; guarded by mSubtaskLock and swapped
        /// for a fresh list whenever it is flushed, so the table write can happen outside the lock.
        /// </summary>
        protected List<SubTask> mFinishSubTasks = new List<SubTask>();
        protected Object mSubtaskLock = new Object();
        /// <summary>
        /// Ceiling on FailedCount within one pass; once exceeded, InternalProcessSubTasks stops
        /// reading further subtasks and returns false.
        /// </summary>
        private long mMaxFailedTask = 1000;

        /// <summary>
        /// Gets a fresh GUID id and INVALID_TASK state, with the next run a day out; mSubtaskTable
        /// is not assigned here.
        /// </summary>
        public ScheduledTask()
        {
            this.TaskId = Guid.NewGuid().ToString();
            this.TaskDesc = "";
            this.TaskName = "";
            this.TaskState = SyncTaskStatus.INVALID_TASK;
            LastRunTime = DateTime.Now;
            NextRunTime = DateTime.Now.AddDays(1);
        }
        /// <summary>
        /// Rebuilds a task from its stored record: copies identity and both states, opens the
        /// subtask table for this TaskId, and takes the run times from the record's strings when
        /// they parse.
        /// </summary>
        public ScheduledTask(WOSCheduledTask ws)
        {
            this.TaskId = ws.TaskId;
            this.TaskName = ws.TaskName;
            this.TaskDesc = ws.TaskDesc;
            this.TaskState = (SyncTaskStatus)(ws.TaskState);
            this.SubTaskState = (SubTaskStatus)(ws.SubState);
            this.mSubtaskTable = new SubtaskTable(this.TaskId);
            LastRunTime = DateTime.Now;
            NextRunTime = DateTime.Now.AddDays(1);

            // An unparsable or null LastRunTime makes DateTime.Parse throw, and the empty catch
            // keeps the current time set above.
            try
            {
                DateTime dt = DateTime.Parse(ws.LastRunTime);
                this.LastRunTime = dt;
            }
            catch (Exception)
            {
            }
            // StartTime becomes NextRunTime; on a parse failure it stays one day from now.
            try
            {
                DateTime dt = DateTime.Parse(ws.StartTime);
                this.NextRunTime = dt;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Call once per instance before any work: it ensures the table schema, seeds the index
        /// counter, and registers handlers with Dictionary.Add, which throws ArgumentException on a
        /// second call because the keys already exist.
        /// </summary>
        public void StartProcess()
        {
            mSubtaskTable.InitializeSchema();
            // Seeds the counter so the pre-increment in AddSubTask yields max+1; e.g. with stored
            // indexes up to 41 the next subtask added gets 42.
            mNextTaskIndex = mSubtaskTable.GetMaxTaskIndex();
            
            //add handler
            mCmdMap.Add("PUT", new ScheduledSubTaskHandler(HandlePUT));
            mCmdMap.Add("DOWNLOAD", new ScheduledSubTaskHandler(HandleDownLoad));
            mCmdMap.Add("DELETEFOLDER", new ScheduledSubTaskHandler(HandleDeleteFolder));
            mCmdMap.Add("DELETEFILE", new ScheduledSubTaskHandler(HandleDeleteFile));
            mCmdMap.Add("MOVEFOLDER", new ScheduledSubTaskHandler(HandleMoveFolder));
            mCmdMap.Add("MOVEFILE", new ScheduledSubTaskHandler(HandleMoveFile));
            mCmdMap.Add("MKDIR", new ScheduledSubTaskHandler(HandleMkDir));
            //system file event handling cmds
            mCmdMap.Add("LOCALDELETE", new ScheduledSubTaskHandler(HandleLocalDelete));
            // LOCAL commands act only on the local disk through System.IO and LocalOSFileSys; the
            // other commands go through StorageClient to the cloud store.
            mCmdMap.Add("LOCALDELETEFOLDER", new ScheduledSubTaskHandler(HandleLocalDeleteFolder));
            mCmdMap.Add("LOCALCREATEFOLDER", new ScheduledSubTaskHandler(HandleLocalCreateFolder));
            mCmdMap.Add("LOCALRENAMEFOLDER", new ScheduledSubTaskHandler(HandleLocalRenameFolder));
            mCmdMap.Add("LOCALRENAMEFILE", new ScheduledSubTaskHandler(HandleLocalRenameFile));
            mCmdMap.Add("LOCALMOVEFOLDERFILES", new ScheduledSubTaskHandler(HandleLocalMoveFolderFiles));
            mCmdMap.Add("LOCALCOPYFOLDERFILES", new ScheduledSubTaskHandler(HandleLocalCopyFolderFiles));

            //add async exec
            mAsyncCmdMap.Add("PUT", true);
            mAsyncCmdMap.Add("DOWNLOAD", true);
            // LOCALDELETE and DELETEFILE are mapped to false, which routes them exactly like
            // unlisted commands: inline, after async work drains.
            mAsyncCmdMap.Add("LOCALDELETE", false);
            mAsyncCmdMap.Add("DELETEFILE", false);

            // A paused task registers its handlers but starts no worker; Resume starts one later.
            if (this.Paused)
            {
                GTrace.TraceW("[ScheduleTask][Start]" + this.TaskDesc + ",paused");
            }
            else
            {
                GTrace.TraceV("[ScheduleTask][Start]" + this.TaskDesc);
                this.StartTaskWorker();
            }
        }

        /// <summary>
        /// Stop flag, polled by the worker loop, by ProcessSubTasks, by the window loop and by
        /// ProcessSubtasks between subtasks.
        /// </summary>
        bool mEnd = false;
        /// <summary>
        /// Clears the stop flag and starts a new worker thread; Pause has already joined the
        /// previous worker through StopProcess before Resume reaches this.
        /// </summary>
        public void StartTaskWorker()
        {
            this.mEnd = false;
            ThreadStart tws = new ThreadStart(WorkerFunc);
            mThread = new Thread(tws);
            mThread.Start();
        }

        /// <summary>
        /// Returns only after the worker thread has exited; a subtask already running is allowed to
        /// finish, since mEnd is checked only between subtasks and between windows.
        /// </summary>
        public void StopProcess()
        {
            this.mEnd = true;
            if (this.mThread != null)
            {
                // Set directly rather than through NotifyScheduleEvent, so the signal stays
                // latched even if the worker is mid-pass, and its next WaitOne returns at once and
                // sees mEnd.
                this.mScheduleEvent.Set();
                this.mThread.Join();
                this.mThread = null;
            }
            GTrace.TraceV("[ScheduleTask][stop]" + this.TaskDesc);
        }
        /// <summary>
        /// Stops the worker first, then persists Paused through ScheduledTasks so that state
        /// survives a reload, where StartProcess will then skip starting the worker.
        /// </summary>
        public bool Pause()
        {
            this.StopProcess();
            TaskState = SyncTaskStatus.Paused;
            ScheduledTasks.SetTaskState(TaskId, TaskState);
            GTrace.AuditW("[ScheduleTask][pause]" + this.TaskDesc);
            return true;
        }
        /// <summary>
        /// Persists Pending and starts a new worker thread; pairs with Pause, which has already
        /// joined the previous one.
        /// </summary>
        public bool Resume()
        {
            TaskState = SyncTaskStatus.Pending;
            ScheduledTasks.SetTaskState(TaskId, TaskState);
            this.StartTaskWorker();
            GTrace.AuditI("[ScheduleTask][resume]" + this.TaskDesc);
            return true;
        }
        /// <summary>
        /// True only while the worker is in, or about to enter, WaitOne; read and written under
        /// lock(this).
        /// </summary>
        bool isWaiting = false;
        /// <summary>
        /// Signals only a waiting worker, so adds made during a pass leave no latched signal that
        /// would skip the next 10-second wait; work added mid-pass is found when ProcessSubTasks
        /// re-reads the counts after each round.
        /// </summary>
        private void NotifyScheduleEvent()
        {
            lock (this)
            {
                if (true == this.isWaiting)
                {
                    this.mScheduleEvent.Set();
                }
            }
        }
        /// <summary>
        /// Worker thread body: calls RestartTask on the table once, then repeats wait, process and
        /// record outcome until mEnd is set.
        /// </summary>
        private void WorkerFunc()
        {
            mSubtaskTable.RestartTask();

            while (!mEnd)
            {
                lock (this)
                {
                    this.isWaiting = true;
                }
                // Waits up to the 10 000 ms from GetNextStartTimer; true means NotifyScheduleEvent
                // or StopProcess signalled, false means the timeout expired, and a pass runs in
                // either case unless stopping.
                if (true == this.mScheduleEvent.WaitOne(this.GetNextStartTimer()))
                {
                    GTrace.TraceI("[ScheduleTask][notified]" + this.TaskDesc);
                    // Only the signalled path returns here; after a timeout the loop goes straight
                    // into a pass, where mEnd is caught by ProcessSubTasks or by the while
                    // condition.
                    if (mEnd)
                    {
                        GTrace.TraceI("[ScheduleTask][notified][exit]" + this.TaskDesc);
                        return;
                    }
                }

                // Cleared before processing so subtasks added during the pass do not set the
                // event.
                lock (this)
                {
                    this.isWaiting = false;
                }
                this.LastRunTime = DateTime.Now;

                bool success = this.ProcessSubTasks();
                // OnTaskFinish maps the pass result to Pending or Failed and returns true, so this
                // loop ends only through mEnd.
                if (false == this.OnTaskFinish(success))
                {
                    GTrace.TraceV("[ScheduleTask][TaskFinish][exit]" + this.TaskDesc + "," + this.TaskState.ToString());
                    return;
                }
            }
        }
        /// <summary>
        /// Runs rounds of InternalProcessSubTasks until the table's subtask count no longer exceeds
        /// the third figure from GetNonPeningTaskStat, resyncing the public counters before and
        /// after each round; returns false if FailedCount is non-zero after the last round.
        /// </summary>
        private bool ProcessSubTasks()
        {
            long TotalProcessed = 0;
            long TotalTasks = 0;

            // Reset here and again at the start of every round inside InternalProcessSubTasks, so
            // the return value reflects the final round only.
            this.FailedCount = 0;
            while (!mEnd)
            {
                long LastCount = this.mSubtaskTable.GetSubTaskCount();
                // The same variable receives the first two outputs, so only the third one
                // (TotalTasks) is used; SyncWithDB then publishes the table count as the total and
                // that figure as processed.
                this.mSubtaskTable.GetNonPeningTaskStat(out TotalProcessed, out TotalProcessed, out TotalTasks);
                this.SyncWithDB(LastCount, TotalTasks);

                // Its own return value is not used; success is judged from FailedCount and the
                // counts re-read below.
                this.InternalProcessSubTasks();
                // Writes back finished subtasks left below the ten-item threshold in
                // AddFinishedTask, so the counts read next already include this round's results.
                lock (this.mSubtaskLock)
                {
                    if ((null != this.mFinishSubTasks) && (this.mFinishSubTasks.Count > 0))
                    {
                        this.mSubtaskTable.UpdateSubtaskStatus(this.mFinishSubTasks);
                    }
                    this.mFinishSubTasks = new List<SubTask>();
                }

                LastCount = (int)(this.mSubtaskTable.GetSubTaskCount());
                this.mSubtaskTable.GetNonPeningTaskStat(out TotalProcessed, out TotalProcessed, out TotalTasks);
                this.SyncWithDB(LastCount, TotalTasks);

                // Stop once the count is not above the third stat figure: e.g. 120 subtasks with
                // 120 reported there ends the loop, while 120 against 115 runs another round.
                if (LastCount <= TotalTasks)
                {
                    break;
                }
            }

            if (FailedCount != 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// One pass over the table: reads the index range and counts, handles the range from iStart
        /// to iPending in one query, then walks the rest up to iEnd in adaptive windows; returns
        /// false on a read failure, a pause or stop, too many failures, or any failure in the pass.
        /// </summary>
        protected bool InternalProcessSubTasks()
        {
            long iStart = 0, iEnd = 0, iTotal = 0, iPending = 0, iRunning = 0, iFailed = 0;
            // The first argument 0 is passed to every table query here; iStart and iEnd bound the
            // indexes walked below, and iTotal is tested for zero.
            this.mSubtaskTable.GetTaskStat(0,
                out iStart, out iEnd, out iTotal);

            // As in ProcessSubTasks, both leading outputs land in the same variable (iPending);
            // the third lands in iFailed and drives the restart branch below.
            this.mSubtaskTable.GetNonPeningTaskStat(out iPending, out iPending, out iFailed);

            FailedCount = 0;
            SkipCount = 0;
            long iTaskStart = iStart;


            // GetTaskStat reported nothing: if iFailed is also 0 the pass succeeds at once;
            // otherwise async work is drained, buffered results flushed, RestartTask called and
            // the stats read again before deciding.
            if (iTotal == 0)
            {
                if (iFailed == 0)
                {
                    return true;
                }

                // Waits on the async handler and then writes any buffered results, so results
                // already produced are stored before RestartTask runs over the table.
                if (this.mAsyncHandler != null)
                {
                    this.mAsyncHandler.WaitAllDone();

                    lock (this.mSubtaskLock)
                    {
                        if ((null != this.mFinishSubTasks) && (this.mFinishSubTasks.Count > 0))
                        {
                            this.mSubtaskTable.UpdateSubtaskStatus(this.mFinishSubTasks);
                        }
                        this.mFinishSubTasks = new List<SubTask>();
                    }
                }

                this.mSubtaskTable.RestartTask();
                this.mSubtaskTable.GetTaskStat(0,
                    out iStart, out iEnd, out iTotal);
                this.mSubtaskTable.GetNonPeningTaskStat(out iPending, out iPending, out iFailed);

                // Publishes iTotal + iFailed as the total and iFailed as processed, e.g. 0 and 3
                // give total 3 and processed 3; FailedCount then starts at iFailed and nothing
                // later in this method lowers it, so such a pass returns false.
                this.SyncWithDB(iTotal + iFailed, iFailed);
                SkipCount = 0;
                FailedCount = (int)iFailed;

                GTrace.TraceI("[ScheduleTask][InternalProcess][afterretsrt]" + this.TaskDesc + "," +
                    iStart.ToString() + ", " + iEnd.ToString() + "," +
                    iTotal.ToString() + "," + iRunning.ToString() + "," +
                    iPending.ToString() + "," + iFailed.ToString());

                // Still nothing after the restart, so the pass reports failure without walking any
                // range.
                if (iTotal == 0)
                {
                    return false;
                }
            }

            GTrace.TraceI("[ScheduleTask][InternalProcess]" + this.TaskDesc + "," +
                iStart.ToString() + ", " + iEnd.ToString() + "," +
                iTotal.ToString() + "," + iRunning.ToString() + "," +
                iPending.ToString() + "," + iFailed.ToString());

            List<SubTask> subtasks = null;

            // Indexes from iTaskStart up to iPending are fetched in a single query rather than in
            // windows; the window loop then resumes from iPending.
            if (iTaskStart < iPending)
            {
                subtasks = this.mSubtaskTable.GetSubTasks(0, iTaskStart, iPending);
                if (null == subtasks)
                {
                    GTrace.TraceE("[ScheduleTask][Process]" + this.TaskDesc + "failed to enumerate subtasks:" +
                        iTaskStart.ToString() + "," + iPending.ToString());
                    return false;
                }
                this.ProcessSubtasks(subtasks);
                // More than mMaxFailedTask (1000) failures so far in this pass ends it before the
                // window loop starts.
                if (FailedCount > mMaxFailedTask)
                {
                    GTrace.TraceE("[ScheduleTask][Process]" + this.TaskDesc + ", too many failed task:" +
                        FailedCount.ToString() + "," + mMaxFailedTask.ToString());
                    return false;
                }
                iTaskStart = iPending;
            }

            // Window width in indexes; starts at 10 and adapts to how full each window comes back.
            int iBatch = 10;
            // Walks up to and including iEnd, one window per iteration.
            for (; iTaskStart < iEnd + 1; )
            {
                // Checked once per window, so Pause or StopProcess takes effect between windows;
                // ProcessSubtasks also checks mEnd between subtasks.
                if (this.Paused || this.mEnd)
                {
                    GTrace.TraceW("[ScheduleTask][Process]" + this.TaskDesc + ",task paused:" + iTaskStart.ToString());
                    return false;
                }

                //iTaskStart - (iTaskStart+iBatch) might be a very large range, but since only few tasks are pending,
                //batch return to zero,so we might skip very long parts. we need to control this with small range if 
                //batch really return zero tasks.
                long iNextTaskIndex = iTaskStart + iBatch;

                GTrace.TraceI("[ScheduleTask][Process]" + this.TaskDesc + ", query:" + iTaskStart.ToString() + " - " + iNextTaskIndex.ToString());
                subtasks = this.mSubtaskTable.GetSubTasks(0, iTaskStart, iNextTaskIndex);
                if (null == subtasks)
                {
                    GTrace.TraceE("[ScheduleTask][Process]" + this.TaskDesc + ",failed to enumerate subtasks:" +
                        iTaskStart.ToString() + "," + iNextTaskIndex.ToString());
                    return false;
                }
                // An empty window doubles the width for the next one, so sparse stretches of
                // indexes are crossed quickly: 10, 20, 40, 80 and so on, with no upper bound.
                if (subtasks.Count == 0)
                {
                    iBatch *= 2;
                }
                else
                {
                    // A window less than half full halves the width, floored at 10: width 40
                    // returning 3 subtasks makes the next window 20, and width 10 returning 4
                    // halves to 5 and is raised back to 10. The new width applies only from the
                    // next window, since iNextTaskIndex was fixed before the query.
                    if (subtasks.Count < (iBatch / 2))
                    {
                        iBatch /= 2;
                    }
                    if (iBatch < 10)
                    {
                        iBatch = 10;
                    }

                    this.ProcessSubtasks(subtasks);
                    // Same failure ceiling as above, checked after each non-empty window.
                    if (FailedCount > mMaxFailedTask)
                    {
                        return false;
                    }
                }
                // The next window starts at this window's upper bound, however many subtasks the
                // table returned.
                iTaskStart = iNextTaskIndex;
            }

            // Any failure recorded in this pass, including the failed count carried in by the
            // restart branch, makes it return false.
            if (FailedCount != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Marks the task and every subtask in the batch Processing and stores that in one table
        /// update, then runs each through HandleSingleTask; a stop request leaves the remaining
        /// subtasks unhandled but already stored as Processing.
        /// </summary>
        private void ProcessSubtasks(List<SubTask> subtasks)
        {
            GTrace.TraceI("[ScheduleTask][Process]" + this.TaskDesc + ",Batch size:" + subtasks.Count.ToString());
            if (subtasks.Count != 0)
            {
                this.TaskState = SyncTaskStatus.Processing;
                foreach (SubTask st in subtasks)
                {
                    st.TaskState = (int)SyncTaskStatus.Processing;
                }
                this.mSubtaskTable.UpdateSubtaskStatus(subtasks);
            }

            foreach (SubTask ss in subtasks)
            {
                if (mEnd) 
                    return;

                HandleSingleTask(ss);
            }
        }
        /// <summary>
        /// Routes one subtask: async-mapped commands go to the shared async handler, everything
        /// else runs inline after async work drains, and inline results are recorded through
        /// AddFinishedTask.
        /// </summary>
        public void HandleSingleTask(SubTask gt)
        {
            // Progress restarts from zero on every attempt, including retries of failed subtasks.
            gt.ProgressSize = 0;
            GTrace.TraceI("[ScheduleTask][task]" + 
                this.TaskDesc + "," + gt.TaskName + "," + gt.Para1 + "," + gt.Para2);
            try
            {
                // The indexer throws KeyNotFoundException for a command not in mAsyncCmdMap; the
                // empty catch below turns that into the inline path, the same as a false entry.
                if (mAsyncCmdMap[gt.TaskName])
                {
                    AsyncScheduleTaskHandler handler;
                    // Created under lock(this) so concurrent callers share one handler instance.
                    lock (this)
                    {
                        if (this.mAsyncHandler == null)
                        {
                            this.mAsyncHandler = new AsyncScheduleTaskHandler(this, 5);
                        }
                        handler = this.mAsyncHandler;
                    }
                    // Waits up to 30 000 ms to hand the subtask over; a -1 return runs it
                    // synchronously here through HandleScheduledSingleTask, which records the
                    // result, and any other return ends this method without recording anything
                    // here.
                    if (-1 == handler.ScheduleTaskWithTimeout(gt, 30000))
                    {
                        this.HandleScheduledSingleTask(gt);
                    }
                    return;
                }
            }
            catch (Exception)
            {
            }

            this.AddRunningTask(gt);

            // Blocks on WaitAllDone before any inline command, ordering it after PUT and DOWNLOAD
            // work already handed to the async handler.
            if (this.mAsyncHandler != null)
            {
                this.mAsyncHandler.WaitAllDone();
            }
            try
            {
                if (this.mCmdMap.ContainsKey(gt.TaskName))
                {
                    this.mCmdMap[gt.TaskName](gt);
                }
                else
                {
                    // An unregistered command is marked INVALID_TASK here, whereas
                    // HandleScheduledSingleTask marks the same case Failed.
                    gt.TaskState = (int)(SyncTaskStatus.INVALID_TASK);
                    gt.Reason = "No task handler";
                }
            }
            catch (Exception ex)
            {
                // A handler that throws is recorded as Failed, with the exception message as its
                // reason.
                gt.TaskState = (int)(SyncTaskStatus.Failed);
                gt.Reason = ex.Message;
            }

            this.RemoveRunningTask(gt);
            this.AddFinishedTask(gt);
        }
        private void AddRunningTask(SubTask gt)
        {
        }
        private void RemoveRunningTask(SubTask gt)
        {
        }
        /// <summary>
        /// Logs the outcome, buffers the subtask for write-back, and bumps the processed counter
        /// and, for anything not Completed, the failure counter that InternalProcessSubTasks tests
        /// against mMaxFailedTask.
        /// </summary>
        private void AddFinishedTask(SubTask gt)
        {
            if (gt.TaskState == (int)SyncTaskStatus.Completed)
            {
                GTrace.AuditI("[ScheduleTask][processed]" + gt.TaskName + "," + gt.Para1 + "," + gt.Para2);
            }
            else
            {
                GTrace.TraceE("[ScheduleTask][failed]" + gt.TaskName + "," + gt.Para1 + "," + gt.Para2 + "," + gt.TaskState.ToString() + "," + gt.Reason);
            }
            List<SubTask> copytaskstoworker = null;
            lock (this.mSubtaskLock)
            {
                this.mFinishSubTasks.Add(gt);
                // At ten buffered results the list is swapped for a new one inside the lock and
                // written outside it, so other callers are not blocked by the table write; smaller
                // remainders are flushed by ProcessSubTasks and InternalProcessSubTasks.
                if (this.mFinishSubTasks.Count >= 10)
                {
                    copytaskstoworker = this.mFinishSubTasks;
                    this.mFinishSubTasks = new List<SubTask>();
                }
            }
            if (copytaskstoworker != null)
            {
                this.mSubtaskTable.UpdateSubtaskStatus(copytaskstoworker);
            }
            lock (this)
            {
                mProcessedCount++;
                // Anything other than Completed counts as a failure, including INVALID_TASK from
                // an unknown command.
                if (gt.TaskState != (int)SyncTaskStatus.Completed)
                {
                    mFailedCount++;
                }
            }
        }
        /// <summary>
        /// Replaces both counters with table-derived figures under lock(this), the same lock
        /// AddFinishedTask takes for its increments, so an overwrite and an increment do not
        /// interleave.
        /// </summary>
        public void SyncWithDB(long CurrentTotal, long CurrentDone)
        {
            lock (this)
            {
                TotalTaskCount = CurrentTotal;
                ProcessedCount = CurrentDone;
            }
        }
        /// <summary>
        /// Fixed 10-second poll; also moves NextRunTime to ten seconds from now, replacing the
        /// constructor's value on the first wait.
        /// </summary>
        private int GetNextStartTimer()
        {
            this.NextRunTime = DateTime.Now.AddSeconds(10);
            return 10000;
        }
        /// <summary>
        /// Success leaves the task Pending and failure marks it Failed; the return is always true,
        /// so the worker keeps looping either way.
        /// </summary>
        private bool OnTaskFinish(bool success)
        {
            if (success)
            {
                this.TaskState = SyncTaskStatus.Pending;
            }
            else
            {
                this.TaskState = SyncTaskStatus.Failed;
            }

            return true;
        }
        /// <summary>
        /// Runs one subtask on the calling thread without the async routing; it is also the
        /// fallback HandleSingleTask uses when async scheduling returns -1.
        /// </summary>
        public void HandleScheduledSingleTask(SubTask gt)
        {
            this.AddRunningTask(gt);

            try
            {
                if (this.mCmdMap.ContainsKey(gt.TaskName))
                {
                    this.mCmdMap[gt.TaskName](gt);
                }
                else
                {
                    // Unlike HandleSingleTask, an unknown command is marked Failed here rather
                    // than INVALID_TASK.
                    gt.TaskState = (int)(SyncTaskStatus.Failed);
                    gt.Reason = "No task handler";
                }
            }
            catch (Exception ex)
            {
                gt.TaskState = (int)(SyncTaskStatus.Failed);
                gt.Reason = ex.Message;
            }

            this.RemoveRunningTask(gt);
            this.AddFinishedTask(gt);
        }
        /************************** handler subtasks, customization point ***************/
        private void HandleLocalDeleteFolder(SubTask st)
        {
            // The temporary name is the target path plus a tick suffix, so it sits in the same
            // parent folder as the folder being deleted.
            string strTmp = st.Para1 + ".gcdmid" + (System.DateTime.Now).Ticks.ToString();
            try
            {
                if (System.IO.Directory.Exists(st.Para1))
                {
                    // Renaming first frees the original path at once; if the recursive delete then
                    // throws, leftovers stay under the temporary name and the subtask is Failed. A
                    // folder that is already gone counts as Completed.
                    System.IO.Directory.Move(st.Para1, strTmp);
                    System.IO.Directory.Delete(strTmp, true);
                }
                GTrace.TraceI("[ScheduleTask][localdelfolder]" + st.Para1 + ", done");
                st.TaskState = (int)SyncTaskStatus.Completed;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localdelfolder]" + st.Para1 +
                    ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = ex.Message;
            }
        }
        /// <summary>
        /// Creates the folder under a temporary sibling name and renames it into place, then grants
        /// write access; an existing folder counts as Completed without any change to its access.
        /// </summary>
        private void HandleLocalCreateFolder(SubTask st)
        {
            string strTmp = st.Para1 + ".gcdmid" + (System.DateTime.Now).Ticks.ToString();
            try
            {
                if (System.IO.Directory.Exists(st.Para1))
                {
                    GTrace.TraceI("[ScheduleTask][localcreatefolder]" + st.Para1 + ", already exists");
                    st.TaskState = (int)SyncTaskStatus.Completed;
                    return;
                }
                System.IO.Directory.CreateDirectory(strTmp);

                System.IO.Directory.Move(strTmp, st.Para1);

                ClientOSEnv.OSEnv.LocalFileSystem.GrantWriteFolderAccess(st.Para1);

                GTrace.TraceI("[ScheduleTask][localcreatefolder]" + st.Para1 + ", done");
                st.TaskState = (int)SyncTaskStatus.Completed;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localcreatefolder]" + st.Para1 +
                    ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = ex.Message;
            }
        }
        /// <summary>
        /// Moves the plain files directly inside Para2 into Para1; subfolders are skipped. A failed
        /// listing, an empty source or a failed file move all mark the subtask Completed, so they
        /// are logged but not retried; only an exception marks it Failed.
        /// </summary>
        private void HandleLocalMoveFolderFiles(SubTask st)
        {
            try
            {
                DirResult dr = LocalOSFileSys.LocalListDir(st.Para2, null);
                if (dr == null)
                {
                    GTrace.TraceE("[ScheduleTask][localmovefolder]" + st.Para2 +
                        "===>" + st.Para1 + ", failed, list src failed");
                    st.TaskState = (int)SyncTaskStatus.Completed;
                    return;

                }
                if (!dr.Success)
                {
                    GTrace.TraceE("[ScheduleTask][localmovefolder]" + st.Para2 +
                        "===>" + st.Para1 + ", failed, list src failed:" + dr.Reason);
                    st.TaskState = (int)SyncTaskStatus.Completed;
                    return;
                }
                if ((dr.Contents == null) || (dr.Contents.Count == 0))
                {

                    GTrace.TraceW("[ScheduleTask][localmovefolder]" + st.Para2 +
                        "===>" + st.Para1 + ", src folder doesnt have file");
                    st.TaskState = (int)SyncTaskStatus.Completed;
                    return;
                }
                foreach (FileNode fn in dr.Contents)
                {
                    if (!(fn.IsFolder))
                    {
                        // E.g. Para2 "C:\a", Para1 "C:\b" and key "x.txt" move C:\a\x.txt to
                        // C:\b\x.txt when the separator is a backslash.
                        string srcpath = st.Para2 + LocalOSFileSys.PathSeperator + fn.Key;
                        string dstpath = st.Para1 + LocalOSFileSys.PathSeperator + fn.Key;
                        Result ret = LocalOSFileSys.SyncSafeMoveFile(srcpath, dstpath);
                        if (ret == null)
                        {
                            GTrace.TraceE("[ScheduleTask][localmovefolder]" + srcpath + "===>" + dstpath +
                                ", move file fialed");
                            // Stops at the first file that fails; files already moved stay where
                            // they were moved.
                            st.TaskState = (int)SyncTaskStatus.Completed;
                            return;
                        }
                        if (!ret.Success)
                        {
                            GTrace.TraceE("[ScheduleTask][localmovefolder]" + srcpath + "===>" + dstpath +
                                ", move file failed:" + ret.Reason);
                            st.TaskState = (int)SyncTaskStatus.Completed;
                            return;
                        }
                    }
                }

                st.TaskState = (int)SyncTaskStatus.Completed;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localmovefolder]" + st.Para2 +
                    "===>" + st.Para1 +
                    ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = ex.Message;
            }
        }
        /// <summary>
        /// Same flow as HandleLocalMoveFolderFiles but copies with SyncSafeCopyFile, leaving the
        /// source files in place; listing and copy failures likewise end as Completed.
        /// </summary>
        private void HandleLocalCopyFolderFiles(SubTask st)
        {
            try
            {
                DirResult dr = LocalOSFileSys.LocalListDir(st.Para2, null);
                if (dr == null)
                {
                    GTrace.TraceE("[ScheduleTask][localcopyfolder]" + st.Para2 +
                        "===>" + st.Para1 + ", failed, list src failed");
                    st.TaskState = (int)SyncTaskStatus.Completed;
                    return;

                }
                if (!dr.Success)
                {
                    GTrace.TraceE("[ScheduleTask][localcopyfolder]" + st.Para2 +
                        "===>" + st.Para1 + ", failed, list src failed:" + dr.Reason);
                    st.TaskState = (int)SyncTaskStatus.Completed;
                    return;
                }
                if ((dr.Contents == null) || (dr.Contents.Count == 0))
                {

                    GTrace.TraceW("[ScheduleTask][localcopyfolder]" + st.Para2 +
                        "===>" + st.Para1 + ", src folder doesnt have file");
                    st.TaskState = (int)SyncTaskStatus.Completed;
                    return;
                }
                foreach (FileNode fn in dr.Contents)
                {
                    if (!(fn.IsFolder))
                    {
                        string srcpath = st.Para2 + LocalOSFileSys.PathSeperator + fn.Key;
                        string dstpath = st.Para1 + LocalOSFileSys.PathSeperator + fn.Key;
                        Result ret = LocalOSFileSys.SyncSafeCopyFile(srcpath, dstpath);
                        if (ret == null)
                        {
                            GTrace.TraceE("[ScheduleTask][localcopyfolder]" + srcpath + "===>" + dstpath +
                                ", move file fialed");
                            st.TaskState = (int)SyncTaskStatus.Completed;
                            return;
                        }
                        if (!ret.Success)
                        {
                            GTrace.TraceE("[ScheduleTask][localcopyfolder]" + srcpath + "===>" + dstpath +
                                ", move file failed:" + ret.Reason);
                            st.TaskState = (int)SyncTaskStatus.Completed;
                            return;
                        }
                    }
                }

                st.TaskState = (int)SyncTaskStatus.Completed;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localcopyfolder]" + st.Para2 +
                    "===>" + st.Para1 +
                    ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = ex.Message;
            }
        }
        /// <summary>
        /// Renames Para2 to Para1 in two steps through a temporary name built from the destination;
        /// a missing source counts as Completed.
        /// </summary>
        private void HandleLocalRenameFile(SubTask st)
        {
            string strTmp = st.Para1 + ".gcdmid" + (System.DateTime.Now).Ticks.ToString();
            try
            {
                if (!System.IO.File.Exists(st.Para2))
                {
                    GTrace.TraceI("[ScheduleTask][localrenamefile]" + st.Para2 + "===>" + st.Para1 + ", src not exists");
                    st.TaskState = (int)SyncTaskStatus.Completed;
                    return;
                }

                // If the second step throws, the file stays under the temporary name and the
                // subtask is Failed with the exception message.
                System.IO.File.Move(st.Para2, strTmp);
                System.IO.File.Move(strTmp, st.Para1);
                GTrace.TraceI("[ScheduleTask][localrenamefile]" + st.Para2 + "===>" + st.Para1 + ", done");
                st.TaskState = (int)SyncTaskStatus.Completed;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localrenamefile]" + st.Para2 + "===>" + st.Para1 + 
                    ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = ex.Message;
            }
        }

        /// <summary>
        /// Folder counterpart of HandleLocalRenameFile, with the same two-step move through a
        /// temporary sibling of the destination; a missing source folder counts as Completed.
        /// </summary>
        private void HandleLocalRenameFolder(SubTask st)
        {
            string strTmp = st.Para1 + ".gcdmid" + (System.DateTime.Now).Ticks.ToString();
            try
            {
                if (!System.IO.Directory.Exists(st.Para2))
                {
                    GTrace.TraceI("[ScheduleTask][localrenamefolder]" + st.Para2 + "===>" + st.Para1 + ", src not exists");
                    st.TaskState = (int)SyncTaskStatus.Completed;
                    return;
                }

                System.IO.Directory.Move(st.Para2, strTmp);
                System.IO.Directory.Move(strTmp, st.Para1);
                GTrace.TraceI("[ScheduleTask][localrenamefolder]" + st.Para2 + "===>" + st.Para1 + ", done");
                st.TaskState = (int)SyncTaskStatus.Completed;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localrenamefolder]" + st.Para2 + "===>" + st.Para1 +
                    ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = ex.Message;
            }
        }
        
        /// <summary>
        /// Deletes a local file by renaming it aside and deleting the renamed copy; a file that is
        /// already absent counts as Completed.
        /// </summary>
        private void HandleLocalDelete(SubTask st)
        {
            string strTmp = st.Para1 + ".gcdmid" + (System.DateTime.Now).Ticks.ToString();
            try
            {
                if (System.IO.File.Exists(st.Para1))
                {
                    // A false return from MoveFile marks the subtask Failed without attempting the
                    // delete.
                    if (!LocalOSFileSys.MoveFile(st.Para1, strTmp))
                    {
                        GTrace.TraceE("[ScheduleTask][localdel]" + st.Para1 + 
                            "==>" + strTmp + ", failed rename dest file");
                        st.TaskState = (int)SyncTaskStatus.Failed;
                        st.Reason = "failed to rename dest file";
                        return;
                    }
                    // Only the renamed path is deleted, so the original name is already free
                    // before this runs.
                    LocalOSFileSys.DeleteFile(strTmp);
                }
                GTrace.TraceI("[ScheduleTask][localdel]" + st.Para1 + ", done");
                st.TaskState = (int)SyncTaskStatus.Completed;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][localdel]" + st.Para1 + 
                    ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = ex.Message;
            }
        }
        /// <summary>
        /// Downloads cloud path Para1 to local path Para2 through a temporary file, then swaps it
        /// in: the existing file is moved aside, the temporary file renamed to Para2, and the old
        /// copy deleted.
        /// </summary>
        private void HandleDownLoad(SubTask st)
        {
            string strTmp = st.Para2 + ".gcdtemp" + (System.DateTime.Now).Ticks.ToString();
            StorageClient sdk = new StorageClient();

            try
            {
                user.Result res;
                // A cloud file confirmed missing, or a lookup failing with NOT_FOUND, ends the
                // subtask as Completed with nothing downloaded; a null lookup or any other failure
                // still attempts the download.
                BasicFileInfo bfifo = sdk.GetFileInfo(st.Para1);
                if (bfifo != null)
                {
                    if (bfifo.Success && !bfifo.FileExist)
                    {
                        GTrace.TraceE("[ScheduleTask][download]" + st.Para1 + ", failed to get file info, not found:" + bfifo.Reason);
                        st.TaskState = (int)SyncTaskStatus.Completed;
                        return;
                    }
                    else if (!bfifo.Success)
                    {
                        if(bfifo.Reason == FAILED_REASON.NOT_FOUND.ToString())
                        {
                            GTrace.TraceE("[ScheduleTask][download]" + st.Para1 + ", failed to get file info, not found-1:" + bfifo.Reason);
                            st.TaskState = (int)SyncTaskStatus.Completed;
                            return;
                        }
                    }
                }

                // The SubTask is passed along with the paths, and the download target is strTmp
                // rather than Para2, so the existing local file is not written by the download
                // itself.
                res = sdk.DownloadFileFromCloud(st, st.Para1, strTmp, null);
                if (res == null)
                {
                    GTrace.TraceE("[ScheduleTask][download]" + st.Para1 + "===>" + st.Para2 + ", failed:null result");
                    st.TaskState = (int)SyncTaskStatus.Failed;
                    st.Reason = "Null result";
                    return;
                }
                if (!res.Success)
                {
                    GTrace.TraceE("[ScheduleTask][download]" + st.Para1 + "==>" + st.Para2 + ", failed:" + res.Reason);
                    st.TaskState = (int)SyncTaskStatus.Failed;
                    st.Reason = res.Reason;
                    return;
                }
                string strTmpOld = null;
                // The current file is renamed to a .gcdmid name instead of being overwritten, and
                // it is deleted only after the new file is in place.
                if (System.IO.File.Exists(st.Para2))
                {
                    strTmpOld = st.Para2 + ".gcdmid" + (System.DateTime.Now).Ticks.ToString();
                    if (!LocalOSFileSys.MoveFile(st.Para2, strTmpOld))
                    {
                        GTrace.TraceE("[ScheduleTask][download]" + st.Para2 +
                            "==>" + strTmpOld + ", failed rename dest file");
                        st.TaskState = (int)SyncTaskStatus.Failed;
                        st.Reason = "failed to rename dest file";
                        // When the move aside fails, the downloaded temporary file is removed and
                        // the current file stays where it was.
                        LocalOSFileSys.DeleteFile(strTmp);
                        return;
                    }
                }
                // Puts the download at Para2; on failure the temporary file is deleted.
                if (!LocalOSFileSys.MoveFile(strTmp, st.Para2))
                {
                    GTrace.TraceE("[ScheduleTask][download]" + strTmp + 
                        "==>" + st.Para2 + ", rename to dest file");
                    st.TaskState = (int)SyncTaskStatus.Failed;
                    st.Reason = "rename to dest file";
                    LocalOSFileSys.DeleteFile(strTmp);
                    return;
                }
                if (!String.IsNullOrEmpty(strTmpOld))
                {
                    LocalOSFileSys.DeleteFile(strTmpOld);
                }

                GTrace.TraceI("[ScheduleTask][download]" + st.Para1 + "==>" + st.Para2 + ", done");
                st.TaskState = (int)SyncTaskStatus.Completed;
            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                GTrace.TraceE("[ScheduleTask][download]" + st.Para1 + "===>" + st.Para2 + ", failed, dir not found");
                // A missing folder makes the subtask Failed, but EnsureLocalDirExists is called on
                // the temporary path first so a later attempt can write there.
                LocalOSFileSys.EnsureLocalDirExists(strTmp, true);
                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = ex.Message;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][download]" + st.Para1 + "===>" + st.Para2 +
                    ", failed, ex:" + ex.ToString());
                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = ex.Message;
            }
        }

        /// <summary>
        /// On an exception from GetFileInfo it logs and returns the empty BasicFileInfo created up
        /// front.
        /// </summary>
        private BasicFileInfo GetCloudFileInfo(string CloudPath)
        {
            BasicFileInfo blk_info = new BasicFileInfo();
            StorageClient sdk = new StorageClient();

            try
            {
                blk_info = sdk.GetFileInfo(CloudPath);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[ScheduleTask][Fileinfo]" + CloudPath + "," + ex.ToString());
            }

            return blk_info;
        }

        /// <summary>
        /// Uploads local file Para2 to cloud path Para1, passing Para3 and the size to
        /// UploadFileToCloud; on success it clears the item's uploading flag, records a recent
        /// change, overwrites Para3 with the file's UTC last-write time and reports completion to
        /// TaskScheduler.
        /// </summary>
        private void HandlePUT(SubTask st)
        {

            StorageClient sdk = new StorageClient();

            FileStream fs = null;

            try
            {
                GTrace.AuditW("[ScheduleTask][put]" + st.Para1 + "," + st.Para2 + "," + st.Para3 + "," + st.TotalSize.ToString());
                // An empty source path cannot be opened, so it is closed out as Completed and
                // reported to TaskScheduler instead of being attempted.
                if (string.IsNullOrEmpty(st.Para2))
                {
                    GTrace.AuditW("[ScheduleTask][put]" + st.Para1 + "," + st.Para2 + "," + st.Para3 + "," + st.TotalSize.ToString() + ", failed to open source, empty path");
                    st.TaskState = (int)SyncTaskStatus.Completed;
                    TaskScheduler.OnSubTaskCompleted(this.TaskId, st);
                    return;
                }

                // Opened with FileShare.None, so no other process can open the file while it
                // uploads, and a file already open elsewhere usually makes this throw an
                // IOException, which the general catch marks Failed.
                fs = new FileStream(st.Para2, FileMode.Open, FileAccess.Read, FileShare.None);

                if (null == fs)
                {
                    GTrace.TraceE("[ScheduleTask][put]" + st.Para1 + "," + st.Para2 + "," + st.Para3 + "," + st.TotalSize.ToString() + ", failed to open source");
                    st.TaskState = (int)SyncTaskStatus.Failed;
                    return;
                }

                // Read after the exclusive open and before the upload, so Para3 later records the
                // timestamp of the content that was sent.
                DateTime dtModif = File.GetLastWriteTime(st.Para2);
                // A stored size of 0 is taken as unknown and replaced with the stream length.
                if (st.TotalSize == 0)
                {
                    st.TotalSize = fs.Length;
                }

                Result res;
                using (fs)
                {
                    // Registers the upload under its cloud path for the duration of the call; a
                    // duplicate path makes TryAdd return false and the upload proceeds anyway.
                    if (this.mRunningTasks.TryAdd(st.Para1, st))
                    {
                        GTrace.TraceI("[ScheduleTask][put]" + st.Para1 + ", added to running tasks");
                    }
                    res = sdk.UploadFileToCloud(st, st.Para1, fs, fs.Length, st.Para3, null);
                    fs.Close();
                    SubTask runningTask;
                    // Removed right after the call returns, before the result is examined.
                    if (this.mRunningTasks.TryRemove(st.Para1, out runningTask))
                    {
                        GTrace.TraceI("[ScheduleTask][put]" + st.Para1 + ", removed from running tasks");
                    }

                    if (res == null)
                    {
                        GTrace.TraceE("[ScheduleTask][put]" + st.Para1 + "," + st.Para2 + "," + st.Para3 + "," + st.TotalSize.ToString() + ", failed:null result");
                        st.TaskState = (int)SyncTaskStatus.Failed;
                        st.Reason = "Null result";
                    }
                    else
                    {
                        if (!res.Success)
                        {

                            GTrace.TraceE("[ScheduleTask][put]" + st.Para1 + "," + st.Para2 + "," + st.Para3 + "," + st.TotalSize.ToString() + ", failed:" + res.Reason);
                            st.TaskState = (int)SyncTaskStatus.Failed;
                            st.Reason = res.Reason;
                        }
                        else
                        {

                            GTrace.TraceI("[ScheduleTask][put]" + st.Para1 + "," + st.Para2 + "," + st.Para3 + "," + st.TotalSize.ToString() + ", done");

                            //update checked in dir
                            FileSysDB.UpdateItemUploading(st.Para1, 0);

                            // Records the upload as a PUT change attributed to the session user.
                            RecentItemsTable.AddChange(st.Para1, "PUT", ClientCtrl.SessionUserId, 0);

                            st.TaskState = (int)SyncTaskStatus.Completed;
                            // Para3 becomes the UTC write time in the "u" pattern (yyyy-MM-dd
                            // HH:mm:ssZ) before TaskScheduler sees the finished subtask.
                            st.Para3 = dtModif.ToUniversalTime().ToString("u");
                            TaskScheduler.OnSubTaskCompleted(this.TaskId, st);

                            // Sources whose path contains "_$gtu" are deleted locally once the
                            // upload has succeeded.
                            if (st.Para2.Contains("_$gtu"))
                            {
                                LocalOSFileSys.DeleteFile(st.Para2);
                            }
                        }
                    }
                }
            }
            catch (FileNotFoundException)
            {
                // A source that vanished before the upload is closed out: its uploading flag is
                // cleared and the subtask counts as Completed.
                FileSysDB.UpdateItemUploading(st.Para1, 0);

                GTrace.AuditI("[ScheduledTask][PUT]not found:" + st.Para2);
                st.TaskState = (int)SyncTaskStatus.Completed;
            }
            catch (DirectoryNotFoundException)
            {
                // A missing source folder is handled the same way as a missing file.
                FileSysDB.UpdateItemUploading(st.Para1, 0);


                GTrace.AuditI("[ScheduledTask][PUT]dir not found:" + st.Para2);
                st.TaskState = (int)SyncTaskStatus.Completed;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a sharing violation from the exclusive open or an
                // upload error, marks the subtask Failed with the exception message.
                GTrace.TraceException("[ScheduledTask][put], ex:" + st.Para1, ex);
                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = ex.Message;
            }
        }
        /// <summary>
        /// Deletes cloud folder Para1; a NOT_FOUND reason, compared as a literal string, means it
        /// is already gone and counts as Completed. Other failures are reported to
        /// TaskScheduler.OnSubTaskFailed as well as marked Failed, while a null result is only
        /// marked Failed.
        /// </summary>
        private void HandleDeleteFolder(SubTask st)
        {
            StorageClient sdk = new StorageClient();

            Result res = sdk.DeleteFolder(st.Para1);
            if (res == null)
            {
                GTrace.TraceE("[ScheduleTask][rmdir]" + st.Para1 + ", failed: null result");
                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = "Null result";
                return;
            }

            if (!res.Success)
            {
                if (res.Reason == "NOT_FOUND")
                {
                    GTrace.TraceE("[ScheduleTask][rmdir]" + st.Para1 + ", failed but done: " + res.Reason);
                    st.TaskState = (int)(SyncTaskStatus.Completed);
                    return;
                }
                GTrace.TraceE("[ScheduleTask][rmdir]" + st.Para1 + ", failed: " + res.Reason);
                st.TaskState = (int)(SyncTaskStatus.Failed);
                st.Reason = res.Reason;

                TaskScheduler.OnSubTaskFailed(this.TaskId, st);
                return;
            }
            GTrace.TraceI("[ScheduleTask][rmdir]" + st.Para1 + ", done");
            // Success is recorded as an RMDIR change.
            RecentItemsTable.AddChange(st.Para1, "RMDIR", ClientCtrl.SessionUserId, 0);
            st.TaskState = (int)SyncTaskStatus.Completed;
        }
        /// <summary>
        /// Deletes cloud file Para1 and, on success, records the change and removes the item from
        /// FileSysDB.
        /// </summary>
        private void HandleDeleteFile(SubTask st)
        {
            StorageClient sdk = new StorageClient();

            Result res = sdk.DeleteFile(st.Para1);
            if (res == null)
            {
                GTrace.TraceE("[ScheduleTask][deletefile]" + st.Para1 + ", failed: null result");
                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = "Null result";
                return;
            }

            if (!res.Success)
            {
                // A missing object, recognised either by the storage message text or by NOT_FOUND,
                // is treated as deleted: it is recorded as a change and marked Completed.
                if (res.Reason.Contains("The specified key does not exist") || (res.Reason == FAILED_REASON.NOT_FOUND.ToString()))
                {
                    GTrace.TraceE("[ScheduleTask][deletefile][failed]" + st.Para1 + ", file does not exist: " + res.Reason);

                    RecentItemsTable.AddChange(st.Para1, "DELETEFILE", ClientCtrl.SessionUserId, 0);

                    st.TaskState = (int)SyncTaskStatus.Completed;
                }
                else if (res.Reason == FAILED_REASON.FILE_LINKED.ToString())
                {
                    GTrace.TraceE("[ScheduleTask][deletefile][failed]" + st.Para1 + ": " + res.Reason + " - reversed");

                    // The file is shared and the server refused the delete, so the local deleting
                    // mark is cleared, the user is notified, and an Added change is raised so the
                    // path is reported again.
                    FileSysDB.UpdateItemDeleting(st.Para1, 0);

                    st.TaskState = (int)SyncTaskStatus.Completed;

                    WebUICmdCenter.SysTrayNotify("File Deletion Failed", "The file has been shared with another user, so it cannot be deleted: " + st.Para1, false);

                    this.NotifyChange(st.Para1, FileChangeAction.Added, ChangeEntryType.file);
                }
                else
                {
                    // Any other reason is Failed, keeping the server's reason text.
                    GTrace.TraceE("[ScheduleTask][deletefile]" + st.Para1 + ", failed:" + res.Reason);
                    st.TaskState = (int)SyncTaskStatus.Failed;
                    st.Reason = res.Reason;
                }
                return;
            }
            GTrace.TraceI("[ScheduleTask][deletefile]" + st.Para1 + ", done");
            RecentItemsTable.AddChange(st.Para1, "DELETEFILE", ClientCtrl.SessionUserId, 0);
            FileSysDB.DeleteFileItem(st.Para1);
            st.TaskState = (int)SyncTaskStatus.Completed;
        }
        /// <summary>
        /// Moves cloud folder Para2 to Para1 (the source is Para2); null and unsuccessful results
        /// both go to OnSubTaskFailed, and success clears the uploading flag on the new path.
        /// </summary>
        private void HandleMoveFolder(SubTask st)
        {
            StorageClient sdk = new StorageClient();

            Result res = sdk.MoveFolder(st.Para2, st.Para1, false);

            if (res == null)
            {
                GTrace.TraceE("[ScheduleTask][movefolder]" + st.Para2 + "===>" + st.Para1 + ", failed: null result");
                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = "Null result";
                TaskScheduler.OnSubTaskFailed(this.TaskId, st);
                return;
            }

            if (!res.Success)
            {
                GTrace.TraceE("[ScheduleTask][movefolder]" + st.Para2 + "===>" + st.Para1 + ", failed:" + res.Reason);
                st.TaskState = (int)(SyncTaskStatus.Failed);
                st.Reason = res.Reason;
                TaskScheduler.OnSubTaskFailed(this.TaskId, st);
                return;
            }
            RecentItemsTable.AddChange(st.Para1, "MOVEFOLDER", ClientCtrl.SessionUserId, 0);

            GTrace.TraceI("[ScheduleTask][movefolder]" + st.Para2 + "===>" + st.Para1 + ", done");
            FileSysDB.UpdateItemUploading(st.Para1, 0);
            st.TaskState = (int)SyncTaskStatus.Completed;
            TaskScheduler.OnSubTaskCompleted(this.TaskId, st);
        }
        /// <summary>
        /// Creates cloud folder Para1; an empty path or "/" is treated as the root and completes
        /// without a call.
        /// </summary>
        private void HandleMkDir(SubTask st)
        {
            if (string.IsNullOrEmpty(st.Para1) || st.Para1 == "/")
            {
                GTrace.TraceI("[ScheduleTask][mkdir]" + st.Para1 + ", ignore root");
                st.TaskState = (int)SyncTaskStatus.Completed;
                TaskScheduler.OnSubTaskCompleted(this.TaskId, st);
                return;
            }
            StorageClient sdk = new StorageClient();
            Result res = sdk.CreateFolder(st.Para1);

            // A null result is Failed and, unlike the other outcomes here, not reported to
            // TaskScheduler.
            if (res == null)
            {
                GTrace.TraceE("[ScheduleTask][mkdir]" + st.Para1 + ", failed: null result");
                st.TaskState = (int)(SyncTaskStatus.Failed);
                st.Reason = "Null result";
                return;
            }

            if (!res.Success)
            {
                // OPEN_KEY_PATH_FAILED and BAD_PATH are handled exactly like success, so the
                // folder is recorded as created.
                if (res.Reason == FAILED_REASON.OPEN_KEY_PATH_FAILED.ToString() || res.Reason == FAILED_REASON.BAD_PATH.ToString())
                {
                    GTrace.TraceI("[ScheduleTask][mkdir]" + st.Para1 + ", done");
                    RecentItemsTable.AddChange(st.Para1, "MKDIR", ClientCtrl.SessionUserId, 0);
                    ClientFileSystem.OnDirectoryCreated(st.Para1);

                    st.TaskState = (int)SyncTaskStatus.Completed;
                    TaskScheduler.OnSubTaskCompleted(this.TaskId, st);
                    return;
                }

                GTrace.TraceE("[ScheduleTask][mkdir]" + st.Para1 + ", failed:" + res.Reason);

                st.TaskState = (int)SyncTaskStatus.Failed;
                st.Reason = res.Reason;
            }
            else
            {
                GTrace.TraceI("[ScheduleTask][mkdir]" + st.Para1 + ", done");
                RecentItemsTable.AddChange(st.Para1, "MKDIR", ClientCtrl.SessionUserId, 0);
                ClientFileSystem.OnDirectoryCreated(st.Para1);


                st.TaskState = (int)SyncTaskStatus.Completed;
                TaskScheduler.OnSubTaskCompleted(this.TaskId, st);
            }

        }
        /// <summary>
        /// Moves cloud file Para2 to Para1; a FILE_LINKED_MOVE reason, matched in any case,
        /// triggers one retry with MoveFileStream, and the retry's result is what the rest of the
        /// method examines.
        /// </summary>
        private void HandleMoveFile(SubTask st)
        {
            StorageClient sdk = new StorageClient();

            Result res = sdk.MoveFile(st.Para2, st.Para1, false);

            if ((res != null) && !res.Success)
            {
                if (string.Compare(res.Reason, FAILED_REASON.FILE_LINKED_MOVE.ToString(), true) == 0)
                {
                    res = sdk.MoveFileStream(st, st.Para2, st.Para1, false);
                }
            }
            if (res == null)
            {
                GTrace.TraceE("[ScheduleTask][movefile]" + st.Para2 + "===>" + st.Para1 + ", failed: null result");
                st.TaskState = (int)(SyncTaskStatus.Failed);
                st.Reason = "Null result";
                return;
            }

            if (!res.Success)
            {
                GTrace.TraceE("[ScheduleTask][movefile]" + st.Para2 + "===>" + st.Para1 + ", failed:" + res.Reason);
                // Marked Failed first; the known reasons below overwrite that with Completed, and
                // any other reason leaves it Failed.
                st.Reason = res.Reason;
                st.TaskState = (int)(SyncTaskStatus.Failed);
                // Source missing on the server: the deleting mark on the source and the uploading
                // mark on the destination are cleared, and the user is told.
                if (res.Reason == FAILED_REASON.NOT_FOUND.ToString() || res.Reason.Contains("The specified key does not exist"))
                {
                    FileSysDB.UpdateItemDeleting(st.Para2, 0);
                    FileSysDB.UpdateItemUploading(st.Para1, 0);

                    st.TaskState = (int)SyncTaskStatus.Completed;
                    GTrace.TraceE("[ScheduleTask][movefile][failed]" + st.Para2 + "===>" + st.Para1 + ", source does not exist");
                    WebUICmdCenter.SysTrayNotify("Move File Failed", "Could not find the source:   " + st.Para2, false);
                }
                else if (res.Reason == FAILED_REASON.SAME_NAME_FILE_EXIST.ToString())
                {
                    // Destination already has a file of that name: flags are cleared the same way
                    // and the move is dropped as Completed.
                    FileSysDB.UpdateItemDeleting(st.Para2, 0);
                    FileSysDB.UpdateItemUploading(st.Para1, 0);

                    st.TaskState = (int)SyncTaskStatus.Completed;
                    GTrace.AuditW("[ScheduleTask][movefile][failed]" + st.Para2 + "===>" + st.Para1 + ", ignore, destiny already exists");
                }
                else if (res.Reason == FAILED_REASON.FILE_LINKED.ToString())
                {
                    // Shared file: flags are cleared, the user is notified, and the source path is
                    // raised again as Added.
                    GTrace.TraceE("[ScheduleTask][movefile][failed]" + st.Para2 + ": " + res.Reason + " - reversed");

                    FileSysDB.UpdateItemDeleting(st.Para2, 0);
                    FileSysDB.UpdateItemUploading(st.Para1, 0);

                    st.TaskState = (int)SyncTaskStatus.Completed;

                    WebUICmdCenter.SysTrayNotify("File Move Failed", "The file has been shared with another user, so it cannot be deleted: " + st.Para1, false);

                    this.NotifyChange(st.Para2, FileChangeAction.Added, ChangeEntryType.file);
                }
                else if(res.Reason.Contains("File is locked"))
                {
                    // Locked file: flags are cleared as above, then the destination is marked
                    // deleting again with 1, and the source is raised again as Added.
                    FileSysDB.UpdateItemDeleting(st.Para2, 0);
                    FileSysDB.UpdateItemUploading(st.Para1, 0);
                    //restore deleted file
                    FileSysDB.UpdateItemDeleting(st.Para1, 1);

                    st.TaskState = (int)SyncTaskStatus.Completed;
                    GTrace.TraceE("[ScheduleTask][movefile][failed]" + st.Para2 + "===>" + st.Para1 + ", file is locked");
                    WebUICmdCenter.SysTrayNotify("File Move Failed", "File is locked and cannot be deleted: " + st.Para2.Trim('/'), false);

                    this.NotifyChange(st.Para2, FileChangeAction.Added, ChangeEntryType.file);
                }
            }
            else
            {
                GTrace.TraceI("[ScheduleTask][movefile]" + st.Para2 + "===>" + st.Para1 + ", done");
                // Both ends are recorded as changes, the destination and the source under separate
                // names.
                RecentItemsTable.AddChange(st.Para1, "MOVEFILEDST", ClientCtrl.SessionUserId, 0);
                RecentItemsTable.AddChange(st.Para2, "MOVEFILESRC", ClientCtrl.SessionUserId, 0);

                FileSysDB.UpdateItemUploading(st.Para1, 0);

                st.TaskState = (int)SyncTaskStatus.Completed;
                TaskScheduler.OnSubTaskCompleted(this.TaskId, st);
            }
        }

        /// <summary>
        /// Appends one pending subtask with the next index, wakes the worker if it is idle, and for
        /// PUT may raise an upload progress notice; returns the table's result.
        /// </summary>
        public bool AddSubTask(string TaskName, bool checkdup, string TaskPara1, string TaskPara2, string TaskPara3, long TaskSize)
        {
            lock (this.mSubtaskTable)
            {
                // The index is pre-incremented before the insert, so a failed insert still
                // consumes it and leaves a gap, which the window loop steps over.
                bool rt = this.mSubtaskTable.AddSubTask(TaskName, TaskPara1, TaskPara2, TaskPara3,
                    ++this.mNextTaskIndex, (int)(SyncTaskStatus.Pending), "", TaskSize);

                if (rt)
                {
                    // Notifies while still holding the table lock; NotifyScheduleEvent then takes
                    // lock(this).
                    this.NotifyScheduleEvent();
                    if (ShowFileUploadProgress && string.Compare(TaskName, "PUT", true) == 0)
                        GetSystemTasksAndNotify(TaskPara1, TaskSize);
                }

                return rt;
            }
        }

        /// <summary>
        /// Adds many subtasks in one table call, numbering them consecutively from mNextTaskIndex
        /// in list order, and remembers the largest PUT to use for a single progress notice.
        /// </summary>
        public bool AddSyncTasks(List<SubTask> tasks)
        {
            lock (this.mSubtaskTable)
            {
                string longpath = "";
                long longsize = 0;

                foreach (SubTask st in tasks)
                {
                    st.Index = ++this.mNextTaskIndex;
                    if (string.Compare(st.TaskName, "PUT", true) == 0)
                    {
                        // The first PUT is always taken, then only a strictly larger one replaces
                        // it; sizes 5, 9, 9 select the first 9.
                        if (longpath == "" || st.TotalSize > longsize)
                        {
                            longpath = st.Para1;
                            longsize = st.TotalSize;
                        }
                    }
                }

                // As in AddSubTask, the indexes are already consumed whether or not the insert
                // succeeds.
                bool rt = this.mSubtaskTable.AddSyncTasks(tasks);

                if (rt)
                {
                    this.NotifyScheduleEvent();
                    if (ShowFileUploadProgress && longpath != "")
                        GetSystemTasksAndNotify(longpath, longsize);
                }

                return rt;
            }
        }

        /// <summary>
        /// Wraps a single entry with size 0 in a list and passes it to FileChangeManager.
        /// </summary>
        private void NotifyChange(string path, FileChangeAction action, ChangeEntryType type)
        {
            List<FileChangeEntry> entries = new List<FileChangeEntry>();
            entries.Add(new FileChangeEntry(action, path, type, 0));
            FileChangeManager.OnFileChanges(entries);
        }

        /// <summary>
        /// Reads the FileUploadProgress setting on every access; only a value that bool.Parse reads
        /// as true enables it, and a missing, empty, false or unparsable value yields false, the
        /// last one also being logged.
        /// </summary>
        private bool ShowFileUploadProgress
        {
            get
            {
                string settingValue = CSSettings.GetSingleSetting("FileUploadProgress", "WOSSettings");
                if (!string.IsNullOrEmpty(settingValue))
                {
                    try
                    {
                        bool value = bool.Parse(settingValue);
                        if (value == true) return true;
                    }
                    catch (Exception ex)
                    {
                        GTrace.TraceW("[ScheduleTask][ShowFileUploadProgress] failed: " + ex.ToString());
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Builds one tasksprogress UI command for the system sync task, sent only for an upload
        /// over 100 KiB (102 400 bytes) or when the system task reports more than 4 in
        /// sTaskFinished; the shown size is the summed TotalSize of its running, pending and failed
        /// subtasks.
        /// </summary>
        private void GetSystemTasksAndNotify(string path, long size)
        {
            try
            {
                int sTaskStart = 0, sTaskFinished = 0, sTaskTotal = 0, sTaskPending = 0, sTaskRunning = 0, sTaskFailed = 0;
                long totalProgressSize = 0;
                string longestTaskPath = "";
                TaskScheduler.GetSingleTaskStateEx(TaskScheduler.SystemSyncTaskId, ref sTaskStart, ref sTaskFinished, ref sTaskTotal, ref sTaskPending, ref sTaskRunning, ref sTaskFailed);

                //if huge file, or multiple uploading in background, then we need show it
                if ((size > 100 * 1024) || (sTaskFinished > 4))
                {
                    List<SubTask> subTasks = SubTaskMgr.GetRunningTasks(TaskScheduler.SystemSyncTaskId);
                    if (subTasks.Count > 0)
                    {
                        // The shown path prefers the first running subtask, then the first pending
                        // one, and otherwise the path that triggered this call.
                        longestTaskPath = subTasks[0].Para1;
                        totalProgressSize = subTasks.Sum(subTask => subTask.TotalSize);
                    }

                    List<SubTask> subTasksPending = SubTaskMgr.GetPendingTasks(TaskScheduler.SystemSyncTaskId);
                    if (subTasksPending.Count > 0)
                    {
                        if (string.IsNullOrEmpty(longestTaskPath))
                        {
                            longestTaskPath = subTasksPending[0].Para1;
                        }
                        totalProgressSize += subTasksPending.Sum(subTask => subTask.TotalSize);
                    }

                    List<SubTask> subTasksFailed = SubTaskMgr.GetFailedTasks(TaskScheduler.SystemSyncTaskId);
                    if (subTasksFailed.Count > 0)
                    {
                        totalProgressSize += subTasksFailed.Sum(subTask => subTask.TotalSize);
                    }

                    // With no sizes found, the triggering upload's size is shown instead; e.g.
                    // running subtasks of 200 and 300 bytes plus a pending one of 500 give 1000
                    // bytes, formatted by FormatBytes.
                    if (totalProgressSize == 0)
                        totalProgressSize = size;

                    // The count sent is sTaskFinished, or "1" when that is zero.
                    WebUICmdCenter.AddWebUICmd("tasksprogress", (longestTaskPath != "" ? longestTaskPath : path), (sTaskFinished > 0 ? sTaskFinished.ToString() : "1"), CommonUtilsShared.FormatBytes(totalProgressSize));

                }

                GTrace.TraceI("[ScheduleTask][GetSystemTasksAndNotify] Total: " + sTaskFinished.ToString() + ", Triggered: " + path);
            }
            catch (Exception ex)
            {
                // Errors while gathering stats are logged and swallowed, so the add that triggered
                // this still returns its own result.
                GTrace.TraceE("[ScheduleTask][GetSystemTasksAndNotify][ex]" + ex.ToString());
            }
        }

    }

}
