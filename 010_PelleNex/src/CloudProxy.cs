/*
 * Polls a cloud relay for commands and runs them for this node. CloudPorxy holds one static
 * NodeRequestWorker, whose thread waits on an event while idle, polls XANodeRequest while the
 * channel is active, and passes each command to ProcessCommand. Mapped command names go to static
 * handlers queued on a task pool; each handler calls a client manager and answers with
 * XANodeResponse. Unmapped names go to ClientOSEnv. NotifyCommandChannelOpen signals the event to
 * wake an idle worker, and Stop sets the end flag, signals the event and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace PelleNex
{
    public class CloudPorxy
    {
        /// <summary>
        /// This is the only instance the static members use; it is null before Start and after
        /// Stop.
        /// </summary>
        private static NodeRequestWorker mNodeRequestWorker;
        public static void Start()
        {
            Trace.WriteLine("[cshell][CloudPorxy]Start");

            // Each Start builds a fresh worker, and the worker's own Start creates its task pool
            // and thread.
            mNodeRequestWorker = new NodeRequestWorker();
            mNodeRequestWorker.Start();
        }

        public static void Stop()
        {
            Trace.WriteLine("[cshell][CloudPorxy]Stop");

            // Calling Stop before Start, or a second time, does nothing because the reference is
            // cleared after the first stop.
            if (mNodeRequestWorker != null)
            {
                mNodeRequestWorker.Stop();
                mNodeRequestWorker = null;
            }
        }

        public static void NotifyCommandChannelOpen()
        {
            // Before Start or after Stop, the notification is dropped.
            if (mNodeRequestWorker != null)
            {
                mNodeRequestWorker.NotifyCommandChannelOpen();
            }
        }
    }

    public class NodeRequestWorker
    {
        private Thread mWorkerThread = null;
        /// <summary>
        /// Stop sets this flag and the worker loop reads it; the loop ends only when it comes back
        /// to its checks.
        /// </summary>
        private bool mEnd = false;
        /// <summary>
        /// Starts ten minutes in the past so that IsActiveChannel is false at first, and an idle
        /// client waits for a notification before its first poll.
        /// </summary>
        private DateTime mLastCmdTime = DateTime.Now.AddMinutes(-10);
        /// <summary>
        /// Auto-reset: each Set releases one WaitOne, and then the event clears itself.
        /// </summary>
        private EventWaitHandle mNotifyEvent;

        public NodeRequestWorker()
        {
            try
            {
                // A named event is system-wide, so another process that opens the same name can
                // wake this worker. If creating it throws, an unnamed local event is used instead.
                mNotifyEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "CSProxyWait");
            }
            catch (Exception)
            {
                mNotifyEvent = null;
            }
            if (mNotifyEvent == null)
            {
                mNotifyEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
            }
        }

        public void NotifyCommandChannelOpen()
        {
            mNotifyEvent.Set();
        }

        /// <summary>
        /// Created in Start and released in Stop; ProcessCommand queues mapped commands on it.
        /// </summary>
        AsynTaskPool mTaskProcessWorkers = null;

        /// <summary>
        /// Maps command names to handlers case-insensitively, so "getversion" finds
        /// HandleGetVersion.
        /// </summary>
        private static Dictionary<string, ProxyCommandHandler> mCmdMap;

        /// <summary>
        /// Built once per process. Add throws on a repeated name, which would make the type
        /// initializer fail.
        /// </summary>
        static NodeRequestWorker()
        {
            mCmdMap = new Dictionary<string, ProxyCommandHandler>(StringComparer.OrdinalIgnoreCase);
            mCmdMap.Add("GetVersion", HandleGetVersion);
            mCmdMap.Add("ListLocalDir", HandleListLocalDir);

            mCmdMap.Add("AddBackupSet", HandleAddBackupSet);
            mCmdMap.Add("DeleteBackupSet", HandleDeleteBackupSet);
            mCmdMap.Add("EditBackupSet", HandleEditBackupSet);
            mCmdMap.Add("PauseBackupSet", HandlePauseBackupSet);
            mCmdMap.Add("ResumeBackupSet", HandleResumeBackupSet);
            mCmdMap.Add("ForceStartBackupSet", HandleForceStartBackupSet);

            mCmdMap.Add("AddTargetFolder", HandleAddTargetFolder);
            mCmdMap.Add("EditTargetFolder", HandleEditTargetFolder);
            mCmdMap.Add("DeleteTargetFolder", HandleDeleteTargetFolder);

            mCmdMap.Add("PollBackupSetRun", HandlePollBackupSetRun);

            mCmdMap.Add("AddSnapShot", HandleAddSnapShot);

            mCmdMap.Add("DeleteRestoreTask", HandleDeleteRestoreTask);
            mCmdMap.Add("GetRestoreAudit", HandleGetRestoreAudit);
            mCmdMap.Add("PollRestoreTaskStatus", HandlePollRestoreTaskStatus);
            mCmdMap.Add("AddRestoreTask", HandleAddRestoreTask);

            // On other clients these two names are not in the map, so ProcessCommand forwards them
            // to ClientOSEnv.HandleCloudProxyCmd.
            if (ClientOSEnv.DotNetOnlyClient)
            {
                mCmdMap.Add("AttachFolder", HandleAttacheFolder);
                mCmdMap.Add("GetTaskList", HandleGetTaskList);
            }
        }

        private static void HandleGetTaskList(string CmdId, string Cmd, string Para)
        {
            // Replies with success and an empty result, without listing any tasks.
            GTrace.TraceI("[NodeRequestWorker][GtaskList][notimpl]:" + CmdId);
            NamespaceAPIBase.XANodeResponse(CmdId, "", true);
        }
        private static void HandleAttacheFolder(string CmdId, string Cmd, string Para)
        {
            // Para must split on a newline into exactly two parts. "a\nb" gives two parts and is
            // accepted, while "a" gives one and "a\nb\n" gives three (the last one empty), so both
            // fail.
            string[] split = Para.Split(new char[] { '\n' });
            if (split.Length != 2)
            {
                GTrace.TraceE("[NodeRequestWorker][Attachedfolder]bad para:" + Para);
                NamespaceAPIBase.XANodeResponse(CmdId, "", false);
                return;
            }

            // The first part and the second part go to AddNewAttachedFoler in that order. The
            // reply carries no text, only the success flag.
            WOSRESULT ret = AttachedFolderMgr.AddNewAttachedFoler(split[0], split[1]);
            if (ret.Success)
            {
                GTrace.TraceI("[NodeRequestWorker][Attachedfolder]" + Para + ", done");
                NamespaceAPIBase.XANodeResponse(CmdId, "", true);

            }
            else
            {
                GTrace.TraceE("[NodeRequestWorker][Attachedfolder]" + Para + ", failed:" + ret.Reason);
                NamespaceAPIBase.XANodeResponse(CmdId, "", false);
            }
        }
        private static void HandleGetVersion(string CmdId, string Cmd, string Para)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // Any environment other than the two Windows types is reported with the Mac label.
            if (ClientOSEnv.ClientEnvType == EnvOSType.winclient)
            {
                // The header holds the label and "3" on separate lines, and AppendLine adds one
                // more line break after it.
                builder.AppendLine("Windows Client" + "\n" + "3");
            }
            else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
            {
                builder.AppendLine("Server Agent" + "\n" + "3");
            }
            else
            {
                builder.AppendLine("Mac Client" + "\n" + "3");
            }

            // All counters start at zero and GetTaskStateEx fills them through ref. Only committed
            // count, state, error code and pending out are reported.
            int errorCode = 0;
            bool ret;
            int state = 0;
            int committedCount = 0;
            int runtime = 0;
            int pausedCount = 0;
            int pendingOut = 0;
            int lastAttampt = 0;

            ret = TaskScheduler.GetTaskStateEx(TaskScheduler.SystemSyncTaskId, ref runtime, ref pausedCount, ref committedCount, ref pendingOut, ref state, ref errorCode, ref lastAttampt);
            // If the lookup fails, the status line is left out but the reply is still sent as a
            // success. Example: task id 7, committed 10, state 2, error 0 and pending 3 give
            // "7;10;2;0;3;0", with the last field always 0.
            if (ret)
            {
                builder.Append(TaskScheduler.SystemSyncTaskId + ";" + committedCount + ";"
                    + state + ";" + errorCode + ";" + pendingOut + ";0");
            }

			GTrace.TraceI("[NodeRequestWorker][GetVersion]:" + CmdId + "," + builder);
			NamespaceAPIBase.XANodeResponse(CmdId, builder.ToString(), true);
        }

        private static void HandleListLocalDir(string CmdId, string Cmd, string Para)
        {
            // Para is the folder to list. A null result and an unsuccessful result are both
            // answered with a failure and no listing.
            user.DirResult result = ClientOSEnv.LocalListDir(Para, null);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to enumerate folder content", false);
                GTrace.TraceE("[NodeRequestWorker][LocalList] filed" + Para);
                return;
            }

            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to enumerate folder content:" + result.Reason, false);
                GTrace.TraceE("[NodeRequestWorker][LocalList] filed:" + Para + "," + result.Reason);
                return;
            }

            try
            {
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                foreach (user.FileNode node in result.Contents)
                {
                    // Only folders are reported; files are skipped.
                    if (node.IsFolder == false)
                    {
                        continue;
                    }
                    // name \t folder
                    if (!string.IsNullOrEmpty(Para))
                    {
                        // Each line is the display name, a tab, then the path. With Para "C:\Data"
                        // and key "Docs" the path is "C:\Data\Docs"; with an empty Para the key
                        // alone is the path.
                        builder.AppendLine(node.DisplayName + "\t" + Para + "\\" + node.Key);
                    }
                    else
                    {
                        builder.AppendLine(node.DisplayName + "\t" + node.Key);
                    }

                }

				// Carriage returns are removed so that lines are separated by "\n" alone, whatever
				// Environment.NewLine is.
				NamespaceAPIBase.XANodeResponse(CmdId, builder.ToString().Replace("\r", ""), true);
				GTrace.TraceI("[NodeRequestWorker][LocalList]" + Para + "," + builder);
			}
            catch (Exception ex)
            {
                // An exception while building or sending the listing is only traced.
                GTrace.TraceException("NodeRequestWorker][LocalList]", ex);
            }

        }
        private static void HandleAddBackupSet(string CmdId, string Cmd, string Para)
        {
            // The backup handlers below share one pattern. A null result sends a failure reply, a
            // result with Success false sends a failure reply with Reason appended, and success
            // sends "done" or the result's Context.
            user.Result result = ClientBackupMgr.AddNewBackupSet(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }


        private static void HandleAddTargetFolder(string CmdId, string Cmd, string Para)
        {
            // Para is passed through without parsing; ClientBackupMgr decides how to read it.
            user.Result result = ClientBackupMgr.AddTargetFolder(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add target folder", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add target folder:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }


        private static void HandleEditTargetFolder(string CmdId, string Cmd, string Para)
        {
            user.Result result = ClientBackupMgr.EditTargetFolder(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add target folder", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add target folder:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }


        private static void HandleDeleteTargetFolder(string CmdId, string Cmd, string Para)
        {
            user.Result result = ClientBackupMgr.DeleteTargetFolder(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add target folder", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add target folder:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }


        private static void HandlePollBackupSetRun(string CmdId, string Cmd, string Para)
        {
            // The poll handlers reply with result.Context instead of "done", which carries the
            // requested data back to the relay.
            user.Result result = ClientBackupMgr.PollBackupSetRun(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, result.Context, true);
        }

        private static void HandlePollRestoreTaskStatus(string CmdId, string Cmd, string Para)
        {
            user.Result result = ClientBackupMgr.PollRestoreTaskStatus(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, result.Context, true);
        }


        private static void HandleAddRestoreTask(string CmdId, string Cmd, string Para)
        {
            // Adding a restore task also replies with Context rather than "done".
            user.Result result = ClientBackupMgr.AddRestoreTask(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, result.Context, true);
        }


        private static void HandleGetRestoreAudit(string CmdId, string Cmd, string Para)
        {
            // The audit content is returned in Context.
            user.Result result = ClientBackupMgr.GetRestoreAudit(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to get audit trace", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to get audit trace:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, result.Context, true);
        }

        private static void HandleAddSnapShot(string CmdId, string Cmd, string Para)
        {

            // The snapshot request passes the raw Para and replies "done" on success.
            user.Result result = ClientBackupMgr.AddSnapshot(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add snapshot", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add snapshot:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }

        private static void HandleEditBackupSet(string CmdId, string Cmd, string Para)
        {
            user.Result result = ClientBackupMgr.EditBackupSet(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to add backup set:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }

        private static void HandleDeleteBackupSet(string CmdId, string Cmd, string Para)
        {
            user.Result result = ClientBackupMgr.DeleteBackupSet(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to delete backup set", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to delete backup set:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }



        private static void HandleDeleteRestoreTask(string CmdId, string Cmd, string Para)
        {
            // Deleting a restore task replies "done", unlike the restore add and poll handlers,
            // which return Context.
            user.Result result = ClientBackupMgr.DeleteRestoreTask(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to delete restore task", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to delete restore task:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }

        private static void HandlePauseBackupSet(string CmdId, string Cmd, string Para)
        {
            // Pause, resume and force start differ only in which ClientBackupMgr method they call
            // and in their failure text.
            user.Result result = ClientBackupMgr.PauseBackupSet(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to pause backup set", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to pause backup set:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }


        private static void HandleResumeBackupSet(string CmdId, string Cmd, string Para)
        {
            user.Result result = ClientBackupMgr.ResumeBackupSet(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to resume backup set", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to resume backup set:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }

        private static void HandleForceStartBackupSet(string CmdId, string Cmd, string Para)
        {
            user.Result result = ClientBackupMgr.ForceStartBackupSet(Para);
            if (result == null)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to force start", false);
                return;
            }
            if (result.Success == false)
            {
                NamespaceAPIBase.XANodeResponse(CmdId, "failed to force start:" + result.Reason, false);
                return;
            }
            NamespaceAPIBase.XANodeResponse(CmdId, "done", true);
        }

        public void Start()
        {
            // Cleared so that a worker that was stopped can be started again.
            mEnd = false;
            // The pool is created before the thread starts because the loop can queue a command on
            // it as soon as the first poll returns.
            mTaskProcessWorkers = new AsynTaskPool(5);
            ThreadStart work = new ThreadStart(WorkerFunc);
            mWorkerThread = new Thread(work);
            mWorkerThread.Start();
        }

        public void Stop()
        {
            // The flag is set before signalling so that a loop woken from WaitOne sees it and
            // returns.
            mEnd = true;
            if (mWorkerThread != null)
            {
                // Wakes the loop if it is blocked in the ten-second wait. A sleep or a poll
                // already in progress still runs to its end before the loop checks mEnd.
                mNotifyEvent.Set();
                // Blocks the caller until the loop exits, which can take as long as the current
                // poll or sleep.
                mWorkerThread.Join();
                mWorkerThread = null;
            }

            // The pool is dropped only after the thread has ended, since only that thread queues
            // work on it.
            mTaskProcessWorkers = null;

            GTrace.TraceI("[NodeRequestWorker]stopped");
        }

        /// <summary>
        /// The WOS_RELAY_CONNECTED counter tracks poll state: 0 at start, 2 while polling, 1 after a failed poll.
        /// </summary>
        private void WorkerFunc()
        {
            GTrace.TraceI("[NodeRequestWorker]WorkFunc");
            // Reset to 0 at the start of each run.
            TraceCounter.SetCounter(TraceCounter.WOS_RELAY_CONNECTED, 0);

            while (!mEnd)
            {
                // While offline, only the server agent keeps polling; other clients check again
                // every five seconds.
                if (TraceCounter.WOS_IS_OFFLINE && ClientOSEnv.ClientEnvType != EnvOSType.winsvragent)
                {
                    GTrace.TraceE("[NodeRequestWorker]offline ignore\n");
                    CommonUtilsShared.Sleep(5000);
                    continue;
                }

                // Clients other than the server agent poll only when the keep-channel flag is set
                // or a command or notification came within the last 120 seconds. Otherwise they
                // wait up to ten seconds for NotifyCommandChannelOpen and then check again.
                if (ClientOSEnv.ClientEnvType != EnvOSType.winsvragent && TraceCounter.WOS_KEEP_CMD_CHANNLE == false && IsActiveChannel() == false)
                {
                    if (mNotifyEvent.WaitOne(10000) == false)
                    {
                        continue;
                    }

                    GTrace.TraceI("[NodeRequestWorker]notified\n");
                    // A notification counts as activity, so the loop polls without waiting again
                    // for the next 120 seconds.
                    mLastCmdTime = DateTime.Now;
                    if (mEnd)
                    {
                        return;
                    }
                }

                // Marks polling in progress before the request is made.
                TraceCounter.SetCounter(TraceCounter.WOS_RELAY_CONNECTED, 2);
                user.NodeRequestResult NodeRequest = PollRequest();
                if (NodeRequest == null)
                {
                    GTrace.TraceE("[NodeRequestWorker]Poll failed\n");
                    TraceCounter.SetCounter(TraceCounter.WOS_RELAY_CONNECTED, 1);
                    CommonUtilsShared.Sleep(2000);
                    continue;
                }

                if (NodeRequest.Success == false)
                {
                    // A failed result whose command is NOP, in any case, is not treated as an
                    // error and leaves the counter at 2. Other failures set it to 1. Both pause
                    // two seconds.
                    if (string.IsNullOrEmpty(NodeRequest.Cmd) || string.Compare(NodeRequest.Cmd, "NOP", true) != 0)
                    {
                        GTrace.TraceE("[NodeRequestWorker]Poll failed:" + NodeRequest.Reason);
                        TraceCounter.SetCounter(TraceCounter.WOS_RELAY_CONNECTED, 1);
                    }
                    CommonUtilsShared.Sleep(2000);
                    continue;
                }

                // Mapped commands return here as soon as they are queued, so the next poll starts
                // while they run.
                ProcessCommand(NodeRequest);

            }
        }


        private bool IsActiveChannel()
        {
            // Example: after a command at t=0 this stays true through t=119 s. From t=120 s it is
            // false, and an idle client goes back to waiting.
            if ((DateTime.Now - mLastCmdTime).TotalSeconds < 120)
            {
                return true;
            }

            return false;
        }

        private void ProcessCommand(user.NodeRequestResult nrr)
        {

            // Empty and NOP commands are dropped without updating mLastCmdTime, so they do not
            // keep the channel active.
            if (string.IsNullOrEmpty(nrr.Cmd) || string.Compare(nrr.Cmd, "NOP", true) == 0)
            {
                Trace.WriteLine("[cshell][NodeRequestWorker]ProcessCommand, ignore dummy command:" + nrr.CmdId + "," + nrr.Cmd + "," + nrr.Para);
                return;
            }


            if (string.IsNullOrEmpty(nrr.Cmd))
            {
                GTrace.TraceE("[NodeRequestWorker]ProcessCommand:" + nrr.CmdId + "," + nrr.Cmd + "," + nrr.Para);
                return;
            }

            GTrace.TraceI("[NodeRequestWorker]ProcessCommand:" + nrr.CmdId + "," + nrr.Cmd + "," + nrr.Para);
            // Every real command, mapped or not, extends the active window by another 120 seconds.
            mLastCmdTime = DateTime.Now;

            // Names missing from the map are handed to ClientOSEnv on this thread instead of being
            // queued.
            if (!mCmdMap.ContainsKey(nrr.Cmd))
            {
                ClientOSEnv.HandleCloudProxyCmd(nrr.CmdId, nrr.Cmd, nrr.Para);

                return;
            }

            try
            {
                // The lookup and the queuing are inside try, so an exception is traced and the
                // loop goes on.
                ProxyCommandHandler handler = mCmdMap[nrr.Cmd];
                if (handler == null)
                {
                    Trace.WriteLine("[cshell][NodeRequestWorker]ProcessCommand, no handler:" + nrr.CmdId + "," + nrr.Cmd + "," + nrr.Para);
                }
                // The handler runs later through AsyncHandleCloudProxyCmd.DoWork, after this
                // method has returned.
                mTaskProcessWorkers.AddTaskItem(new AsyncHandleCloudProxyCmd(
                            handler, nrr.CmdId, nrr.Cmd, nrr.Para));
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][NodeRequestWorker]ProcessCommand,ex:" + nrr.CmdId + "," + nrr.Cmd + "," + nrr.Para + "," + ex.ToString());
            }
        }

        private void SendBackNodeResponse(string CmdId, string ResultText, bool Success)
        {
            NamespaceAPIBase.XANodeResponse(CmdId, ResultText, Success);
        }

        user.NodeRequestResult PollRequest()
        {
            user.NodeRequestResult NodeRequest = null;
            try
            {
                // Passes the sync flag with each poll. An exception is turned into a result object
                // whose Reason holds the exception text, so WorkerFunc never sees the exception
                // itself.
                return NamespaceAPIBase.XANodeRequest(TraceCounter.WOS_IS_SYNCED);
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[NodeRequestWorker][ex]" + ex.ToString());
                NodeRequest = new user.NodeRequestResult();
                NodeRequest.Reason = ex.ToString();
            }

            return NodeRequest;
        }
    }
}
