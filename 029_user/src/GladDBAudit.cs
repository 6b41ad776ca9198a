/*
 * Records audit events in the xaf_Audit table and reads them back. The static m_Enabled
 * initializer runs once, before the class is first used: it checks the database version and
 * creates the table if it is missing, and AddAuditTrace writes nothing when that check fails. Each
 * insert, query and purge builds a DbCommand through inherited helpers (CreateDBCmd, AddParameter,
 * GetData, ExecuteNonQuery). Each query passes its DataTable to GetAuditsFromDataTable, which
 * turns the rows into GladAuditEntry objects. Insert, query and purge methods catch their own
 * exceptions, write a trace line and return false, null or -1 instead of throwing. ChangeItem is a
 * separate holder of fields, filled once by its constructor.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data.Common;
using System.Data;
using System.Diagnostics;

namespace user
{
    /// <summary>
    /// Static-only access layer for the xaf_Audit table, built on the connection, command and
    /// database-type helpers inherited from GladLogginDB.
    /// </summary>
    public class GladDBAuditTrace : GladLogginDB
    {
        /// <summary>
        /// Set by the static initializer the first time the class is touched, so schema creation
        /// can happen as a side effect of any first call. Only AddAuditTrace reads it; the raw
        /// insert, the searches and the purges ignore it.
        /// </summary>
        public static bool m_Enabled = TableExists();
        public static bool TableExists()
        {
            // The version check runs before the table lookup, so the schema is never created
            // against a database that VerifyDBVer has not seen first.
            VerifyDBVer();
            if (TableExists("xaf_Audit"))
                return true;
            else
            {
                // The table is created only when it is missing. Checking again afterwards means
                // the result is true only if the table really exists once InitializeSchema
                // returns.
                InitializeSchema();
                return TableExists("xaf_Audit");
            }
        }
        public static void InitializeSchema()
        {
            // The schema manager is built on the same inherited m_Database that the audit commands
            // use, so the table is created in the database that later inserts and queries reach.
            GladDBSchemaMgr mgr = new GladDBSchemaMgr(m_Database);
            mgr.InitializeAuditTraceTable();
        }
        /// <summary>
        /// These are the only column names the Field-based Search overloads accept, because Field
        /// is pasted into the SQL text rather than bound as a parameter.
        /// </summary>
        private static readonly string[] s_AuditColumns = { "DomainId", "UserId", "UserEmail", "FullName", "Action", "Trace", "TimeStamp" };
        /// <summary>
        /// Compares ordinally and ignores case, so "trace" or "TRACE" is accepted as Trace. A null,
        /// empty or unlisted name returns false, and the calling Search then returns null.
        /// </summary>
        private static bool IsAuditColumn(string Field)
        {
            if (string.IsNullOrEmpty(Field))
                return false;
            foreach (string column in s_AuditColumns)
            {
                if (string.Compare(column, Field, StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            }
            return false;
        }
        //return: true if AddAuditTrace successfully, false if encounter DB write error.
        public static bool AddAuditTrace(Guid DomainId, string UserId,string UserEmail, string FullName, string Action, string Trace)
        {
            // When the table could not be confirmed at start-up, the call returns false without
            // touching the database.
            if (!m_Enabled)
                return false;
            //retry
            for(int index=0;index<3;index++)
            {
                if (IntenalAddAuditTrace(DomainId, UserId, UserEmail, FullName, Action, Trace))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Performs one insert attempt. Any exception, including a failure to open the connection,
        /// is caught and turned into false, so the retry loop above can try again.
        /// </summary>
        public static bool IntenalAddAuditTrace(Guid DomainId, string UserId, string UserEmail, string FullName, string Action, string Trace)
        {
            try
            {
                using (DbCommand cmd = CreateDBCmd("INSERT INTO xaf_Audit(DomainId,UserId,UserEmail,FullName,Action,Trace,TimeStamp) VALUES(@DomainId,@UserId,@UserEmail,@FullName,@Action,@Trace,@TimeStamp)"))
                {
                    cmd.CommandType = CommandType.Text;
                    // Guid.ToString() yields lower-case hex, so upper-casing stores a single
                    // canonical form. The queries and purges upper-case DomainId the same way
                    // before comparing, so a stored row still matches a later lookup by the same
                    // Guid.
                    AddParameter(cmd, "DomainId", DomainId.ToString().ToUpper());
                    AddParameter(cmd, "UserId", UserId);
                    AddParameter(cmd, "UserEmail", UserEmail);
                    AddParameter(cmd, "FullName", FullName);
                    AddParameter(cmd, "Action", Action);
                    AddParameter(cmd, "Trace", Trace);
                    // The timestamp is local server time, not UTC. GetAuditsFromDataTable converts
                    // it back to UTC when reading.
                    AddParameter(cmd, "TimeStamp", DateTime.Now);
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[Indexer]AddAuditTrace, ex:" + DomainId + "," + UserId + "," + Trace + "," + e.Message);
            }
            return false;
        }
        /// <summary>
        /// Same insert as IntenalAddAuditTrace, but the time comes from the caller as text. The
        /// method is not gated by m_Enabled and is not retried.
        /// </summary>
        public static bool AddAuditTraceRaw(Guid DomainId, string UserId, string UserEmail, string FullName, string Action, string Trace,string TraceTime)
        {
            try
            {
                using (DbCommand cmd = CreateDBCmd("INSERT INTO xaf_Audit(DomainId,UserId,UserEmail,FullName,Action,Trace,TimeStamp) VALUES(@DomainId,@UserId,@UserEmail,@FullName,@Action,@Trace,@TimeStamp)"))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "DomainId", DomainId.ToString().ToUpper());
                    AddParameter(cmd, "UserId", UserId);
                    AddParameter(cmd, "UserEmail", UserEmail);
                    AddParameter(cmd, "FullName", FullName);
                    AddParameter(cmd, "Action", Action);
                    AddParameter(cmd, "Trace", Trace);
                    // DateTime.Parse uses the current culture. Text it cannot parse throws, which
                    // lands in the catch below and makes the method return false.
                    AddParameter(cmd, "TimeStamp", DateTime.Parse(TraceTime));
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[Indexer]AddAuditTrace, ex:" + DomainId + "," + UserId + "," + Trace + "," + e.Message);
            }
            return false;
        }
        /// <summary>
        /// StartPosition and PageCount are not applied to the query, so the whole result set for
        /// the domain is returned. UserId is not part of the filter either.
        /// </summary>
        public static List<GladAuditEntry> Search(Guid DomainId, Guid UserId, String Field, String Filter, int StartPosition, int PageCount)
        {       
            try
            {
                // Maps the alias "traces" to the real column name Trace before validation. The
                // comparison is case-sensitive, so only this exact spelling is mapped.
                if (Field == "traces")
                    Field = "Trace";
                if (!IsAuditColumn(Field))
                    return null;
                // Field can only be spliced into the WHERE clause because IsAuditColumn has
                // already restricted it to a known column name.
                using (DbCommand cmd = CreateDBCmd("SELECT *  FROM xaf_Audit  where (DomainId=@DomainId) AND (" + Field + " LIKE @Pattern) ORDER BY TimeStamp DESC"))
                {
                    SetDBCommandTimeOut(cmd, 120);
                    AddParameter(cmd, "DomainId", DomainId.ToString().ToUpper());
                    // This test is case-sensitive. Only the exact lower-case "action" binds Filter
                    // as given, for an exact or caller-supplied LIKE match. Any other field,
                    // including "Action", is wrapped as %Filter% for a substring match, so Filter
                    // "login" becomes "%login%".
                    if (string.Compare("action", Field) == 0)
                        AddParameter(cmd, "Pattern", Filter);
                    else
                        AddParameter(cmd, "Pattern", "%" + Filter + "%");

                    DataTable dt = GetData(cmd);
                    return GetAuditsFromDataTable(dt);

                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
          
        }
        /// <summary>
        /// Returns every entry for one user across all domains, newest first. Paging arguments are
        /// not used.
        /// </summary>
        public static List<GladAuditEntry> Search(Guid UserId, int StartPosition, int PageCount)
        {
            try
            {
                using (DbCommand cmd = CreateDBCmd("SELECT *  FROM xaf_Audit  where (UserId=@UserId)  ORDER BY TimeStamp DESC"))
                {
                    SetDBCommandTimeOut(cmd, 120);
                    // Unlike DomainId, UserId is bound as the Guid value itself rather than as an
                    // upper-cased string.
                    AddParameter(cmd, "UserId", UserId);
                   
                    DataTable dt = GetData(cmd);
                    return GetAuditsFromDataTable(dt);

                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;

        }
        /// <summary>
        /// Lists the backup_task_run entries recorded under the cluster settings id from Common,
        /// newest first. StartPosition and PageCount are not applied.
        /// </summary>
        public static List<GladAuditEntry> Search(int StartPosition, int PageCount)
        {
            try
            {
                using (DbCommand cmd = CreateDBCmd("SELECT *  FROM xaf_Audit  where (UserId=@UserId) AND (Action='backup_task_run') ORDER BY TimeStamp DESC"))
                {
                    SetDBCommandTimeOut(cmd, 120);
                    AddParameter(cmd, "UserId", Common.ClusterSettingId);

                    DataTable dt = GetData(cmd);
                    return GetAuditsFromDataTable(dt);

                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Deletes every backup_task_run entry in every domain. The long timeout allows for a large
        /// table.
        /// </summary>
        public static bool PurgeTaskRunLog()
        {
            try
            {
                using (DbCommand cmd = CreateDBCmd("DELETE FROM xaf_Audit WHERE  Action='backup_task_run'"))
                {
                    SetDBCommandTimeOut(cmd, 6400);
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[PurgeTaskRunLog]excep:" + e.Message);
                return false;
            }
        }
 
        /// <summary>
        /// Deletes entries from all domains whose timestamp is strictly older than now minus
        /// DaysOld. With DaysOld 30, rows logged more than 30 days before the call are removed.
        /// With 0, every row older than the current instant goes.
        /// </summary>
        public static bool PurgeRecords(int DaysOld)
        {
            try
            {
                using (DbCommand cmd = CreateDBCmd("DELETE FROM xaf_Audit WHERE  (TimeStamp<@TimeStamp)"))
                {
                    SetDBCommandTimeOut(cmd, 6400);
                    // The cutoff is local time, matching the DateTime.Now values written by
                    // IntenalAddAuditTrace.
                    DateTime OldDate = DateTime.Now.AddDays(-DaysOld);
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "TimeStamp", OldDate);
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[PurgeDBRecordWorker]excep:" + e.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Same age-based purge as above, limited to one domain. Parameters are added by name, so
        /// their order does not have to follow the order of the placeholders.
        /// </summary>
        public static bool PurgeRecords(Guid DomainId, int DaysOld)
        {
            try
            {
                using (DbCommand cmd = CreateDBCmd("DELETE FROM xaf_Audit WHERE  (DomainId=@DomainId) AND (TimeStamp<@TimeStamp)"))
                {
                    SetDBCommandTimeOut(cmd, 6400);
                    DateTime OldDate = DateTime.Now.AddDays(-DaysOld);               
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "TimeStamp", OldDate);
                    AddParameter(cmd, "DomainId", DomainId.ToString().ToUpper());
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[PurgeDBRecordWorker]excep:" + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Extends the domain search with a lower time bound. Only rows strictly newer than OldTime
        /// match. Field and Filter follow the same rules as the overload without OldTime.
        /// </summary>
        public static List<GladAuditEntry> Search(Guid DomainId, Guid UserId, String Field, String Filter, int StartPosition, int PageCount, DateTime OldTime)
        {
            try
            {
                if (Field == "traces")
                    Field = "Trace";
                if (!IsAuditColumn(Field))
                    return null;

                using (DbCommand cmd = CreateDBCmd("SELECT *  FROM xaf_Audit  where (DomainId=@DomainId) AND (TimeStamp>@OldTime) AND (" + Field + " LIKE @Pattern) ORDER BY TimeStamp DESC"))
                {
                    SetDBCommandTimeOut(cmd, 120);
                    AddParameter(cmd, "DomainId", DomainId.ToString().ToUpper());
                    AddParameter(cmd, "OldTime", OldTime);
                    if (string.Compare("action", Field) == 0)
                        AddParameter(cmd, "Pattern", Filter);
                    else
                        AddParameter(cmd, "Pattern", "%" + Filter + "%");

                    DataTable dt = GetData(cmd);
                    return GetAuditsFromDataTable(dt);

                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;

        }

        /// <summary>
        /// FList is inserted verbatim as an extra bracketed condition, so it must be a complete
        /// boolean SQL expression over xaf_Audit columns. An empty FList leaves "AND()" in the
        /// query, which fails and makes the method return null.
        /// </summary>
        public static List<GladAuditEntry> Search(Guid DomainId, Guid UserId, String Field, String Filter, int StartPosition, int PageCount, DateTime OldTime, string FList)
        {
            try
            {
                if (Field == "traces")
                    Field = "Trace";
                if (!IsAuditColumn(Field))
                    return null;

                using (DbCommand cmd = CreateDBCmd("SELECT *  FROM xaf_Audit  where (DomainId=@DomainId) AND (TimeStamp>@OldTime) AND("+FList+") AND (" + Field + " LIKE @Pattern) ORDER BY TimeStamp DESC"))
                {
                    SetDBCommandTimeOut(cmd, 120);
                    AddParameter(cmd, "DomainId", DomainId.ToString().ToUpper());
                    AddParameter(cmd, "OldTime", OldTime);
                    if (string.Compare("action", Field) == 0)
                        AddParameter(cmd, "Pattern", Filter);
                    else
                        AddParameter(cmd, "Pattern", "%" + Filter + "%");

                    DataTable dt = GetData(cmd);
                    return GetAuditsFromDataTable(dt);

                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }

     
  
        /// <summary>
        /// Filter here is raw SQL, not a LIKE pattern, and is placed in brackets after the domain
        /// and time conditions.
        /// </summary>
        public static List<GladAuditEntry> SearchEvents(Guid DomainId,  String Filter, DateTime OldTime, int MaxCount)
        {
            try
            {
                DbCommand cmd;
                // SQL Server limits rows with TOP. Every other DBType uses a trailing LIMIT. With
                // MaxCount 50, the first form begins "SELECT TOP 50*" and the second ends with
                // "LIMIT 50".
                if (DBType == DatabaseType.sqlserver)
                    cmd = CreateDBCmd("SELECT TOP " + MaxCount + "*  FROM xaf_Audit  where (DomainId=@DomainId) AND (TimeStamp>@OldTime) AND (" + Filter + " ) ORDER BY TimeStamp DESC");
                else
                    cmd = CreateDBCmd("SELECT *  FROM xaf_Audit  where (DomainId=@DomainId) AND (TimeStamp>@OldTime) AND (" + Filter + " ) ORDER BY TimeStamp DESC LIMIT " + MaxCount);

                // The command is created outside the using statement because the SQL text depends
                // on the database type, but it is still disposed here.
                using (cmd)
                {
                    SetDBCommandTimeOut(cmd, 120);
                    AddParameter(cmd, "DomainId", DomainId.ToString().ToUpper());
                    AddParameter(cmd, "OldTime", OldTime);
                    DataTable dt = GetData(cmd);
                    return GetAuditsFromDataTable(dt);

                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;

        }

        /// <summary>
        /// Returns up to MaxCount sharing-related entries for one domain that are newer than
        /// OldTime. It uses the same TOP or LIMIT split as SearchEvents, with a fixed list of
        /// action names instead of a caller filter.
        /// </summary>
        public static List<GladAuditEntry> SearchDLPEvents(Guid DomainId, DateTime OldTime, int MaxCount)
        {
            try
            {
                DbCommand cmd;
                if (DBType == DatabaseType.sqlserver)
                    cmd = CreateDBCmd("SELECT TOP " + MaxCount + "*  FROM xaf_Audit  where (DomainId=@DomainId) AND (TimeStamp>@OldTime) AND (action='Add_Guest_User' OR action='Resend_Share_Email' OR action='Start_Sharing' OR action='Edit_Share' OR action='Enable_Public_Link' OR action='download_share_file'  ) ORDER BY TimeStamp DESC");
                else
                    cmd = CreateDBCmd("SELECT *  FROM xaf_Audit  where (DomainId=@DomainId) AND (TimeStamp>@OldTime) AND (action='Add_Guest_User' OR action='Resend_Share_Email' OR action='Start_Sharing' OR action='Edit_Share' OR action='Enable_Public_Link' OR action='download_share_file'  ) ORDER BY TimeStamp DESC LIMIT " + MaxCount );

                using (cmd)
                {
                    SetDBCommandTimeOut(cmd, 120);
                    AddParameter(cmd, "DomainId", DomainId.ToString().ToUpper());
                    AddParameter(cmd, "OldTime", OldTime);
                    DataTable dt = GetData(cmd);
                    return GetAuditsFromDataTable(dt);

                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;

        }


        /// <summary>
        /// Searches all domains. A row matches when either the chosen Field or the trace column
        /// matches the pattern, so a hit in trace is returned even when Field is something else.
        /// </summary>
        public static List<GladAuditEntry> Search(String Field, String Filter, int StartPosition, int PageCount, DateTime OldTime)
        {
            try
            {
                if (Field == "traces")
                    Field = "Trace";
                if (!IsAuditColumn(Field))
                    return null;
                string cmdstring = "";
                // This branch tests DBSubType, while SearchEvents tests DBType. For postgres, both
                // sides are lower-cased so the match ignores case. The other branch leaves case
                // handling to the database's default collation.
                if (DBSubType == DatabaseType.postgres)
                {
                    cmdstring = "SELECT *  FROM xaf_Audit  where (TimeStamp>@OldTime) AND (LOWER(" + Field + ") LIKE LOWER(@Pattern) OR LOWER(trace) LIKE LOWER(@Pattern)) ORDER BY TimeStamp DESC";
                }
                else
                {
                    cmdstring = "SELECT *  FROM xaf_Audit  where (TimeStamp>@OldTime) AND (" + Field + " LIKE @Pattern OR trace LIKE @Pattern) ORDER BY TimeStamp DESC";
                }
                using (DbCommand cmd = CreateDBCmd(cmdstring))
                {
                    SetDBCommandTimeOut(cmd, 120);
                    AddParameter(cmd, "OldTime", OldTime);
                    if (string.Compare("action", Field) == 0)
                        AddParameter(cmd, "Pattern", Filter);
                    else
                        AddParameter(cmd, "Pattern", "%" + Filter + "%");

                    DataTable dt = GetData(cmd);
                    return GetAuditsFromDataTable(dt);

                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;

        }
        /// <summary>
        /// Returns every entry for the domain that is newer than OldTime, newest first, with no
        /// size limit.
        /// </summary>
        public static List<GladAuditEntry> GetRecentAuditTrace(Guid DomainId, DateTime OldTime)
        {
            try
            {
                using (DbCommand cmd = CreateDBCmd("SELECT *  FROM xaf_Audit  where (DomainId=@DomainId) AND (TimeStamp>@OldTime) ORDER BY TimeStamp DESC"))
                {
                    SetDBCommandTimeOut(cmd, 120);
                    AddParameter(cmd, "DomainId", DomainId.ToString().ToUpper());
                    AddParameter(cmd, "OldTime", OldTime);

                    DataTable dt = GetData(cmd);
                    return GetAuditsFromDataTable(dt);

                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Takes the domain id as a string and upper-cases it to match the stored form. The rows
        /// come back in no specified order because the query has no ORDER BY. A null DomainId
        /// throws, which the catch turns into null.
        /// </summary>
        public static List<GladAuditEntry> Load(string DomainId)
        {
            try
            {
                using (DbCommand cmd = CreateDBCmd("SELECT *  FROM xaf_Audit  where (DomainId=@DomainId)"))
                {
                    SetDBCommandTimeOut(cmd, 120);
                    AddParameter(cmd, "DomainId", DomainId.ToUpper());
                  

                    DataTable dt = GetData(cmd);
                    return GetAuditsFromDataTable(dt);

                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Returns the total row count across all domains, or -1 when the query returns no rows or
        /// any step throws.
        /// </summary>
        public static long GetDBRecordsCount()
        {
            try
            {
                using (DbCommand cmd = CreateDBCmd("SELECT count(*) as TotalCount FROM xaf_Audit "))
                {
                    SetDBCommandTimeOut(cmd, 1200);
                    cmd.CommandType = CommandType.Text;
                    DataTable dt = GetData(cmd);
                    if (dt.Rows == null || dt.Rows.Count == 0)
                        return -1;
                    // The value is read through ToString and long.Parse, so it works whatever
                    // numeric type the provider returns for count(*).
                    string str = dt.Rows[0]["TotalCount"].ToString();
                    return long.Parse(str);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[PurgeDBRecordWorker]excep:" + e.Message);
            }
            return -1;

        }
        
        /// <summary>
        /// Converts each row into a GladAuditEntry. A null table yields null, and a table with no
        /// rows yields an empty list.
        /// </summary>
        public static List<GladAuditEntry> GetAuditsFromDataTable(DataTable dt)
        {
            if (dt == null)
                return null;
            List<GladAuditEntry> entries = new List<GladAuditEntry>();
            foreach (DataRow row in dt.Rows)
            {
                try
                {
                    GladAuditEntry entry = new GladAuditEntry();
                    entry.DomainId = (string)row["DomainId"];
                    entry.UserId = (string)row["UserId"];
                    entry.UserEmail = (string)row["UserEmail"];
                    entry.FullName = (string)row["FullName"];
                    entry.Action = (string)row["Action"];
                    entry.Trace = (string)row["Trace"];
                    DateTime dtm = (DateTime)row["TimeStamp"];
                    // A value read back with an unspecified Kind is treated as local time and
                    // shifted to UTC, matching the local DateTime.Now written at insert.
                    dtm = dtm.ToUniversalTime();
                    // The "u" format gives the universal sortable pattern "yyyy-MM-dd HH:mm:ss"
                    // followed by a literal Z.
                    entry.TraceTime = dtm.ToString("u");
                    entries.Add(entry);
                }
                catch (Exception)
                {
                }
            }
            return entries;
        }
        
    }
    /// <summary>
    /// Plain carrier for one change record. Every field is public and assigned once by the
    /// constructor, and no code here reads the fields.
    /// </summary>
    public class ChangeItem
    {
        public string m_DomainId;
        public string m_UserName;
        public string m_UserId;
        public string m_Action;
        public string m_FileName;
        public string m_ResolvedUserId;
        public string m_ResolvedFileName;
        public string m_Desc;
        public string m_ClientIP;
        public string m_HostId;
        public DateTime m_LogTime;
        /// <summary>
        /// Copies the eleven arguments into the matching fields in order, with no validation or
        /// defaults. A null string is stored as null.
        /// </summary>
        public ChangeItem(string DomainId, string UserName, string UserId, string Action, string FileName,
                           string ResolvedUserId, string ResolvedFileName, string Desc, string ClientIP,string HostId, DateTime LogTime)
        {
            m_DomainId = DomainId;
            m_UserName = UserName;
            m_UserId = UserId;
            m_Action = Action;
            m_FileName = FileName;
            m_ResolvedUserId = ResolvedUserId;
            m_ResolvedFileName = ResolvedFileName;
            m_Desc = Desc;
            m_ClientIP = ClientIP;
            m_HostId= HostId;
            m_LogTime = LogTime;
        }
    }

}
