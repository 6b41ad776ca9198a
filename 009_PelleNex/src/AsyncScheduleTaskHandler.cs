/*
 * Runs queued SubTask objects on a pool of worker threads that starts on first use, and passes
 * each task to the handler given at construction. Two semaphores guard the shared queue.
 * m_QueueEvent counts tasks waiting to be picked up. m_EmptyQueueEvent counts free slots out of
 * 500: scheduling takes a slot, and a worker gives it back after handling. WaitAllDone drains
 * every slot to wait for completion, then stops the threads, and the next schedule call starts a
 * fresh pool.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;

namespace PelleNex
{
    /***
     * AsyncScheduleTaskHandler runs scheduled sub tasks asynchronously on a pool of worker threads (6 by default)
     ***/
    public class AsyncScheduleTaskHandler
    {
        /// <summary>
        /// Static, so it is shared by all instances; the two-argument constructor overwrites it,
        /// and the value is read each time a pool starts.
        /// </summary>
        static int m_MaxConcurrentTask = 6;
        static int m_MaxQueueLength = 500;

        AsyncScheduleTaskHandlerInterface m_Task;

        Queue<SubTask> m_Queue = new Queue<SubTask>();
        System.Threading.Thread[] m_WorkerThreads;
        /// <summary>
        /// Starts at zero; each scheduling Release adds one, and each worker WaitOne consumes one
        /// before dequeuing.
        /// </summary>
        Semaphore m_QueueEvent = new Semaphore(0, m_MaxQueueLength);
        /// <summary>
        /// Starts full at 500, so at most 500 tasks can be pending or running before schedulers
        /// block.
        /// </summary>
        Semaphore m_EmptyQueueEvent = new Semaphore(m_MaxQueueLength, m_MaxQueueLength);
        object m_Lock = new object();
        bool m_Start = true;

        public AsyncScheduleTaskHandler(AsyncScheduleTaskHandlerInterface Task)
        {
            m_Task = Task;
        }

        public AsyncScheduleTaskHandler(AsyncScheduleTaskHandlerInterface Task, int MaxConcurrent)
        {
            m_Task = Task;
            m_MaxConcurrentTask = MaxConcurrent;
        }

        /// <summary>
        /// Builds a pool only when none exists; the lock keeps two concurrent first schedule calls
        /// from creating two pools.
        /// </summary>
        void StartWorkerThread()
        {
            lock (m_Lock)
            {
                if (m_WorkerThreads != null)
                {
                    return;
                }
                m_Start = true;
                var total_thread = m_MaxConcurrentTask;
                m_WorkerThreads = new Thread[total_thread];
                for (int i = 0; i < total_thread; i++)
                {
                    var ts = new System.Threading.ThreadStart(ListenFunc);
                    m_WorkerThreads[i] = new Thread(ts);
                    m_WorkerThreads[i].Start();
                }
            }
        }

        void StopWorkerThread()
        {
            lock (m_Lock)
            {
                if (m_WorkerThreads == null)
                {
                    return;
                }
                // Workers wait at most one second per try, so each sees this flag within about a
                // second and the Joins finish. The lock stays held meanwhile, so a scheduler
                // entering StartWorkerThread waits until the old pool is gone.
                m_Start = false;
                for (int i = 0; i < m_WorkerThreads.Length; i++)
                {
                    m_WorkerThreads[i].Join();
                }
                m_WorkerThreads = null;
            }
        }

        public void ListenFunc()
        {
            while (true)
            {
                SubTask subTask = null;
                while (m_Start)
                {
                    // A timed wait, unlike an infinite one, lets the loop recheck m_Start.
                    if (m_QueueEvent.WaitOne(1000))
                        break;
                }

                if (!m_Start)
                {
                    return;
                }

                lock (m_Queue)
                {
                    if (m_Queue.Count > 0)
                    {
                        try
                        {
                            subTask = m_Queue.Dequeue();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                try
                {
                    if (subTask != null)
                    {
                        HandleSubTask(subTask);
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("[AsyncTaskQueue], excep:" + e.Message);
                }
                // Returns the slot taken in ScheduleTask, even when the handler threw.
                m_EmptyQueueEvent.Release();
            }
        }

        public int ScheduleTask(SubTask Subtask)
        {
            StartWorkerThread();
            int ret = 0;
            // Waits with no limit while all 500 slots are in use.
            m_EmptyQueueEvent.WaitOne(-1);
            lock (m_Queue)
            {
                m_Queue.Enqueue(Subtask);
                // Semaphore.Release returns the count before this release, which becomes the
                // return value.
                ret = m_QueueEvent.Release();
            }
            return ret;
        }

        public int ScheduleTaskWithTimeout(SubTask Subtask, int ms)
        {
            StartWorkerThread();
            int ret = 0;
            if (!m_EmptyQueueEvent.WaitOne(ms))
            {
                // -1 means no slot freed within ms milliseconds; the task is not queued.
                return -1;
            }
            lock (m_Queue)
            {
                m_Queue.Enqueue(Subtask);
                ret = m_QueueEvent.Release();
            }
            return ret;
        }

        public void WaitAllDone()
        {
            // Taking all 500 slots succeeds only after every scheduled task has released its slot;
            // they are then handed back before the threads stop.
            for (int i = 0; i < m_MaxQueueLength; i++)
            {
                m_EmptyQueueEvent.WaitOne();
            }
            m_EmptyQueueEvent.Release(m_MaxQueueLength);
            StopWorkerThread();
        }

        public void HandleSubTask(SubTask Subtask)
        {
            m_Task.HandleScheduledSingleTask(Subtask);
        }

    }
}
