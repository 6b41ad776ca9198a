/*
 * Tallies upload and download byte counts per user in five-minute time slots and writes them out
 * through user.GladDBBandwidth.AsyncAddUsageRecord. Callers report traffic through the static
 * BandwidthMon methods. These find or create a UserBandwidth, keyed by user id, in a dictionary
 * that is locked on m_Lock. A static BandwidthMon instance starts a worker thread that wakes every
 * five minutes, takes a copy of the users and calls CommitToDB on each one. Users whose commit
 * returns false are removed from the dictionary.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System;
using System.Threading;
using System.Web;
using System.ServiceModel.Web;
using System.Drawing;
using VelteZo;

using System.Drawing.Imaging;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;


namespace VelteZo
{
    public class UserBandwidth
    {
        /// <summary>
        /// Slot number that index 0 of m_Up and m_Down stands for; index i holds traffic for slot
        /// m_StartSlot + i.
        /// </summary>
        long m_StartSlot = 0;

        Guid m_DomainId = System.Guid.Empty;
        public Guid m_UserId = System.Guid.Empty;

        /// <summary>
        /// Six buckets of five minutes each, covering up to thirty minutes counted from
        /// m_StartSlot.
        /// </summary>
        long[] m_Up = new long[6];
        long[] m_Down = new long[6];

        public UserBandwidth(Guid DomainId, Guid UserId)
        {
            this.m_StartSlot = GetCurrentTimeSlot();

            this.m_DomainId = DomainId;
            this.m_UserId = UserId;
        }

        /// <summary>
        /// Counts the whole five-minute intervals since a fixed base, in local time; 12 minutes
        /// past the base gives 2.4, which is truncated to 2.
        /// </summary>
        public long GetCurrentTimeSlot()
        {
            DateTime BaseDateTime = new DateTime(2017, 1, 1, 0, 0, 0);

            long delta = (long)((DateTime.Now - BaseDateTime).TotalMinutes / 5);

            return delta;
        }

        public void ReportUploadTraffic(long Size)
        {
            // The index is the current slot's offset from m_StartSlot.
            m_Up[GetCurrentUpdateSlot()] += Size;
        }

        public void ReportDownloadTraffic(long Size)
        {
            m_Down[GetCurrentUpdateSlot()] += Size;
        }

        // True if there is more data
        public bool CommitToDB()
        {
            long NowSlot = GetCurrentTimeSlot();

            lock (this)
            {
                // Number of slots that have passed since m_StartSlot.
                long iDelta = NowSlot - m_StartSlot;

                // Still in the same slot, so nothing is written; returning true keeps a user whose
                // bucket holds traffic, and false lets the worker drop an idle entry.
                if (iDelta == 0)
                {
                    if (m_Up[0] != 0 || m_Down[0] != 0)
                        return true; // nothpign happens

                    return false;
                }

                // With m_StartSlot 100 and NowSlot 102, indices 0 and 1 are finished slots and get
                // written. Index 2 is the slot still open, so it moves to index 0 to match the new
                // start slot, 102.
                if (iDelta < 6)
                {

                    for (int i = 0; i < iDelta; i++)
                    {
                        if (m_Up[i] != 0)
                        {
                            user.GladDBBandwidth.AsyncAddUsageRecord(m_DomainId, m_UserId, m_StartSlot + i, m_Up[i], (Int16)user.GladDBBandwidth.BANDWIDTH_TYPE.UPLOAD);
                        }

                        if (m_Down[i] != 0)
                        {
                            user.GladDBBandwidth.AsyncAddUsageRecord(m_DomainId, m_UserId, m_StartSlot + i, m_Down[i], (Int16)user.GladDBBandwidth.BANDWIDTH_TYPE.DOWNLOAD);
                        }
                    }

                    m_Up[0] = m_Up[iDelta];
                    m_Down[0] = m_Down[iDelta];

                    for (int i = 1; i < 6; i++)
                    {
                        m_Up[i] = 0;
                        m_Down[i] = 0;
                    }


                    m_StartSlot = NowSlot;
                    // Returns true so the entry stays and the carried-over bucket is flushed
                    // later.
                    return true; // there is more
                }


                // Six or more slots have passed, so every bucket is complete: all are written, the
                // arrays are replaced and false is returned so the worker removes the user. Later
                // traffic creates the user again through GetUser.
                for (int i = 0; i < 6; i++)
                {
                    if (m_Up[i] != 0)
                    {
                        user.GladDBBandwidth.AsyncAddUsageRecord(m_DomainId, m_UserId, m_StartSlot + i, m_Up[i], (Int16)user.GladDBBandwidth.BANDWIDTH_TYPE.UPLOAD);
                    }

                    if (m_Down[i] != 0)
                    {
                        user.GladDBBandwidth.AsyncAddUsageRecord(m_DomainId, m_UserId, m_StartSlot + i, m_Down[i], (Int16)user.GladDBBandwidth.BANDWIDTH_TYPE.DOWNLOAD);
                    }
                }


                m_Up = new long[6];
                m_Down = new long[6];


                m_StartSlot = NowSlot;
                return false;
            }
        }

        /// <summary>
        /// Turns the current time into an index relative to m_StartSlot; callers use the value
        /// directly as an index into the six-element arrays.
        /// </summary>
        private long GetCurrentUpdateSlot()
        {
            lock (this)
            {
                long CurrentSlot = GetCurrentTimeSlot();
                long iDelta = CurrentSlot - m_StartSlot;

                if (iDelta >= 6)
                {
                    iDelta = CurrentSlot - m_StartSlot;
                }

                return iDelta;
            }
        }
    }

    public class BandwidthMon
    {
        /// <summary>
        /// Keyed by user id only; the domain id comes from the first report that created the entry.
        /// </summary>
        static Dictionary<Guid, UserBandwidth> m_Users = new Dictionary<System.Guid, UserBandwidth>();
        static object m_Lock = new object();

        /// <summary>
        /// The static initializer builds one instance, and its constructor starts the commit thread
        /// when the type is first used.
        /// </summary>
        static BandwidthMon m_DBWriiter = new BandwidthMon();

        public BandwidthMon()
        {
            ThreadStart ts = new ThreadStart(WorkerFunc);
            Thread m_Thread = new Thread(ts);
            m_Thread.Start();
        }

        public static void ReportUploadTraffic(long Size, Guid DomainId, Guid UserId)
        {
            // Any exception from the lookup or the recording is discarded, so reporting never
            // throws to the caller.
            try
            {
                GetUser(DomainId, UserId).ReportUploadTraffic(Size);
            }
            catch (Exception)
            {

            }
        }


        public static void ReportDownloadTraffic(long Size, Guid DomainId, Guid UserId)
        {
            try
            {
                GetUser(DomainId, UserId).ReportDownloadTraffic(Size);
            }
            catch (Exception)
            {

            }
        }

        private static UserBandwidth GetUser(Guid DomainId, Guid UserId)
        {
            lock (m_Lock)
            {
                if (m_Users.ContainsKey(UserId))
                {
                    return m_Users[UserId];
                }

                UserBandwidth NewObj = new UserBandwidth(DomainId, UserId);
                m_Users[UserId] = NewObj;
                return NewObj;
            }
        }

        /// <summary>
        /// Loops until the thread is aborted while it sleeps.
        /// </summary>
        public void WorkerFunc()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(5 * 60 * 1000);
                }
                catch (ThreadAbortException)
                {
                    break; // return when thread is aborted

                }
                catch (Exception)
                {

                }

                // The entries are copied under the lock, so CommitToDB and its database calls run
                // without holding m_Lock.
                List<UserBandwidth> ALL = new List<UserBandwidth>();

                lock (m_Lock)
                {
                    foreach (UserBandwidth zObj in m_Users.Values)
                    {
                        ALL.Add(zObj);
                    }
                }
                foreach (UserBandwidth zObj in ALL)
                {
                    // False means the user had no pending traffic in the current slot, or its
                    // whole window was flushed.
                    if (zObj.CommitToDB() == false)
                    {
                        lock (m_Lock)
                        {
                            try
                            {
                                m_Users.Remove(zObj.m_UserId);
                            }
                            catch (Exception)
                            {


                            }


                        }
                    }
                }
            }
        }


    }
}
