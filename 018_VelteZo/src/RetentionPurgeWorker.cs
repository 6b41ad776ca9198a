/*
 * Queues storage deletions that a thread started in the constructor carries out. AddVersionToPurge
 * adds items by key, with at most 200 pending. Every 10 seconds the thread drains the list one
 * item at a time, deletes each through WcfClientLibStorage, and removes it whether or not the
 * delete succeeded. Lock and Unlock use Monitor on the worker instance.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Threading;

namespace VelteZo
{
    public class PurgeItem
    {
        public string m_Key;
        public string m_Token;
        public string m_HomeStore;

        public PurgeItem(string Key, string Token, string HomeStore)
        {
            m_Key = Key;
            m_Token = Token;
            m_HomeStore = HomeStore;
        }
    }
    public class RetentionPurgeWorker
    {
        /// <summary>
        /// Keyed by Key, so adding a key that is still pending has no effect.
        /// </summary>
        Dictionary<string, PurgeItem> PurgeList = new Dictionary<string, PurgeItem>();

        public RetentionPurgeWorker()
        { 
            ThreadStart threadDelegate = new ThreadStart(ListenFunc);
            // The loop never exits, and a thread created this way is a foreground thread.
            new Thread(threadDelegate).Start();

        }

        public void ListenFunc()
        {
            while (true)
            {
                Thread.Sleep(10000);

                try
                {
                    // We limit to have 200 items catched
                    while (true)
                    {
                        PurgeItem Item = null;

                        Lock();
                        // Takes the first entry the enumeration yields; Dictionary order is
                        // unspecified.
                        foreach (PurgeItem p in PurgeList.Values)
                        {
                            Item = p;
                            break;
                        }
                        // Released before the network call so that AddVersionToPurge is not
                        // blocked during a delete.
                        Unlock();

                        if (Item == null)
                             break;

                        try
                        {
                            WcfClientLibStorage store = new WcfClientLibStorage(Item.m_Token, Item.m_HomeStore);
                            store.Storage_DeleteFile(Item.m_Key);
                        }
                        catch (Exception) { } // a failing item is dropped so the rest of the list can proceed

                        Lock();
                        PurgeList.Remove(Item.m_Key);
                        Unlock();
                    }
                } catch (Exception ) {} // WCF exception might break the thread
            }

        }

        
        public void Lock()
        {
            Monitor.Enter(this);
        }

       
        public void Unlock()
        {
            Monitor.Exit(this);
        }

        
        public void AddVersionToPurge(string Key, string Token, string HomeStorage)
        {
            Lock();
            // Adds past 200 pending items are dropped without notice.
            if (PurgeList.Count < 200)
            {
                if (!PurgeList.ContainsKey(Key))
                {
                    PurgeItem p = new PurgeItem(Key, Token, HomeStorage);
                    PurgeList.Add(Key, p);
                }
            }
            Unlock();
            
        }

    }
}
