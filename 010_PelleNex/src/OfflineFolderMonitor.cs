using System;
using System.Collections.Generic;
using System.Threading;
using SMBLibrary;

namespace PelleNex
{
    /// <summary>
    /// Makes folders marked "offline available" local: a worker lists each queued folder from the
    /// cloud and reads every file of it through the drive, so the files land in the local cache.
    /// </summary>
    public class OfflineFolderMonitor
    {
        private Queue<SyncItem> mItems = new Queue<SyncItem>();
        private EventWaitHandle mEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        private Thread mThread = null;

        public void Start()
        {
            lock (mItems)
            {
                if (mThread != null)
                    return;
                mThread = new Thread(WorkerFunc);
                mThread.IsBackground = true;
                mThread.Start();
            }
        }

        public void AddSyncItem(SyncItem item)
        {
            lock (mItems)
            {
                mItems.Enqueue(item);
            }
            mEvent.Set();
        }

        private void WorkerFunc()
        {
            while (true)
            {
                mEvent.WaitOne(10000);
                SyncItem item = null;
                while (true)
                {
                    lock (mItems)
                    {
                        if (mItems.Count == 0)
                            break;
                        item = mItems.Dequeue();
                    }
                    try
                    {
                        SyncOne(item);
                    }
                    catch (Exception ex)
                    {
                        GTrace.TraceE("[Offline]" + item.ItemPath + ", ex:" + ex.Message);
                    }
                }
            }
        }

        private void SyncOne(SyncItem item)
        {
            if (!item.IsFolder)
            {
                CacheFile(item.ItemPath);
                return;
            }
            List<CloudFileInfo> contents;
            WOSRESULT wr = ClientFileSystem.ListDir(out contents, item.ItemPath, false, ListDirOptions.always_sync_from_cloud);
            if (!wr.Success || contents == null)
            {
                GTrace.TraceE("[Offline][list]" + item.ItemPath + "," + wr.Reason);
                return;
            }
            string container = item.ItemPath.EndsWith("/") ? item.ItemPath : item.ItemPath + "/";
            foreach (CloudFileInfo cfi in contents)
            {
                string path = container + cfi.RecordName;
                if (cfi.IsFolder)
                {
                    if (item.IncludeSubtree)
                        AddSyncItem(new SyncItem() { ItemPath = path, IsFolder = true, IncludeSubtree = true, OfflineParent = item.OfflineParent, ShowProgress = item.ShowProgress });
                }
                else
                {
                    CacheFile(path);
                }
            }
        }

        private void CacheFile(string path)
        {
            object handle;
            FileStatus fs;
            WOSRESULT wr = ClientFileSystem.CreateFile(out handle, out fs, path, AccessMask.GENERIC_READ, FileAttributes.Normal,
                ShareAccess.Read, CreateDisposition.FILE_OPEN, CreateOptions.FILE_NON_DIRECTORY_FILE, null);
            if (!wr.Success)
            {
                GTrace.TraceE("[Offline][open]" + path + "," + wr.Reason);
                return;
            }
            try
            {
                long offset = 0;
                byte[] data;
                while (ClientFileSystem.ReadFile(out data, handle, offset, 1 << 20).Success && data != null && data.Length > 0)
                {
                    offset += data.Length;
                }
                GTrace.TraceI("[Offline][cached]" + path + "," + offset.ToString());
            }
            finally
            {
                ClientFileSystem.CloseFileHandle(handle);
            }
        }
    }
}
