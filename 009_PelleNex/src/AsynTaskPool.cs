using System;
using System.Collections.Generic;
using user;
using System.Threading;
namespace PelleNex {
    /*individual works for listening (one time), reading has returned previously, but we make it asynchrous since we need it to be cancellable
     */
    public class AsynTaskPool {
        /// <summary>
        /// Fixed pool with a simple FIFO queue.
        /// </summary>
        private int mWorkerCount;
        private Thread[] mWorkers ;
        //internal queue/task queue
        private Queue<AsyncWorkItem> mQueue = new Queue<AsyncWorkItem>();
        /// <summary>
        /// Release throws SemaphoreFullException once more than 100000 signals are outstanding.
        /// </summary>
        private Semaphore m_QueueEvent = new Semaphore(0, 100000);

        /// <summary>
        /// Workers start here and never stop. They are foreground threads, so they keep the process
        /// alive.
        /// </summary>
        public AsynTaskPool(int WorkerCount) {
            mWorkerCount = WorkerCount;
            mWorkers = new Thread[WorkerCount];
            for (int i = 0; i < WorkerCount; i++) {
                //ok, start the workerthreads
                ThreadStart ThreadExecute = new ThreadStart(WorkerFunc);
                mWorkers[i] = new Thread(ThreadExecute);
                mWorkers[i].Start();
            }
        }
        public void AddTaskItem(AsyncWorkItem aTask) {
            lock (mQueue) { 
                mQueue.Enqueue(aTask);
                m_QueueEvent.Release();
            }
        }
        public int GetTaskCount() {
            lock (mQueue) {
                return mQueue.Count;
            }
        }
        public void Reset() {
            lock (mQueue) {
                // Clear leaves the semaphore count unchanged. Workers then wake to an empty queue,
                // and the Count check sends them back to waiting.
                mQueue.Clear();
            }
        }
        public void WorkerFunc() {
            while (true) {
                AsyncWorkItem W = null;
                //we have no quit for now
                if (m_QueueEvent.WaitOne(-1)) {
                    //try to get one
                    try {
                        lock (mQueue) {
                            if (mQueue.Count == 0)
                                continue;
                            else
                                W = mQueue.Dequeue();
                        }
                    }
                    catch (Exception e) {
                    }

                    //really do it
                    if (W != null)
                        W.DoWork();
                    else
                        continue; //while
                }
            }
        }
    }
}
