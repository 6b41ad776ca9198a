using System;
using System.Collections.Generic;
using System.Threading;
using user;

namespace PelleNex {
    /// <summary>
    /// Bounded producer/consumer queue. m_EmptyQueueEvent counts free slots and starts at
    /// m_MaxQueueLength (5000). m_QueueEvent counts queued items and starts at 0. Worker threads
    /// start on the first schedule call.
    /// </summary>
    public class AsyncTaskHandler {
        private AsyncTaskHandlerInterface m_Task;
        private Queue<GladBackupSubRunningTask> m_Queue = new Queue<GladBackupSubRunningTask>();
        /// <summary>
        /// The static limit is already set before any instance field initializer runs.
        /// </summary>
        private Semaphore m_QueueEvent = new Semaphore(0, m_MaxQueueLength);
        private Semaphore m_EmptyQueueEvent = new Semaphore(m_MaxQueueLength, m_MaxQueueLength);
        private object m_Lock = new object();
        private Thread[] m_WorkerThreads = null;
        private bool m_Start = true; //true to check whether start thread

        private static int m_MaxConcurrentTask = 6;
        private static int m_MaxQueueLength = 5000; //max queue length


        public AsyncTaskHandler(AsyncTaskHandlerInterface Task) {
            m_Task = Task;
        }
        public AsyncTaskHandler(AsyncTaskHandlerInterface Task, int MaxConcurrent) {
            m_Task = Task;
            m_MaxConcurrentTask = MaxConcurrent;
        }
        private void StartWorkerThread() {
            lock (m_Lock) {
                if (m_WorkerThreads != null) { //start already
                    return;
                }
                m_Start = true;
                // The thread count is read when the workers start, not when the handler is built.
                int t = m_MaxConcurrentTask;
                m_WorkerThreads = new Thread[t];
                for (int i = 0; i < t; i++) {
                    ThreadStart ThreadExecute = new ThreadStart(ListenFunc);
                    m_WorkerThreads[i] = new Thread(ThreadExecute);
                    m_WorkerThreads[i].Start();
                }
            }
        }
        private void StopWorkerThread() {
            lock (m_Lock) {
                if (m_WorkerThreads == null) {
                    return;
                }
                m_Start = false;
                //wait for join
                for (int i = 0; i < m_WorkerThreads.Length; i++) {
                    m_WorkerThreads[i].Join();
                }
                m_WorkerThreads = null;
            }
        }
        //client thread listening for tasks
        public void ListenFunc() {
            // Each wait times out after 1 second, so a worker notices m_Start cleared within about
            // a second. StopWorkerThread's Join depends on this.
            while (true) {
                GladBackupSubRunningTask task = null;
                //try to get task: 
                while (m_Start) {
                    //listen waiting for query
                    //wait for 1 second, with events for the following two case
                    //1. an Item is enqueued
                    //2. action is cleared
                    //wake up to check StartRead flag
                    if (m_QueueEvent.WaitOne(1000))
                        break;
                }
                //we have been set to not start
                if (!m_Start)
                    return;

                lock (m_Queue) {
                    if (m_Queue.Count > 0) {
                        try {
                            task = m_Queue.Dequeue(); //get task from queue
                        }
                        catch (Exception e) {
                            //should not happen.. we already ensure only if count is larger than 0
                        }
                    }
                }
                //lock released

                try {
                    if (task != null)
                        HandleSubTask(task);
                }
                catch (Exception e) {
                    // Handler exceptions are logged and swallowed so the worker keeps running.
                    System.Diagnostics.Trace.WriteLine("[AsyncTaskQueue], excep:" + e.Message);
                }
                //release a slot
                m_EmptyQueueEvent.Release();
            }
        }

        public int ScheduleTask(GladBackupSubRunningTask Subtask) {
            StartWorkerThread(); //ensure the thread is running

            int r = 0;
            //first wait for a slot
            m_EmptyQueueEvent.WaitOne();

            lock (m_Queue) {
                m_Queue.Enqueue(Subtask);
                // Release returns the count before this release, which is the number of items
                // queued and not yet taken. For example, 3 pending items return 3.
                r = m_QueueEvent.Release();
            }
            return r;
        }
       public int ScheduleTaskWithTimeout(GladBackupSubRunningTask Subtask, int ms) {
            StartWorkerThread(); //ensure the thread is running

            int r = 0;
            //first wait for a slot
            if (!m_EmptyQueueEvent.WaitOne(ms))
                return -1; //timeout
            lock (m_Queue) {
                m_Queue.Enqueue(Subtask);
                r = m_QueueEvent.Release();
            }
            return r;
        }

       //wait until all task has been finished
       public void WaitAllDone() {
           // Taking all 5000 slots succeeds only after every queued task has finished and freed
           // its slot. The slots are then given back and the workers stopped.
           for (int i = 0; i < m_MaxQueueLength; i++) {
               m_EmptyQueueEvent.WaitOne();
           }
           m_EmptyQueueEvent.Release(m_MaxQueueLength);
           //end worker thread
           StopWorkerThread();
       }
        //actual task handling
       public void HandleSubTask(GladBackupSubRunningTask Subtask) {
            m_Task.HandleSingleTask(Subtask);
        }
    }
}
