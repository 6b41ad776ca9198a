/*
 * Holds one pending directory change-notification request for a DirectoryChangeSubscriber: the
 * root path, filter, watch-tree flag, client buffer size, completion callback and caller context.
 * OnResult hands each batch of change data to the callback with the stored context. CancelRequest
 * passes this handle back to its subscriber for removal. NotifyReady and WaitForChanges pair over
 * an auto-reset event, so each NotifyReady releases one WaitForChanges.
 */
using SMBLibrary;
using System;
using System.Threading;

namespace PelleNex
{
    public class NotifyChangeHandle
    {
        /// <summary>
        /// Auto-reset, so a NotifyReady made before anyone waits is kept and released by the next
        /// WaitForChanges.
        /// </summary>
        EventWaitHandle mWaitEevent = new EventWaitHandle(false, EventResetMode.AutoReset);

        NotifyChangeFilter mFilter;
        bool mWatchTree;
        int mBufferSize;
        OnNotifyChangeCompleted mNotifyFunc;
        Object mContext;
        DirectoryChangeSubscriber mDirSubscriber;
        public String RootPath { get; set; }

        public NotifyChangeHandle
            (
                DirectoryChangeSubscriber sub,
                string rpath,
                NotifyChangeFilter completionFilter,
                bool watchTree,
                int outputBufferSize,
                OnNotifyChangeCompleted onNotifyChangeCompleted,
                Object contex
            )
        {
            RootPath = rpath;
            mFilter = completionFilter;
            mWatchTree = watchTree;
            mBufferSize = outputBufferSize;
            mNotifyFunc = onNotifyChangeCompleted;
            mContext = contex;

            mDirSubscriber = sub;
        }


        /// <summary>
        /// Text used only in trace messages to identify the request.
        /// </summary>
        public String DisplayString
        {
            get
            {
                return RootPath + ", filter:" + mFilter.ToString() + ", watch tree:" + mWatchTree.ToString() + ", buffersize:" + mBufferSize.ToString();
            }
        }

        public void OnResult(Byte[] data)
        {
            // A result larger than the client's buffer is sent as STATUS_NOTIFY_ENUM_DIR with no
            // data, not cut down.
            if (data.Length > mBufferSize)
            {
                GTrace.TraceE("[NCH][OnResult][toosmall]" + DisplayString + "," + data.Length.ToString());
                // The context given to the constructor is passed back unchanged so the caller can
                // match the completion to its request.
                mNotifyFunc(NTStatus.STATUS_NOTIFY_ENUM_DIR, null, mContext);
                return;
            }
            else
            {
                GTrace.TraceI("[NCH][OnResult]" + DisplayString + "," + data.Length.ToString());
                mNotifyFunc(NTStatus.STATUS_SUCCESS, data, mContext);
            }
        }

        public void CancelRequest()
        {
            mDirSubscriber.CancelChangeRequest(this);
        }

        public void NotifyReady()
        {
            mWaitEevent.Set();
        }

        public void WaitForChanges()
        {
            mWaitEevent.WaitOne();
        }
    }
}
