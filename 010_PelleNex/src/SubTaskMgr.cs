/*
 * Gives static access to the sub-task table of a scheduled task. Each method opens a new
 * SubtaskTable for the given task ID, runs one query or update on it and returns the result, so
 * nothing is kept between calls. The failed counts add the FAILED and FAILED_NO_RETRY states
 * together. GetSystemFailedTasks merges the failed sub-tasks of the two system sync tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelleNex
{
    public class SubTaskMgr
    {
        static public List<SubTask> GetFailedTasks(string TaskId)
        {
            SubtaskTable st = new SubtaskTable(TaskId);
            return st.GetFailedTasks();
        }

        static public List<SubTask> GetRunningTasks(string TaskId)
        {
            SubtaskTable st = new SubtaskTable(TaskId);
            return st.GetRunningTasks();
        }

        static public List<SubTask> GetPendingTasks(string TaskId)
        {
            SubtaskTable st = new SubtaskTable(TaskId);
            return st.GetPendingTasks();
        }

        /// <summary>
        /// Pending here means the WATIING state only.
        /// </summary>
        static public int GetPendingTaskCount(string TaskId)
        {
            SubtaskTable st = new SubtaskTable(TaskId);
            return st.GetTaskCountByState(SyncTaskStatus.WATIING);
        }

        /// <summary>
        /// For example, 3 FAILED plus 2 FAILED_NO_RETRY rows give 5.
        /// </summary>
        static public int GetFailedTaskCount(string TaskId)
        {
            SubtaskTable st = new SubtaskTable(TaskId);
            return st.GetTaskCountByState(SyncTaskStatus.FAILED) + st.GetTaskCountByState(SyncTaskStatus.FAILED_NO_RETRY);
        }


        /// <summary>
        /// If the sync task has more than 30 failures, that list is returned at once and the
        /// sync-down task is never queried. Otherwise the sync-down failures are appended to the
        /// same list object. For example, 5 and 4 give a list of 9, while 31 give 31.
        /// </summary>
        static public List<SubTask> GetSystemFailedTasks()
        {
            List<SubTask> tasks = GetFailedTasks(TaskScheduler.SystemSyncTaskId);
            if ((tasks != null) && (tasks.Count > 30))
                return tasks;
            List<SubTask> down_tasks = GetFailedTasks(TaskScheduler.SystemSyncDownTaskId);
            if ((down_tasks == null) || (down_tasks.Count == 0))
                return tasks;
            // Reached only when the sync-down list has entries, so a null sync-task result still
            // yields the sync-down failures.
            if (tasks == null)
                return down_tasks;
            foreach (SubTask st in down_tasks)
            {
                tasks.Add(st);
            }
            return tasks;
        }

        /// <summary>
        /// TotalSub is derived rather than read, so sub-tasks in any state other than failed,
        /// running or waiting are not counted. For example, Failed 2, Running 1 and Pending 7 give
        /// TotalSub 10. Returns true whenever the counts are read.
        /// </summary>
        static public bool GetTaskInfo(string TaskId, ref int TotalSub, ref int Running, ref int Failed, ref int Pending)
        {
            SubtaskTable st = new SubtaskTable(TaskId);
            Failed = st.GetTaskCountByState(SyncTaskStatus.FAILED) + st.GetTaskCountByState(SyncTaskStatus.FAILED_NO_RETRY);
            Running = st.GetTaskCountByState(SyncTaskStatus.RUNNING);
            Pending = st.GetTaskCountByState(SyncTaskStatus.WATIING);
            TotalSub = Failed + Running + Pending;
            return true;
        }

        static public bool ExistTaskByPath(string TaskId, string fileName)
        {
            SubtaskTable st = new SubtaskTable(TaskId);
            return st.ExistTaskByPath(fileName);
        }

        static public bool SetTaskState(string TaskId, SyncTaskStatus TaskState)
        {
            SubtaskTable st = new SubtaskTable(TaskId);
            return st.SetTaskState(TaskState);
        }

        static public bool DeleteSubTask(string TaskId, Int64 Index)
        {
            SubtaskTable st = new SubtaskTable(TaskId);
            return st.DeleteSubTask(Index);
        }

        /// <summary>
        /// Used by TaskScheduler.StartNowScheduledTask, whereas the plain SetTaskState is used on
        /// resume.
        /// </summary>
        static public bool SetTaskStateEx(string TaskId, SyncTaskStatus TaskState)
        {
            SubtaskTable st = new SubtaskTable(TaskId);
            return st.SetTaskStateEx(TaskState);
        }
        /// <summary>
        /// A table is opened only so that it can be closed. TaskScheduler.DeleteScheduledTask calls
        /// this after the store deletes the task.
        /// </summary>
        static public bool Close(string TaskId)
        {
            SubtaskTable st = new SubtaskTable(TaskId);
            return st.Close();
        }
    }
}
