using System;
using System.IO;
using System.Threading;

namespace PelleNex
{
    /// <summary>
    /// Streams one cloud file to a reader on a background thread; OpenForRead starts the thread,
    /// which disposes the stream when it finishes.
    /// </summary>
    public class CloudFile
    {
        private readonly string mCloudPath;
        private readonly CloudFileReaderInterface mReader;
        private long mSyncedOffset;
        private long mTotalSize;
        private Stream mStream;
        public long TotalSize { get { return mTotalSize; } }
        public CloudFileSyncStatus SyncStatus { get; private set; }
        public WOSRESULT SyncResult { get; private set; }

        public Stream CloudStream
        {
            get
            {
                return mStream;
            }
        }
        private Thread mThread;

        public CloudFile(string CloudFilePath, CloudFileReaderInterface Reader)
        {
            mCloudPath = CloudFilePath;
            mReader = Reader;
            mSyncedOffset = 0;
            mTotalSize = 0;
            SyncStatus = CloudFileSyncStatus.unknow;
            SyncResult = WOSRESULT.WR_SUCCESS;
        }
        public WOSRESULT OpenForRead()
        {
            try
            {
                Action fatalCB = null;
                var ret = WOSRESULT.WR_SUCCESS;
                // Up to three attempts with a one-second pause between them, so a failing open
                // takes about two seconds of sleep before it returns the last error.
                for (int i = 0; i < 3; i++)
                {
                    ret = NamespaceAPI.GetFileCloudStream(mCloudPath, out mTotalSize, out mStream, out fatalCB);
                    if (ret.Success) break;
                    CommonUtilsShared.Sleep(1000);
                }
                if (ret.Success == false)
                {
                    GTrace.TraceE("[CloudFile][Open][cloudfailed]" + mCloudPath + "," + ret.mErrorCode.ToString() + "," + ret.Reason);
                    // Nothing opened successfully here, so Close only clears whatever the failed
                    // call may have left in mStream.
                    Close();
                    return ret;
                }

                SyncStatus = CloudFileSyncStatus.syncing;

                GTrace.TraceV("[CloudFile][Open][succ]" + mCloudPath + "," + mTotalSize.ToString());
                mThread = new Thread(WorkerFunc);
                // The fatal callback from the open call is passed to the worker, which invokes it
                // once reading ends, whether it succeeded or threw.
                mThread.Start(fatalCB);
                return ret;
            }
            catch (Exception ex)
            {
                return new WOSRESULT(ex);
            }
        }
        public void Close()
        {
            try
            {
                if (mStream != null)
                {
                    mStream.Close();
                    mStream.Dispose();
                    mStream = null;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[CloudFile][close][cloudex]" + ex.ToString());
            }
        }

        private void WorkerFunc(object parameter)
        {
            SyncStatus = CloudFileSyncStatus.syncing;
            Action fatalCB = parameter as Action;
            try
            {
                byte[] buf = new byte[131072];
                // The worker owns the stream from here; disposing it at the end means CloudStream
                // is not usable after the read loop exits.
                using (mStream)
                {
                    // The loop is bounded by the size reported at open; with a total size of zero
                    // the reader gets no data and the loop is skipped.
                    while (mSyncedOffset < mTotalSize)
                    {
                        var countRead = mStream.Read(buf, 0, 131072);
                        // A zero-byte read before mTotalSize is reached means the stream ended
                        // early, so it is turned into an exception instead of looping forever.
                        if (countRead == 0)
                        {
                            GTrace.TraceE(string.Format("[CloudFile][WFunc][ReadFromCloud][abort]{0}, chunk: 0, synced: {1} of {2}", mCloudPath, mSyncedOffset, mTotalSize));
                            throw new System.IO.IOException("Connection lost.");
                        }
                        // Data is handed over before the offset advances, so each chunk is
                        // reported at its starting offset, e.g. the second 131072-byte chunk at
                        // offset 131072.
                        mReader.OnData(mSyncedOffset, buf, countRead);
                        mSyncedOffset += countRead;
                        GTrace.TraceI(string.Format("[CloudFile][WFunc][ReadFromCloud]{0}, chunk: {1}, synced: {2} of {3}", mCloudPath, countRead, mSyncedOffset, mTotalSize));
                    }
                }
                GTrace.TraceI("[CloudFile][WFunc][ReadFromCloud]" + mCloudPath + ", done");
            }
            catch (Exception ex)
            {
                GTrace.TraceE(string.Format("[CloudFile][WFunc][ReadFromCloud]{0}, {1}", mCloudPath, ex));
                SyncResult = new WOSRESULT(ex);
            }
            finally
            {
                // Runs on every exit path, including a thrown read error; SyncResult tells how the
                // finished read went.
                SyncStatus = CloudFileSyncStatus.finished;
                if (fatalCB != null) fatalCB();
            }
        }

        public static WOSRESULT OpenCloudFile(string CloudFilePath, out CloudFile cf, CloudFileReaderInterface Reader)
        {
            // On failure the out parameter is set to null, so callers test the result before using
            // cf.
            cf = new CloudFile(CloudFilePath, Reader);
            var ret = cf.OpenForRead();
            if (!ret.Success)
            {
                cf = null;
            }
            return ret;
        }
    }
}
