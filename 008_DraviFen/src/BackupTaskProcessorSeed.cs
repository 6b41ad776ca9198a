/*
 * Builds and runs the initial seeding, which is also used for full backups.
 * CreateInitilSeedingTask resets the subtask store and run counters, marks the set seeding, and
 * scans every target folder into backupcreatedir and backupfile subtasks. It then commits them and
 * marks the set seeding_completed. ProcessSeedingTask then drains the store in up to three passes.
 * On success it records the full-backup time, marks the set sync_completed and takes an "Initial
 * Seeding" or "Full" snapshot.
 */
using System;
using System.IO;
using PelleNex;
using user;

namespace DraviFen
{
    public partial class BackupTaskProcessor
    {
        /// <summary>
        /// Any exception becomes a Result carrying only its message. A failed scan leaves the
        /// status at seeding, so the next run rescans from the start.
        /// </summary>
        private user.Result CreateInitilSeedingTask()
        {
            try
            {
                GTrace.TraceI("[backup]initial seeding:" + SetName);
                //reset current task manager
                ResetTaskHandlingStasticsForSeeding();
                //scan folder
                GTrace.TraceI("[backup]Satrt scan folder:" + SetName);
                mTotalFilesScaned = 0;

                user.Result r = ScanFolderTargetForInitialSeeding();
                if (r != null && r.Success)
                {
                    DateTime EndTime = DateTime.Now;
                    CommitPendingTasks();
                    // The commit comes before the status change, so a seeding_completed status
                    // always has every scanned subtask in the store for ProcessSeedingTask to
                    // resume.
                    UpdateTargetStatus(GladBackupStatus.seeding_completed);
                }
                else
                {
                    if (r == null)
                    {
                        AddProcessAudit(SeedDataAuditType.error, "Seeding failed");
                    }
                    else
                    {
                        AddProcessAudit(SeedDataAuditType.error, "Seeding failed:" + r.Reason);
                    }

                }
                return r;
            }
            catch (Exception ee)
            {
                user.Result r = new user.Result();
                r.Reason = ee.Message;
                GTrace.TraceI("[backup]initial seeding:excp:" + SetName + "," + ee.ToString().Replace("\n", "\n[cshell]"));
                return r;

            }
        }

        /// <summary>
        /// Called directly for seeding_completed, so a run interrupted after the scan resumes from
        /// the store without rescanning.
        /// </summary>
        private user.Result ProcessSeedingTask()
        {
            //prgress subtask until compeletion
            CurrentTaskRun.CurrentStatus = "Process seeding task";
            user.Result ret = new user.Result();
            AddProcessAudit(SeedDataAuditType.info, "Process seeding task" + SetName);

            // Up to three passes, because a pass returns false while failed subtasks remain to be
            // restarted.
            for (int i0=0;i0<3;i0++)
            {
                ret.Success = ProcessSubTasks();
                if (ret.Success)
                {
                    break;
                }
            }

            if (ret.Success)
            {
                // LastFullBackupTime changes only when the full queue drained, which restarts
                // DetectFullBackupSetting's FullBackupDays count.
                LastFullBackupTime = System.DateTime.Now;
                UpdateTargetStatus(GladBackupStatus.sync_completed);
                if (mCurrentTaskRun.FullBackup)
                {
                    CreateSnapshot("Snapshot - Full");
                }
                else
                {
                    CreateSnapshot("Snapshot - Initial Seeding");
                }
            }

            return ret;
        }
        /// <summary>
        /// Persists the seeding status before the store is reset, so an interruption after this
        /// point still restarts seeding. The run's counters are cleared so that progress reflects
        /// only this seeding.
        /// </summary>
        private void ResetTaskHandlingStasticsForSeeding()
        {
            CurrentTaskRun.CurrentStatus = "Create initial seeding tasks";
            if (mCurrentTaskRun.FullBackup)
            {
                CurrentTaskRun.CurrentStatus = "Create full snapshot backup tasks";
            }
            UpdateTargetStatus(GladBackupStatus.seeding);
            mSubTaskMgr.ResetSubtasks();
            CurrentTaskRun.Reset();
        }



        /// <summary>
        /// Scans each target folder in turn and stops at the first failure. Roots with an empty
        /// path are skipped with a warning. With no targets, or only skipped ones, the result is
        /// success.
        /// </summary>
        private user.Result ScanFolderTargetForInitialSeeding()
        {

            user.Result ret = new user.Result();
            ret.Success = true;
            foreach (var v in TargetFolders)
            {
                if (string.IsNullOrEmpty(v.TargetFolderRoot))
                {
                    AddProcessAudit(SeedDataAuditType.warning, "Target folder not exists:" + v.OriginalTargetFolderRoot);
                    continue;
                }
                GTrace.TraceI("[backup][scan]" + SetName + "," + v.TargetFolderRoot);
                // The cloud root is the last component of the local root; for example,
                // "C:\Data\Projects" gives "Projects". A root ending in a separator gives an empty
                // name, so its entries land at the top of the cloud tree.
                ret = RecurScanFolderForInitialSeeding(v.TargetFolderRoot, System.IO.Path.GetFileName(v.TargetFolderRoot), v);
                if (ret == null || !ret.Success)
                {
                    return ret;
                }
            }
            return ret;
        }

        /// <summary>
        /// Walks a local folder, queueing a create subtask for each subfolder before its contents
        /// and an upload for each file. The TargetFolder's own exclusions are checked before the
        /// temp rules. Missing or access-denied folders count as success so that one folder does
        /// not block the seeding.
        /// </summary>
        private user.Result RecurScanFolderForInitialSeeding(string LocalFolder, string RelFolder, TargetFolder tf)
        {

            DirResult lde =  ClientOSEnv.LocalListDir(LocalFolder, null);
            Result r = new Result();
            if (lde == null)
            {
                GTrace.TraceI("[backup][seeding]List dir null result:" + LocalFolder);
                return lde;
            }
            if (!lde.Success)
            {
                if (lde.Reason == FAILED_REASON.FFR_FILE_NOT_FOUND.ToString())
                {
                    GTrace.TraceI("[backup][seeding]List dir, not found:" + LocalFolder + "," + lde.Reason);
                    r.Success = true;
                    return r;
                }
                if (lde.Reason == FAILED_REASON.FFR_ACCESS_ERROR.ToString())
                {
                    GTrace.TraceI("[backup][seeding]List dir, access denied:" + LocalFolder + "," + lde.Reason);
                    AddProcessAudit(SeedDataAuditType.warning, "folder excluded, access denied:" + LocalFolder);
                    r.Success = true;
                    return r;

                }
                GTrace.TraceI("[backup][seeding]List dir bad result:" + LocalFolder + "," + lde.Reason);
                return lde;
            }
            //on success
            if (lde.Contents == null || lde.Contents.Count == 0)
            {
                GTrace.TraceI("[backup][seeding]List dir empty:" + LocalFolder);
                //empty folder                
                r.Success = true;
                return r;
            }
            foreach (var v in lde.Contents)
            {
                string local_path = System.IO.Path.Combine(LocalFolder, v.Key);
                string cloud_path = (string.IsNullOrEmpty(RelFolder))?v.Key:(RelFolder +"/" + v.Key);

                // Exclusions are checked against the local path, so excluding a folder also skips
                // everything inside it.
                if (tf.IsExcluded(local_path, v))
                {
                    //excluded locally, ignore
                    continue;
                }
                if (v.IsFolder)
                {
                    if (IsTempFile(cloud_path, true))
                    {
                        continue;
                    }
                    AddSubTask("backupcreatedir", cloud_path, local_path, "");
                    r = RecurScanFolderForInitialSeeding(local_path, cloud_path, tf);
                    if (r == null || !r.Success)
                    {
                        return r;
                    }
                }
                else
                {
                    if (IsTempFile(cloud_path, false))
                    {
                        continue;
                    }
                    mTotalFilesScaned++;
                    AddSubTask("backupfile", cloud_path, local_path, "");
                }
            }
            r.Success = true;
            return r;
        }
    }
}
