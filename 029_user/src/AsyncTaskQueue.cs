/*
 * Runs queued work items on two worker threads. ScheduleTask adds an item under a lock and
 * releases the semaphore once. Each worker waits on the semaphore, dequeues one item under the
 * same lock and calls DoWork outside it. The static instance field means the first use of the
 * class starts the workers, which then loop forever.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using System.Collections.Generic;

namespace user
{ 
    public class AsyncTaskQueue
    {
        static Queue<IAsyncTaskQueueItem> m_Queue = new Queue<IAsyncTaskQueueItem>();
        /// <summary>
        /// The semaphore's count tracks queued items, and Release throws once the count would pass
        /// 100000.
        /// </summary>
        static Semaphore m_QueueEvent = new Semaphore(0,100000);

        static AsyncTaskQueue QueueWorker = new AsyncTaskQueue();

        public AsyncTaskQueue()
        {
            int count = 2;
            for (int i = 0; i < count; i++)
            {
                ThreadStart job = new ThreadStart(ListenFunc); ;
                new Thread(job).Start();
            }
        }

        public void ListenFunc()
        {
            while (true)
            {
                IAsyncTaskQueueItem item = null;
                m_QueueEvent.WaitOne(-1);

                lock (m_Queue)
                {
                    if (m_Queue.Count != 0)
                    {
                        try
                        {
                            item = m_Queue.Dequeue();
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

                try
                {

                    if (item != null)
                    {
                        // DoWork's result is ignored and its exceptions are only traced, so a
                        // failing item never stops its thread.
                        item.DoWork();
                    }
                }
                catch (Exception excep)
                {
                    Trace.WriteLine("[AsyncTaskQueue], excep:" + excep.Message);
                }
            }
        }

        public static int ScheduleTask(IAsyncTaskQueueItem t)
        {
            int r = 0;
            lock (m_Queue)
            {
                m_Queue.Enqueue(t);
               // Release returns the semaphore's previous count, which becomes ScheduleTask's
               // result.
               r = m_QueueEvent.Release();
            }
            return r;
        }

    }
}
