/*
 * Buffers file change events for one directory and answers waiting change-notification requests
 * with them. The subscriber registers with FileChangeManager, which passes batches to OnChanges.
 * Each change under the root, or directly in it when the tree is not watched, is stored with a
 * name relative to the root. Requests from ChangRequest wait in a list. Whenever both the change
 * buffer and the request list are non-empty, all buffered changes are serialized once, handed to
 * every waiting request, and both lists are emptied. Changes that arrive while nobody waits stay
 * buffered for the next request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SMBLibrary;
using Utilities;
using FileChangeAction = SMBLibrary.FileAction;


namespace PelleNex
{
    /// <summary>
    /// uwuc -> owc buffer
    /// uwrc -> owc buffer
    /// 
    /// _c buffer
    /// </summary>
    public class DirectoryChangeSubscriber : FileSystemChangeSubscriberInterface
    {

        string mRootPath;
        bool mWatchTree;
        NotifyChangeFilter mFilter = NotifyChangeFilter.FileName;
        
        //uwc buf
        List<FileNotifyInformation> mChanges = new List<FileNotifyInformation>();

        //uwrc buf
        List<NotifyChangeHandle> mNotifyChangeRequests = new List<NotifyChangeHandle>();



        public DirectoryChangeSubscriber(string rpath, int BufferSize, NotifyChangeFilter filter, bool WatchTree)
        {
            mRootPath = rpath;
            // The root always ends with "/" and is lower-case, so the prefix test in OnChange
            // ignores case and cuts at a path boundary; for example, "/Docs" becomes "/docs/".
            if (!mRootPath.EndsWith("/"))
            {
                mRootPath += "/";
            }

            mRootPath = mRootPath.ToLower();
                
            mFilter = filter;
            mWatchTree = WatchTree;
        }


        public void OnChange(FileChangeAction action, string FullPath)
        {
  
            if (!FullPath.ToLower().StartsWith( mRootPath ))
            {
                GTrace.TraceI("[DirChangeMgr][OnChange]" + mRootPath + "," + action.ToString() + "," + FullPath + ",Not");
                return;
            }

            //relative 
            string Rel = FullPath.Substring(mRootPath.Length);

            // Without tree watching, only direct children pass. For root "/docs/", the path
            // "/docs/a.txt" gives "a.txt" and is kept, while "/docs/sub/a.txt" gives "sub/a.txt"
            // and is dropped.
            if(!mWatchTree && Rel.Contains("/"))
            {
                GTrace.TraceI("[DirChangeMgr][OnChange]" + mRootPath + "," + action.ToString() + "," + FullPath + "," + Rel + ",Not sub tree");
                return;
            }


            GTrace.TraceI("[DirChangeMgr][OnChange]" + mRootPath + "," + action.ToString() + "," + FullPath + "," + Rel);
            FileNotifyInformation fni = new FileNotifyInformation();
            fni.Action = action;
            fni.FileName = Rel;
            mChanges.Add(fni);
        }


        public void OnChanges(List<FileChangeEntry> changes)
        {
          
            // The batch is added and flushed under the mChanges lock, which is taken before
            // mNotifyChangeRequests, as in ChangRequest, so both paths lock in the same order.
            lock(mChanges)
            {
                foreach(FileChangeEntry x in changes)
                {
                    OnChange(x.Action, x.FullPath);
                }

                ProcessPendingChangeRequests();
            }
        }


        private void ProcessPendingChangeRequests()
        {
            lock (mNotifyChangeRequests)
            {
                if (mNotifyChangeRequests.Count == 0)
                {
                    return;
                }

                if (mChanges.Count == 0)
                {
                    return;
                }

                // All buffered changes go out in one buffer, and the same array goes to every
                // waiting handle. Each handle is answered at most once because the list is cleared
                // afterwards.
                byte[] BytesOnChanged = FileNotifyInformation.GetBytes(mChanges);
                mChanges.Clear();

                foreach (NotifyChangeHandle x in mNotifyChangeRequests)
                {
                    x.OnResult(BytesOnChanged);
                }

                mNotifyChangeRequests.Clear();

            }

        }

        private byte[] GetFileNotifyInfoData(FileChangeAction action, string RelName )
        {
            // Builds one FILE_NOTIFY_INFORMATION record: next-entry offset 0, the action, the name
            // length in bytes, then the name in UTF-16. For example, "a.txt" gives a length of 10
            // and 22 bytes in all.
            int HeaderLen = 12;
            UInt32 name_len = (UInt32)(RelName.Length * 2);
            UInt32 action32 = (UInt32)(action);
            byte[] Data = new byte[ HeaderLen + name_len  ];
            LittleEndianWriter.WriteUInt32(Data, 0, 0 );
            LittleEndianWriter.WriteUInt32(Data, 4, action32 );
            LittleEndianWriter.WriteUInt32(Data, 8, name_len);

            ByteWriter.WriteUTF16String(Data, HeaderLen, RelName);
            return Data;
                

        }

        public NotifyChangeHandle ChangRequest(NotifyChangeFilter completionFilter, bool watchTree, int outputBufferSize, OnNotifyChangeCompleted onNotifyChangeCompleted,object contex)
        {
            NotifyChangeHandle h = new NotifyChangeHandle(this, mRootPath, completionFilter, watchTree, outputBufferSize, onNotifyChangeCompleted,contex);

            // The handle is listed before the buffer is checked, so changes that are already
            // waiting reach it at once.
            lock (mNotifyChangeRequests)
            {
                mNotifyChangeRequests.Add(h);
            }
            GTrace.TraceI("[DirectoryChange][add]" + h.DisplayString);

            //new request, if data ready, return right away

            lock(mChanges)
            {
                if(mChanges.Count != 0)
                {
                    ProcessPendingChangeRequests();
                }
            }

            return h;
        }


        public bool CancelChangeRequest(NotifyChangeHandle nh)
        {
            lock (mNotifyChangeRequests)
            {
                try
                {
                    // List.Remove does not throw when the handle is absent, so in that case the
                    // method still signals the handle and returns true.
                    mNotifyChangeRequests.Remove(nh);
                    nh.NotifyReady();
                    GTrace.TraceI("[DirectoryChange][remove]" + nh.DisplayString);
                    return true;
                }
                catch(Exception ex)
                {
                    GTrace.TraceE("[DirectoryChange][cancel][ex]" + nh.DisplayString + "," + ex.ToString());
                }

                return false;
            }
           
        }


        public bool CancelAllChangeRequest()
        {
            lock (mNotifyChangeRequests)
            {

                // Each waiting handle is signalled before the list is cleared, and the method
                // always returns true.
                foreach (NotifyChangeHandle x in mNotifyChangeRequests)
                {
                    GTrace.TraceI("[DirectoryChange][cancel]" + x.DisplayString);
                    x.NotifyReady();
                }
                

                mNotifyChangeRequests.Clear();
            }

            return true;
        }


        public static DirectoryChangeSubscriber OpenDirectoryChangeSubscriber(string rpath, int BufferSize, NotifyChangeFilter filter, bool WatchTree)
        {
            DirectoryChangeSubscriber sub = new DirectoryChangeSubscriber(rpath, BufferSize, filter, WatchTree);
            FileChangeManager.Subscribe(sub);

            return sub;
        }


        public static void CloseDirectoryChangeSubscriber(DirectoryChangeSubscriber sub)
        {
            // Pending requests are released before unsubscribing, so none is left waiting for
            // changes that will no longer arrive.
            sub.CancelAllChangeRequest();
            FileChangeManager.Unsubscribe(sub);
        }
    }
}
