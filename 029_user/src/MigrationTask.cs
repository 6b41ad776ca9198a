using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using VelteZo;

namespace user
{
    /// <summary>
    /// Base of the storage migration background tasks. ProcessTask decodes the task parameters,
    /// lists the source into subtasks (stored in xaf_SubTasks), runs the pending subtasks on the
    /// async handler and commits when nothing failed. A task whose status is set to "2" (paused)
    /// stops at the next check and is started over when it is queued again.
    /// </summary>
    public abstract class MigrationTask : MigrationTaskInterface, AsyncTaskHandlerInterface
    {
        protected GladBackgroundTask m_Task = null;
        protected AsyncTaskHandler m_AsyncHandler = null;
        protected string MigrationType = "[MIGRATION]";

        /// <summary>
        /// Subtasks created but not yet stored; subclasses store them in batches of 100.
        /// </summary>
        protected List<GladSubtask> m_SubTasks = new List<GladSubtask>();
        protected List<GladSubtask> m_RunningTask = new List<GladSubtask>();
        protected List<GladSubtask> m_FinishSubTasks = new List<GladSubtask>();
        protected object m_SubtaskLock = new object();
        protected long CurrentSubtaskid = 0;
        protected long m_TotalFailedTask = 0;

        protected string[] m_Parts = null;
        protected Guid m_DomainId = Guid.Empty;
        protected string m_Token = null;
        protected string Configure = null;
        protected string m_SrcPwd = null;
        protected string m_DstPwd = null;
        protected VelteZoDescriptor m_dstgd = null;
        protected WcfClientLibStorage m_origclient = null;
        protected WcfClientLibStorage m_targetclient = null;

        /// <summary>
        /// Reads the task parameters and sets up the source and target clients.
        /// </summary>
        public abstract bool DecodeTaskParameter();
        public abstract bool CreateSubtasks();
        public abstract bool OnCommit();
        public abstract void HandleSingleTask(GladSubtask subTask);
        public abstract Stream GetOriginalFileStream(GladSubtask subTask, string Uri, ref HttpWebResponse webRes, ref long FileSize, ref FAILED_REASON Rea);

        /// <summary>
        /// Runs a stored "createfoldertask" subtask; only tasks that defer folder listing use it.
        /// </summary>
        public virtual void HandleCreateFolderTask(GladSubtask subTask)
        {
        }

        public string GetTaskId()
        {
            return m_Task.TaskId;
        }

        /// <summary>
        /// The stored task status, or null when it cannot be read.
        /// </summary>
        public string GetTaskStatus()
        {
            return BackgroudTaskMgr.GetTaskStatus(m_Task.TaskId);
        }

        public bool IsTaskPaused()
        {
            return GetTaskStatus() == BackgroudTaskMgr.StatusPaused;
        }

        /// <summary>
        /// The counters, then one line per subtask being copied: path, bytes done, total bytes.
        /// </summary>
        public string GetCurrentStatus()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(m_Task.TotalTaskCount + "," + m_Task.ProcessedCount + "," + m_Task.FailedTaskCount + "," + m_Task.SkippedTaskCount);
            lock (m_RunningTask)
            {
                foreach (GladSubtask st in m_RunningTask)
                    sb.AppendLine(st.TaskPara1.Split('\n')[0] + "," + st.ProgressSize + "," + st.TotalSize);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Error entries also become the task's last error; verbose entries go only to the trace
        /// listener, the rest also to the task log.
        /// </summary>
        public void AddProcessAudit(SeedDataAuditType type, string trace)
        {
            if (type == SeedDataAuditType.error)
                BackgroudTaskMgr.SetTaskLastError(m_Task.TaskId, trace);

            Trace.WriteLine("[SeedAudit][" + type + "]" + MigrationType + trace);

            if (type == SeedDataAuditType.verbose)
                return;

            m_Task.AddLogEntry("[" + type + "]" + trace);
        }

        public bool ProcessTask()
        {
            try
            {
                AddProcessAudit(SeedDataAuditType.info, "start task:" + m_Task.TaskId + "," + m_Task.TaskDesc);

                if (!DecodeTaskParameter())
                    return false;

                if (!CreateSubtasks())
                    return false;

                if (!ProcessSubTasks())
                    return false;

                // Nothing is switched over while a subtask failed or the task was paused.
                if (m_Task.FailedTaskCount > 0 || IsTaskPaused())
                    return false;

                AddProcessAudit(SeedDataAuditType.info, "commit task:" + m_Task.TaskId);
                return OnCommit();
            }
            catch (Exception e)
            {
                AddProcessAudit(SeedDataAuditType.error, "task failed:" + m_Task.TaskId + "," + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Runs every pending subtask, including those that running subtasks add, in SubtaskId order
        /// and 500 at a time. Returns false when the task is paused.
        /// </summary>
        bool ProcessSubTasks()
        {
            string pending = SubtaskStatus.pending.ToString();
            long next = 0;
            m_TotalFailedTask = 0;

            while (true)
            {
                long min, max, total;
                GladDBSubTaskMgr.GetTaskStat(m_Task.TaskId, pending, out min, out max, out total);
                if (total == 0 || max < next)
                    break;

                for (long start = Math.Max(min, next); start <= max; start += 500)
                {
                    if (IsTaskPaused())
                    {
                        FinishBatch();
                        return false;
                    }

                    List<GladSubtask> list = GladDBSubTaskMgr.GetSubTasks(m_Task.TaskId, pending, start, start + 500);
                    if (list == null)
                        continue;

                    foreach (GladSubtask st in list)
                    {
                        if (st.TaskName == "createfoldertask")
                        {
                            HandleCreateFolderTask(st);
                            AddFinishedTask(st);
                        }
                        else
                        {
                            m_AsyncHandler.ScheduleTask(st);
                        }
                    }
                }
                next = max + 1;

                FinishBatch();
            }

            FinishBatch();
            return true;
        }

        /// <summary>
        /// Waits for the scheduled subtasks, then stores what they added and what finished.
        /// </summary>
        void FinishBatch()
        {
            m_AsyncHandler.WaitAllDone();

            lock (m_SubTasks)
            {
                GladDBSubTaskMgr.AddSubTasks(m_SubTasks);
                m_SubTasks.Clear();
            }

            lock (m_SubtaskLock)
            {
                GladDBSubTaskMgr.UpdateSubtaskStatus(m_FinishSubTasks);
                m_FinishSubTasks.Clear();
            }

            BackgroudTaskMgr.SetTaskProgress(m_Task.TaskId, m_Task.TotalTaskCount, m_Task.ProcessedCount, m_Task.FailedTaskCount, m_Task.SkippedTaskCount);
        }

        /// <summary>
        /// Records a handled subtask; one whose status was left pending counts as completed. The
        /// status of every 100 is stored at once.
        /// </summary>
        protected void AddFinishedTask(GladSubtask subTask)
        {
            if (subTask.Status == SubtaskStatus.pending.ToString())
                subTask.Status = SubtaskStatus.completed.ToString();

            lock (m_Task)
            {
                m_Task.ProcessedCount++;
            }

            lock (m_SubtaskLock)
            {
                m_FinishSubTasks.Add(subTask);
                if (m_FinishSubTasks.Count >= 100)
                {
                    GladDBSubTaskMgr.UpdateSubtaskStatus(m_FinishSubTasks);
                    m_FinishSubTasks.Clear();
                    BackgroudTaskMgr.SetTaskProgress(m_Task.TaskId, m_Task.TotalTaskCount, m_Task.ProcessedCount, m_Task.FailedTaskCount, m_Task.SkippedTaskCount);
                }
            }
        }

        /// <summary>
        /// Copies one file: TaskPara1 is "source path\nlast modified", TaskPara2 the target path
        /// when it differs from the source. A source that no longer exists is counted as skipped.
        /// </summary>
        protected bool HandleCopyFile(GladSubtask subTask)
        {
            string[] parts = subTask.TaskPara1.Split('\n');
            string srcPath = parts[0];
            string dstPath = string.IsNullOrEmpty(subTask.TaskPara2) ? srcPath : subTask.TaskPara2;
            DateTime lastModified = DateTime.Now;
            if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]))
                DateTime.TryParse(parts[1], out lastModified);

            HttpWebResponse webRes = null;
            long fileSize = 0;
            FAILED_REASON rea = default(FAILED_REASON);
            Stream stm = null;
            try
            {
                stm = GetOriginalFileStream(subTask, srcPath, ref webRes, ref fileSize, ref rea);
                if (stm == null)
                {
                    if (rea == FAILED_REASON.ITEM_MISSED || rea == FAILED_REASON.NOT_FOUND)
                    {
                        lock (m_Task)
                        {
                            m_Task.SkippedTaskCount++;
                        }
                        AddProcessAudit(SeedDataAuditType.info, "source no longer exists, skipped:" + srcPath);
                        return true;
                    }
                    AddProcessAudit(SeedDataAuditType.error, "failed to open source:" + srcPath + "," + rea);
                    return false;
                }

                if (!string.IsNullOrEmpty(m_SrcPwd))
                    stm = new DataAtRestStream(m_SrcPwd, stm);

                string config = m_dstgd != null ? m_dstgd.RawXml : Configure;
                ChunkUploadSessionResult session = UploadSessionMgr.BeginUploadSession(m_Token, dstPath, "" + fileSize, "0",
                    lastModified.ToUniversalTime().ToString("u"), config, m_DomainId);
                if (session == null || !session.Success)
                {
                    AddProcessAudit(SeedDataAuditType.error, "failed to get upload session:" + dstPath + "," + (session == null ? "" : session.Reason));
                    return false;
                }

                string sessionId = session.SessionId;
                long chunkSize = session.ChunkSize > 0 ? session.ChunkSize : 8 * 1024 * 1024;
                subTask.TotalSize = fileSize;
                long offset = 0;
                while (offset < fileSize)
                {
                    long seg = Math.Min(chunkSize, fileSize - offset);
                    byte[] buffer = new byte[seg];
                    long read = 0;
                    while (read < seg)
                    {
                        int c = stm.Read(buffer, (int)read, (int)(seg - read));
                        if (c == 0)
                            throw new Exception("Connection lost");
                        read += c;
                    }

                    Result rc = null;
                    for (int retry = 0; retry < 3 && (rc == null || !rc.Success); retry++)
                    {
                        using (MemoryStream ms = new MemoryStream(buffer))
                        {
                            rc = UploadSessionMgr.UploadChunk(sessionId, ms, offset, seg, config, m_DomainId, m_DstPwd);
                        }
                    }
                    if (rc == null || !rc.Success)
                    {
                        AddProcessAudit(SeedDataAuditType.error, "failed to upload:" + dstPath + "," + (rc == null ? "" : rc.Reason));
                        return false;
                    }

                    sessionId = rc.Context;
                    offset += seg;
                    subTask.ProgressSize += seg;
                }

                Result re = UploadSessionMgr.EndUploadSession(sessionId, config, m_DomainId);
                if (re == null || !re.Success)
                {
                    AddProcessAudit(SeedDataAuditType.error, "failed to commit upload:" + dstPath + "," + (re == null ? "" : re.Reason));
                    return false;
                }

                m_targetclient.Storage_SetLastModified(dstPath, lastModified);
                return true;
            }
            catch (Exception e)
            {
                AddProcessAudit(SeedDataAuditType.error, "failed to copy:" + srcPath + "," + e.Message);
                subTask.Note = e.Message;
                return false;
            }
            finally
            {
                if (stm != null)
                    stm.Dispose();
                if (webRes != null)
                    webRes.Close();
            }
        }

        /// <summary>
        /// Writes a stream straight into the file system storage through an upload ticket.
        /// </summary>
        protected FAILED_REASON UploadFilebyTicket(GladSubtask gsub, string t, Stream fs, long Size)
        {
            gsub.TotalSize = Size;
            FAILED_REASON ret = GITWorker.UploadFilebyTicket(t, fs, Size);
            if (ret != FAILED_REASON.SUCCESS)
                return ret;
            gsub.ProgressSize = Size;
            return FAILED_REASON.SUCCESS;
        }
    }
}
