using System.Collections.Generic;

namespace PelleNex
{
    /// <summary>
    /// Collects the sync tasks of one attached folder; Flush hands the batch to the system sync task.
    /// </summary>
    public class DropSyncTaskMgr
    {
        private List<SubTask> mTasks = new List<SubTask>();
        private bool mStopped = false;

        public bool AddSyncTask(SubTask st)
        {
            lock (mTasks)
            {
                if (mStopped)
                    return false;
                mTasks.Add(st);
            }
            return true;
        }

        public void Flush()
        {
            List<SubTask> batch;
            lock (mTasks)
            {
                if (mTasks.Count == 0)
                    return;
                batch = mTasks;
                mTasks = new List<SubTask>();
            }
            if (!TaskScheduler.AddSyncTasks(batch))
            {
                GTrace.TraceE("[DropSyncTaskMgr][flush]failed, tasks:" + batch.Count.ToString());
                lock (mTasks)
                {
                    mTasks.InsertRange(0, batch);
                }
            }
        }

        public void StopMonitor()
        {
            Flush();
            lock (mTasks)
            {
                mStopped = true;
            }
        }
    }
}
