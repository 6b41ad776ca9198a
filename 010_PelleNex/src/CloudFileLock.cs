/*
 * Tracks one cloud file path, the local processes seen holding it open, and the state of its
 * distributed cloud lock. CloudFileLockMgr creates these entries, feeds process sightings through
 * AddOpenFile and ResetLockFileObject, and on its monitor thread calls VerifyLockFileObject, then
 * LockStaled and RefreshStaled to choose between Unlock and Refresh. Lock, Refresh and Unlock call
 * the cloud through NamespaceAPIBase and move LockStatus between unknown, locked, failed_to_lock
 * and lock_lost. Two clocks drive the timing: LastLocalRefreshTime moves when a process is seen or
 * reset, and LastCloudRefreshTime moves on every cloud lock request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PelleNex;
using System.Diagnostics;

namespace PelleNex
{
    public class CloudFileLock
    {
        /// <summary>
        /// Open-file records for this path, at most one per process id; the list is also the
        /// monitor object for every method that reads or changes it.
        /// </summary>
        private List<DriveOpenFile> mOpenFiles = new List<DriveOpenFile>();
        /// <summary>
        /// Setting both clocks to now gives a new entry a 10-second grace period before LockStaled
        /// or RefreshStaled can turn true. Status starts as unknown, so Unlock does nothing until a
        /// Lock succeeds.
        /// </summary>
        public CloudFileLock(string filepath)
        {
            this.CloudFilePath = filepath;
            this.LastLocalRefreshTime = DateTime.Now;
            this.LastCloudRefreshTime = DateTime.Now;
            this.CreationTime = DateTime.Now;
            this.LockStatus = CloudFileLockStatus.unknown;
        }

        public string CloudFilePath
        {
            get;
            set;
        }

        public DateTime LastLocalRefreshTime
        {
            get;
            set;
        }

        public DateTime LastCloudRefreshTime
        {
            get;
            set;
        }

        public DateTime CreationTime
        {
            get;
            set;
        }

        public CloudFileLockStatus LockStatus
        {
            get;
            set;
        }

        public string LastLockFailedReason
        {
            get;
            set;
        }

        /// <summary>
        /// Set by CloudFileLockMgr when a listed process opens the file; an entry created through
        /// GrabLock stays false until such a sighting. Lock, Refresh and Unlock post tray notices
        /// only when this and ShowLockNotifications are both true.
        /// </summary>
        public bool LockedByProcess
        {
            get;
            set;
        }

        /// <summary>
        /// True only when no process is recorded and more than 10 seconds have passed since
        /// LastLocalRefreshTime; a last sighting at 0 s reads false at 8 s and true at 11 s. The
        /// monitor unlocks and drops entries for which this is true.
        /// </summary>
        public bool LockStaled //if the host open file process is gone, we don't have to worry about it anymore
        {
            get
            {
                lock (this.mOpenFiles)
                {
                    if (this.mOpenFiles.Count > 0)
                    {
                        //we have open file process
                        return false;
                    }
                    else
                    {//no process is open this file
                        TimeSpan diff = DateTime.Now - this.LastLocalRefreshTime;
                        if (diff.TotalSeconds > 10)
                        {   
                            return true;
                        }
                        else
                            return false;
                    }
                }//end of lock
            }
        }

        /// <summary>
        /// The monitor checks this only when LockStaled is false; with locking enabled it turns
        /// true once more than 10 seconds have passed since the last cloud request, so a held lock
        /// is renewed once it is older than that.
        /// </summary>
        public bool RefreshStaled //if the lock has timed out already, we need to refresh it
        {
            get
            {
                if (CloudFileLockMgr.LockEnanbled == false)//for cloud folder backup, we will get complain from users that there a lot of chatter between client and cloud
                {//because we don't check file again between cloudfolder and local device, there is no need to lock/unlock
                    return false;
                }


                if ((DateTime.Now - this.LastCloudRefreshTime).TotalSeconds > 10)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Appends one report block: path, status, both clocks through GetRelativeTimeString, one
        /// indented "[pid]name" line per open process, then a dashed separator.
        /// </summary>
        public void GetString(StringBuilder sb)
        {
            sb.AppendLine(CloudFilePath);
            sb.AppendLine("Status:" + LockStatus.ToString());
            sb.AppendLine("Last seen lock process:" + PelleNex.CommonUtilsShared.GetRelativeTimeString(LastLocalRefreshTime));
            sb.AppendLine("Last lock refresh:" + PelleNex.CommonUtilsShared.GetRelativeTimeString(LastCloudRefreshTime));
            lock (this.mOpenFiles)
            {
                foreach (DriveOpenFile dof in this.mOpenFiles)
                {
                    sb.AppendLine("      [" + dof.ProcessId.ToString() + "]" + dof.ProcessName);
                }//end of for
            }//end of lock

            sb.AppendLine("-------------------------------------------------");
        }        

        /// <summary>
        /// Drops records whose process has exited. Process.GetProcessById throws ArgumentException
        /// when no process has that id, so only that exception marks a record; other errors are
        /// logged and the record is kept. Removals are applied after the loop because changing a
        /// List during foreach makes its enumerator throw.
        /// </summary>
        public void VerifyLockFileObject()
        {
            lock (this.mOpenFiles)
            {
                List<DriveOpenFile> removentry = new List<DriveOpenFile>();

                foreach (DriveOpenFile dof in this.mOpenFiles)
                {
                    try
                    {
                        #pragma warning disable CA1416
                        Process runningp = Process.GetProcessById(dof.ProcessId);
                        if (runningp != null)
                        {
                            GTrace.TraceI("[CloudLock][verify]" + this.CloudFilePath + "," + dof.ProcessId.ToString() + "," + dof.ProcessName + ", runing");
                        }
                    }
                    catch (ArgumentException aexp)
                    {
                        GTrace.TraceE("[CloudLock][verify]" + this.CloudFilePath + "," + dof.ProcessId.ToString() + "," + dof.ProcessName + ", not runing:" + aexp.ToString());
                        removentry.Add(dof);
                    }
                    catch (Exception exp)
                    {
                        GTrace.TraceE("[CloudLock][verify]" + this.CloudFilePath + "," + dof.ProcessId.ToString() + "," + dof.ProcessName + "," + exp.ToString());
                    }
                }

                foreach (DriveOpenFile dof in removentry)
                {
                    GTrace.TraceI("[CloudLock][verify]" + this.CloudFilePath + "," + dof.ProcessId.ToString() + "," + dof.ProcessName + ", removed");
                    try
                    {
                        this.mOpenFiles.Remove(dof);
                    }
                    catch (Exception)
                    {
                    }
                }
            }//end of lock
        }

        /// <summary>
        /// Drops records whose process name is a key of ResetLockProcess, which the manager builds
        /// to compare ignoring case. The manager calls this on every snapshot before re-adding the
        /// processes it sees, so a listed process that still runs but no longer has the file open
        /// loses its record, which VerifyLockFileObject alone would not do.
        /// </summary>
        public void ResetLockFileObject(Dictionary<string, bool> ResetLockProcess)
        {
            lock (this.mOpenFiles)
            {
                List<DriveOpenFile> removentry = new List<DriveOpenFile>();

                foreach (DriveOpenFile dof in this.mOpenFiles)
                {
                    if(ResetLockProcess.ContainsKey(dof.ProcessName) == true)
                        removentry.Add(dof);
                }

                foreach (DriveOpenFile dof in removentry)
                {
                    GTrace.TraceI("[CloudLock][reset]" + this.CloudFilePath + "," + dof.ProcessId.ToString() + "," + dof.ProcessName + ", removed");
                    // Each removal restarts the local clock, so an entry emptied here becomes
                    // LockStaled 10 seconds after this reset rather than after its last sighting.
                    this.LastLocalRefreshTime = DateTime.Now;
                    try
                    {
                        this.mOpenFiles.Remove(dof);
                    }
                    catch (Exception)
                    {
                    }
                }
            }//end of lock
        }


        /// <summary>
        /// Records one process per ProcessId; a later record with the same id is ignored, so a
        /// different ProcessName for that id is not stored. The timestamp is updated first, even
        /// for duplicates.
        /// </summary>
        public void AddOpenFile(DriveOpenFile dof)
        {
            this.LastLocalRefreshTime = DateTime.Now;
            lock (this.mOpenFiles)
            {
                foreach (DriveOpenFile ldof in this.mOpenFiles)
                {
                    if (ldof.ProcessId == dof.ProcessId)
                    {//already containing the file, note
                        GTrace.TraceE("[CloudLock][add]" + this.CloudFilePath + ", process alreayd exist:" + ldof.ProcessId.ToString() + "," + ldof.ProcessName + "," + dof.ProcessName);
                        return;
                    }
                }
                GTrace.TraceE("[CloudLock][add]" + this.CloudFilePath + ", new:" + dof.ProcessId.ToString() + "," + dof.ProcessName);
                this.mOpenFiles.Add(dof);
            }//end of lock
        }        

        /// <summary>
        /// Requests the cloud lock unless it is already held. After failed_to_lock or lock_lost,
        /// requests are throttled to one per 15 seconds from LastCloudRefreshTime: a failure at 0 s
        /// makes a call at 10 s return failed_to_lock without contacting the cloud and without
        /// changing LockStatus, while a call at 16 s tries again.
        /// </summary>
        public CloudFileLockStatus Lock()
        {
            if (LockStatus == CloudFileLockStatus.locked)
            {//already locked, leave it alone
                return LockStatus;
            }

           if(LockStatus == CloudFileLockStatus.failed_to_lock || LockStatus == CloudFileLockStatus.lock_lost)//re-try, we wait at least 15 seconds
            {
                if((DateTime.Now - LastCloudRefreshTime).TotalSeconds < 15)
                {
                    GTrace.TraceE("[CloudLock][grab]" + this.CloudFilePath + ", failed already");
                    return CloudFileLockStatus.failed_to_lock;
                }
            }

            user.Result lockResult = LockFile(false);
            if (lockResult != null && lockResult.Success == true)
            {
                GTrace.TraceE("[CloudLock][grab]" + this.CloudFilePath + ", grabbed");
                LockStatus = CloudFileLockStatus.locked;
                if (this.ShowLockNotifications == true && this.LockedByProcess == true)
                    WebUICmdCenter.SysTrayNotify("File is locked", CloudPath.GetRelName(this.CloudFilePath), true);
            }
            else
            {
                LockStatus = CloudFileLockStatus.failed_to_lock;
                // A null result is recorded as "Unknown"; otherwise the reason is kept, with
                // Context on a second line when present, and only that Context case posts a tray
                // notice.
                if (lockResult == null)
                {
                    GTrace.TraceE("[CloudLock][grab]" + this.CloudFilePath + ", grabbed failed");
                    LastLockFailedReason = "Unknown";
                }
                else if (!String.IsNullOrEmpty(lockResult.Context))
                {
                    if (this.ShowLockNotifications == true && this.LockedByProcess == true)
                        WebUICmdCenter.SysTrayNotify(CloudPath.GetRelName(this.CloudFilePath), "Locked by:" + lockResult.Reason + " (" + lockResult.Context + ")", true);
                    LastLockFailedReason = lockResult.Reason + "\n" + lockResult.Context;
                    GTrace.TraceE("[CloudLock][grab]" + this.CloudFilePath + ", grabbed failed:" + lockResult.Reason + "," + lockResult.Context);
                }
                else
                {
                    GTrace.TraceE("[CloudLock][grab]" + this.CloudFilePath + ", grabbed failed:" + lockResult.Reason);
                    LastLockFailedReason = lockResult.Reason;
                }
            }

            return LockStatus;
        }

        /// <summary>
        /// Renews a held lock; entries in any other state are skipped. A null result leaves the
        /// status locked, so a later monitor pass tries again. Any non-null failure marks
        /// lock_lost, after which Lock can re-acquire it, subject to the 15-second throttle.
        /// </summary>
        public void Refresh()
        {
            user.Result lockResult = null;

            if (LockStatus != CloudFileLockStatus.locked)
            {
                GTrace.TraceW("[CloudLock][refresh]" + this.CloudFilePath + ", skip:" + LockStatus.ToString());
                return;
            }

            //we want to refresh the lock
            lockResult = LockFile(true);            
            if (lockResult != null && lockResult.Success == true)
            {
                return;
            }
            else
            {
                if (lockResult == null)
                {
                    LastLockFailedReason = "Unknown";
                }
                else
                {//could be lost lock or could not be...   
                    LockStatus = CloudFileLockStatus.lock_lost;
                    if (String.Compare(lockResult.Reason, user.FAILED_REASON.distributed_lock_failed.ToString(), true) == 0 || String.IsNullOrEmpty(lockResult.Context) == true)
                    {
                        if (this.ShowLockNotifications == true && this.LockedByProcess == true)
                            WebUICmdCenter.SysTrayNotify("Lock Lost", CloudPath.GetRelName(this.CloudFilePath), true);
                    }
                    else
                    {
                        //this is the case that the lock provider, such as the owner change or the file got deleted in ref
                        if (this.ShowLockNotifications == true && this.LockedByProcess == true)
                            WebUICmdCenter.SysTrayNotify("Lock Lost", CloudPath.GetRelName(this.CloudFilePath) + "(" + lockResult.Reason + ")", true);
                        LastLockFailedReason = lockResult.Reason;
                    }
                }
            }            
        }

        /// <summary>
        /// Releases only a lock this entry holds. The cloud call's result is not read and the
        /// status returns to unknown either way, so a later Lock makes a fresh request without the
        /// 15-second wait.
        /// </summary>
        public void Unlock()
        {
            if (LockStatus != CloudFileLockStatus.locked)
                return;

            //unlock the file
            NamespaceAPIBase.XMLDistributedUnLockFileEx(this.CloudFilePath);
            if (this.ShowLockNotifications == true && this.LockedByProcess == true)
                WebUICmdCenter.SysTrayNotify("File is unlocked", CloudPath.GetRelName(this.CloudFilePath), true);

            LockStatus = CloudFileLockStatus.unknown;            
        }

        /// <summary>
        /// Stamps LastCloudRefreshTime before the request, so success and failure both restart the
        /// refresh and retry clocks. Refresh() passes true here and Lock() passes false.
        /// </summary>
        private user.Result LockFile(bool Refresh)
        {
            LastCloudRefreshTime = DateTime.Now;
            return NamespaceAPIBase.XMLDistributedLockFileEx(this.CloudFilePath, false, Refresh);
        }

        //see if it it locked
        public bool IsLocked()
        {
            user.Result ret = NamespaceAPIBase.XMLDistributedIsLockedFileEx(this.CloudFilePath);
            if (ret != null && ret.Success == true && !String.IsNullOrEmpty(ret.Reason))
                return true;

            return false;
        }

        /// <summary>
        /// Read from settings on every access. bool.Parse accepts "true" or "false" in any letter
        /// case; a missing value gives false, and any other text makes Parse throw, which is logged
        /// and also gives false.
        /// </summary>
        public bool ShowLockNotifications
        {
            get
            {
                string notificationSetting = CSSettings.GetSingleSetting("LockNotifications", "WOSSettings");
                if (String.IsNullOrEmpty(notificationSetting) == false)
                {
                    try
                    {
                        if (bool.Parse(notificationSetting) == true)
                            return true;
                    }
                    catch (Exception exp)
                    {
                        GTrace.TraceW("[trace] ShowLockNotifications failed: " + exp.ToString());
                    }
                }
                return false;
            }
        }
    }
}
