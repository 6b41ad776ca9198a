/*
 * Restore-side handlers: ProcessRestoreTask serves the restore status in BackupHandler, and the
 * other three return the boolean that ProcessSubtasks turns into a completed or failed subtask
 * status.
 */
using PelleNex;
using user;

namespace DraviFen
{
    public partial class BackupTaskProcessor
    {
        private Result ProcessRestoreTask()
        {
            return null;
        }



        private bool RestoreFolder(GladBackupSubRunningTask gt)
        {
            return true;

        }
        private bool RestorePerm(GladBackupSubRunningTask gt)
        {
            return false;
        }

        private bool RestoreFile(GladBackupSubRunningTask gt)
        {
            return true;

        }
    }
}
