/*
 * Runs a "ScanFolderSharePerms" device command for one share on a background thread and keeps the
 * task in a static registry so that callers can poll its outcome. Each task starts its thread in
 * the constructor, and WorkerFunc sets mStatus to failed or succeed. Callers read mStatus, mReason
 * and mResult from the object returned by GetTask. Tasks stay registered until RemoveTask is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace user
{
    public class SyncPermissionTask
    {
        public String mInstanceId = "";
        public String mShareName = "";
        Thread oThread = null;
        public String mReason = "unknown";
        public String mResult = null;
        /// <summary>
        /// Stays syncing until the worker finishes. mReason keeps "unknown" when the device returns
        /// no response, and mResult is set only on success.
        /// </summary>
        public SyncPermissionStatus mStatus = SyncPermissionStatus.syncing;
        /// <summary>
        /// The thread starts before the constructor returns, so WorkerFunc may already be running
        /// when AddTask stores the task.
        /// </summary>
        public SyncPermissionTask(String InstanceId, String ShareName)
        {
            mInstanceId = InstanceId;
            mShareName = ShareName;
            oThread = new Thread(WorkerFunc);
            oThread.Start();
        }
        public void WorkerFunc()
        {
            GladDevice gladDevice = new GladDevice(mInstanceId, "");
            System.Diagnostics.Trace.WriteLine("[SyncPerm]workfunc:" + mShareName);
            NodeResponseResult nodeResponse = gladDevice.DeviceCmd("ScanFolderSharePerms", mShareName);
            if (nodeResponse == null)
            {
                System.Diagnostics.Trace.WriteLine("[SyncPerm]workfunc, aborted:" + mShareName);   
                mStatus = SyncPermissionStatus.failed;
                return;
            }
            if (!nodeResponse.Success)
            {
                System.Diagnostics.Trace.WriteLine("[SyncPerm]workfunc, failed:" + mShareName + "," + nodeResponse.Reason);   
                mStatus = SyncPermissionStatus.failed;
                mReason = nodeResponse.Reason;
                return;
            }

            System.Diagnostics.Trace.WriteLine("[SyncPerm]workfunc, success:" + mShareName + "," + nodeResponse.Reason);   
            mStatus = SyncPermissionStatus.succeed;
            mResult = nodeResponse.CmdResult;
        }
        /// <summary>
        /// Keyed by InstanceId, a dash and ShareName, as in "dev1-Sales". It is also the lock
        /// object for all three accessors.
        /// </summary>
        static Dictionary<String, SyncPermissionTask> mTasks = new Dictionary<String, SyncPermissionTask>();
        /// <summary>
        /// Replaces any task already stored under the same key; the earlier task's thread is not
        /// stopped here.
        /// </summary>
        public static void AddTask(String InstanceId, String ShareName)
        {
            lock (mTasks)
            {
                SyncPermissionTask task = new SyncPermissionTask(InstanceId, ShareName);
                mTasks[InstanceId + "-" + ShareName] = task;
            }
        }
        public static void RemoveTask(String InstanceId, String ShareName)
        {
            lock (mTasks)
            {
                if (mTasks.ContainsKey(InstanceId + "-" + ShareName))
                    mTasks.Remove(InstanceId + "-" + ShareName);
            }
        }
        /// <summary>
        /// Returns null when no task is registered for the pair.
        /// </summary>
        public static SyncPermissionTask GetTask(String InstanceId, String ShareName)
        {
            lock (mTasks)
            {
                if (mTasks.ContainsKey(InstanceId + "-" + ShareName))
                    return mTasks[InstanceId + "-" + ShareName];
            }
            return null;
        }
    }
}
