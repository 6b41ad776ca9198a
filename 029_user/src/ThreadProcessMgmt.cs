/*
 * Provides two pools that run AsynTaskPoolItem.DoWork on worker threads and report the last
 * failing Result. AsynTaskPool is batch-style: items are queued first, then StartExecute drains
 * the queue on the calling thread or on 2 to 10 threads and blocks until done. AsynTaskPoolEx
 * starts three workers in its constructor and runs items as they are added; a semaphore counts
 * queued items and a CountdownEvent counts unfinished ones. It grows to at most ten threads as the
 * queue backs up. WaitForResult must be called once after the last AddTaskItem; it stops the
 * workers and disposes the synchronization objects, so an instance serves one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace user
{
    public class AsynTaskPool
    {
        private Queue<AsynTaskPoolItem> mQueue = new Queue<AsynTaskPoolItem>();
        /// <summary>
        /// Written by any worker without a lock, so with several failures the last one written
        /// wins. Set only for failures.
        /// </summary>
        private Result mLastBadResult = null;


        public void AddTaskItem(AsynTaskPoolItem aTask)
        {
            lock (mQueue)
            {
                mQueue.Enqueue(aTask);
            }            
        }

        public Result StartExecute()
        {
            DateTime startTime = DateTime.Now;

            // Captured before running, since the workers empty the queue.
            int totalCount = this.mQueue.Count;
            Result rt = InternalStartExecute();

            // The per-item figure is total elapsed milliseconds divided by the task count.
            if (totalCount != 0)
                System.Diagnostics.Trace.WriteLine("[AsynTaskPool]Finish, total task:" + totalCount + ", time:" + (DateTime.Now - startTime).TotalMilliseconds + "ms, per task item sec:" + ((DateTime.Now - startTime).TotalMilliseconds / totalCount));

            return rt;
        }

        public Result InternalStartExecute()
        {
            Result rt = new Result();
            
            // One thread per three tasks. 5 tasks gives 1 and runs inline, 9 gives 3 threads, and
            // 45 gives 15, which is capped to 10 below.
            int thread_count = mQueue.Count / 3;

            // An empty queue is immediate success.
            if (mQueue.Count == 0)
            {
                rt.Success = true;
                return rt;
            }

            try
            {
                if (thread_count <= 1)
                {
                    // Small batches run on the calling thread, with no thread creation.
                    WorkerFunc();
                }
                else
                {
                    if (thread_count > 10)
                        thread_count = 10;
                    
                    Thread[] mWorkers = new Thread[thread_count];
                    
                    for (int i = 0; i < thread_count; i++)
                    {
                        ThreadStart threadWorker = new ThreadStart(WorkerFunc);
                        mWorkers[i] = new Thread(threadWorker);
                        mWorkers[i].Start();
                    }

                    for (int i = 0; i < thread_count; i++)
                    {
                        // Joining all workers makes StartExecute block until every queued item has
                        // been taken and run.
                        mWorkers[i].Join();
                    }
                }

                if (mLastBadResult != null)
                    return mLastBadResult;

                rt.Success = true;
            }
            catch(Exception ex)
            {
                // Reached for failures in creating or joining threads. Task exceptions are handled
                // inside WorkerFunc.
                rt.Reason = ex.Message;
            }

            return rt;
            
        }
        

        public int GetTaskCount()
        {
            lock(mQueue)
            {
                return mQueue.Count;
            }
            
        }

        /// <summary>
        /// Each worker takes items under the lock until the queue is empty. Items enqueued while it
        /// runs are picked up too. A DoWork exception or a null return is turned into a failed
        /// Result rather than ending the worker.
        /// </summary>
        public void WorkerFunc()
        {
            while (true)
            {
                AsynTaskPoolItem aTask = null;

                try
                {
                    lock (mQueue)
                    {
                        if (mQueue.Count == 0)
                            return;

                        aTask = mQueue.Dequeue();
                    }
                }
                catch (Exception)
                {

                }

                // A null item in the queue ends this worker. Remaining items are left to the other
                // workers, or to the loop on the next call.
                if (aTask == null)
                    return;

                Result rt = null;
                try
                {
                    rt = aTask.DoWork();
                }
                catch (Exception ex)
                {
                    rt = new Result();
                    rt.Reason = ex.Message;
                }

                if (rt == null)
                {
                    rt = new Result();
                    rt.Reason = "Bad result";                    
                }

                if (!rt.Success)
                    mLastBadResult = rt;
            }
        }

    }

//https://msdn.microsoft.com/en-us/library/system.threading.semaphore(v=vs.110).aspx
    public class AsynTaskPoolEx
    {
        private Queue<AsynTaskPoolItem> mQueue = new Queue<AsynTaskPoolItem>();
        private Result mLastBadResult = null;
        /// <summary>
        /// Holds one permit per queued item plus the stop permits. A Release that would push it
        /// past its maximum throws SemaphoreFullException.
        /// </summary>
        private Semaphore mQueueEvent = new Semaphore(0, 6000000); //max out at 6 million

        private bool mStop = false;

        /// <summary>
        /// Upper bound on worker threads and the size of mWorkers.
        /// </summary>
        private int mThreadCount = 10;
        private Thread[] mWorkers;
        /// <summary>
        /// Threads started in the constructor. Only grows, up to mThreadCount.
        /// </summary>
        private int mCurrentThreadCount = 3;
        /// <summary>
        /// Starts at 1 so the count cannot reach zero before WaitForResult removes that unit. With
        /// 4 tasks it reaches 5; four worker signals bring it to 1, and WaitForResult's signal
        /// brings it to 0.
        /// </summary>
        private CountdownEvent mCountDown = new CountdownEvent(1);

        //statistics...
        private DateTime mStartTime = DateTime.Now;
        private int mTotalTask = 0;

        /// <summary>
        /// Workers start immediately and block on the semaphore until items arrive.
        /// </summary>
        public AsynTaskPoolEx()
        {
            mWorkers = new Thread[mThreadCount];

            for (int i = 0; i < mThreadCount; i++)
                mWorkers[i] = null;

            for (int i = 0; i < mCurrentThreadCount; i++)
            {
                System.Diagnostics.Trace.WriteLine("[AsynTaskPoolEx]initial add thread");
                ThreadStart threadWorker = new ThreadStart(WorkerFunc);
                mWorkers[i] = new Thread(threadWorker);
                mWorkers[i].Start();
            }
        }

        public void AddTaskItem(AsynTaskPoolItem aTask)
        {
            // Counted before enqueuing, so a worker finishing the item cannot signal before the
            // count includes it. After WaitForResult has run, this throws, because the event is at
            // zero or disposed.
            mCountDown.AddCount(1);

            lock (mQueue)
            {
                mQueue.Enqueue(aTask);
                mTotalTask++;

                //total count of queue greater than current thread count, and below the maximum allowed(10), we may add threads
                if (mQueue.Count > mCurrentThreadCount && mCurrentThreadCount < mThreadCount)
                {
                    // A thread is added only once the queue reaches 40. For example, a queue of 45
                    // gives 4, which starts one new thread at index 3; a queue of 120 is capped at
                    // 10.
                    int adjustThreadCount = mQueue.Count / 10;

                    if (adjustThreadCount > mThreadCount)
                        adjustThreadCount = mThreadCount;

                    if (adjustThreadCount > mCurrentThreadCount)
                    {
                        // New threads fill slots from the current count upward, so slots 0 to
                        // mCurrentThreadCount - 1 always hold started threads for the join in
                        // WaitForResult.
                        for (int i = mCurrentThreadCount; i < adjustThreadCount; i++)
                        {
                            System.Diagnostics.Trace.WriteLine("[AsynTaskPoolEx]Adjust thread, add thread");
                            ThreadStart threadWorker = new ThreadStart(WorkerFunc);
                            mWorkers[i] = new Thread(threadWorker);
                            mWorkers[i].Start();
                        }

                        mCurrentThreadCount = adjustThreadCount;
                        System.Diagnostics.Trace.WriteLine("[AsynTaskPoolEx]Adjust thread count:" + adjustThreadCount);
                    }
                }
            }

            // Released after the item is in the queue, so the worker it wakes finds something to
            // dequeue.
            mQueueEvent.Release(1);
        }

        public Result WaitForResult()
        {
            Result rt = new Result();

            // Removes the initial unit. The infinite wait then returns once every added task has
            // signalled.
            mCountDown.Signal();
            mCountDown.Wait(-1);

            mStop = true;
            // Extra permits wake idle workers. Each finds the queue empty, sees mStop and exits;
            // 1000 exceeds the ten-thread maximum.
            mQueueEvent.Release(1000);

            try
            {
                for (int i = 0; i < mCurrentThreadCount; i++)
                {
                    try
                    {
                        mWorkers[i].Join();
                    }
                    catch (Exception)
                    {

                    }
                }

                if (mTotalTask != 0)
                    System.Diagnostics.Trace.WriteLine("[AsynTaskPoolEx]Finish, total task:" + mTotalTask + ", time:" + (DateTime.Now - this.mStartTime).TotalMilliseconds + "ms, per task item sec:" + ((DateTime.Now - mStartTime).TotalMilliseconds / mTotalTask));

                if (mLastBadResult != null)
                    return mLastBadResult;

                rt.Success = true;

            }
            catch (Exception ex)
            {
                rt.Reason = ex.Message;
            }
            finally
            {
                // Disposed here, which is why the instance cannot be reused after WaitForResult.
                mCountDown.Dispose();
                mQueueEvent.Dispose();
            }

            return rt;
        }


        /// <summary>
        /// Each pass consumes one permit. An empty queue with mStop still false just waits for the
        /// next permit. A task is signalled on the countdown whether it succeeds, fails or throws,
        /// which keeps WaitForResult from waiting forever on a throwing task.
        /// </summary>
        public void WorkerFunc()
        {
            System.Diagnostics.Trace.WriteLine("[AsynTaskPoolEx]thread enter");

            while (true)
            {
                AsynTaskPoolItem aTask = null;
                
                mQueueEvent.WaitOne();
                
                try
                {
                    lock (mQueue)
                    {
                        if(mQueue.Count != 0)
                            aTask = mQueue.Dequeue();//next line should check return item is null
                    }
                }
                catch (Exception)
                {

                }

                if (aTask == null)
                {
                    if (mStop)
                    {
                        System.Diagnostics.Trace.WriteLine("[AsynTaskPoolEx]exit, stop");
                        return;
                    }
                }
                else
                {
                    try
                    {
                        Result rt = aTask.DoWork();

                        if (rt == null)
                        {
                            rt = new Result();
                            rt.Reason = "Bad result";
                        }

                        if (!rt.Success)
                            mLastBadResult = rt;
                    }
                    catch(Exception ex)
                    {
                        // A thrown exception is recorded as the failing result, with its message
                        // as the reason.
                        mLastBadResult = new Result();
                        mLastBadResult.Reason = ex.Message;
                    }

                    mCountDown.Signal();
                }
            }
        }

    }
}
