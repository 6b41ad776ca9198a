/*
 * Runs submitted GladSubtask items on a fixed pool of background threads, passing each item to the
 * AsyncTaskHandlerInterface given at construction. ScheduleTask and ScheduleTaskWithTimeout start
 * the pool on first use and take a slot from a counting semaphore that limits outstanding items.
 * They then enqueue the item under a lock on the queue and signal a second semaphore that wakes
 * one worker. Each worker dequeues an item, runs it and gives its slot back. WaitAllDone blocks
 * until every slot has been returned, then stops and joins the workers, so a later schedule call
 * builds a new pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace user
{
    public class AsyncTaskHandler
    {
        private AsyncTaskHandlerInterface m_Task = null;
        private Queue<GladSubtask> m_Queue = new Queue<GladSubtask>();
        /// <summary>
        /// Counts items that are queued but not yet taken by a worker, starting at zero.
        /// </summary>
        private Semaphore m_QueueEvent = new Semaphore(0, m_MaxQueueLength);
        /// <summary>
        /// Counts free slots: it starts at 5000, each schedule takes one and each worker pass
        /// returns one, so at most 5000 items are queued or running at once.
        /// </summary>
        private Semaphore m_EmptyQueueEvent = new Semaphore(m_MaxQueueLength, m_MaxQueueLength);
        private Thread[] m_WorkerThreads = null;
        private object m_Lock = new object();
        /// <summary>
        /// Workers read this flag after each one-second wait, and clearing it makes them exit.
        /// </summary>
        bool m_Start = true;

        private static int m_MaxConcurrentTask = 6;
        private static int m_MaxQueueLength = 5000;

        public AsyncTaskHandler(AsyncTaskHandlerInterface Task)
        {
            m_Task = Task;
        }

        private void StartWorkerThread()
        {
            lock (m_Lock)
            {
                // The pool is created only once; StopWorkerThread sets it back to null so that a
                // later schedule creates a new one.
                if (m_WorkerThreads != null)
                    return;

                m_Start = true;
                int MaxConcurrentTask = m_MaxConcurrentTask;
                m_WorkerThreads = new Thread[MaxConcurrentTask];
                for (int i = 0; i < MaxConcurrentTask; i++)
                {
                    ThreadStart ts = new ThreadStart(ListenFunc);
                    m_WorkerThreads[i] = new Thread(ts);
                    m_WorkerThreads[i].Start();
                }
            }
        }

        private void StopWorkerThread()
        {
            lock (m_Lock)
            {
                if (m_WorkerThreads == null)
                    return;

                // Joining while holding m_Lock does not block the workers, because they read
                // m_Start without taking this lock.
                m_Start = false;
                for (int i = 0; i < m_WorkerThreads.Length; i++)
                    m_WorkerThreads[i].Join();

                m_WorkerThreads = null;
            }
        }

        public void ListenFunc()
        {
            try
            {
                while (true)
                {
                    GladSubtask currentSubtask = null;
                    // The wait runs in one-second steps so that a cleared m_Start is noticed
                    // within about a second even when no work arrives.
                    while (m_Start)
                    {
                        if (m_QueueEvent.WaitOne(1000))
                        {
                            break;
                        }
                    }

                    if (!m_Start)
                        return;

                    lock (m_Queue)
                    {
                        // A signal normally matches one enqueued item, since the schedule methods
                        // enqueue and release together under this same lock.
                        if (m_Queue.Count != 0)
                        {
                            try
                            {
                                currentSubtask = m_Queue.Dequeue();
                            }
                            catch (System.Exception)
                            {
                            }
                        }
                        else
                        {
                            Trace.WriteLine("[AsyncTaskQueue]queue empty");
                        }
                    }

                    try
                    {
                        if (currentSubtask != null)
                        {
                            HandleSubTask(currentSubtask);
                        }
                    }
                    catch (System.Exception e)
                    {
                        Trace.WriteLine("[AsyncTaskQueue], excep:" + e.Message);
                    }

                    // The slot is returned whether the item ran, threw, or no item was found,
                    // which keeps the free-slot count in step with the schedule calls.
                    m_EmptyQueueEvent.Release();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[AsyncTaskQueue][1] excep:" + e);
            }
            finally
            {
                Trace.WriteLine("[AsyncTaskQueue][left] ");
            }
        }

        public int ScheduleTask(GladSubtask Subtask)
        {
            StartWorkerThread();

            int prevCount = 0;
            // Blocks with no time limit while all 5000 slots are taken.
            m_EmptyQueueEvent.WaitOne(System.Threading.Timeout.Infinite);

            lock (m_Queue)
            {
                m_Queue.Enqueue(Subtask);
                // Release returns the count before it adds one; for example, with two items still
                // waiting for workers this returns 2.
                prevCount = m_QueueEvent.Release();
            }

            return prevCount;
        }

        public int ScheduleTaskWithTimeout(GladSubtask Subtask, int ms)
        {
            StartWorkerThread();

            int prevCount = 0;
            // Returns -1 without enqueueing when no slot frees up within ms milliseconds.
            if ( !m_EmptyQueueEvent.WaitOne(ms))
                return -1;

            lock (m_Queue)
            {
                m_Queue.Enqueue(Subtask);
                prevCount = m_QueueEvent.Release();
            }

            return prevCount;
        }

        public void WaitAllDone()
        {
            // Taking all 5000 slots one by one succeeds only after every scheduled item has been
            // handled and its slot returned; meanwhile new schedule calls block.
            for ( int i = 0; i < m_MaxQueueLength; i++ )
                m_EmptyQueueEvent.WaitOne();

            // All slots are given back in one call before the workers stop, so scheduling can
            // resume afterwards.
            m_EmptyQueueEvent.Release(m_MaxQueueLength);
            StopWorkerThread();
        }

        public void HandleSubTask(GladSubtask Subtask)
        {
            m_Task.HandleSingleTask(Subtask);
        }
    }
}
