/*
 * Declares every backup and restore operation as an interface. Each one returns a user.Result,
 * except MigrateLegacySettings. BackupSyncSubTask keeps one subtask table per task id and passes
 * each call straight to it. ClientBackupMgr is a static front with one method for each interface
 * member. Each of its methods reads ClientOSEnv.OSEnv.BackupManager on every call, so whatever
 * manager is set there when the call runs does the work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Data.Common;

namespace PelleNex
{
    //backup manager interface
    public interface BackupMgrInterface
    {
        /// <summary>
        /// The only operation with no result; it takes a settings record rather than a string.
        /// </summary>
        void MigrateLegacySettings(GSettingRecord gsr);
        user.Result PauseBackupSet(string SetId);
        user.Result ResumeBackupSet(string SetId);
        /// <summary>
        /// Calls named with Para take one string argument whose format is up to the implementation,
        /// unlike the calls that take a SetId or TaskId.
        /// </summary>
        user.Result AddSnapshot(string Para);
        user.Result GetSnapshots(string SetId);
        user.Result ForceStartBackupSet(string SetId);
        user.Result DeleteBackupSet(string SetId);
        user.Result SetBackupSetName(string SetId, string Name);
        user.Result PollBackupSetRun(string SetId);
        user.Result AddNewBackupSet(string Para);
        user.Result AddTargetFolder(string Para);
        user.Result EditTargetFolder(string Para);
        user.Result DeleteTargetFolder(string Para);
        user.Result EditBackupSet(string Para);
        user.Result AddRestoreTask(string Para);
        user.Result PollRestoreTaskStatus(string TaskId);
        user.Result GetRestoreAudit(string RestoreTaskId);
        user.Result GetRestoreAuditEx(string Para);
        user.Result DeleteRestoreTask(string TaskId);
        user.Result GetAllBackupSetsString();
        user.Result GetBackupSetStatus(string SetId);
        user.Result GetBackupSetTargetFolders(string SetId);
        user.Result GetBackupSetScheduleSettings(string SetId);
        user.Result SaveBackupSetScheduleSettings(string Para);
        user.Result ListSnapshotDir(string Para);
        user.Result GetPastBackupRuns(string SetId);
        user.Result GetDisplayPendingSubTasks(string Para);
        user.Result GetSubTaskCountByStatus(string Para);
        user.Result GetRestoreTasks();
        user.Result RetryRestoreTask(string Para);
        user.Result GetDeviceSnapshots(string Para);
        user.Result ListDeviceSnapshotDir(string Para);
        user.Result GetRestorePendingSubTasks(string Para);
        user.Result GetRestoreSubTaskCountByStatus(string Para);
        user.Result GetRestoreTask(string Para);
        user.Result GetRestoreTaskItems(string Para);
        user.Result GetRestoreRunningTasks(string Para);
    }

    //backup subtask manager
    public class BackupSyncSubTask
    {
        /// <summary>
        /// Task id given to the constructor and passed on to the table, so all calls on this
        /// instance work on that task's subtasks.
        /// </summary>
        private string mTaskId;
        //sub task table
        private BackupSyncSubTaskTable mBSSTable;
        //ctor
        public BackupSyncSubTask(string TaskId)
        {
            mTaskId = TaskId;
            // The table object is created once here and kept for the life of this wrapper.
            mBSSTable = new BackupSyncSubTaskTable(mTaskId);
        }
        //init
        public bool Initialize()
        {
            // Construction does not call this; the wrapper returns whatever the table reports.
            return mBSSTable.Initialize();
        }
        //add sub tasks to sub task table
        public void AddSubTasks(List<user.GladSubtask> SubTasks)
        {
            // The whole list is handed to the table in one call.
            mBSSTable.AddSubTasks(SubTasks);
        }
        //update sub task table
        public void UpdateSubtaskStatus(List<user.GladSubtask> SubTasks)
        {
            mBSSTable.UpdateSubtaskStatus(SubTasks);
        }
        //delete subtasks
        public void DeleteSubtasks(List<long> SubTasks)
        {
            // Takes subtask indexes, unlike DeleteSubTask, which removes a single index and
            // reports a bool.
            mBSSTable.DeleteSubtasks(SubTasks);
        }
        //reset subtasks
        public void ResetSubtasks()
        {
            mBSSTable.ResetSubtasks();
        }
        //reset failed subtasks
        public void ResetFailedSubtasks()
        {
            mBSSTable.ResetFailedSubtasks();
        }
        //restart all in9 exec and pending subtasks.
        public void RestartTask()
        {
            // Passed to the table unchanged; the wrapper adds no checks or locking of its own.
            mBSSTable.RestartTask();
        }
        //retrieve sub tasks from sub task table
        public List<user.GladSubtask> GetSubTasks(string Status,
                long StartIndex, long EndIndex)
        {
            // Range form: the status and the start and end indexes are passed unchanged to the
            // table.
            return mBSSTable.GetSubTasks(Status, StartIndex, EndIndex);
        }
        //get display sub tasks
        public List<SubTask> GetDisplaySubTasks(string Status, long MaxCount)
        {
            // Returns SubTask display items rather than GladSubtask records, capped by MaxCount
            // and passed to the table's GetDisplaySubTasksByStaus.
            return mBSSTable.GetDisplaySubTasksByStaus(Status, MaxCount);
        }
        //get subtasks by statu
        public List<user.GladSubtask> GetSubTasks(string Status, long MaxCount)
        {
            // Count form of GetSubTasks: the table takes the status and a maximum count rather
            // than an index range.
            return mBSSTable.GetSubTasks(Status, MaxCount);
        }
        //get num sub tasks
        public long GetSubTaskCount()
        {
            // Total count as the table reports it, with no status filter.
            return mBSSTable.GetSubTaskCount();
        }
        //delete one subtask by index
        public bool DeleteSubTask(long Index)
        {
            return mBSSTable.DeleteSubTask(Index);
        }
        /// <summary>
        /// Count of subtasks with the given status string.
        /// </summary>
        public long GetSubTaskCountByStatus(string Status)
        {
            return mBSSTable.GetSubTaskCountByStatus(Status);
        }
        /// <summary>
        /// Fills the minimum index, maximum index and total count for subtasks that the table's
        /// GetNonPeningTaskStat selects; the wrapper only forwards the out parameters.
        /// </summary>
        public void GetNonPeningTaskStat(out long MinIndex,
                    out long MaxIndex, out long TotalCount)
        {
            mBSSTable.GetNonPeningTaskStat(out MinIndex,
                    out MaxIndex, out TotalCount);
        }
        /// <summary>
        /// Same three outputs as above, but the table filters by the given status.
        /// </summary>
        public void GetTaskStat(string Status, out long MinIndex,
                    out long MaxIndex, out long TotalCount)
        {
            mBSSTable.GetTaskStat(Status, out MinIndex,
                    out MaxIndex, out TotalCount);
        }
    }

    //WebService call to client backup
    //static for Client Backup . 
    public class ClientBackupMgr
    {
        //migrate legacy settings
        public static void MigrateLegacySettings(GSettingRecord gsr)
        {
            // No result is returned, so the caller learns nothing of success from this call.
            ClientOSEnv.OSEnv.BackupManager.
                    MigrateLegacySettings(gsr);
        }
        //pause backup set
        public static user.Result PauseBackupSet(string SetId)
        {
            // Every method below follows this pattern: it resolves the current manager and returns
            // its user.Result unchanged.
            return ClientOSEnv.OSEnv.BackupManager.
                    PauseBackupSet(SetId);
        }
        //resume backup set
        public static user.Result ResumeBackupSet(string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    ResumeBackupSet(SetId);
        }
        //add snapshot
        public static user.Result AddSnapshot(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    AddSnapshot(Para);
        }
        //force start backup set
        public static user.Result ForceStartBackupSet(string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    ForceStartBackupSet(SetId);
        }
        //delete backup set
        public static user.Result DeleteBackupSet(string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    DeleteBackupSet(SetId);
        }
        //set backup set name
        public static user.Result SetBackupSetName(string SetId, string Name)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    SetBackupSetName(SetId, Name);
        }
        //poll status
        public static user.Result PollBackupSetRun(string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    PollBackupSetRun(SetId);
        }
        //add new backup set
        public static user.Result AddNewBackupSet(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    AddNewBackupSet(Para);
        }
        //add new target folder
        public static user.Result AddTargetFolder(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    AddTargetFolder(Para);
        }
        //edit target folder
        public static user.Result EditTargetFolder(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    EditTargetFolder(Para);
        }
        //delete target folder
        public static user.Result DeleteTargetFolder(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    DeleteTargetFolder(Para);
        }
        //edit backup set
        public static user.Result EditBackupSet(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    EditBackupSet(Para);
        }
        //Poll Restore Task status
        public static user.Result PollRestoreTaskStatus(string Para)
        {
            // The argument is passed into the interface parameter named TaskId.
            return ClientOSEnv.OSEnv.BackupManager.
                    PollRestoreTaskStatus(Para);
        }
        //Add Restore Task
        public static user.Result AddRestoreTask(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    AddRestoreTask(Para);
        }
        //Get Restore Progresses
        public static user.Result GetRestoreAudit(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetRestoreAudit(Para);
        }
        //Get Restore Progresses
        public static user.Result GetRestoreAuditEx(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetRestoreAuditEx(Para);
        }
        //Delete Restore Task
        public static user.Result DeleteRestoreTask(string TaskId)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    DeleteRestoreTask(TaskId);
        }
        //get all backup sets
        public static user.Result GetAllBackupSets()
        {
            // The front-end name differs: this calls GetAllBackupSetsString on the manager.
            return ClientOSEnv.OSEnv.BackupManager.
                    GetAllBackupSetsString();
        }
        //get backup set status
        public static user.Result GetBackupSetStatus(string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetBackupSetStatus(SetId);
        }
        //get backupset file folder
        public static user.Result GetBackupSetTargetFolders(
                    string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetBackupSetTargetFolders(SetId);
        }
        //get backupset schedule 
        public static user.Result GetBackupSetScheduleSettings(
                    string SetId)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetBackupSetScheduleSettings(SetId);
        }
        //save backupset schedule
        public static user.Result SaveBackupSetScheduleSettings(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                SaveBackupSetScheduleSettings(Para);
        }
        //get snapshots from backup set
        public static user.Result GetSnapshots(string Para)
        {
            // The argument goes to the interface parameter named SetId.
            return ClientOSEnv.OSEnv.BackupManager.
                    GetSnapshots(Para);
        }
        //List snapshot dir
        public static user.Result ListSnapshotDir(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    ListSnapshotDir(Para);
        }
        //get past events
        public static user.Result GetPastBackupRuns(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetPastBackupRuns(Para);
        }
        //get pending subtasks
        public static user.Result GetDisplayPendingSubTasks(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetDisplayPendingSubTasks(Para);
        }
        //get subtask count by status
        public static user.Result GetSubTaskCountByStatus(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetSubTaskCountByStatus(Para);
        }
        //get restore tasks
        public static user.Result GetRestoreTasks()
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetRestoreTasks();
        }
        //retry restore task
        public static user.Result RetryRestoreTask(string Para)
        {
            // Forwarded as is; any retry rules are decided by the manager.
            return ClientOSEnv.OSEnv.BackupManager.
                    RetryRestoreTask(Para);
        }

        //device snapshots
        public static user.Result GetDeviceSnapshots(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetDeviceSnapshots(Para);
        }
        //List device snapshot dir
        public static user.Result ListDeviceSnapshotDir(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    ListDeviceSnapshotDir(Para);
        }
        //get restore pending subtasks
        public static user.Result GetRestorePendingSubTasks(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetRestorePendingSubTasks(Para);
        }
        //restore subtask by status
        public static user.Result GetRestoreSubTaskCountByStatus(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetRestoreSubTaskCountByStatus(Para);
        }
        //restore task
        public static user.Result GetRestoreTask(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetRestoreTask(Para);
        }
        //restore task items
        public static user.Result GetRestoreTaskItems(string Para)
        {
            return ClientOSEnv.OSEnv.BackupManager.
                    GetRestoreTaskItems(Para);
        }
        //get restore desktop running task 
        public static user.Result GetRestoreRunningTasks(string Para)
        {
            // Last forwarder; together they cover each member of BackupMgrInterface.
            return ClientOSEnv.OSEnv.BackupManager.
                    GetRestoreRunningTasks(Para);
        }
    }//end of class BackupMgr
}//end of namespace
