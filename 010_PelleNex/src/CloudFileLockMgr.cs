/*
 * Keeps one cloud lock entry per file path and runs a background thread that releases or renews
 * them. Start creates the single instance, which starts the monitor thread, and registers the
 * /clientfs/locks report; the static accessors other than Stop and GrabFileLock use that instance
 * directly, so Start has to run first. Open-file snapshots arrive through OnLocalOpenFiles, and
 * files held by configured processes get an entry and a cloud lock request. Every 10 seconds the
 * monitor prunes exited processes, removes and unlocks entries left without processes, and
 * refreshes locks that are due.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using PelleNex;
using System.Net;

namespace PelleNex
{
    public class CloudFileLockMgr
    {
        /// <summary>
        /// Single instance, set by Start and cleared by Stop.
        /// </summary>
        private static CloudFileLockMgr mCFLockMgr = null;        
        //locks process
        private static Dictionary<string, bool> mLockProcess = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        
        private Thread mWorkerThread = null;
        private EventWaitHandle mNotifyEvent;
        private bool mEnd;
        /// <summary>
        /// Entries keyed by cloud file path, ignoring case. The dictionary is also the monitor
        /// object that serializes the worker thread, OnOpenFiles, GrabLock and the report methods.
        /// </summary>
        private Dictionary<string, CloudFileLock> mLocks = new Dictionary<string, CloudFileLock>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Process names whose records every snapshot clears before re-adding them, so their files
        /// can be released while the process keeps running.
        /// </summary>
        private Dictionary<string, bool> mResetLockProcess = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        //true - clinet side locking is enabled
        //false - client side locking is disabled
        private bool mEnableDisLocking = true;
        /// <summary>
        /// The event has to exist before the thread starts, because MonitorFunc waits on it at
        /// once. The static process list is reloaded here, so a new instance picks up changed
        /// settings.
        /// </summary>
        public CloudFileLockMgr()
        {            
            mEnableDisLocking = WOSSettings.GetBoolean("EnableDistributedLocking", true);
            GetLockProcesses();

            //we need to unlock very fast when we discovered these are gone
            mResetLockProcess.Add("Microsoft Word", true);
            mResetLockProcess.Add("microsoft excel", true);
            mResetLockProcess.Add("microsoft powerpoint", true);//."~!ppt~"

            mNotifyEvent = new EventWaitHandle(false, EventResetMode.AutoReset, null);
            ThreadStart job = new ThreadStart(MonitorFunc);
            mWorkerThread = new Thread(job);
            mWorkerThread.Start();
        }

        /// <summary>
        /// Rebuilds the static list of process names whose open files get locked. With no setting,
        /// a built-in default set is used; otherwise the value is split on semicolons and trimmed,
        /// and empty parts are dropped, so "A; B ;;" yields A and B. A repeated name makes Add
        /// throw; the catch logs it and only the names before the repeat stay loaded.
        /// </summary>
        public static void GetLockProcesses()
        {
            try
            {                
                mLockProcess.Clear();
                string processes = CSSettings.GetSingleSetting("MacLockProcess@2", "WOSSettings");
                if (String.IsNullOrEmpty(processes) == true)
                {
                    GTrace.TraceI("[CloudLock]no configured lock process");
                    mLockProcess.Add("Pages", true);
                    mLockProcess.Add("Microsoft Word", true);
                    mLockProcess.Add("microsoft excel", true);
                    mLockProcess.Add("microsoft powerpoint", true);//."~!ppt~"
                    mLockProcess.Add("textedit", true);
                }
                else
                {
                    GTrace.TraceI("[CloudLock]configured lock process:" + processes);
                    string []procList = processes.Split(';');
                    foreach (string p in procList)
                    {
                        string process = p.Trim();
                        if (String.IsNullOrEmpty(process) == false)
                        {
                            GTrace.TraceI("[CloudLock][add]" + process);
                            mLockProcess.Add(process, true);
                        }
                    }
                }

            }
            catch (Exception exp)
            {
                GTrace.TraceI("[CloudLock]failed: " + exp.ToString());
            }
        }

        //this worker thread monitor lock change if lock provider change (such as owner change)
        //it will automatically unlock all stale process            
        private void MonitorFunc()
        {
            // Only StopMonitor sets this private event, so passes normally run when the 10-second
            // wait times out, and a signalled wait ends the loop.
            while (mEnd == false)
            {
                if (mNotifyEvent.WaitOne(10000))
                {
                    //we got triggered to wake up either by Stop or by new file addition
                    if (mEnd == true)
                        return;

                    try
                    {
                        //wait 100 ms for file system to settle                        
                        Thread.Sleep(100);
                    }
                    catch (Exception)
                    {
                    }
                }

                List<CloudFileLock> unlockEntries = new List<CloudFileLock>();
                List<CloudFileLock> lockEntries = new List<CloudFileLock>();

                // Under the dictionary lock each entry first drops records for exited processes
                // and is then sorted. LockStaled is tested before RefreshStaled, so an entry with
                // no processes is released rather than renewed. Stale entries leave the dictionary
                // here, before any cloud call is made.
                lock (this.mLocks)
                {
                    foreach (CloudFileLock lockEntry in this.mLocks.Values)
                    {
                        lockEntry.VerifyLockFileObject();
                        if (lockEntry.LockStaled == true)
                        {
                            unlockEntries.Add(lockEntry);
                        }
                        else if (lockEntry.RefreshStaled == true)
                        {
                            lockEntries.Add(lockEntry);
                        }
                    }

                    //remove unlock entries
                    foreach (CloudFileLock lockEntry in unlockEntries)
                    {
                        GTrace.TraceW("[CloudLock][Unlock]" + lockEntry.CloudFilePath);
                        try
                        {
                            this.mLocks.Remove(lockEntry.CloudFilePath);
                        }
                        catch (Exception)
                        { }
                    }
                }//end of lock

                //Cloud unlock entry, we don't want to block the locks dictionary too long for webrequest, so unlock is another loop
                foreach (CloudFileLock lockEntry in unlockEntries)
                {
                    GTrace.TraceW("[CloudLock][Unlock][cloud]" + lockEntry.CloudFilePath);
                    // Unlock contacts the cloud only for entries whose status is locked; the
                    // others are just dropped.
                    lockEntry.Unlock();
                }

                //refresh entry
                foreach (CloudFileLock lockEntry in lockEntries)
                {
                    GTrace.TraceW("[CloudLock][refresh]" + lockEntry.CloudFilePath);
                    // Refresh skips entries that are not locked, so failed entries wait for
                    // OnOpenFiles or GrabLock to call Lock again.
                    lockEntry.Refresh();
                }
            }
        }

        /// <summary>
        /// mEnd is set before signalling so the woken thread sees it and returns; Join then blocks
        /// until the current pass, including any cloud calls, has finished.
        /// </summary>
        public void StopMonitor()
        {
            mEnd = true;
            if (mWorkerThread != null)
            {
                mNotifyEvent.Set(); //to make mNotifyEvent.WaitOne return ture                
                mWorkerThread.Join();
                mWorkerThread = null;
            }
            GTrace.TraceI("[[CloudLock]]stopped");
        }

        /// <summary>
        /// Applies one snapshot of open files. Reset-list records are cleared on every call, even
        /// for an empty snapshot, so those processes must reappear each time to keep their entries
        /// alive. Temp files, checked-out files and files held by unlisted processes are skipped.
        /// Each remaining file gets a new or existing entry, has its process recorded, and is
        /// queued for Lock unless already locked; those cloud requests run after the dictionary
        /// lock is released.
        /// </summary>
        public void OnOpenFiles(List<DriveOpenFile> opens)
        {
            List<CloudFileLock> unlockEntries = new List<CloudFileLock>();
            lock (this.mLocks)
            {                
                foreach (CloudFileLock lockEntry in this.mLocks.Values)
                {
                    lockEntry.ResetLockFileObject(mResetLockProcess);                   
                }

                if (opens == null||opens.Count == 0)
                {
                    GTrace.TraceI("[CloudLock][Openfile]none");
                    return;
                }

                foreach (DriveOpenFile dof in opens)
                {
                    GTrace.TraceI("[CloudLock][Openfile]" + dof.FilePath + "," + dof.ProcessName);
                    //skip it if the file is a temp file                    
                    if (FileFilters.IsTempFile(dof.FilePath, false) == true)
                        continue;
                    if(PendingCheckInMgr.isCheckedOut(dof.FilePath) == true)
                        continue;

                    try
                    {
                        // The shorter process name in this literal is rewritten to the longer
                        // form, which matches the default list ignoring case.
                        if (String.Compare(dof.ProcessName, "Microsoft Power", true) == 0)
                            dof.ProcessName = "Microsoft Powerpoint";
                        if (mLockProcess.ContainsKey(dof.ProcessName) == false)
                        {
                            GTrace.TraceI("[CloudLock][Openfile]" + dof.FilePath + "," + dof.ProcessName + ", not in the list");
                            continue;
                        }

                        CloudFileLock lockEntry = null;
                        if (this.mLocks.ContainsKey(dof.FilePath) == true)
                        {
                            lockEntry = this.mLocks[dof.FilePath];
                            GTrace.TraceW("[CloudLock][Openfile][Lock]" + lockEntry.CloudFilePath + "," + dof.ProcessName + "," + lockEntry.LockStatus.ToString() + ", already in list");

                            //when it shows up again, we make it locked again
                            if (lockEntry.LockedByProcess == false)
                            {
                                // An entry first created by GrabLock becomes process-held here and
                                // posts one notice when notices are on.
                                lockEntry.LockedByProcess = true;

                                if (lockEntry.ShowLockNotifications == true)
                                    WebUICmdCenter.SysTrayNotify("File is locked", CloudPath.GetRelName(dof.FilePath), true);
                            }

                            // Entries that are not locked are retried; Lock itself skips the cloud
                            // call within 15 seconds of a failure.
                            if (lockEntry.LockStatus != CloudFileLockStatus.locked)
                                unlockEntries.Add(lockEntry);//for faster locking
                        }
                        else
                        {
                            //new lock file                        
                            lockEntry = new CloudFileLock(dof.FilePath);
                            lockEntry.LockedByProcess = true;
                            // The entry is stored before the lock request, so it stays tracked
                            // even if that request fails.
                            this.mLocks[dof.FilePath] = lockEntry;
                            unlockEntries.Add(lockEntry);
                            GTrace.TraceW("[CloudLock][Openfile][Lock]" + lockEntry.CloudFilePath + "," + dof.ProcessName + ", new lock object");
                        }

                        //one result per event
                        lockEntry.AddOpenFile(dof);
                    }
                    catch (Exception exp)
                    {
                        GTrace.TraceException("[CloudLock][Openfile]" + dof.FilePath + "," + dof.ProcessName, exp);
                    }
                }//
            }//end of lock

            //Cloud unlock entry, we don't want to block the locks dictionary too long for webrequest, so unlock is another loop
            foreach (CloudFileLock lockEntry in unlockEntries)
            {
                // With locking disabled, entries are still tracked but no cloud request is made.
                if (LockEnanbled == true)
                {
                    lockEntry.Lock();
                    GTrace.TraceW("[CloudLock][Openfile][Lock][grab]" + lockEntry.CloudFilePath + "," + lockEntry.LockStatus.ToString());
                }
                else
                {
                    GTrace.TraceW("[CloudLock][Openfile][Lock][grab]" + lockEntry.CloudFilePath + ", lock not enabled");
                }
            }
        }

        //Go search the dictionary, if it is there, we lock it again, if not, we add it, lock it also
        public bool GrabLock(string FilePath)
        {
            // Unlike OnOpenFiles, this calls Lock while the dictionary lock is held, so the
            // monitor and snapshot handling wait for the cloud reply. The entry is stored even
            // when locking is disabled or fails; because no process is recorded on it, the first
            // monitor pass more than 10 seconds after its creation releases it unless a snapshot
            // adopts it first. Returns true when locking is disabled, and false on failure or
            // exception.
            CloudFileLock cfl = null;
            lock (this.mLocks)
            {
                try
                {
                    if(this.mLocks.ContainsKey(FilePath) == true)
                        cfl = this.mLocks[FilePath];

                    if (cfl != null)
                    {
                        if (LockEnanbled == false)
                        {//lock is not enabled                    
                            GTrace.TraceI("[CloudLock][grab]" + FilePath + ", existing lock grabbed, lock disabled");
                            return true;
                        }
                        else
                        {
                            if (cfl.Lock() == CloudFileLockStatus.locked)
                            {
                                GTrace.TraceI("[CloudLock][grab]" + FilePath + ", existing lock grabbed");
                                return true;
                            }
                            else
                            {
                                GTrace.TraceE("[CloudLock][grab]" + FilePath + ", existing lock failed:" + cfl.LastLockFailedReason);
                                return false;
                            }
                        }//end of lock is enabled...call cloud to lock file
                    }
                    else
                    {//lock is not existing, add it, and lock it
                        cfl = new CloudFileLock(FilePath);
                        this.mLocks[FilePath] = cfl;

                        if (LockEnanbled == false)
                        {//lock is not enabled                    
                            GTrace.TraceI("[CloudLock][grab]" + FilePath + ", new lock grabbed, lock disabled");
                            return true;
                        }
                        else
                        {
                            if (cfl.Lock() == CloudFileLockStatus.locked)
                            {
                                GTrace.TraceI("[CloudLock][grab]" + FilePath + ", new lock grabbed");
                                return true;
                            }
                            else
                            {
                                GTrace.TraceE("[CloudLock][grab]" + FilePath + ", new lock failed:" + cfl.LastLockFailedReason);
                                return false;
                            }
                        }//end of lock is enabled...call cloud to lock file
                    }
                }
                catch (Exception exp)
                {
                    GTrace.TraceE("[CloudLock][grab]" + FilePath + ", ex:" + exp.ToString());
                }
            }//end of lock

            return false;
        }

        /// <summary>
        /// Builds the text served at /clientfs/locks: the enabled flag, then one block for each
        /// entry.
        /// </summary>
        public string GetLockString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Lock Enabled:" + LockEnanbled.ToString());
            lock (this.mLocks)
            {                
                foreach (CloudFileLock lockEntry in this.mLocks.Values)
                {
                    lockEntry.GetString(sb);
                }
            }//end of lock

            return sb.ToString();
        }

        /// <summary>
        /// Returns a new list, but its entries are the live objects, whose state can change once
        /// the dictionary lock is released.
        /// </summary>
        public List<CloudFileLock> GetLockedFileList()
        {
            List<CloudFileLock> RetVal = new List<CloudFileLock>();
            lock (this.mLocks)
            {
                foreach (CloudFileLock lockEntry in this.mLocks.Values)
                {
                    if (lockEntry.LockStatus == CloudFileLockStatus.locked)
                    {
                        RetVal.Add(lockEntry);
                    }
                }
            }//end of lock
            return RetVal;
        }

        /// <summary>
        /// Fixed when the instance is built, from the EnableDistributedLocking setting with a
        /// default of true.
        /// </summary>
        public static bool LockEnanbled
        {
            get
            {
                return mCFLockMgr.mEnableDisLocking;
            }
        }

        public static void Start()
        {
            mCFLockMgr = new CloudFileLockMgr();
            LocalWebServer.AddRequestHandler("/clientfs/locks", HandleGetLocks);
        }

        /// <summary>
        /// Reverses Start: the handler is removed, the monitor is joined and the instance is
        /// cleared; a second call finds null and only removes the handler again.
        /// </summary>
        public static void Stop()
        {
            LocalWebServer.RemoveRequestHandler("/clientfs/locks");
            if (mCFLockMgr != null)
            {
                mCFLockMgr.StopMonitor();
                mCFLockMgr = null;
            }
        }

        public static void OnLocalOpenFiles(List<DriveOpenFile> opens)
        {
            mCFLockMgr.OnOpenFiles(opens);
        }

        /// <summary>
        /// Temp files, checked-out files, and calls made before Start or after Stop all count as
        /// success without any cloud lock.
        /// </summary>
        public static bool GrabFileLock(string FilePath)
        {
            if (FileFilters.IsTempFile(FilePath, false) == true || PendingCheckInMgr.isCheckedOut(FilePath) == true)
            {
                GTrace.TraceI("[CloudLock][grab]" + FilePath + ", temp file");
                return true;
            }
            if (mCFLockMgr == null)
                return true;

            return mCFLockMgr.GrabLock(FilePath);
        }

        public static List<CloudFileLock> LockedFileList
        {
            get
            {
                return mCFLockMgr.GetLockedFileList();
            }
        }

        /// <summary>
        /// Serves the current lock report as text through the local web server.
        /// </summary>
        private static void HandleGetLocks(HttpListenerContext context)
        {
            string ret = mCFLockMgr.GetLockString();
            LocalWebServer.OutputToResponse(context, "text/log", ret);
        }

        public static string GetCurrentLockString()
        {
            return mCFLockMgr.GetLockString();
        }
    }
}
