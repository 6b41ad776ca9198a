using System.Net.NetworkInformation;
using user;

namespace PelleNex
{
    /// <summary>
    /// Task states have explicit numbers, so stored values keep their meaning if members are added
    /// or reordered. Scheduled tasks and their sub tasks (SubTask.TaskState, the subtask table) use
    /// the same numbers; the other spellings are the same states.
    /// </summary>
    public enum SyncTaskStatus
    {
        WOS_SCH_TASK_PENDING = 0,
        Pending = 0,
        WATIING = 0,

        WOS_SCH_TASK_RUNNING = 1,
        RUNNING = 1,
        Processing = 1,

        WOS_SCH_TASK_PAUSED = 2,
        PAUSED = 2,
        Paused = 2,

        WOS_SCH_TASK_FAILED = 3,
        FAILED = 3,
        Failed = 3,

        WOS_SCH_TASK_NOT_EXIST = 4,
        INVALID_TASK = 4,

        WOS_SCH_TASK_COMPLETED = 5,
        Completed = 5,

        PAUSING = 6,

        // a deleted task; its sub task rows are never reset
        DELETED = 7,

        /// <summary>
        /// Fatal errors are not retried until the task is started again (SetTaskStateEx).
        /// </summary>
        WOS_SCH_FATAL_ERROR = 8, // the system error occured; files / folders are all paused with errors and waiting until system error fixed
        FAILED_NO_RETRY = 8,

    }
}
