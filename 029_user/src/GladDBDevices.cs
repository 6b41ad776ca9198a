/*
 * Stores client device records in the xaf_Devices table and wraps a swappable logging database
 * behind static helpers. GladLogginDB holds the shared database handle, and its helpers that run
 * commands or read the database type first call VerifyDBVer, which reloads the handle when
 * DBTable.m_DBVer changes. GladDBDevices uses those helpers to build parameterized commands that
 * insert, update, delete and query device rows, and it maps the result tables to GladDBDeviceNode
 * objects. Its static initializer runs TableExists, so the table is created or upgraded when the
 * class is first used. Report-time updates are queued in memory and written in batches inside one
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Management;
using System.Web;
using System.Web.Security;
using Npgsql;
using System.Data.Common;

namespace user
{
    /// <summary>
    /// Static-only data access for device rows; every public member is static and builds its
    /// command through the inherited GladLogginDB helpers.
    /// </summary>
    public class GladDBDevices:GladLogginDB
    {
        /// <summary>
        /// Latest report time per InstanceId, waiting to be flushed by CommitReportTimeChange; a
        /// repeated InstanceId overwrites its earlier time, so only the newest time is written.
        /// </summary>
        static Dictionary<string, DateTime> m_PendingReportQ = new Dictionary<string, DateTime>();
        /// <summary>
        /// Time of the last batch flush; it starts at type initialization, so a small queue is
        /// first flushed at least two minutes after the class loads.
        /// </summary>
        static DateTime m_LastReportTime = DateTime.Now;
        /// <summary>
        /// Guards m_PendingReportQ and m_LastReportTime; it is separate from the base class lock of
        /// the same name, which hides it.
        /// </summary>
        static Object m_Lock = new Object();

        /// <summary>
        /// Private constructor, so no instances are created.
        /// </summary>
        GladDBDevices()
        {
        }
        
        public static void InitializeSchema()
        {
            // Builds the schema manager on the handle currently held in m_Database; TableExists
            // checks again afterwards to confirm that the table now exists.
            GladDBSchemaMgr SchemaMgr = new GladDBSchemaMgr(m_Database);
            SchemaMgr.InitializeDeviceTable();
        }
        
        /// <summary>
        /// Evaluated once during static initialization, after the queue fields above, so the schema
        /// check or creation runs the first time the class is touched.
        /// </summary>
        public static bool m_Enabled = TableExists();

        public static bool TableExists()
        {
            // Loads the database handle first, so that the DBType and DBSubType checks below see a
            // loaded database.
            VerifyDBVer();
            if (GladLogginDB.TableExists("xaf_Devices"))
            {
                try
                {
                    // A missing LastReport column marks the older layout, and both SyncStatus and
                    // LastReport are added together; once the column exists, this block is skipped
                    // on later calls.
                    if (!ColExists("xaf_Devices", "LastReport"))
                    {
                        // upgrade to new schema
                        if (DBType == DatabaseType.sqlserver)
                        {
                            // SQL Server dialect, with bracketed identifiers; this branch tests
                            // DBType, while the next branch tests DBSubType.
                            ExecuteCmd("ALTER TABLE [dbo].[xaf_Devices] ADD  [SyncStatus] [nvarchar](10) NULL");
                            ExecuteCmd("ALTER TABLE [dbo].[xaf_Devices] ADD  [LastReport] [datetime] NULL");
                            ExecuteCmd("CREATE NONCLUSTERED INDEX [device_syncstatus] ON [dbo].[xaf_Devices] (\t[SyncStatus] ASC)");
                        }
                        else if (DBSubType == DatabaseType.postgres)
                        {
                            ExecuteCmd("ALTER TABLE xaf_Devices ADD COLUMN SyncStatus VARCHAR(10) NULL");
                            ExecuteCmd("ALTER TABLE xaf_Devices ADD COLUMN LastReport timestamp NULL");
                            ExecuteCmd("CREATE INDEX IF NOT EXISTS device_syncstatus ON xaf_Devices (\tSyncStatus ASC)");
                            ExecuteCmd("CREATE INDEX IF NOT EXISTS device_clientver ON xaf_Devices (\tClientVer )");
                        }
                        else
                        {
                            // Fallback dialect for any other database type; its CREATE INDEX has
                            // no IF NOT EXISTS guard, so it runs only inside the missing-column
                            // branch.
                            ExecuteCmd("ALTER TABLE xaf_Devices ADD COLUMN SyncStatus VARCHAR(10) NULL");
                            ExecuteCmd("ALTER TABLE xaf_Devices ADD COLUMN LastReport datetime NULL");
                            ExecuteCmd("CREATE INDEX device_syncstatus ON xaf_Devices (\tSyncStatus ASC)");
                        }
                    }

                    // Runs on every call against Postgres; IF NOT EXISTS makes it repeatable, so
                    // the indexes are also added to tables that already had the columns.
                    if (DBSubType == DatabaseType.postgres)
                    {
                        // upgrade to new schema
                        ExecuteCmd("CREATE INDEX IF NOT EXISTS device_syncstatus ON xaf_Devices (\tSyncStatus )");
                        ExecuteCmd("CREATE INDEX IF NOT EXISTS device_clientver ON xaf_Devices (\tClientVer )");
                    }
                }
                catch (Exception)
                {
                }
                // Returns true whenever the table exists, even if an upgrade statement threw,
                // because the catch above swallows the failure.
                return true;
            }
            else
            {
                GladDBDevices.InitializeSchema();
                return GladLogginDB.TableExists("xaf_Devices");
            }
        }

     
        public static bool AddDeviceEntry(string DomainId, string UserId, string UserEmail, string DeviceType, 
            string HostName, string OsVer, string ClientVer, 
            string InstanceId, string Status)
        {
            try
            {
                // LastLogin is stamped with the server's local DateTime.Now, not with a value
                // supplied by the caller.
                using (DbCommand comm = CreateDBCmd("INSERT INTO xaf_Devices(DomainId,UserId,UserEmail,DeviceType, HostName,OsVer, ClientVer, InstanceId, LastLogin, Status) VALUES(@DomainId,@UserId,@UserEmail,@DeviceType, @HostName,@OsVer, @ClientVer, @InstanceId, @LastLogin,@Status)"))
                {
                    comm.CommandType = CommandType.Text;
                    // DomainId and UserId are stored in lower case so that they match the
                    // lower-cased Guid strings that GetTenantDevices, GetUserDevices and
                    // DeleteTenantDevices bind. A null DomainId or UserId throws here, and the
                    // method returns false.
                    AddParameter(comm, "DomainId", DomainId.ToLower());
                    AddParameter(comm, "UserId", UserId.ToLower());
                    AddParameter(comm, "UserEmail", UserEmail);
                    AddParameter(comm, "DeviceType", DeviceType);
                    AddParameter(comm, "HostName", HostName);
                    AddParameter(comm, "OsVer", OsVer);
                    AddParameter(comm, "ClientVer", ClientVer);
                    AddParameter(comm, "InstanceId", InstanceId);
                    AddParameter(comm, "LastLogin", DateTime.Now);
                    AddParameter(comm, "Status", Status);

                    ExecuteNonQuery(comm);
                }
                return true;
            }
            catch (Exception x)
            {
                // Any failure, such as a rejected insert or null input, is reported only as false,
                // with no trace.
                return false;
            }
        }

        public static bool DeleteDeviceEntry(string InstanceId)
        {
            try
            {
                using (DbCommand comm = CreateDBCmd("DELETE FROM xaf_Devices WHERE InstanceId=@InstanceId"))
                {
                    comm.CommandType = CommandType.Text;
                    AddParameter(comm, "InstanceId", InstanceId);

                    ExecuteNonQuery(comm);
                }
                return true;
            }
            catch (Exception x)
            {
                return false;
            }
        }

        public static bool UpdateDeviceEntrySyncStatus(string InstanceId, string SyncStatus)
        {
            try
            {
                // Writes the status and stamps LastReport with the current time in one statement,
                // bypassing the batch queue used by UpdateDeviceEntryReportTime.
                using (DbCommand comm = CreateDBCmd("UPDATE xaf_Devices SET SyncStatus=@SyncStatus, LastReport=@LastReport WHERE InstanceId=@InstanceId"))
                {
                    comm.CommandType = CommandType.Text;
                    AddParameter(comm, "SyncStatus", SyncStatus);
                    AddParameter(comm, "InstanceId", InstanceId);
                    AddParameter(comm, "LastReport", DateTime.Now);
                    ExecuteNonQuery(comm);
                }
                return true;
            }
            catch (Exception x)
            {
                return false;
            }
        }


        /// <summary>
        /// Queues the report time instead of writing it straight away; the write happens when
        /// CommitReportTimeChange decides that a batch is due, which may be on this call or on a
        /// later one.
        /// </summary>
        public static bool UpdateDeviceEntryReportTime(string InstanceId)
        {
            try
            {
                lock (m_Lock)
                {
                    m_PendingReportQ[InstanceId] = DateTime.Now;    // queue all the changes up and commit later in batch
                }
                // Runs outside the lock above. An exception while opening the connection or the
                // transaction reaches the catch below and makes this method return false.
                CommitReportTimeChange();
                return true;
            }
            catch (Exception x)
            {
                return false;
            }
        }

        /// <summary>
        /// Does the single-row update for a batch on the caller's connection and transaction; it
        /// returns false instead of throwing, and the batch loop uses that to roll back.
        /// </summary>
        public static bool InternalUpdateDeviceEntryReportTime(string InstanceId, DateTime dt, GladDataBaseConnection dbConn, DbTransaction DbT)
        {
            try
            {
                using (DbCommand comm = CreateDBCmd("UPDATE xaf_Devices SET  LastReport=@LastReport WHERE InstanceId=@InstanceId"))
                {
                    comm.CommandType = CommandType.Text;
                    AddParameter(comm, "InstanceId", InstanceId);
                    AddParameter(comm, "LastReport", dt);

                    ExecuteNonQuery(dbConn, DbT, comm);
                }
                return true;
            }
            catch (Exception x)
            {
                return false;
            }
        }

        /// <summary>
        /// if we need commit pending change, by the number of pending change or by the distance from last report time
        /// </summary>
        static void CommitReportTimeChange()
        {
            // Flushes when at least 100 instances are pending, or when fewer are pending and two
            // minutes have passed since the last flush. For example, 99 entries one minute after a
            // flush wait, while 100 entries flush at once.
            Dictionary<string, DateTime> TempQ = null;
            lock (m_Lock)
            {
                if (m_PendingReportQ.Values.Count == 0) return;
                if (m_PendingReportQ.Values.Count < 100)
                {
                    if ((DateTime.Now - m_LastReportTime).TotalMinutes < 2) return;
                }
                // Swaps in a fresh dictionary while holding the lock, so other threads can keep
                // queueing while this batch is written outside the lock.
                TempQ = m_PendingReportQ;
                m_PendingReportQ = new Dictionary<string, DateTime>();
                m_LastReportTime = DateTime.Now;
            }

            using (GladDataBaseConnection conn = GetDbConnection())
            {
                // All updates in the batch share one transaction, so they are committed together.
                using (DbTransaction DbT = conn.StartTranscation())
                {
                    foreach (string instanceId in TempQ.Keys)
                    {
                        try
                        {
                            DateTime dt = TempQ[instanceId];
                            // A false result rolls back every row in the batch and returns; the
                            // swapped-out entries are not put back into m_PendingReportQ.
                            if (!InternalUpdateDeviceEntryReportTime(instanceId, dt, conn, DbT))
                            {
                                DbT.Rollback();
                                return;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    DbT.Commit();
                }
            }
        }



        public static bool UpdateDeviceEntryStatus(string InstanceId, string Status)
        {
            try
            {
                // Changes only Status; SyncStatus and LastReport are left as they are.
                using (DbCommand comm = CreateDBCmd("UPDATE xaf_Devices SET Status=@Status WHERE InstanceId=@InstanceId"))
                {
                    comm.CommandType = CommandType.Text;
                    AddParameter(comm, "Status", Status);
                    AddParameter(comm, "InstanceId", InstanceId);
                    ExecuteNonQuery(comm);
                }
                return true;
            }
            catch (Exception x)
            {
                return false;
            }
        }

        public static bool AddOrUpdateDeviceEntry(string DomainId, string UserId, string UserEmail, string DeviceType, 
            string HostName, string OsVer, string ClientVer, 
            string InstanceId, string Status)
        {
            try
            {
                // Tries a plain insert first. If that fails, the row with this InstanceId is
                // deleted and the insert is tried once more, so the device ends up with the fresh
                // field values.
                if (AddDeviceEntry(DomainId, UserId, UserEmail, DeviceType, HostName, OsVer, ClientVer, InstanceId, Status))
                {
                    // UserId must be in Guid format; otherwise the Guid constructor throws after
                    // the insert has succeeded, the catch traces it, and the method returns false.
                    GladCloudDomain.OnTeamConfigureChanged(new Guid(UserId));
                    return true;
                }
            
                DeleteDeviceEntry(InstanceId);
                if (AddDeviceEntry(DomainId, UserId, UserEmail, DeviceType, HostName, OsVer, ClientVer, InstanceId, Status))
                {
                    GladCloudDomain.OnTeamConfigureChanged(new Guid(UserId));
                    return true;
                }
            }
            catch (Exception x)
            {
                Trace.WriteLine(string.Format("AddOrUpdateDeviceEntry:{0},{1}, excep:{2}", UserEmail, InstanceId, x.ToString()));
            }
            return false;
        }

        public static List<GladDBDeviceNode> SearchCluster(string Field, string Filter, int StartPosition, int PageCount)
        {
            try
            {
                // Field is concatenated into the SQL text, so only names made of letters, digits,
                // '_', '.', '[' or ']' are accepted; anything else returns null before a query is
                // built.
                if (!IsSafeSqlIdentifier(Field)) return null;
                // convert * and ? to more standard % and _
                Filter = Filter.Replace("*", "%").Replace("?", "_").Trim();
                // Returns every matching row; StartPosition and PageCount take no part in the
                // query.
                string query = "SELECT *  FROM xaf_Devices  where (" + Field + " LIKE @Pattern)";
                using (DbCommand comm = CreateDBCmd(query))
                {
                    AddParameter(comm, "Pattern", Filter);
                    DataTable dt = GladLogginDB.GetData(comm);
                    return GetDevicesFromDataTable(dt);
                }
            }
            catch (Exception x)
            {
                Trace.WriteLine("TableExists, excep:" + x.Message);
            }
            return null;
        }

        public static List<GladDBDeviceNode> Search(Guid DomainId, string Field, string Filter, int StartPosition, int PageCount)
        {
            try
            {
                if (!IsSafeSqlIdentifier(Field)) return null;
                // convert * and ? to more standard % and _
                Filter = Filter.Replace("*", "%").Replace("?", "_").Trim();
                // Limits the match to one tenant, and the domain is compared as a lower-case Guid
                // string, the same form that AddDeviceEntry stores.
                string query = "SELECT *  FROM xaf_Devices  where (DomainId=@DomainId) AND (" + Field + " LIKE @Pattern)";
                using (DbCommand comm = CreateDBCmd(query))
                {
                    string strDomain = DomainId.ToString().ToLower();
                    AddParameter(comm, "DomainId", strDomain);
                    AddParameter(comm, "Pattern", Filter);
                    DataTable dt = GladLogginDB.GetData(comm);
                    return GetDevicesFromDataTable(dt);
                }
            }
            catch (Exception x)
            {
                Trace.WriteLine("TableExists, excep:" + x.Message);
            }
            return null;
        }

        public static List<GladDBDeviceNode> Search(string Field, string Filter, int StartPosition, int PageCount)
        {
            try
            {
                if (!IsSafeSqlIdentifier(Field)) return null;
                // convert * and ? to more standard % and _
                Filter = Filter.Replace("*", "%").Replace("?", "_").Trim();
                // Same as the tenant search without the DomainId condition, so it matches rows
                // across all tenants.
                string query = "SELECT *  FROM xaf_Devices  where  (" + Field + " LIKE @Pattern)";
                using (DbCommand comm = CreateDBCmd(query))
                {
                    AddParameter(comm, "Pattern", Filter);
                    DataTable dt = GladLogginDB.GetData(comm);
                    return GetDevicesFromDataTable(dt);
                }
            }
            catch (Exception x)
            {
                Trace.WriteLine("TableExists, excep:" + x.Message);
            }
            return null;
        }

        public static List<GladDBDeviceNode> GetBadDeviceList()
        {
            try
            {
                // Matches rows whose SyncStatus text is exactly '2' or '6'; the values are
                // compared as strings because the column is textual.
                string query = "SELECT *  FROM xaf_Devices  where (SyncStatus='2') OR (SyncStatus='6')";
                using (DbCommand comm = CreateDBCmd(query))
                {
                    DataTable dt = GladLogginDB.GetData(comm);
                    return GetDevicesFromDataTable(dt);
                }
            }
            catch (Exception x)
            {
                Trace.WriteLine("TableExists, excep:" + x.Message);
            }
            return null;
        }

        public static bool DeleteTenantDevices(Guid DomainId)
        {
            try
            {
                // Removes every device row of the tenant in one statement, using the same
                // lower-case domain string used when rows are added.
                using (DbCommand comm = CreateDBCmd("DELETE FROM xaf_Devices WHERE (DomainId=@DomainId)"))
                {
                    comm.CommandType = CommandType.Text;
                    string strDomain = DomainId.ToString().ToLower();
                    AddParameter(comm, "DomainId", strDomain);

                    ExecuteNonQuery(comm);
                }
                return true;
            }
            catch (Exception x)
            {
                return false;
            }
        }

        public static List<GladDBDeviceNode> GetClusterDevices()
        {
            try
            {
                // Returns the whole table, with no filter or paging.
                string query = "SELECT *  FROM xaf_Devices";
                using (DbCommand comm = CreateDBCmd(query))
                {
                    DataTable dt = GladLogginDB.GetData(comm);
                    return GetDevicesFromDataTable(dt);
                }
            }
            catch (Exception x)
            {
                Trace.WriteLine("TableExists, excep:" + x.Message);
            }
            return null;
        }

        public static List<GladDBDeviceNode> GetTenantDevices( Guid DomainId)
        {
            try
            {
                // Returns an empty list, not null, when the tenant has no devices; null means that
                // the query failed.
                string query = "SELECT *  FROM xaf_Devices  where (DomainId=@DomainId)";
                using (DbCommand comm = CreateDBCmd(query))
                {
                    string strDomain = DomainId.ToString().ToLower();
                    AddParameter(comm, "DomainId", strDomain);
                    DataTable dt = GladLogginDB.GetData(comm);
                    return GetDevicesFromDataTable(dt);
                }
            }
            catch (Exception x)
            {
                Trace.WriteLine("TableExists, excep:" + x.Message);
            }
            return null;
        }

        public static int GetTenantDeviceCount(Guid DomainId)
        {
            try
            {
                // A failed query or an empty result gives -1, which keeps it apart from a real
                // count of 0.
                string query = "SELECT count(*) AS DevCount FROM xaf_Devices  where (DomainId=@DomainId)";
                using (DbCommand comm = CreateDBCmd(query))
                {
                    string strDomain = DomainId.ToString().ToLower();
                    AddParameter(comm, "DomainId", strDomain);
                    DataTable dt = GladLogginDB.GetData(comm);
                    if (dt == null || (dt.Rows == null) || (dt.Rows.Count == 0))
                    {
                        return -1;
                    }
                    // count(*) may come back as int or long depending on the provider, and
                    // SafeConvertToLong handles both before the value is narrowed to int.
                    return (int)DB.SafeConvertToLong(dt.Rows[0]["DevCount"]);
                }
            }
            catch (Exception x)
            {
                Trace.WriteLine("TableExists, excep:" + x.Message);
            }
            return -1;
        }

        public static List<GladDBDeviceNode> GetUserDevices(Guid UserId)
        {
            try
            {
                // UserId is bound in lower-case string form to match the form stored by
                // AddDeviceEntry.
                string query = "SELECT *  FROM xaf_Devices  where (UserId=@UserId)";
                using (DbCommand comm = CreateDBCmd(query))
                {
                    string strId = UserId.ToString().ToLower();
                    AddParameter(comm, "UserId", strId);
                    DataTable dt = GladLogginDB.GetData(comm);
                    return GetDevicesFromDataTable(dt);
                }
            }
            catch (Exception x)
            {
                Trace.WriteLine("[GetUserDevices], excep:" + x.Message);
            }
            return null;
        }

        public static List<GladDBDeviceNode> GetDevicesByType(string DeviceType)
        {
            try
            {
                // DeviceType is matched exactly, with no case folding or wildcards.
                string query = "SELECT *  FROM xaf_Devices  where (DeviceType=@DeviceType)";
                using (DbCommand comm = CreateDBCmd(query))
                {
                    AddParameter(comm, "DeviceType", DeviceType);
                    DataTable dt = GladLogginDB.GetData(comm);
                    return GetDevicesFromDataTable(dt);
                }
                
            }
            catch (Exception x)
            {
                Trace.WriteLine("TableExists, excep:" + x.Message);
            }
            return null;
        }

        public static GladDBDeviceNode GetDevice(string InstanceId)
        {
            List<GladDBDeviceNode> devList = null;
            try
            {
                // If several rows share the InstanceId, the first row returned is used; no match
                // and errors both give null.
                using (DbCommand comm = CreateDBCmd("SELECT *  FROM xaf_Devices  where (InstanceId=@InstanceId)"))
                {
                    AddParameter(comm, "InstanceId", InstanceId);
                    DataTable dt = GetData(comm);
                    devList = GetDevicesFromDataTable(dt);
                    if (devList == null || devList.Count == 0) return null;
                    return devList[0];
                }
            }
            catch (Exception x)
            {
            }
            return null;
        }

        public static string GetDeviceOwnerId(string InstanceId)
        {
            // Null means that no device was found or that the lookup failed; the two cases are not
            // told apart.
            GladDBDeviceNode device = GetDevice(InstanceId);
            if ( device == null ) return null;
            return device.UserId;
        }

        public static List<GladDBDeviceNode> GetDevicesFromDataTable(DataTable dt)
        {
            // A null table gives null, while a table with no rows gives an empty list.
            if (dt == null) return null;

            List<GladDBDeviceNode> Devices = new List<GladDBDeviceNode>();
            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    // These casts throw on DBNull, and the outer catch then drops the whole row
                    // without a trace, so rows with a null required column are silently left out.
                    GladDBDeviceNode node = new GladDBDeviceNode { 
                        DomainId = (string)dr["DomainId"],
                        UserId = (string)dr["UserId"],
                        UserEmail = (string)dr["UserEmail"],
                        DeviceType = (string)dr["DeviceType"],
                        HostName = (string)dr["HostName"],
                        OsVer = (string)dr["OsVer"],
                        ClientVer = (string)dr["ClientVer"],
                        InstanceId = (string)dr["InstanceId"],
                        Status = (string)dr["Status"]
                    };
                    // Converts to UTC and formats with the "u" pattern (yyyy-MM-dd HH:mm:ssZ); a
                    // DateTime of Unspecified kind is treated as local time during the conversion.
                    node.LastLogin = ((DateTime)dr["LastLogin"]).ToUniversalTime().ToString("u");
                    try
                    {
                        // LastReport is null on rows that have not reported yet; the cast then
                        // throws and the field keeps its default.
                        node.LastReport = ((DateTime)dr["LastReport"]).ToUniversalTime().ToString("u");
                    }
                    catch(Exception)
                    {
                    }

                    try
                    {
                        // SyncStatus is stored as text, so a value such as "2" fails the int unbox
                        // and is parsed to 2. A non-numeric value is traced and the node is still
                        // added.
                        node.SyncStatus = SafeConvertToInt(dr["SyncStatus"]);
                    }
                    catch (Exception x)
                    {
                        Trace.WriteLine("GetDevicesFromDataTable, excep:" + x.ToString());
                    }
                    Devices.Add(node);
                }
                catch (Exception x)
                {
                }
            }
            return Devices;
        }
    }

    /// <summary>
    /// Holds the shared logging-database handle and forwards each call to it; GladDBDevices
    /// inherits these helpers.
    /// </summary>
    public class GladLogginDB
    {
        /// <summary>
        /// Shared across all threads; VerifyDBVer fills or replaces it, and SetDatabase overwrites
        /// it directly.
        /// </summary>
        public static GladDatabaseInterface m_Database = null;
        static Object m_Lock = new Object();
        /// <summary>
        /// The DBTable version that m_Database was loaded for. When the two differ, the next
        /// call reloads.
        /// </summary>
        public static long m_DBVer = 0;

        /// <summary>
        /// for unit test only
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public static GladDatabaseInterface SetDatabase(GladDatabaseInterface db)
        {
            // Returns the previous handle so the caller can restore it; the injected handle stays
            // only while m_DBVer equals DBTable.m_DBVer, otherwise the next VerifyDBVer replaces
            // it.
            GladDatabaseInterface ret = m_Database;
            m_Database = db;
            return (ret);
        }

        public static DatabaseType DBType 
        {
            // Throws NullReferenceException if no database could be loaded, because nothing checks
            // m_Database for null here.
            get { VerifyDBVer(); return m_Database.Type; }
        }
        public static DatabaseType DBSubType
        {
            get { VerifyDBVer(); return m_Database.SubType; }
        }

        public static DbCommand CreateDBCmd(string Sql)
        {
            VerifyDBVer();
            return m_Database.CreateDBCmd(Sql);
        }
        /// <summary>
        /// need perf mon
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static void ExecuteNonQuery(DbCommand cmd)
        {
            VerifyDBVer();
            // Times the command by its text; if the call throws, EndOp is not reached.
            DBPerfMon perf = new DBPerfMon(cmd.CommandText);
            m_Database.ExecuteNonQuery(cmd);
            perf.EndOp();
        }
        public static void ExecuteCmdWithExcep(string cmdtxt)
        {
            VerifyDBVer();
            m_Database.ExecuteCmdWithExcep(cmdtxt);
        }
        public static bool ExecuteCmd(string cmdtxt)
        {
            VerifyDBVer();
            // Unlike most helpers here, this one returns false instead of throwing when no
            // database is loaded.
            if (m_Database == null) return false;
            return m_Database.ExecuteCmd(cmdtxt);
        }

        public static DataTable GetData(DbCommand cmd)
        {
            VerifyDBVer();
            DBPerfMon perf = new DBPerfMon(cmd.CommandText);
            var ret = m_Database.GetData(cmd);
            perf.EndOp();
            return ret;
        }
        public static DataTable GetData(GladDataBaseConnection Conn, DbTransaction DbT, DbCommand cmd)
        {
            VerifyDBVer();
            DBPerfMon perf = new DBPerfMon(cmd.CommandText);
            var ret = m_Database.GetData(Conn, DbT, cmd);
            perf.EndOp();
            return ret;
        }

        public static DataTable GetData(string commandText)
        {
            VerifyDBVer();
            return m_Database.GetData(commandText);
        }
        public static void AddParameter(DbCommand cmd, string parameterName, object value)
        {
            VerifyDBVer();
            m_Database.AddParameter(cmd, parameterName, value);
        }
        public static void SetDBCommandTimeOut(DbCommand cmd, int Seconds)
        {
            VerifyDBVer();
            m_Database.SetDBCommandTimeOut(cmd, Seconds);
        }

        public static bool IsSQLExpress
        {
            get {
                VerifyDBVer();
                // Reports false when no database is loaded instead of throwing.
                if (m_Database == null) return false;
                return m_Database.IsSQLExpress;
            }
        }
        public static bool TableExists(string TableName)
        {
            VerifyDBVer();
            // A missing database reads as a missing table, and GladDBDevices.TableExists then
            // tries to create the table.
            if (m_Database == null) return false;
            return m_Database.TableExists(TableName);
        }
        public static bool IndexExists(string TableName, string IndexName)
        {
            VerifyDBVer();
            return m_Database.IndexExists(TableName, IndexName);
        }
        public static bool ColExists(string TableName, string ColName)
        {
            VerifyDBVer();
            return m_Database.ColExists(TableName, ColName);
        }
        public static long GetRecordCount(string TableName)
        {
            // The table name is concatenated into the SQL, so it must pass the identifier filter;
            // -1 means a rejected name or no result row.
            if (!IsSafeSqlIdentifier(TableName)) return -1;
            using (DbCommand comm = CreateDBCmd("SELECT count(*) as TotalCount FROM " + TableName))
            {
                // Allows up to 1200 seconds (20 minutes), since a full count on a large table can
                // be slow. Exceptions are not caught and reach the caller.
                SetDBCommandTimeOut(comm, 1200);
                comm.CommandType = CommandType.Text;
                DataTable dt = GetData(comm);
                if (dt.Rows == null || dt.Rows.Count == 0) return -1;
                string rowCount = dt.Rows[0]["TotalCount"].ToString();
                // Going through ToString lets a count returned as either int or long parse the
                // same way; for example, a boxed int 42 becomes "42" and then 42.
                return long.Parse(rowCount);
            }
        }
        public static long GetRecordCountSince(string TableName, string DateTimeField, DateTime SinceTime)
        {
            if (!IsSafeSqlIdentifier(TableName) || !IsSafeSqlIdentifier(DateTimeField)) return -1;
            // Both identifiers are concatenated into the SQL and checked above; only the time is
            // bound as a parameter.
            using (DbCommand comm = CreateDBCmd("SELECT count(*) as TotalCount FROM " + TableName + " WHERE " + DateTimeField + ">@SincTime"))
            {
                SetDBCommandTimeOut(comm, 1200);
                comm.CommandType = CommandType.Text;
                AddParameter(comm, "SincTime", SinceTime);

                DataTable dt = GetData(comm);
                if (dt.Rows == null || dt.Rows.Count == 0) return -1;
                string rowCount = dt.Rows[0]["TotalCount"].ToString();
                return long.Parse(rowCount);
            }
        }

        /// <summary>
        /// Accepts letters, digits, '_', '.', '[' and ']', so "dbo.[xaf_Devices]" passes, while
        /// "Host Name" (a space) and an empty or null string fail.
        /// </summary>
        protected static bool IsSafeSqlIdentifier(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (char c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '.' && c != '[' && c != ']') return false;
            }
            return true;
        }

        public static long SafeConvertToLong(object o)
        {
            // DBNull maps to 0.
            if (DBNull.Value.Equals(o))
            {
                return 0;
            }
            else
            {
                try
                {
                    // An unboxing cast succeeds only for a boxed long, so a boxed int or a string
                    // throws here and falls through to parsing its text.
                    return (long)(o);
                }
                catch (Exception)
                {
                }
                // Parsing errors are not caught, so non-numeric text throws to the caller.
                return long.Parse(o.ToString());
            }
        }
        public static int SafeConvertToInt(object o)
        {
            if (DBNull.Value.Equals(o))
            {
                return 0;
            }
            else
            {
                try
                {
                    // Same approach as SafeConvertToLong: a direct unbox for a boxed int, then
                    // parsing for strings, longs and other types.
                    return (int)(o);
                }
                catch (Exception)
                {
                }
                return int.Parse(o.ToString());
            }
        }
        public static GladDataBaseConnection GetDbConnection()
        {
            VerifyDBVer();
            // The caller owns the returned connection and disposes of it, as
            // CommitReportTimeChange does with using.
            return m_Database.GetDbConnection();
        }
        public static void ExecuteNonQuery(GladDataBaseConnection Conn, DbTransaction DbT, DbCommand cmd)
        {
            VerifyDBVer();
            // Runs inside the caller's transaction, so nothing is committed here.
            DBPerfMon perf = new DBPerfMon(cmd.CommandText);
            m_Database.ExecuteNonQuery(Conn, DbT, cmd);
            perf.EndOp();
        }

        /// <summary>
        /// This reloads the logging database when there is none yet or when DBTable.m_DBVer has
        /// changed. The lock only guards reading and swapping the fields. The fetch itself runs
        /// outside it, so two threads may both fetch and the last one wins.
        /// </summary>
        protected static void VerifyDBVer()
        {
            // db stays null when a reload is needed; dbVer records the version seen under the
            // lock, so the stored m_DBVer matches the version that triggered the fetch.
            GladDatabaseInterface db = null;
            long dbVer = 0;
            lock (m_Lock)
            {
                if (m_Database == null)
                {
                    Trace.WriteLine(string.Format("[loggingdb]VerifyDBVer: null database"));
                    db = null;
                    dbVer = DBTable.m_DBVer;
                }
                else
                {
                    db = m_Database;
                    // A handle is reused only while its recorded version equals the current
                    // DBTable.m_DBVer; any difference forces a refetch.
                    if (DBTable.m_DBVer != m_DBVer)
                    {
                        db = null;
                        dbVer = DBTable.m_DBVer;
                    }
                }
            }

            // it is shame we need to do this....
            if (db == null)
            {
                db = GladDatabaseMgr.GetLoggingDatabase();
                // If the fetch returns null, the old fields are left unchanged and the next call
                // tries again; helpers without a null check then throw.
                if (db != null)
                {
                    lock (m_Lock)
                    {
                        m_Database = db;
                        m_DBVer = dbVer;
                    }
                }
            }
        }
        public static Guid GetGuid(object o) 
        {
            if (DBNull.Value.Equals(o))
            {
                return Guid.Empty;
            }
            else
            {
                try
                {
                    // SQL Server returns uniqueidentifier columns as Guid, while other databases
                    // return text that has to be parsed; a value in the wrong form gives
                    // Guid.Empty.
                    if (DBType == DatabaseType.sqlserver) return (Guid)(o);
                    return new Guid((string)o);
                }
                catch (Exception)
                {
                    return Guid.Empty;
                }
            }
        }
        public static string GetStr(object o)
        {
            if (DBNull.Value.Equals(o) )
            {
                // DBNull maps to an empty string, and any non-string value throws
                // InvalidCastException.
                return "";
            }
            return ((string)o);
        }
        public static DateTime GetDateTime(object o)
        {
            if (DBNull.Value.Equals(o))
            {
                // DBNull maps to the current local time, not to DateTime.MinValue, so a missing
                // date reads as "now".
                return DateTime.Now;
            }
            return ((DateTime)o);
        }

    }
}
