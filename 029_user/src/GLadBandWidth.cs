/*
 * Records per-user transfer volume in the xaf_Bandwidth table, keyed by five-minute time slots.
 * AsyncAddUsageRecord queues entries in BandwidthMon, whose own thread flushes them in batches
 * through AddBatchUsageRecords to the database-specific class. AddUsageRecord writes a single row
 * directly. Every entry point checks m_Enabled, and while it is false calls TableExists again,
 * which creates the table if missing. Reads and deletes select rows by slot numbers from
 * GetDateTimeSlot, and GetUsageRecordsFromDataTable turns result rows into
 * GladBandwidthUsageRecord objects.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Data.Common;

namespace user
{
    /// <summary>
    /// One queued usage entry as passed to AddUsageRecord; the batch writer receives a list of
    /// these.
    /// </summary>
    public class GladUsageRecord
    {
        public Guid m_DomainId;
        public Guid m_UserId;
        public long m_SlotId;
        public long m_Usage;
        public short m_Upload;

        public GladUsageRecord(Guid DomainId, Guid UserId, long SlotId, long Usage, short Upload)
        {
            m_DomainId = DomainId;
            m_UserId = UserId;
            m_SlotId = SlotId;
            m_Usage = Usage;
            m_Upload = Upload;
        }
    }


    /// <summary>
    /// Collects usage entries in memory under m_Lock and flushes them from its own thread, so
    /// callers of AddUsageRecord never wait on the database.
    /// </summary>
    public class BandwidthMon
    {
        private Object m_Lock = new Object();

        private List<GladUsageRecord> m_UsageRecord = new List<GladUsageRecord> ();

        /// <summary>
        /// The flushing thread starts as soon as the monitor is constructed and loops forever.
        /// </summary>
        public BandwidthMon()
        {
                         
            ThreadStart start = new ThreadStart(WorkerFunc);
            new Thread(start).Start();

        }

        public  void WorkerFunc()
        {
            while (true)
            {
                try
                {
                    // Waits at most 10 naps of 5 seconds (50 seconds), but leaves early once 100
                    // or more entries are queued. For example, 120 entries queued during the
                    // second nap cause a flush after about 10 seconds.
                    for (int i = 0; i < 10; i ++)
                    {
                        Thread.Sleep(5000);
                        if (m_UsageRecord.Count >= 100)
                            break;
                    }

                    List<GladUsageRecord> Old = null;

                    // The full list is swapped for a new empty one under the lock and written
                    // after the lock is released. Adders therefore block only for the swap, not
                    // for the database write.
                    lock (m_Lock)
                    {
                        if (m_UsageRecord.Count == 0)
                        {
                            // continue restarts the outer loop, so an empty queue just means
                            // another wait.
                            continue;
                        }
                        Old = m_UsageRecord;
                        m_UsageRecord = new List<GladUsageRecord>();
                    }

                    // Any exception from the write is caught below, and the loop carries on.
                    if (Old != null && Old.Count != 0)
                         GladDBBandwidth.AddBatchUsageRecords(Old);
                }
                catch (Exception)
                {
                }
            }
        }

        public  void AddUsageRecord(Guid DomainId, Guid UserId, long SlotId, long Usage, short Upload)
        {
            lock (m_Lock)
            {
                m_UsageRecord.Add(new GladUsageRecord(DomainId, UserId, SlotId, Usage, Upload));
            }
        }
    }

    public class GladDBBandwidth : GladLogginDB
    {
        private GladDBBandwidth()
        {
        }

        /// <summary>
        /// The Upload column of a usage record: 1 for traffic into the storage, 0 for traffic out.
        /// </summary>
        public enum BANDWIDTH_TYPE
        {
            DOWNLOAD = 0,
            UPLOAD = 1,
        }

        /// <summary>
        /// Static fields initialize in declaration order, so the monitor and its thread exist
        /// before m_Enabled runs the table check.
        /// </summary>
        static BandwidthMon m_BandwidthMon = new BandwidthMon();
        /// <summary>
        /// False when the table was missing and could not be created. Each public method retries
        /// TableExists until it becomes true.
        /// </summary>
        public static bool m_Enabled = TableExists();

        /// <summary>
        /// Exceptions are swallowed; TableExists then checks whether the table actually exists.
        /// </summary>
        public static void InitializeSchema()
        {
            try
            {
                m_Database.InitializeBandwidthTable();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Verifies the database version and returns true if xaf_Bandwidth exists. Otherwise it
        /// tries to create the table and checks again, and any exception yields false.
        /// </summary>
        public static bool TableExists()
        {
            try
            {
                VerifyDBVer();
                if (TableExists("xaf_Bandwidth") == true)
                    return true;

                InitializeSchema();
                return TableExists("xaf_Bandwidth");
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Returns at once. True means only that the entry was queued, because the database write
        /// happens later on the monitor's thread.
        /// </summary>
        public static bool AsyncAddUsageRecord(Guid DomainId, Guid UserId, long SlotId, long Usage, short Upload)
        {
          if (!m_Enabled)
            m_Enabled = TableExists();

          if (!m_Enabled)
                return false;

            m_BandwidthMon.AddUsageRecord(DomainId, UserId, SlotId, Usage, Upload);

            return true;
        }

        public static bool AddUsageRecord(Guid DomainId, Guid UserId, long SlotId, long Usage, short Upload)
        {
            if (!m_Enabled)
                m_Enabled = TableExists();

            if (!m_Enabled)
                return false;

             try
            {

                DbCommand cmdAdd = null;

                // On MySQL the usage column is named AUsage, and other databases use Usage.
                // GetUsageRecordsFromDataTable reads the same name back.
                if (DBType == DatabaseType.mysql)
                    cmdAdd = CreateDBCmd("INSERT INTO xaf_Bandwidth(DomainId,UserId,SlotId,AUsage,Upload) VALUES(@DomainId,@UserId,@SlotId,@Usage, @Upload)");
                else
                    cmdAdd = CreateDBCmd("INSERT INTO xaf_Bandwidth(DomainId,UserId,SlotId,Usage,Upload) VALUES(@DomainId,@UserId,@SlotId,@Usage, @Upload)");

                using (cmdAdd)
                {
                    cmdAdd.CommandType = CommandType.Text;

                    // Ids are stored as lowercase strings, so filters on DomainId compare against
                    // that lowercase form.
                    AddParameter(cmdAdd, "DomainId", DomainId.ToString().ToLower());
                    AddParameter(cmdAdd, "UserId", UserId.ToString().ToLower());
                    AddParameter(cmdAdd, "SlotId", SlotId);
                    AddParameter(cmdAdd, "Usage", Usage);
                    AddParameter(cmdAdd, "Upload", Upload);

                    ExecuteNonQuery(cmdAdd);
                }

                return true;
            }
             catch (Exception excp)
             {
                 // An error whose message contains "file_unique" counts as success; any other
                 // error returns false.
                 if (excp.Message.Contains("file_unique"))
                     return true;
             }

            return false;
        }

        public static bool AddBatchUsageRecords(List<GladUsageRecord> Records)
        {
            System.Diagnostics.Trace.WriteLine(String.Format("[bandwidth][add]{0}", Records.Count));
            if (!m_Enabled)
                m_Enabled = TableExists();

            if (!m_Enabled)
            {
                System.Diagnostics.Trace.WriteLine(String.Format("[bandwidth][add]{0}, not enabled", Records.Count));
                return false;
            }

            // Dispatch follows DBSubType. MySQL and Postgres have their own batch writers, and
            // every other type goes to the SQL database class.
            if (DBSubType == DatabaseType.mysql)
            {
                return ((GladMySqlDatabase)m_Database).AddBatchUsageRecords(Records);
            }
            else if (DBSubType == DatabaseType.postgres)
            {
                return ((GladPostgresDatabase)m_Database).AddBatchUsageRecords(Records);
            }

            return ((GladSqlDatabase)m_Database).AddBatchUsageRecords(Records);
         }


        public static List<GladBandwidthUsageRecord> GetClusterRecordSince(DateTime dst)
        {
            // Only slots strictly after the one containing dst are returned, newest first. A dst
            // in slot 100 yields slots 101 and up.
            long SlotId = GetDateTimeSlot(dst);

            System.Diagnostics.Trace.WriteLine(String.Format("[bandwidth][get]{0}", dst));
            if (!m_Enabled)
                m_Enabled = TableExists();

            if (!m_Enabled)
            {
                System.Diagnostics.Trace.WriteLine(String.Format("[bandwidth][get]{0}, not enabled", dst));
                return null;
            }

            try
            {
                DateTime start = DateTime.Now;

                using (DbCommand cmd = CreateDBCmd("SELECT *  FROM xaf_Bandwidth  where (SlotId > @SlotId) ORDER BY SlotId DESC"))
                {
                    AddParameter(cmd, "SlotId", SlotId);
                    DataTable dt = GetData(cmd);

                    return GetUsageRecordsFromDataTable(dt);
                }
            }
            catch (Exception excp)
            {
                System.Diagnostics.Trace.WriteLine(String.Format("[bandwidth][get]{0}, {1}", dst,excp));
            }

            return null;
         }

        public static List<GladBandwidthUsageRecord> GetDomainRecordSince(string DomainId, DateTime dst)
        {
            long SlotId = GetDateTimeSlot(dst);

            if (!m_Enabled)
                m_Enabled = TableExists();

            if (!m_Enabled)
                return null;

            try
            {
                DateTime start = DateTime.Now;

                using (DbCommand cmd = CreateDBCmd("SELECT *  FROM xaf_Bandwidth  where (DomainId=@DomainId) AND (SlotId > @SlotId) ORDER BY SlotId DESC"))
                {
                    AddParameter(cmd, "DomainId", DomainId);
                    AddParameter(cmd, "SlotId", SlotId);
                    DataTable dt = GetData(cmd);

                    return GetUsageRecordsFromDataTable(dt);
                }
            }
            catch (Exception excp)
            {
                Trace.WriteLine("TableExists, excep:" + excp.Message);
            }

            return null;
        }

        public static void DeleteClusterRecordBefore(DateTime dst)
        {
            // Rows in slots before the one containing dst are deleted, and that slot itself is
            // kept.
            long SlotId = GetDateTimeSlot(dst);

            if (!m_Enabled)
                m_Enabled = TableExists();

            if (!m_Enabled)
                return;

            try
            {
                DateTime start = DateTime.Now;

                using (DbCommand cmd = CreateDBCmd("DELETE  FROM xaf_Bandwidth  where (SlotId < @SlotId)"))
                {
                    // A delete over many rows can run long, so the command gets an explicit
                    // timeout of 20 * 60.
                    SetDBCommandTimeOut(cmd, 20 * 60);

                    AddParameter(cmd, "SlotId", SlotId);

                    ExecuteNonQuery(cmd);
                }
            }
            catch (Exception excp)
            {
                Trace.WriteLine("TableExists, excep:"+excp.Message);
            }
        }

        /// <summary>
        /// Returns null for a null table. Each numeric field is parsed from its text in its own
        /// try, so an unparsable value leaves that field at its default and the row is still kept.
        /// A UserId or DomainId that is not a string makes the cast throw, and the whole row is
        /// skipped.
        /// </summary>
        public static List<GladBandwidthUsageRecord> GetUsageRecordsFromDataTable(DataTable dt)
        {
            if (dt == null)
                return null;

            List<GladBandwidthUsageRecord> usageRecords = new List<GladBandwidthUsageRecord>();

            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    GladBandwidthUsageRecord aa = new GladBandwidthUsageRecord();

                    aa.UserId = (String)dr["UserId"];
                    aa.DomainId = (String)dr["DomainId"];

                    try
                    {
                        Object ob = dr["SlotId"];
                        aa.SlotId = long.Parse(ob.ToString());
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        Object ob= null;
                        if (DBType == DatabaseType.mysql)
                           ob = dr["AUsage"];
                        else
                            ob = dr["Usage"];

                        aa.Usage = long.Parse(ob.ToString());
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        Object ob = dr["Upload"];
                        aa.Upload = int.Parse(ob.ToString());
                    }
                    catch (Exception)
                    {
                    }

                    usageRecords.Add(aa);
                }
                catch (Exception)
                {
                }
            }

            return usageRecords;
        }

        public static long GetCurrentTimeSlot()
        {
            return GetDateTimeSlot(DateTime.Now);
        }
        /// <summary>
        /// Counts whole five-minute intervals since the fixed base time, with the cast truncating
        /// toward zero. For example, 12 minutes after the base gives 12 / 5 = 2.4, which is slot 2,
        /// and 3 minutes before it gives -0.6, which is slot 0.
        /// </summary>
        public static long GetDateTimeSlot(DateTime n)
        {
            DateTime dt = new DateTime(2017, 1, 1, 0, 0, 0);

            double minutes = (n - dt).TotalMinutes;
            return (long)(minutes/5);
        }

        /// <summary>
        /// Returns the start of the slot, the reverse of GetDateTimeSlot: slot 2 gives the base
        /// time plus 10 minutes. The minute count is held in an int.
        /// </summary>
        public static DateTime GetDateTimeFromSlot(long slot)
        {
            DateTime dt = new DateTime(2017, 1, 1, 0, 0, 0);

            int minutes = (int)(slot * 5);
            TimeSpan ts = new TimeSpan(0, minutes, 0);
            return dt + ts;
        }
    }
}
