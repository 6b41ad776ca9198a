/*
 * Polls the system's list of open files on a background thread and passes each snapshot on. Start
 * creates the single instance and its thread, and OnFileCreated wakes the thread early, after
 * which it waits 100 ms before reading. Each pass hands the full snapshot to CloudFileLockMgr,
 * even when it is empty, then reports each non-temp file to CloudFileHandleMgr. StopMonitor sets
 * the end flag, signals the thread and joins it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PelleNex
{
    public class LocalOpenFileMgr
    {
        private static LocalOpenFileMgr mLOFMgr;
        private Thread mWorkerThread = null;
        private EventWaitHandle mNotifyEvent;

        private bool mEnd;
   
        public LocalOpenFileMgr()
        {
            GTrace.TraceI("[OpenFile]begin:" + mEnd.ToString());

            // Auto-reset, so one Set releases one wait, and several OnFileCreated calls between
            // passes collapse into a single early pass.
            mNotifyEvent = new EventWaitHandle(false, EventResetMode.AutoReset, null);

            ThreadStart job = new ThreadStart(MonitorFunc);
            mWorkerThread = new Thread(job);
            mWorkerThread.Start();            
        }

        private void MonitorFunc()
        {
            GTrace.TraceI("[OpenFile]polling,begin:" + mEnd.ToString());

            while (mEnd == false)
            {
                // A pass runs on each 10-second timeout or after a signal; a signal that arrives
                // with mEnd set ends the thread.
                if (mNotifyEvent.WaitOne(10000))
                {
                    if (mEnd == true)
                    {
                        GTrace.TraceI("[OpenFile]polling,end");
                        return;
                    }

                    //we got triggered to wake up either by Stop or by new file addition                    
                    try
                    {
                        //wait 100 ms for file system to settle                        
                        Thread.Sleep(100);
                    }
                    catch (Exception)
                    {
                    }
                }
                  
                   
                try
                {
                    GTrace.TraceI("[OpenFile]polling");
                    List<DriveOpenFile> openFiles = PelleNex.LocalOSFileSys.GetAllOpenFiles();
                    // This call comes before the empty check so the lock manager also sees empty
                    // snapshots, which lets it clear reset-list records and age those entries out.
                    // Exceptions from this call or the loop below are caught, and polling
                    // continues on the next pass.
                    CloudFileLockMgr.OnLocalOpenFiles(openFiles); //the CloudFileLockMgr needs to know when open files process go away

                    if (openFiles == null || openFiles.Count == 0)
                        continue;

                    foreach (DriveOpenFile dof in openFiles)
                    {
                        // Checked for each file so that Stop does not wait for the rest of a long
                        // list.
                        if (mEnd == true)
                            return;

                        if (FileFilters.IsTempFile(dof.FilePath, false) == true)
                        {
                            GTrace.TraceW("[OpenFile]" + dof.FilePath + "," + dof.ProcessName + ", temp");
                            continue;
                        }

                        //one result per event                        
                        GTrace.TraceI("[OpenFile]" + dof.FilePath + "," + dof.ProcessName + "," + dof.FileSerialNumber1.ToString());
                        CloudFileHandleMgr.SetFileOpenProcessInfo(dof);                        
                    }
                }
                catch (Exception exp)
                {
                    GTrace.TraceException("[OpenFile]", exp);
                }                               
            }
        }

        public void StopMonitor()
        {
            mEnd = true;
            if (mWorkerThread != null)
            {
                mNotifyEvent.Set(); //to make mNotifyEvent.WaitOne return ture                
                mWorkerThread.Join();
                mWorkerThread = null;
            }
            GTrace.TraceI("[OpenFileMon]stopped");
        }

        public static void Start()
        {
            GTrace.TraceI("[OpenFile]start");
            mLOFMgr = new LocalOpenFileMgr();
        }

        public static void Stop()
        {
            GTrace.TraceI("[OpenFile]stop");
            if (mLOFMgr != null)
            {
                mLOFMgr.StopMonitor();
                mLOFMgr = null;
            }
        }

        /// <summary>
        /// Does nothing before Start or after Stop.
        /// </summary>
        public static void OnFileCreated()
        {
            if (mLOFMgr != null)
            {
                mLOFMgr.mNotifyEvent.Set(); //notify the worker thread to act now
            }
        }
    }
}
