/*
 * Throttles uploads and downloads with token buckets at two levels, one per tenant and one for the
 * whole cluster. A background thread, started by the singleton's constructor, tops up every bucket
 * by a tenth of its per-second limit on each pass and reloads limits whenever a change number
 * reported by GladCloudDomain moves. Callers use AcquireUploadToken or AcquireDownloadToken, which
 * take a grant from the tenant bucket first and then pass that possibly smaller amount to the
 * cluster bucket. The granted bytes are reported to BandwidthMon. A limit of zero means unlimited
 * and lets a request through untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using user;
using System.Net;

namespace VelteZo
{
    /// <summary>
    /// Token bucket state for one tenant. Speeds are bytes per second, slices are a tenth of that,
    /// and slots are the bytes still grantable. The refill thread and the acquire methods change
    /// these fields only while holding a lock on the entry itself.
    /// </summary>
    public class TenantEntry
    {
        public Guid m_DomainId;
        /// <summary>
        /// Compared with GladCloudDomain.GetTeamConfigureChangeNo for this domain; when the two
        /// differ, LoadTeamSetting reloads the limits.
        /// </summary>
        public long m_ChangeNumber = 0;

        public long m_UploadSpeed = 0;
        public long m_DownloadSpeed = 0;

        public long m_UploadSlice = 0;
        public long m_DownloadSlice = 0;

        public long m_UploadSlot = 0;
        public long m_DownloadSlot = 0;

        /// <summary>
        /// Upload wait handle with manual reset: the refill thread sets it on every pass, and an
        /// acquirer resets it after draining the upload slot, so later upload callers block until
        /// the next refill.
        /// </summary>
        public EventWaitHandle m_WaitEvent =  new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Download counterpart of m_WaitEvent, set and reset in the same way for the download
        /// slot.
        /// </summary>
        public EventWaitHandle m_WaitDEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
    }
    // This class manages the bandwidth on cluster level and per tenant
    // A dictionary holds the tenant entries
    // A working thread refills the upload/download tokens every 100ms, one tenth of the per second limit each time
    public class BandwidthController
    {
        /// <summary>
        /// Tenant buckets keyed by domain id. Every access locks the dictionary itself.
        /// </summary>
        static Dictionary<Guid, TenantEntry> m_Teams = new Dictionary<Guid, TenantEntry>();
        Thread m_Thread = null;

        /// <summary>
        /// Created during static initialization, so touching the class constructs it, which starts
        /// the refill thread.
        /// </summary>
        static BandwidthController m_Controller = new BandwidthController();
        static TempFilePurge m_Purger = new TempFilePurge();

        /// <summary>
        /// Forces TLS 1.2 on ServicePointManager for the whole process and logs the flags before
        /// and after; a failure is only logged. It then loads the cluster limits before starting
        /// the thread that runs Controller.
        /// </summary>
        public BandwidthController()
        {
            try
            {
                Trace.WriteLine("[TLS12]Set flags:" + ServicePointManager.SecurityProtocol);
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Trace.WriteLine("[TLS12]Set flags, after:" + ServicePointManager.SecurityProtocol);
            }
            catch(Exception ex)
            {
                Trace.WriteLine("[TLS12]Set flags, excep:" + ex.Message);
            }

            LoadClusterSetting();
            ThreadStart t = new ThreadStart(Controller);
            m_Thread = new Thread(t);
            m_Thread.Start();
        }

        /// <summary>
        /// Settings are in KB per second. For example "500" gives 512000 bytes/s, a slice of 51200
        /// per pass, and a full slot of 512000. A failed parse leaves the speed at 0, which means
        /// unlimited. Any exception is swallowed, so fields not yet assigned keep their earlier
        /// values.
        /// </summary>
        private void LoadClusterSetting()
        {
            try
            {
                // The change number is stored first so that Controller can spot any later change
                // and call this method again.
                m_ChangeNumber = GladCloudDomain.GetTeamConfigureChangeNo(Common.ClusterSettingId);

                string strKBPerSecond = ClusterSettings.GetSingleSetting("ClusterUploadKB", "cluster_settings");
                if (!String.IsNullOrEmpty(strKBPerSecond))
                {
                    Int64.TryParse(strKBPerSecond, out m_UploadSpeed);
                    m_UploadSpeed = m_UploadSpeed * 1024;

                }

                strKBPerSecond = ClusterSettings.GetSingleSetting("ClusterDownloadKB", "cluster_settings");
                if (!String.IsNullOrEmpty(strKBPerSecond))
                {
                    Int64.TryParse(strKBPerSecond, out m_DownloadSpeed);
                    m_DownloadSpeed = m_DownloadSpeed * 1024;
                }

                // Both slots restart full, so right after a reload up to one second's worth can be
                // granted at once.
                m_DownloadSlot = m_DownloadSpeed;
                m_UploadSlot = m_UploadSpeed;

                m_UploadSlice = m_UploadSpeed / 10;
                m_DownloadSlice = m_DownloadSpeed / 10;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Thread body that never returns on its own. Each pass checks the cluster change number,
        /// refills the cluster bucket, then refreshes and refills every known tenant, and sleeps
        /// 100 ms.
        /// </summary>
        public void Controller()
        {
            while (true)
            {
                try
                {
                    try
                    {
                        // A failure while querying or reloading is swallowed so that the refill
                        // below still runs.
                        if (m_ChangeNumber != GladCloudDomain.GetTeamConfigureChangeNo(Common.ClusterSettingId))
                        {
                            LoadClusterSetting();
                        }
                    }
                    catch (Exception) { }

                    // m_Lock is the same lock the cluster acquire methods take, so a refill never
                    // interleaves with a grant.
                    lock (m_Lock)
                    {
                        if (m_UploadSpeed != 0)
                        {
                            // allocate another slice if possible
                            m_UploadSlot += m_UploadSlice;
                            if (m_UploadSlot > m_UploadSpeed)
                                m_UploadSlot = m_UploadSpeed;
                        }

                        if (m_DownloadSpeed != 0)
                        {
                            // allocate another slice if possible
                            m_DownloadSlot += m_DownloadSlice;
                            if (m_DownloadSlot > m_DownloadSpeed)
                                m_DownloadSlot = m_DownloadSpeed;
                        }
                        // Both handles are set on every pass, even with a zero speed, so blocked
                        // callers wake and check the slot again.
                        m_WaitEvent.Set();
                        m_WaitDEvent.Set();
                    }


                    // copy the team list to a list which needs frequent refresh from web server
                    List<TenantEntry> teams = new List<TenantEntry>();
                    // The entries are copied out so that the per-tenant LoadTeamSetting calls run
                    // without holding m_Teams, and GetTeam can keep adding tenants in the
                    // meantime.
                    lock (m_Teams)
                    {
                        foreach (TenantEntry _entry in m_Teams.Values)
                        {
                            teams.Add(_entry);
                        }
                    }
                   


                    foreach (TenantEntry _tentry in teams)
                    {
                        try
                        {
                            // A settings failure for one tenant is swallowed, and that tenant
                            // still gets its refill below.
                            LoadTeamSetting(_tentry);
                        }
                        catch (Exception) { }

                        // Same cap rule as the cluster bucket: the slot grows by one slice per
                        // pass but never past one second's worth.
                        lock (_tentry)
                        {
                            if (_tentry.m_UploadSpeed != 0)
                            {
                                // allocate another slice if possible
                                _tentry.m_UploadSlot += _tentry.m_UploadSlice;
                                if (_tentry.m_UploadSlot > _tentry.m_UploadSpeed)
                                    _tentry.m_UploadSlot = _tentry.m_UploadSpeed;
                            }

                            if (_tentry.m_DownloadSpeed != 0)
                            {
                                // allocate another slice if possible
                                _tentry.m_DownloadSlot += _tentry.m_DownloadSlice;
                                if (_tentry.m_DownloadSlot > _tentry.m_DownloadSpeed)
                                    _tentry.m_DownloadSlot = _tentry.m_DownloadSpeed;
                            }

                            _tentry.m_WaitEvent.Set();
                            _tentry.m_WaitDEvent.Set();
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    // Aborting the thread is the only exit from the loop.
                    return;
                }
                catch (Exception) { }

                // Sleep 100 ms
                Thread.Sleep(100);
            }
        }

        // this touch making a static variable load
        public static void Touch()
        { 
        }
        /// <summary>
        /// Load team setting with double entry checking mechanism
        /// Changenumber diff will trigger reload of data
        /// </summary>
        /// <param name="t"></param>
        private static void LoadTeamSetting(TenantEntry t)
        { 
            // the change number is taken before the settings, so a change made while they are read loads again
            Guid DomainId = t.m_DomainId;

            // Values are in KB per second. For example "200" gives 204800 bytes/s and a slice of
            // 20480. An empty or unparsable value stays 0, meaning unlimited.
            long ChangeNumber = GladCloudDomain.GetTeamConfigureChangeNo(DomainId);
            if (t.m_ChangeNumber != ChangeNumber)
            {
                long upload = 0, download = 0;
                string strUpload = GladTeamControl.GetUploadSpeed(DomainId);
                if (!string.IsNullOrEmpty(strUpload))
                    Int64.TryParse(strUpload, out upload);

                strUpload = GladTeamControl.GetDownloadSpeed(DomainId);
                if (!string.IsNullOrEmpty(strUpload))
                    Int64.TryParse(strUpload, out download);

                // All fields are written together under the entry lock so that an acquirer never
                // sees a new speed with an old slice. The slots restart full.
                lock (t)
                {
                    t.m_DownloadSpeed = download * 1024;
                    t.m_DownloadSlot = t.m_DownloadSpeed;


                    t.m_UploadSpeed = upload * 1024;
                    t.m_UploadSlot = t.m_UploadSpeed;

                    t.m_ChangeNumber = ChangeNumber;

                    t.m_UploadSlice = t.m_UploadSpeed  / 10;
                    t.m_DownloadSlice = t.m_DownloadSpeed / 10;
                }
            }
        }

        /// <summary>
        /// Returns the entry for the domain, creating and registering it if absent. Creation uses a
        /// double check, so two racing callers end up sharing one entry.
        /// </summary>
        public static TenantEntry GetTeam(Guid DomainId)
        {
            TenantEntry _entry = null;

            // first single level retrieval for speed
            lock (m_Teams)
            {
                if (m_Teams.ContainsKey(DomainId))
                {
                    _entry = m_Teams[DomainId];
                }
            }

            // create and non async retrieval if not available
            if (_entry == null)
            { 
                _entry = new TenantEntry();
                _entry.m_DomainId = DomainId;
                // Seeded with the tick count rather than 0, so it is unlikely to equal the stored
                // change number, and the LoadTeamSetting call below then loads the real limits.
                _entry.m_ChangeNumber = Environment.TickCount;

                // async double checking, maybe another thread created the object already
                lock (m_Teams)
                {
                    // Another thread may have registered an entry between the two locks; in that
                    // case its entry is used and this one is dropped.
                    if (m_Teams.ContainsKey(DomainId))
                    {
                        _entry = m_Teams[DomainId];
                    }
                    else
                    {
                        m_Teams[DomainId] = _entry;
                    }
                }
            }

            // Runs on every call, including for existing entries, so each tenant acquire also
            // queries the change number.
            LoadTeamSetting(_entry);

            return _entry;
        }
        // per cluster band control
        static long m_ChangeNumber = 0;

        static long m_UploadSpeed = 0;
        static long m_DownloadSpeed = 0;

        static long m_UploadSlice = 0;
        static long m_DownloadSlice = 0;

        /// <summary>
        /// Cluster-wide bytes still grantable in the current second. They are changed under m_Lock
        /// by the refill thread and by the cluster acquire methods.
        /// </summary>
        public static long m_UploadSlot = 0;
        public static long m_DownloadSlot = 0;

        public static EventWaitHandle m_WaitEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        public static EventWaitHandle m_WaitDEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Guards the cluster speeds, slots, and handle resets.
        /// </summary>
        static Object m_Lock = new Object();

        // We need to make sure that the manager gets blocked if it limits is out grid
        public static long AcquireClusterUploadToken(Guid DomainId, long Size)
        {
            // Grants up to Size bytes from the cluster upload bucket. With a slot of 40000 and a
            // Size of 10000, it returns 10000 and leaves 30000. With a slot of 30000 and a Size of
            // 65536, it returns 30000 and empties the slot. A slot equal to Size also takes the
            // emptying branch.
            if (m_UploadSpeed == 0)
                return Size;

            try
            {
                while (m_UploadSpeed != 0)
                {
                    if (m_WaitEvent.WaitOne(60000))
                    {
                        lock(m_Lock)
                        {
                            // An empty slot sends the caller back to waiting until a refill adds a
                            // slice.
                            if (m_UploadSlot == 0)
                            {
                                continue;
                            }

                            if (m_UploadSlot > Size)
                            {
                                m_UploadSlot -= Size;

                                Trace.WriteLine("[band]AcquireUploadToken-1:Cluster:" + Size +"," + m_UploadSlot);
                                return Size;
                            }

                            Trace.WriteLine("[band]AcquireUploadToken-2:Cluster:" + Size + "," + m_UploadSlot);
                            Size = m_UploadSlot;
                            m_UploadSlot = 0;
                            // means 0
                            m_WaitEvent.Reset();
                            return Size;
                        }
                    }
                    // Reached only when the wait times out after 60 seconds; the full Size is then
                    // returned without being deducted.
                    return Size;
                }
            }
            catch (Exception) { }
            return Size;

        }

        // We need to make sure that the manager gets blocked if it limits is out grid
        public static long AcquireClusterDownloadToken(Guid DomainId, long Size)
        {
            // Mirrors AcquireClusterUploadToken for the download bucket, without the trace output.
            if (m_DownloadSpeed == 0)
                return Size;

            try
            {
                while (m_DownloadSpeed != 0)
                {
                    if (m_WaitDEvent.WaitOne(60000))
                    {
                        lock(m_Lock)
                        { 
                        if (m_DownloadSlot == 0)
                        {
                            continue;
                        }

                        if (m_DownloadSlot > Size)
                        {
                            m_DownloadSlot -= Size;
                            return Size;
                        }

                        // Partial grant: the caller receives whatever is left, and the download
                        // bucket is then empty until the next refill.
                        Size = m_DownloadSlot;
                        m_DownloadSlot = 0;
                        // means 0
                        m_WaitDEvent.Reset();
                        return Size;
                        }
                    }
                    // Reached only on the 60-second timeout; Size is returned undeducted.
                    return Size;
                }
            }
            catch (Exception) { }
            return Size;

        }


        // Acquire a shared upload token: tenant level first, then cluster level
        public static long AcquireUploadToken(Guid DomainId, long Size, Guid UserId)
        {
            // The tenant grant may be smaller than Size, and the cluster stage can cut it further.
            // The caller should send only the returned count.
            long outsize = AcquireTenantUploadToken(DomainId, Size);
            outsize = AcquireClusterUploadToken(DomainId, outsize);

            // log for cost
            BandwidthMon.ReportUploadTraffic(outsize, DomainId, UserId);

            return outsize;
        }
        // Acquire a shared download token: tenant level first, then cluster level
        public static long AcquireDownloadToken(Guid DomainId, long Size, Guid UserId)
        {
            long outsize = Size;

            // Unlike the upload path, an empty domain id skips the tenant stage and applies only
            // the cluster limit.
            if(DomainId != Guid.Empty)
                outsize = AcquireTenantDownloadToken(DomainId, Size);

            outsize = AcquireClusterDownloadToken(DomainId, outsize);

            // The reported traffic is the final granted amount, not the requested Size.
            BandwidthMon.ReportDownloadTraffic(outsize, DomainId, UserId);

            return outsize;
        }

        /// <summary>
        /// Same grant rules as the cluster upload bucket, but applied to this tenant's entry and
        /// locked on that entry. GetTeam also refreshes the tenant's limits before the check.
        /// </summary>
        public static long AcquireTenantUploadToken(Guid DomainId, long Size)
        {
            // phase 1, get team value , use for load
            TenantEntry _entry = GetTeam(DomainId);

            if (_entry == null)
                return Size;

            // return if unlimited control
            if (_entry.m_UploadSpeed == 0)
                return Size;

            try
            {
                // The speed is read again on each turn, so if a reload sets it to zero, the loop
                // ends and Size is returned whole.
                while (_entry.m_UploadSpeed != 0)
                {
                    if (_entry.m_WaitEvent.WaitOne(60000))
                    {
                        lock (_entry)
                        {
                            if (_entry.m_UploadSlot == 0)
                            {
                                continue;
                            }

                            if (_entry.m_UploadSlot > Size)
                            {
                                _entry.m_UploadSlot -= Size;

                                Trace.WriteLine("[band]AcquireUploadToken-1:" + _entry.m_DomainId + "," + Size + "," + _entry.m_UploadSlot);
                                return Size;
                            }

                            Trace.WriteLine("[band]AcquireUploadToken-2:" + _entry.m_DomainId + "," + Size +"," + _entry.m_UploadSlot);
                            // Partial grant: the caller gets the remaining slot and the tenant's
                            // upload handle is reset.
                            Size = _entry.m_UploadSlot;
                            _entry.m_UploadSlot = 0;
                            // means 0
                            _entry.m_WaitEvent.Reset();
                            return Size;
                        }
                    }
                    // Reached only when the 60-second wait times out; Size is returned undeducted.
                    return Size;
                }
            }
            catch (Exception) { }
            return Size;
        }

        /// <summary>
        /// Download counterpart of AcquireTenantUploadToken, using m_DownloadSlot and m_WaitDEvent,
        /// without the trace output.
        /// </summary>
        public static long AcquireTenantDownloadToken(Guid DomainId, long Size)
        {
            // phase 1, get team value , use for load
            TenantEntry _entry = GetTeam(DomainId);

            if (_entry == null)
                return Size;

            // return if unlimited control
            if (_entry.m_DownloadSpeed == 0)
                return Size;

            try
            {
                while (_entry.m_DownloadSpeed != 0)
                {
                    if (_entry.m_WaitDEvent.WaitOne(60000))
                    {
                        lock (_entry)
                        {
                            if (_entry.m_DownloadSlot == 0)
                            {
                                continue;
                            }

                            if (_entry.m_DownloadSlot > Size)
                            {
                                _entry.m_DownloadSlot -= Size;
                                return Size;
                            }

                            // Partial grant: the remaining download slot is handed over, and the
                            // tenant's download handle is reset.
                            Size = _entry.m_DownloadSlot;
                            _entry.m_DownloadSlot = 0;
                            // means 0
                            _entry.m_WaitDEvent.Reset();
                            return Size;
                        }
                    }
                    // Reached only when the 60-second wait times out; Size is returned undeducted.
                    return Size;
                }
            }
            catch (Exception) { }
            return Size;

        }
    }
}
