/*
 * Declares scheduler operations on the sync task and on scheduled tasks by id. Scheduled-task
 * calls return a WOSRESULT; the others return nothing.
 */
using System;
using user;

namespace PelleNex
{
    //task scheduler interfaces
    public interface ITaskSchedulerInterface
    {
        void PauseSyncTask();
        void ResumeSyncTask();
        WOSRESULT PauseScheduledTask(string TaskId);
        WOSRESULT ResumeScheduledTask(string TaskId);
        WOSRESULT StartNowScheduledTask(string TaskId);
        WOSRESULT DeleteScheduledTask(string TaskId);
        void DeleteSubTask(string TaskId, int Index);
        void StartNowSyncTask();
    }

}
