using System.Net.NetworkInformation;
using user;

namespace PelleNex
{
    /// <summary>
    /// Task states have explicit numbers, so stored values keep their meaning if members are added
    /// or reordered.
    /// </summary>
    public enum SyncTaskStatus
    {
        WOS_SCH_TASK_PENDING = 0,

        WOS_SCH_TASK_RUNNING = 1,

        WOS_SCH_TASK_PAUSED = 2,

        WOS_SCH_TASK_FAILED = 3,

        WOS_SCH_TASK_NOT_EXIST = 4,

        WOS_SCH_TASK_COMPLETED = 5,

        /// <summary>
        /// Takes 8 rather than 6, so 6 and 7 stay unused.
        /// </summary>
        WOS_SCH_FATAL_ERROR = 8, // the system error occured; files / folders are all paused with errors and waiting until system error fixed

    }
}
