/*
 * Keeps a process-wide registry that pairs a stream's producer with its consumer under a shared
 * id, in either order. RegisterStream attaches a stream and sets m_ReadyEvent; GetRegisteredStream
 * returns the entry, creating an empty placeholder if the producer has not arrived yet. When the
 * consumer calls DoneUsingStream, m_Success is set, m_DoneEvent is signalled and the entry is
 * dropped, which releases a producer blocked on m_DoneEvent. StreamPurger runs PurgeStaledStream
 * every two minutes, signalling and dropping entries older than 180 seconds by m_LastAckTick.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using user;

namespace VelteZo
{
    /// <summary>
    /// Both events are manual-reset, so once set they stay set for every waiter.
    /// </summary>
    public class LocalStoreStream
    {
        public Stream m_Stream = null;
        public DateTime m_LastAckTick = DateTime.Now;
        public EventWaitHandle m_DoneEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        public EventWaitHandle m_ReadyEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        public string m_Id = null;
        public long m_Length = 0;
        /// <summary>
        /// Stays false unless DoneUsingStream is called with true; purged entries keep false.
        /// </summary>
        public bool m_Success = false;
    }

    public class LocalStoreStreamManager
    {
        /// <summary>
        /// Static, so shared by every request in the application domain; all changes to the
        /// dictionary happen under m_Lock.
        /// </summary>
        static Dictionary<string, LocalStoreStream> m_PendingStreams = new Dictionary<string, LocalStoreStream>();
        static object m_Lock = new object();

        /// <summary>
        /// If an entry exists, the stream and length are attached to it, so a second registration
        /// under the same id replaces the first stream. Returns null only when an exception is
        /// caught.
        /// </summary>
        public static LocalStoreStream RegisterStream(string id, Stream s, long Length)
        {
            try
            {
                lock (m_Lock)
                {

                    Trace.WriteLine("[NewLocal]registe:" + id);

                    if (m_PendingStreams.ContainsKey(id))
                    {
                        Trace.WriteLine("[NewLocal]registe-exist:" + id);

                        LocalStoreStream retS = m_PendingStreams[id];
                        retS.m_Stream = s;
                        retS.m_Length = Length;
                        retS.m_ReadyEvent.Set();
                        return retS;
                    }

                    Trace.WriteLine("[NewLocal]registe-new:" + id);

                    LocalStoreStream ls = new LocalStoreStream();
                    ls.m_Stream = s;
                    ls.m_Id = id;
                    ls.m_Length = Length;

                    m_PendingStreams[id] = ls;
                    ls.m_ReadyEvent.Set();

                    return ls;
                }
            }
            catch (System.Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// A missing id gets a placeholder with no stream and an unset ready event. It is removed
        /// only by DoneUsingStream or the purger.
        /// </summary>
        public static LocalStoreStream GetRegisteredStream(string id)
        {
            try
            {
                lock (m_Lock)
                {

                    Trace.WriteLine("[NewLocal]get registred:" + id);

                    if (m_PendingStreams.ContainsKey(id))
                    {
                        Trace.WriteLine("[NewLocal]get registred-exist:" + id);

                        return m_PendingStreams[id];
                    }

                    Trace.WriteLine("[NewLocal]get registred-new:" + id);

                    LocalStoreStream ls = new LocalStoreStream();
                    ls.m_Id = id;

                    m_PendingStreams[id] = ls;

                    return ls;
                }
            }
            catch (System.Exception)
            {
            }
            return null;

        }

        /// <summary>
        /// m_Success is written before the done event is set, so a waiter sees the result when it
        /// wakes. A null ls throws inside the try and is swallowed.
        /// </summary>
        public static void DoneUsingStream(LocalStoreStream ls, bool success)
        {
            try
            {
                ls.m_Success = success;
                ls.m_DoneEvent.Set();

                lock (m_Lock)
                {
                    if (m_PendingStreams.ContainsKey(ls.m_Id))
                    {
                        m_PendingStreams.Remove(ls.m_Id);
                    }
                }
            }
            catch (System.Exception)
            {
            }



            


        }


        /// <summary>
        /// Same pattern as the uplink handler, but for a stream held in process: it blocks the
        /// caller until done, then closes fs. NOT_A_LEGIT_REQUEST covers a failed registration, a
        /// reported failure and a purge.
        /// </summary>
        public static user.FAILED_REASON UploadAsProxyStream(string id, Stream fs, Int64 Size)
        {
            LocalStoreStream ls = RegisterStream(id, fs, Size);
            if (ls == null)
            {
                Trace.WriteLine("[LocalStream]upload, failed to find stream:" + id);
                return FAILED_REASON.NOT_A_LEGIT_REQUEST;
            }

            ls.m_DoneEvent.WaitOne();
            fs.Close();

            if (!ls.m_Success)
            {
                Trace.WriteLine("[LocalStream]upload, failed" + id);
                return FAILED_REASON.NOT_A_LEGIT_REQUEST;
            }

            return FAILED_REASON.SUCCESS;
             
        }


        public static void PurgeStaledStream()
        {
            // Ids are collected first because removing from a Dictionary during its foreach throws
            // InvalidOperationException.
            List<string> Remove = new List<string>();
            try
            {
                lock (m_Lock)
                {
                    foreach (LocalStoreStream ls in m_PendingStreams.Values)
                    {
                        // Example: an entry made at 10:00:00 is 120 s old at a 10:02:00 sweep and
                        // kept, and 240 s old at 10:04:00 and dropped. With a sweep every 120 s,
                        // an entry lasts between 180 and about 300 seconds.
                        if ((DateTime.Now - ls.m_LastAckTick).TotalSeconds > 180)//3 mins)
                        {
                            ls.m_DoneEvent.Set();
                            Remove.Add(ls.m_Id);
                        }
                    }
                    foreach (string x in Remove)
                    {
                        try
                        {
                            m_PendingStreams.Remove(x);
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
               
            }
            catch (System.Exception)
            {

            }

        }
       
    }

    /// <summary>
    /// Each instance starts one more thread; it is not a background thread, so it keeps the process
    /// alive and never exits.
    /// </summary>
    class StreamPurger
    {
        public StreamPurger()
        {
            ThreadStart tsObj = new ThreadStart(ListenFunc);
            new System.Threading.Thread(tsObj).Start();
        }

        public void ListenFunc()
        {
            while (true)
            {
                // Sleeps before the first sweep, so the first purge runs two minutes after
                // construction.
                System.Threading.Thread.Sleep(2 * 60 * 1000);

                try
                {
                    LocalStoreStreamManager.PurgeStaledStream();
                }
                catch (System.Exception)
                { }

            }
        }
    }

}
