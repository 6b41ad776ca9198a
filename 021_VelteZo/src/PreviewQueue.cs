/*
 * Runs a fixed pool of worker threads that take AsyncFilePreview items from a shared queue and
 * call Preview on each. AddPreviewWorkerItem enqueues under a lock and releases the semaphore once
 * per item, while each worker blocks on that semaphore before dequeuing, so one release wakes one
 * worker for one item. The worker count and the queue limit come from app settings in the
 * constructor, before the threads start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Configuration;

namespace VelteZo
{
    public class PreviewQueue
    {
        // These are one work-queue; but it could divide into two, one for priority high; one for normal

        Queue<AsyncFilePreview> m_Queue = new Queue<AsyncFilePreview>();

        //
        // thread count
        //
        public int m_ThreadCount = 5;
        public int m_QueueLength = 10;

        //
        // this a counter for drop, file count in the thum/preview folder cache.
        //
        public long m_DropCount = 0;

        //
        // sempahore for queue item count
        //
        Semaphore m_QueueEvent = new Semaphore(0, 100000);

        public PreviewQueue()
        {
            try
            {
                string ThreadCountSetting = System.Configuration.ConfigurationManager.AppSettings["PreviewWorkerCount"];

                if ((false == string.IsNullOrEmpty(ThreadCountSetting)))
                {
                    int parsedThreadCount;
                    // Only a value that parses replaces the default of 5; a missing or unparsable
                    // setting keeps it.
                    if (int.TryParse(ThreadCountSetting, out parsedThreadCount))
                        m_ThreadCount = parsedThreadCount;
                }
            }
            catch (Exception) { }

            try
            {
                string QueueLengthSetting = System.Configuration.ConfigurationManager.AppSettings["PreviewQueueLength"];

                if ((false == string.IsNullOrEmpty(QueueLengthSetting)))
                    int.TryParse(QueueLengthSetting, out m_QueueLength);
            }
            catch (Exception) { }


            // Threads start here, so m_ThreadCount must be settled first; a count of zero or less
            // starts none.
            for (int i = 0; i < m_ThreadCount; i++)
            {
                ThreadStart threadDelegate = new ThreadStart(WorkerFunc);
                Thread newThread = new Thread(threadDelegate);
                newThread.Start();
            }
        }


        //
        // gets a atomic increase of drop file cache
        //
        public void IncreaseDropCount()
        {
            Interlocked.Increment(ref m_DropCount);
        }

        public void WorkerFunc()
        {
            while (true)
            {
                AsyncFilePreview item = null; ;
                // Waiting before taking the lock keeps the lock free while idle; the Count check
                // below then guards against an empty queue.
                m_QueueEvent.WaitOne();

                lock (m_Queue)
                {
                    if (m_Queue.Count > 0)
                    {
                        try { item = m_Queue.Dequeue(); }
                        catch (Exception) { }
                    }
                }

                try
                {
                    if (null != item)
                    {

                        DateTime now = DateTime.Now;
                        // An exception from Preview is caught below and traced, so one failing
                        // item does not end this worker's loop.
                        item.Preview();

                        Trace.WriteLine("[PreviewQueue]Aync process queue:" + item.m_Path + "," + item.m_Page  + "," +  QueueLength() + ",      " + (DateTime.Now - now).TotalSeconds );
                    }                   
                }
                catch (Exception exc)
                { Trace.WriteLine("[PreviewQueue]Process queue, completed queue item withe excep:" + m_Queue.Count +"," + exc.Message); }
            }
        }

        public int QueueLength()
        {
            return m_Queue.Count;
        }

        public bool IsQueueFull()
        {
            if (m_Queue.Count < m_QueueLength)
                return false;
            else
                return true;
        }

        
        public bool AddPreviewWorkerItem(AsyncFilePreview item)
        {
            // With the default limit of 10, an item is still accepted when Count is 10 and refused
            // from 11 on, while IsQueueFull already reports full at 10.
            if (m_Queue.Count > m_QueueLength)
                return false;

            int queueLength = 0;
            lock (m_Queue)
            {
                m_Queue.Enqueue(item);
                // Releasing inside the lock pairs each enqueued item with one semaphore count.
                queueLength = m_QueueEvent.Release();
            }

            
            return true;
        }
    }

}
