/*
 * Forwards each scheduling call from the device-side interface to the static TaskScheduler and
 * SubTaskMgr classes, holding no state of its own. TaskScheduler.StartTaskProcess installs an
 * instance as ClientOSEnv.DeviceTaskScheduler. The three sync helpers read the system sync task ID
 * and the sync-down task ID, which TaskScheduler looks up lazily, and log both. They then apply
 * the same pause, resume or start-now call to each ID that is set, sync task first.
 */
using System;
using System.Threading.Tasks;

namespace PelleNex
{
    public class DevScheduler : ITaskSchedulerInterface
    {
        public WOSRESULT PauseScheduledTask(string TaskId)
        {
            return TaskScheduler.PauseScheduledTask(TaskId);
        }

        public WOSRESULT ResumeScheduledTask(string TaskId)
        {
            return TaskScheduler.ResumeScheduledTask(TaskId);
        }

        public WOSRESULT StartNowScheduledTask(string TaskId)
        {
            return TaskScheduler.StartNowScheduledTask(TaskId);
        }

        public WOSRESULT DeleteScheduledTask(string TaskId)
        {
            return TaskScheduler.DeleteScheduledTask(TaskId);
        }

        /// <summary>
        /// An empty or unresolved ID is skipped instead of being passed to TaskScheduler. Each
        /// pause returns a WOSRESULT that is dropped here, so a failed pause shows up only in
        /// TaskScheduler's own error trace. Each read of the ID properties can trigger a store
        /// lookup while the ID is still unset.
        /// </summary>
        public void PauseSyncTask()
        {
            GTrace.TraceI("[devScheduler][PauseSyncTask]TaskScheduler.SystemSyncTaskId:" + (string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId) ? "" : TaskScheduler.SystemSyncTaskId));
            GTrace.TraceI("[devScheduler][PauseSyncTask]TaskScheduler.SystemSyncDownTaskId:" + (string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId) ? "" : TaskScheduler.SystemSyncDownTaskId));
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId))
                PauseScheduledTask(TaskScheduler.SystemSyncTaskId);

            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId))
                PauseScheduledTask(TaskScheduler.SystemSyncDownTaskId);
        }

        /// <summary>
        /// Resuming resets the sub-task states of each task as well as the task state, through
        /// TaskScheduler.ResumeScheduledTask.
        /// </summary>
        public void ResumeSyncTask()
        {
            GTrace.TraceI("[devScheduler][ResumeSyncTask]TaskScheduler.SystemSyncTaskId:" + (string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId) ? "" : TaskScheduler.SystemSyncTaskId));
            GTrace.TraceI("[devScheduler][ResumeSyncTask]TaskScheduler.SystemSyncDownTaskId:" + (string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId) ? "" : TaskScheduler.SystemSyncDownTaskId));
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId))
                ResumeScheduledTask(TaskScheduler.SystemSyncTaskId);
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId))
                ResumeScheduledTask(TaskScheduler.SystemSyncDownTaskId);
        }

        /// <summary>
        /// Start-now goes through TaskScheduler.StartNowScheduledTask, which resets sub-task states
        /// before asking the store to run the task.
        /// </summary>
        public void StartNowSyncTask()
        {
            GTrace.TraceI("[devScheduler][StartNowSyncTask]TaskScheduler.SystemSyncTaskId:" + (string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId) ? "" : TaskScheduler.SystemSyncTaskId));
            GTrace.TraceI("[devScheduler][StartNowSyncTask]TaskScheduler.SystemSyncDownTaskId:" + (string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId) ? "" : TaskScheduler.SystemSyncDownTaskId));
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncTaskId))
                StartNowScheduledTask(TaskScheduler.SystemSyncTaskId);
            if (!string.IsNullOrEmpty(TaskScheduler.SystemSyncDownTaskId))
                StartNowScheduledTask(TaskScheduler.SystemSyncDownTaskId);
        }

        /// <summary>
        /// The int Index is widened to Int64 for SubTaskMgr, and the bool it returns is discarded.
        /// </summary>
        public void DeleteSubTask(string TaskId, int Index)
        {
            SubTaskMgr.DeleteSubTask(TaskId, Index);
        }
    }
}
