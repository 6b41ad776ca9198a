using System;
using System.Collections.Generic;
using System.Threading;

namespace PelleNex
{
    /// <summary>
    /// Upload queue of the cloud drive (PUT, MKDIR, DELETEFILE, DELETEFOLDER, MOVEFILE, MOVEFOLDER).
    /// Tasks wait a few seconds before they go to the system sync task, so a folder that is created
    /// and removed again before its MKDIR went out is never sent (FindRemoveSyncTask).
    /// </summary>
    public class SyncTaskMgr
    {
        static List<SubTask> mPending = new List<SubTask>();
        static Thread mThread = null;
        static bool mEnd = false;
        public static int DelaySeconds = 3;

        public static void Start()
        {
            lock (mPending)
            {
                if (mThread != null)
                    return;
                mEnd = false;
                mThread = new Thread(WorkerFunc);
                mThread.IsBackground = true;
                mThread.Start();
            }
            GTrace.TraceI("[SyncTaskMgr]Started");
        }

        public static void Stop()
        {
            mEnd = true;
            if (mThread != null)
            {
                mThread.Join();
                mThread = null;
            }
            Flush(true);
        }

        public static bool AddSyncTask(string TaskName, string Para1, string Para2, string Para3, long Size = 0)
        {
            SubTask st = new SubTask();
            st.TaskName = TaskName;
            st.Para1 = Para1;
            st.Para2 = Para2;
            st.Para3 = Para3;
            st.TotalSize = Size;
            st.CreateTime = DateTime.Now;
            st.TaskState = (int)SyncTaskStatus.Pending;
            st.Reason = "";
            lock (mPending)
            {
                mPending.Add(st);
            }
            GTrace.TraceI("[SyncTaskMgr][add]" + TaskName + "," + Para1 + "," + Para2);
            return true;
        }

        //removes a task that has not been sent yet, true when one was found
        public static bool FindRemoveSyncTask(string TaskName, string Para1)
        {
            lock (mPending)
            {
                return mPending.RemoveAll(x => string.Compare(x.TaskName, TaskName, true) == 0 && string.Compare(x.Para1, Para1, true) == 0) > 0;
            }
        }

        public static void Flush(bool All)
        {
            List<SubTask> ready = new List<SubTask>();
            lock (mPending)
            {
                DateTime due = DateTime.Now.AddSeconds(-DelaySeconds);
                // tasks keep their order: stop at the first one that is not due yet
                while (mPending.Count > 0 && (All || mPending[0].CreateTime <= due))
                {
                    ready.Add(mPending[0]);
                    mPending.RemoveAt(0);
                }
            }
            if (ready.Count > 0 && !TaskScheduler.AddSyncTasks(ready))
            {
                GTrace.TraceE("[SyncTaskMgr][flush]failed, tasks:" + ready.Count.ToString());
                lock (mPending)
                {
                    mPending.InsertRange(0, ready);
                }
            }
        }

        private static void WorkerFunc()
        {
            while (!mEnd)
            {
                Thread.Sleep(1000);
                try
                {
                    Flush(false);
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[SyncTaskMgr][worker]ex:" + ex.Message);
                }
            }
        }
    }
}
