/*
 * Cloud-side handlers for the non-restore subtasks that ProcessSubtasks and HandleSingleTask
 * dispatch. Each one calls the backup client for the path in TaskPara1, the local path in
 * TaskPara2 or the old path for renames, and returns a boolean that the caller turns into
 * completed or failed. On failure, a handler writes the reason into the subtask's Note.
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
        /// Uploads the local file in TaskPara2. A missing file or an access error counts as
        /// success, as does any failure once the local file is gone. A null result or any other
        /// failure returns false. The failure note keeps the first reason written.
        /// </summary>
        private bool BackupFile(GladBackupSubRunningTask gt)
        {
            LocalFile lf = new LocalFile(gt.TaskPara2);
            Result ret = UploadLocalFileToCloud(lf, gt);
            // A null result means the upload produced no outcome at all. The subtask fails and
            // stays eligible for a restart.
            if (ret == null)
            {
                //no Result indicate a serous error, i.e. create ConnStatus failed, etc
                //we need to abstain from executing backup

                AddProcessAudit(SeedDataAuditType.error, "Backup File, Failed: " + gt.TaskPara1 + ", " + gt.TaskPara2);
                if (string.IsNullOrEmpty(gt.Note))
                {
                    gt.Note = "upload failed";
                }
                return false;
            }
            if (!ret.Success)
            {
                if (ret.Reason == FAILED_REASON.FFR_ACCESS_ERROR.ToString() || ret.Reason == FAILED_REASON.FFR_FILE_NOT_FOUND.ToString())
                {
                    AddProcessAudit(SeedDataAuditType.error, "Backup File, Failed: " + gt.TaskPara1 + ", " + gt.TaskPara2 + ", " + ret.Reason);
                    //we don't care about files excluded by OS
                    return true;
                }
                else if (!File.Exists(gt.TaskPara2))
                {
                    AddProcessAudit(SeedDataAuditType.error, "Backup File, Failed: " + gt.TaskPara1 + ", " + gt.TaskPara2 + ", not fond:" + ret.Reason);
                    //file removed, ignore
                    return true;
                }
                else
                {

                    AddProcessAudit(SeedDataAuditType.error, "Backup File, Failed: " + gt.TaskPara1 + ", " + gt.TaskPara2 + ", " + ret.Reason);
                    if (string.IsNullOrEmpty(gt.Note))
                    {
                        gt.Note = "upload failed:" + ret.Reason;
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// TaskPara2 holds the end time, and the start is set 20 years earlier to cover every
        /// change. DateTime.Parse throws FormatException on unparsable text, and this method does
        /// not catch it.
        /// </summary>
        private bool HandleFullBackupPerms(GladBackupSubRunningTask gt)
        {
            DateTime dtend = DateTime.Parse(gt.TaskPara2);
            return BackupPerms(gt, gt.TaskPara1,dtend.AddYears(-20), dtend);
        }

        /// <summary>
        /// TaskPara2 and TaskPara3 hold the start and end times of the incremental range.
        /// </summary>
        private bool HandleIncrementalBackupPerms(GladBackupSubRunningTask gt)
        {
            DateTime dtstart = DateTime.Parse(gt.TaskPara2);
            DateTime dtend = DateTime.Parse(gt.TaskPara3);
            return BackupPerms(gt, gt.TaskPara1, dtstart, dtend);
        }
        private bool BackupPerms(GladBackupSubRunningTask gt, string Root, DateTime Start, DateTime End)
        {
            return true;
        }
          

    

     
   
        /// <summary>
        /// Creates a cloud folder, treating "already exists" as success. On FFR_FILE_NOT_FOUND it
        /// first creates the parent recursively and then retries once. Example: "A/B/C" not found
        /// recurses to "A/B". If "A/B" is also not found, its parent "A" has no '/', so the
        /// recursion stops and returns that failure.
        /// </summary>
        private user.Result RecursiveCreateFolder(string path)
        {
            user.Result r = mBackupClient.CreateFolder(path);
            if (r == null)
            {//fail to connect
                return r;
            }
            if (r.Success)
            {
                return r;
            }
            if (r.Reason == user.FAILED_REASON.FFR_ALREADY_EXISTS.ToString())
            {//On anyway, folder already exists
                r.Success = true;
                return r;
            }
            if (r.Reason == user.FAILED_REASON.FFR_FILE_NOT_FOUND.ToString())
            {
                int ipos = path.LastIndexOf('/');
                if (ipos == -1)
                {
                    //no valid parent path
                    return r;
                }
                string parent_path = path.Substring(0, ipos);
                if (!parent_path.Contains("/"))
                {
                    //no valid parent path
                    return r;
                }
                r = RecursiveCreateFolder(parent_path);
                if (r != null && r.Success)
                {
                    r = mBackupClient.CreateFolder(path);
                }
            }


            return r;
        }

        /// <summary>
        /// Create cloud folder, creating missing parent folders first
        /// </summary>
        /// <param name="gt"></param>
        /// <returns></returns>
        private bool HandleMkDir(GladBackupSubRunningTask gt)
        {
            AddProcessAudit(SeedDataAuditType.info, "Create Folder: " + gt.TaskPara1);

            // Parents missing in the cloud are created on the way, within the limits of
            // RecursiveCreateFolder.
            user.Result r = RecursiveCreateFolder(gt.TaskPara1);
            if (r == null)
            {
                AddProcessAudit(SeedDataAuditType.error, "Create Folder, Failed: " + gt.TaskPara1);
                gt.Note = "generic failure";
                return false;
            }
            if (!r.Success)
            {
                AddProcessAudit(SeedDataAuditType.error, "Create Folder, Failed: " + gt.TaskPara1 + ", " + r.Reason);
                gt.Note = r.Reason;
                return false;
            }
            return true;
        }



        /// <summary>
        /// Deletes the cloud file in TaskPara1. A null result or any failure reason fails the
        /// subtask with the reason stored in Note.
        /// </summary>
        private bool HandleDeleteFile(GladBackupSubRunningTask gt)
        {
            AddProcessAudit(SeedDataAuditType.info, "Delete file: " + gt.TaskPara1);

        
            user.Result r = mBackupClient.DeleteFile(gt.TaskPara1);
            if (r == null)
            {
                AddProcessAudit(SeedDataAuditType.error, "delete file, Failed: " + gt.TaskPara1);
                gt.Note = "generic failure";
                return false;

            }
            if (!r.Success)
            {
                AddProcessAudit(SeedDataAuditType.error, "delete file, Failed: " + gt.TaskPara1 +", "+r.Reason);
                gt.Note = r.Reason;
                return false;


            }
            return true;
        }

        private bool HandleDeleteFolder(GladBackupSubRunningTask gt)
        {
            AddProcessAudit(SeedDataAuditType.info, "Delete folder: " + gt.TaskPara1);

            user.Result r = mBackupClient.DeleteFolder(gt.TaskPara1);

            if (r == null)
            {
                AddProcessAudit(SeedDataAuditType.error, "delete folder, Failed: " + gt.TaskPara1);
                gt.Note = "generic failure";
                return false;
            }
            if (!r.Success)
            {
                AddProcessAudit(SeedDataAuditType.error, "delete folder, Failed: " + gt.TaskPara1 + ", " + r.Reason);
                gt.Note = r.Reason;

                return false;
            }
            return true;
        }
        /// <summary>
        /// Merged "delete" subtasks don't know whether the path was a file or a folder. The cloud
        /// is asked first, and a path that no longer exists counts as already deleted.
        /// </summary>
        private bool HandleDelete(GladBackupSubRunningTask gt)
        {
           BasicFileInfo bfr = mBackupClient.GetFileInfo(gt.TaskPara1);
            if (bfr == null)
            {
                AddProcessAudit(SeedDataAuditType.error, "delete, Failed to get cloud info: " + gt.TaskPara1);
                gt.Note = "generic failure";
                return false;
            }
            if (!bfr.FileExist)
            {
                AddProcessAudit(SeedDataAuditType.info, "Delete unknown type, not exists: " + gt.TaskPara1);
                return true;
            }
            if (bfr.IsFolder)
            {
                return HandleDeleteFolder(gt);
            }
            return HandleDeleteFile(gt);
        }
        private bool HandleRenameFile(GladBackupSubRunningTask gt)
        {

            AddProcessAudit(SeedDataAuditType.info, "rename file: " + gt.TaskPara1 + "," + gt.TaskPara2);

            // The rename keeps the old cloud path in TaskPara2 and takes only the name part of
            // TaskPara1, so it renames in place and does not move.
            user.Result r = mBackupClient.Rename(gt.TaskPara2, CloudPath.GetRelName(gt.TaskPara1));
            if (r == null)
            {
                AddProcessAudit(SeedDataAuditType.error, "rename file, Failed: " + gt.TaskPara1);
                gt.Note = "generic failure";
                return false;

            }
            if (!r.Success)
            {
                AddProcessAudit(SeedDataAuditType.error, "rename file, Failed: " + gt.TaskPara1 + ", " + r.Reason);
                gt.Note = r.Reason;
                return false;


            }

            return true;
        }

        private bool HandleRenameFolder(GladBackupSubRunningTask gt)
        {

            AddProcessAudit(SeedDataAuditType.info, "rename folder: " + gt.TaskPara1 + "," + gt.TaskPara2);
            user.Result r = mBackupClient.Rename(gt.TaskPara2, CloudPath.GetRelName(gt.TaskPara1));
            if (r == null)
            {
                AddProcessAudit(SeedDataAuditType.error, "rename folder, Failed: " + gt.TaskPara1);
                gt.Note = "generic failure";
                return false;

            }
            if (!r.Success)
            {
                AddProcessAudit(SeedDataAuditType.error, "rename folder, Failed: " + gt.TaskPara1 + ", " + r.Reason);
                gt.Note = r.Reason;
                return false;
            }

            return true;
        }

        private bool HandleMove(GladBackupSubRunningTask gt)
        {
            return true;
        }

        private bool HandleGhostRename(GladBackupSubRunningTask gt)
        {
            return true;
        }

        private bool HandleGhostCreate(GladBackupSubRunningTask gt)
        {
            return true;
        }

        private bool HandleGhostChange(GladBackupSubRunningTask gt)
        {
            return true;
        }

    }
}
