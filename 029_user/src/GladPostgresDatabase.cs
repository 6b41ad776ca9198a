/*
 * Provides a PostgreSQL backend through Npgsql, with every connection opened from the single
 * connection string in m_ConString. Most methods open a short-lived GladPostgresConnection, run
 * one command and dispose it; the overloads that take a connection and a transaction leave the
 * lifetime of both to the caller. Read helpers fill a DataSet through an NpgsqlDataAdapter and
 * return its first table, and the existence checks built on them turn any error into false. Each
 * Initialize method creates its table only when TableExists reports it missing, then issues CREATE
 * INDEX IF NOT EXISTS statements that throw on failure. The batch methods load a table's columns
 * into a DataSet, add new rows, and push them with a parameterised InsertCommand inside a
 * transaction.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace user
{
    /// <summary>
    /// Each member reads m_ConString at call time, so the string set in the constructor (or
    /// assigned later to the public field) decides which server and database every method touches.
    /// </summary>
    public class GladPostgresDatabase : GladDatabaseInterface
    {
        /// <summary>
        /// Type reports mysql while SubType reports postgres, so the pair, not Type alone, is what
        /// marks this class as the PostgreSQL backend.
        /// </summary>
        public DatabaseType Type
        {
            get
            {
                return DatabaseType.mysql;
            }
        }

        /// <summary>
        /// Combined with Type, this value is the one that names PostgreSQL.
        /// </summary>
        public DatabaseType SubType
        {
            get
            {
                return DatabaseType.postgres;
            }
        }

        /// <summary>
        /// A constant false; no PostgreSQL connection is treated as an express edition.
        /// </summary>
        public bool IsSQLExpress
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a "host: PostgreSQL (version)" label from two sources: the host is parsed out of
        /// m_ConString, and the version comes from a live query. For example, a connection string
        /// of "Host=db1;Database=x" and a server version of 15.2 give "db1: PostgreSQL (15.2)".
        /// </summary>
        public string DBInfo
        {
            get
            {
                string hostName = "";
                string mysqlInfo = "";
                try
                {
                    // Without a ';' the string is not split at all, so hostName stays empty and
                    // the label begins with ": ".
                    if (m_ConString.Contains(";"))
                    {
                        string connstrlow = m_ConString.ToLower();
                        string[] parts = m_ConString.Split(new char[] { ';' });
                        foreach (string pp in parts)
                        {
                            if (pp.ToLower().StartsWith("host="))
                            {
                                // Skips the five characters of "host=": "Host=db1" becomes "db1".
                                // A key written with spaces, as in "Host = db1", fails the
                                // StartsWith test and leaves the host empty.
                                hostName = pp.Substring(4 + 1);

                                // A localhost host combined with a database=csmain setting
                                // anywhere in the lowercased string is reported as "All-In-One"
                                // rather than as "localhost".
                                if (hostName.ToLower() == "localhost" && connstrlow.Contains("database=csmain"))
                                {
                                    hostName = "All-In-One";
                                }
                                break;
                            }
                        }
                    }
                        
                    // A separate connection is opened here, not the GladPostgresConnection
                    // wrapper, so an unreachable server surfaces as an exception from Open and is
                    // caught below.
                    NpgsqlConnection m_Conn = new NpgsqlConnection(m_ConString);
                    m_Conn.Open();
                    NpgsqlCommand com = new NpgsqlCommand("SHOW server_version", m_Conn);
                    mysqlInfo = com.ExecuteScalar().ToString();
                    m_Conn.Close();
                }
                catch (System.Exception ex)
                {
                    // The host parsed before the failure is kept, so an unreachable server still
                    // yields "db1: PostgreSQL ()".
                    System.Diagnostics.Trace.WriteLine("[GladPostgresDatabase]DBInfo,  ex:" + ex.Message);
                    mysqlInfo = "";
                }

                // Both parts may be empty; the property never throws to its caller.
                return hostName + ": PostgreSQL (" + mysqlInfo + ")";
            }
        }

        /// <summary>
        /// The only source of connection settings; TableExists and ColExists also parse the
        /// database name out of it.
        /// </summary>
        public string m_ConString = "";
        /// <summary>
        /// Row count per transaction in BatchCopyAuditTrace, BatchCopyNamedValue and
        /// BatchCopyFileChangeLog; 1200 rows become batches of 500, 500 and 200.
        /// </summary>
        private int m_BatchSize = 500;
        private int m_UpdateBatchSize = 500;

        /// <summary>
        /// The string is stored as given, with no check; a bad value shows up only when a method
        /// first connects.
        /// </summary>
        public GladPostgresDatabase(string ConnString)
        {
            m_ConString = ConnString;
        }

        /// <summary>
        /// The command is returned without a connection; GetData(DbCommand) attaches one when none
        /// is set, and the SQL text is written to the performance trace before any parameters are
        /// added.
        /// </summary>
        public DbCommand CreateDBCmd(string Sql)
        {
            userlib.GladTrace.WritePerfLine("[GladNpgsqlDatabase][DbCmd]" + Sql);
            return new NpgsqlCommand(Sql);
        }

        /// <summary>
        /// Hands a new wrapper to the caller, who owns it and must dispose it; the overloads that
        /// take a GladDataBaseConnection expect this exact type, because they cast to it.
        /// </summary>
        public GladDataBaseConnection GetDbConnection()
        {
            return new GladPostgresConnection(m_ConString);
        }

        /// <summary>
        /// Runs the command on a connection of its own that is disposed as soon as the statement
        /// finishes, so no transaction spans two calls; exceptions reach the caller.
        /// </summary>
        public void ExecuteNonQuery(DbCommand cmd)
        {
            try
            {
                using (GladPostgresConnection Conn = new GladPostgresConnection(m_ConString))
                {
                    cmd.Connection = Conn.DBConnection;
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Conn must be a GladPostgresConnection or the cast throws InvalidCastException; DbT may
        /// belong to that connection so the statement joins the caller's transaction, and
        /// committing and disposing stay with the caller.
        /// </summary>
        public void ExecuteNonQuery(GladDataBaseConnection Conn, DbTransaction DbT, DbCommand cmd)
        {
            cmd.Connection = ((GladPostgresConnection)Conn).DBConnection;
            cmd.Transaction = DbT;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads through the caller's connection and transaction, so rows written earlier in the
        /// same uncommitted transaction are visible here.
        /// </summary>
        public DataTable GetData(GladDataBaseConnection Conn, DbTransaction DbT, DbCommand cmd)
        {
            cmd.Connection = ((GladPostgresConnection)Conn).DBConnection;
            cmd.Transaction = DbT;
            using (DataSet ds = new DataSet())
            {
                using (NpgsqlDataAdapter da = new NpgsqlDataAdapter())
                {
                    da.SelectCommand = (NpgsqlCommand)cmd;
                    da.Fill(ds);
                    // Only the first result set is returned; a statement that produces no result
                    // set leaves the DataSet with no tables, and indexing it throws.
                    return ds.Tables[0];
                }
            }
        }
        #region Mysql
        /// <summary>
        /// Unlike ExecuteCmd, failures are not caught, which is why every Initialize method uses
        /// this to stop at the first failing DDL statement.
        /// </summary>
        public void ExecuteCmdWithExcep(string cmdtxt)
        {
            Trace.WriteLine("[ExecuteCmdWithExcep]GladNpgsqlDatabase:" + cmdtxt);
            using (NpgsqlCommand cmd = new NpgsqlCommand(cmdtxt))
            using (GladPostgresConnection conn = new GladPostgresConnection(m_ConString))
            {
                cmd.Connection = conn.DBConnection;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same execution as ExecuteCmdWithExcep, but any exception is logged with the statement
        /// text and reported only as false.
        /// </summary>
        public bool ExecuteCmd(string cmdtxt)
        {
            try
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand(cmdtxt))
                using (GladPostgresConnection conn = new GladPostgresConnection(m_ConString))
                {
                    cmd.Connection = conn.DBConnection;
                    cmd.ExecuteNonQuery();
                }

                return true;
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("[ExecuteCmd]GladNpgsqlDatabase:" + cmdtxt + ",excep:" + ex.Message);
                return false;
            }
            finally
            {
            }
        }


        /// <summary>
        /// Two paths: a command that already carries a connection runs on it unchanged (its
        /// Transaction is not touched), and a command without one gets a private connection for
        /// this call only.
        /// </summary>
        public DataTable GetData(DbCommand cmd)
        {
            try
            {
                //if have a connection user this connection
                if (cmd.Connection != null)
                {
                    // This branch serves callers that bound the command to their own connection,
                    // for example through ExecuteNonQuery's overload or by hand.
                    using (DataSet ds = new DataSet())
                    {
                        using (NpgsqlDataAdapter da = new NpgsqlDataAdapter())
                        {
                            da.SelectCommand = (NpgsqlCommand)cmd;
                            da.Fill(ds);
                            return ds.Tables[0];
                        }
                    }
                }

                // The fallback used by DatabaseExists, TableExists, ColExists and IndexExists,
                // whose commands are built without a connection.
                using (GladPostgresConnection conn = new GladPostgresConnection(m_ConString))
                {
                    try
                    {
                        using (DataSet ds = new DataSet())
                        {
                            using (NpgsqlDataAdapter da = new NpgsqlDataAdapter())
                            {
                                da.SelectCommand = (NpgsqlCommand)cmd;
                                da.SelectCommand.Connection = conn.DBConnection;
                                da.Fill(ds);
                                return ds.Tables[0];
                            }
                        }
                    }
                    finally
                    {
                    }
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Runs raw SQL text with no parameters on a private connection; IsLive and the second
        /// check in IndexExists go through here.
        /// </summary>
        public DataTable GetData(string commandText)
        {
            try
            {
                using (GladPostgresConnection conn = new GladPostgresConnection(m_ConString))
                {
                    try
                    {
                        // The command is created from the wrapper's connection and disposed with
                        // it before the table is handed back.
                        using (NpgsqlCommand cmd = conn.DBConnection.CreateCommand())
                        {
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = commandText;

                            using (DataSet ds = new DataSet())
                            {
                                using (NpgsqlDataAdapter da = new NpgsqlDataAdapter())
                                {
                                    da.SelectCommand = cmd;
                                    da.SelectCommand.Connection = conn.DBConnection;
                                    da.Fill(ds);
                                    return ds.Tables[0];
                                }
                            }
                        }
                    }
                    finally
                    {
                    }
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Adds a parameter by name and lets Npgsql infer its type from the value.
        /// </summary>
        public void AddParameter(DbCommand cmd, string parameterName, object value)
        {
            NpgsqlCommand sqlcmd = (NpgsqlCommand)cmd;
            // Guids are sent as their default string form (36 characters with hyphens, such as
            // 3f2a...-...) because the tables here store guid columns such as UserGuid and NvGuid
            // as VARCHAR(64).
            if (value is Guid)
            {
                sqlcmd.Parameters.AddWithValue(parameterName, ((Guid)value).ToString());
            }
            else
                sqlcmd.Parameters.AddWithValue(parameterName, value);
        }

        /// <summary>
        /// Seconds is applied as given to the command's CommandTimeout.
        /// </summary>
        public void SetDBCommandTimeOut(DbCommand cmd, int Seconds)
        {
            NpgsqlCommand sqlcmd = (NpgsqlCommand)cmd;
            sqlcmd.CommandTimeout = Seconds;
        }

        //call this to check if database object can be operated
        public bool IsLive()
        {
            // Any query failure (no server, bad credentials, missing database) is caught, so the
            // method reports false rather than throwing.
            try
            {
                DataTable dt = GetData("SELECT  TABLE_NAME, TABLE_SCHEMA   FROM INFORMATION_SCHEMA.TABLES ");
                // A reachable database whose information schema lists no tables also yields false.
                if (dt.Rows.Count != 0)
                {
                    Trace.WriteLine("[GladNpgsqlDatabase][IsLive]IsLive, exist");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GladNpgsqlDatabase][IsLive]IsLive, excep:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Checks the server-wide pg_database catalog, so the answer does not depend on which
        /// database m_ConString selects.
        /// </summary>
        public bool DatabaseExists(string DBName)
        {
            try
            {
                using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT datname FROM pg_catalog.pg_database WHERE datname=@DBName"))
                {
                    // A null name becomes DBNull, which the equality in the WHERE clause never
                    // matches, so the method returns false.
                    cmd.Parameters.AddWithValue("@DBName", (object)DBName ?? DBNull.Value);
                    DataTable dt = GetData(cmd);
                    // Only a count of exactly one counts as found; zero rows or an error both give
                    // false.
                    if (dt.Rows.Count == 1)
                    {
                        Trace.WriteLine("[GladNpgsqlDatabase]TableExists, exist");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GladNpgsqlDatabase]TableExists, excep:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Looks the table up in information_schema for the database named in m_ConString and
        /// reports true only for exactly one match.
        /// </summary>
        public bool TableExists(string TableName)
        {
            // PostgreSQL folds unquoted identifiers to lowercase, so a table created as xaf_Share
            // is stored as xaf_share; lowercasing here lets mixed-case names passed by the
            // Initialize methods match.
            TableName = TableName.ToLower();
            try
            {
                // Takes the database name from the connection string:
                // "Host=h;Database=csmain;Username=u" gives "csmain". The key compares without
                // regard to case, but a key written with spaces, such as "Database ", does not
                // match.
                string[] parts = m_ConString.Split(new char[] { ';' });
                string DbName = "";
                foreach (string p in parts)
                {
                    string[] pp = p.Split(new char[] { '=' });
                    // A part holding more than one '=' splits into more than two pieces and is
                    // skipped, as is a bare value with no '='.
                    if (pp.Length != 2)
                        continue;
                    if (string.Compare(pp[0], "database", true) == 0)
                    {
                        DbName = pp[1];
                        break;
                    }
                }
                // With no database key found, DbName stays empty, the catalog test matches
                // nothing, and the method returns false.
                using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT  *  FROM INFORMATION_SCHEMA.TABLES  WHERE TABLE_NAME=@TableName AND TABLE_CATALOG=@DbName"))
                {
                    cmd.Parameters.AddWithValue("@TableName", TableName);
                    cmd.Parameters.AddWithValue("@DbName", DbName);
                    DataTable dt = GetData(cmd);
                    // The same table name present in two schemas of this database gives two rows,
                    // which also returns false.
                    if (dt.Rows.Count == 1)
                    {
                        Trace.WriteLine("[GladNpgsqlDatabase]TableExists, exist");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GladNpgsqlDatabase]TableExists, excep:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Mirrors TableExists, lowercasing both names and reading the database name from
        /// m_ConString the same way, but any number of matching rows counts as found.
        /// </summary>
        public bool ColExists(string TableName, string ColName)
        {
            try
            {
                TableName = TableName.ToLower();
                ColName = ColName.ToLower();
                string[] parts = m_ConString.Split(new char[] { ';' });
                string DbName = "";
                foreach (string p in parts)
                {
                    string[] pp = p.Split(new char[] { '=' });
                    if (pp.Length != 2)
                        continue;
                    if (string.Compare(pp[0], "database", true) == 0)
                    {
                        DbName = pp[1];
                        break;
                    }
                }
                string cci = "select * from information_schema.columns where table_name=@TableName AND column_name=@ColName  AND TABLE_CATALOG=@DbName";
                using (NpgsqlCommand cmd = new NpgsqlCommand(cci))
                {
                    cmd.Parameters.AddWithValue("@TableName", TableName);
                    cmd.Parameters.AddWithValue("@ColName", ColName);
                    cmd.Parameters.AddWithValue("@DbName", DbName);
                    DataTable dt = GetData(cmd);
                    // An empty result or any exception gives false; the method never throws.
                    if (dt.Rows.Count != 0)
                    {
                        Trace.WriteLine("[GladNpgsqlDatabase]ColExists, exist");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GladNpgsqlDatabase]ColExists, excep:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Two lookups are tried in order, and the first row found in either one returns true.
        /// </summary>
        public bool IndexExists(string TableName, string IndexName)
        {
            try
            {
                DataTable dt;
                // lower() is applied inside the SQL, so callers may pass names in any case; the
                // names are matched against pg_indexes without a schema filter.
                using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT indexname FROM pg_indexes WHERE tablename=lower(@TableName) AND indexname=lower(@IndexName)"))
                {
                    cmd.Parameters.AddWithValue("@TableName", TableName);
                    cmd.Parameters.AddWithValue("@IndexName", IndexName);
                    dt = GetData(cmd);
                }
                if (dt.Rows.Count != 0)
                {
                    Trace.WriteLine("[GladNpgsqlDatabase]TableExists, exist");
                    return true;
                }

                // Reached only when pg_indexes has no row; the names are joined into the statement
                // text, and any error this statement raises is caught below and yields false.
                dt = GetData("SHOW CONSTRAINT FROM " + TableName + " where Key_name='" + IndexName + "'");
                if (dt.Rows.Count != 0)
                {
                    Trace.WriteLine("[GladNpgsqlDatabase]TableExists, exist");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GladNpgsqlDatabase]TableExists, excep:" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Creates the table only when TableExists reports it absent, then issues each index with
        /// IF NOT EXISTS, so calling this again does no harm. Because TableExists also reports
        /// false on an error, a failed check leads to CREATE TABLE, which throws here if the table
        /// is already there.
        /// </summary>
        public void InitializeUserTable()
        {
            if (!TableExists("xaf_user"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_user(UserId SERIAL NOT NULL ,FirstName VARCHAR(100) NULL,	LastName VARCHAR(100) NULL,	Password VARCHAR(100) NOT NULL,	Email VARCHAR(200) NOT NULL,	EmailLowerCase VARCHAR(200) UNIQUE NOT NULL,	LastVisit timestamp NULL,	Created timestamp NULL,	Description VARCHAR(500) NULL,	AssignedServer VARCHAR(200) NULL,	IsActivated boolean NULL,	IsAdmin boolean NULL,	IsDeleted boolean NULL,	IsSubDomain boolean NULL,	UserGuid VARCHAR(64) NOT NULL,	DomainId VARCHAR(64) NULL,	IsRootAdmin boolean NULL) ");

            // xaf_User and xaf_user name the same table because PostgreSQL folds unquoted names to
            // lowercase.
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS fcl_DomainId ON xaf_User(DomainId )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS  fcl_firstName ON xaf_User(FirstName )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS  fcl_lastName ON xaf_User(LastName )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS  fcl_UserGuid ON xaf_User(UserGuid )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS  fcl_isadmin ON xaf_User(IsAdmin )");
        }

        public void InitializeNamedValueTable()
        {
            // json string size is longer than 64K, set 10M
            if (!TableExists("xaf_namedvalue"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_namedvalue(pkid  SERIAL NOT NULL,	UserGuid VARCHAR(64) NULL,	Name VARCHAR(256) NULL,	Value VARCHAR(10385760) NULL,	Tag VARCHAR(160) NULL,	CreateTime timestamp NULL,	LastAccessTime timestamp NULL,	Status VARCHAR(50) NULL,	InheritParent boolean NULL,	NvGuid VARCHAR(64) NULL,	   CONSTRAINT UK_User_Value UNIQUE  (UserGuid ,Name ,Tag ))");

            // The unique constraint on (UserGuid, Name, Tag) already rejects a second row with the
            // same three values; under PostgreSQL's default rules, rows with a NULL in any of
            // these columns do not collide.
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS xaf_Index_GetNamedValue ON xaf_namedvalue(	UserGuid,	Name,	Tag)");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS xaf_Index_GetValues ON xaf_namedvalue(UserGuid,	Tag)");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS xaf_index_nametag ON xaf_namedvalue(	Name,	Tag)");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS xaf_index_tag ON xaf_namedvalue(	Tag)");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS xaf_index_userguid ON xaf_namedvalue(	UserGuid)");
        }

        /// <summary>
        /// Same create-then-index pattern as the other Initialize methods; UserGuid is indexed but
        /// has no unique constraint here, so several quota rows per user are accepted.
        /// </summary>
        public void InitializeQuotaTable()
        {
            if (!TableExists("xaf_quota"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_quota(pkid SERIAL NOT NULL,	UserGuid VARCHAR(64) NULL,	Used bigint NULL,	Quota bigint NULL,	TotalFileCount bigint NULL,	TotalDirCount bigint NULL,	UsedFromFolderScan bigint NULL,	FolderScanDate timestamp NULL,	UsedFromFullScan bigint NULL,	FullScanStartTime timestamp NULL,	FullScanEndTime timestamp NULL) ");

            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS xaf_index_q_userguid ON xaf_quota(UserGuid )");
        }

        public void InitializeShareTable()
        {
            // ShareUid is the primary key, so inserting a share with an existing ShareUid fails.
            if (!TableExists("xaf_Share"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Share(	ShareUid VARCHAR(64) NOT NULL,	ShareName VARCHAR(256) NULL,	Publisher VARCHAR(64) NULL,	DirLocation VARCHAR(512) NULL,	CreateDate timestamp NULL,	Expiration timestamp NULL,	DomainId VARCHAR(64) NULL,	CONSTRAINT PK_xaf_Share PRIMARY KEY  (	ShareUid ))");

            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS xaf_index_publisher ON xaf_Share(Publisher )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS xaf_index_s_domainid ON xaf_Share(DomainId )");
        }

        /// <summary>
        /// pkid is a SERIAL primary key, filled from a sequence when an insert leaves it out.
        /// </summary>
        public void InitializeSharePermsTable()
        {
            if (!TableExists("xaf_Permission"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Permission(	pkid  SERIAL NOT NULL,	ShareUid VARCHAR(64) NULL,	UserUid VARCHAR(64) NULL,	AllowDeny boolean NULL,	CanWrite boolean NULL,	CanRead boolean NULL,	DomainId VARCHAR(64) NULL, CONSTRAINT PK_xaf_Permission PRIMARY KEY  (	pkid )) ");

            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS xaf_index_sp_uiid ON xaf_Permission(UserUid )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS xaf_index_sp_suidd ON xaf_Permission(ShareUid )");
        }

        /// <summary>
        /// PathLocation, IsDir, CreateDate and Expiration are NOT NULL, so inserts must supply all
        /// four.
        /// </summary>
        public void InitializePeerShareTable()
        {
            if (!TableExists("xaf_PeerShare"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_PeerShare(ShareUid VARCHAR(64) NOT NULL,OwnerUid VARCHAR(64) NOT NULL,	ShareName VARCHAR(256) NULL,	PathLocation VARCHAR(2048) NOT NULL,	IsDir boolean NOT NULL,	CreateDate timestamp NOT NULL,	Expiration timestamp NOT NULL,	Memo VARCHAR(1024) NULL,	Password VARCHAR(100) NULL,	FileSize bigint NULL,	FileEtag VARCHAR(100) NULL,	ModifiedDate timestamp NULL, CONSTRAINT PK_xaf_SharePeer PRIMARY KEY  (	ShareUid ))");

            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS xaf_index_ps_oid ON xaf_PeerShare(OwnerUid )");
        }

        /// <summary>
        /// PermissionUid is the primary key; UserEmail is indexed for lookups but is not unique.
        /// </summary>
        public void InitializePeerSharePermsTable()
        {
            if (!TableExists("xaf_PeerPermission"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_PeerPermission(PermissionUid VARCHAR(64) NOT NULL,	ShareUid VARCHAR(64) NOT NULL,	UserEmail VARCHAR(200) NOT NULL,	CanWrite boolean NOT NULL,	CanRead boolean NOT NULL,	CanDelete boolean NOT NULL,	Password VARCHAR(100) NULL,	Expiration timestamp NULL, CONSTRAINT PK_xaf_PeerPermission PRIMARY KEY  (	PermissionUid )) ");

            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS xaf_index_pp_email ON xaf_PeerPermission(UserEmail )");
        }

        /// <summary>
        /// The table has no key or unique constraint, so BatchCopyAuditTrace may insert identical
        /// rows repeatedly.
        /// </summary>
        public void InitializeAuditTraceTable()
        {
            if (!TableExists("xaf_Audit"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Audit(DomainId VARCHAR(50) NULL,	UserId VARCHAR(50) NULL,	UserEmail VARCHAR(100) NULL,	FullName VARCHAR(50) NULL,	Action VARCHAR(50) NULL,	Trace TEXT NULL,	TimeStamp timestamp NULL)");

            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS aud_action ON xaf_Audit (	Action )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS aud_email ON xaf_Audit (UserId )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS aud_timestamp ON xaf_Audit (	TimeStamp )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS aud_uname ON xaf_Audit (FullName )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS aud_dtime ON xaf_Audit (DomainId , TimeStamp )");
        }

        /// <summary>
        /// AddBatchUsageRecords inserts into this table; its parameters map AUsage, SlotId and
        /// Upload onto these numeric(10, 0) columns.
        /// </summary>
        public void InitializeBandwidthTable()
        {
            if (!TableExists("xaf_Bandwidth"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Bandwidth(	DomainId VARCHAR(40) NULL,	UserId VARCHAR(40) NULL,	SlotId numeric(10, 0) NULL,	AUsage numeric(10, 0) NULL,Upload numeric(10, 0) NULL	)");

            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS b_userid ON xaf_Bandwidth (UserId ,	SlotId , Upload)");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS b_domainid ON xaf_Bandwidth (DomainId ,	SlotId , Upload)");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS b_slotid ON xaf_Bandwidth (SlotId )");
        }

        /// <summary>
        /// Most columns are indexed individually; only InstanceId is unique.
        /// </summary>
        public void InitializeDeviceTable()
        {
            if (!TableExists("xaf_Devices"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Devices(	DomainId VARCHAR(40) NULL,	UserId VARCHAR(40) NULL,	UserEmail VARCHAR(60) NULL,	DeviceType VARCHAR(60) NULL,	HostName VARCHAR(60) NULL,	OsVer VARCHAR(80) NULL,ClientVer VARCHAR(40) NULL,	InstanceId VARCHAR(40) NULL,		LastLogin timestamp NULL,	Status VARCHAR(40) NULL, SyncStatus VARCHAR(10) NULL,LastReport timestamp NULL) ");

            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS device_domain ON xaf_Devices (	DomainId )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS device_useremail ON xaf_Devices (	UserEmail )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS device_userid ON xaf_Devices (	UserId )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS device_devicetype ON xaf_Devices (	DeviceType )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS device_osver ON xaf_Devices (	OsVer )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS device_clientver ON xaf_Devices (	ClientVer )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS device_lastlogin ON xaf_Devices (	LastLogin )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS device_status ON xaf_Devices (	Status )");
            // Unique, so a second device row with the same InstanceId is rejected; under
            // PostgreSQL's default rules, rows with a NULL InstanceId do not collide.
            ExecuteCmdWithExcep("CREATE UNIQUE  INDEX IF NOT EXISTS device_instanceid ON xaf_Devices (	InstanceId )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS device_syncstatus ON xaf_Devices (	SyncStatus )");
        }

        /// <summary>
        /// The column list and sizes here are what AddBatchFileChangeLog reads back with FillSchema
        /// to size its text parameters.
        /// </summary>
        public void InitializeFileChangeLogTable()
        {
            if (!TableExists("xaf_FileChangeLog"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_FileChangeLog(	UserName VARCHAR(60) NULL,	UserId VARCHAR(50) NULL,	Action VARCHAR(30) NULL,FileName	VARCHAR (3000) NULL,	ResolvedUserId VARCHAR(50) NULL,	ResolvedFileName VARCHAR(3000) NULL,	TimeStamp timestamp NULL,	ClientIp VARCHAR(50) NULL,	DomainId VARCHAR(50) NULL,	Note VARCHAR(3000) NULL,	ResolvedPath VARCHAR(3000) NULL,	HostId VARCHAR(50) NULL)  ");

            ExecuteCmdWithExcep("CREATE  INDEX IF NOT EXISTS  fcl_action ON xaf_FileChangeLog (	Action )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS  fcl_filename ON xaf_FileChangeLog (FileName )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS  fcl_resolvedfile ON xaf_FileChangeLog (ResolvedFileName )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS  fcl_resolvedpath ON xaf_FileChangeLog (ResolvedPath )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS  fcl_timestamp ON xaf_FileChangeLog(TimeStamp )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS  fcl_user ON xaf_FileChangeLog (UserName )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS  file_changes ON xaf_FileChangeLog (	ResolvedUserId ,	TimeStamp ,	HostId )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS  fcl_domainid_fc ON xaf_FileChangeLog (DomainId )");
            ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS  file_userchange ON xaf_FileChangeLog (		UserId , TimeStamp )");
        }

        /// <summary>
        /// Rows are keyed per user by FullPath through the unique index created last below.
        /// </summary>
        public void InitializeFileIndexTable()
        {
            if (!TableExists("xaf_Files"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Files(	DomainId VARCHAR(40) NULL,	UserId VARCHAR(40) NULL,	FullPath VARCHAR(3000) NULL,	FileId VARCHAR(40) NULL,	FileName VARCHAR(400) NULL,	Size numeric(18, 0) NULL,	LastModify timestamp NULL,	PathHash numeric(18, 0) NULL) ");

            ExecuteCmdWithExcep("CREATE  INDEX IF NOT EXISTS  file_fname ON xaf_Files (	FileName )");
            ExecuteCmdWithExcep("CREATE  INDEX IF NOT EXISTS  file_foldercontent ON xaf_Files (	UserId ,	PathHash )");
            ExecuteCmdWithExcep("CREATE  INDEX IF NOT EXISTS  file_name ON xaf_Files (FullPath )");
            ExecuteCmdWithExcep("CREATE  INDEX IF NOT EXISTS  file_path ON xaf_Files (	PathHash )");
            ExecuteCmdWithExcep("CREATE  INDEX IF NOT EXISTS  file_uid ON xaf_Files (	UserId )");
            ExecuteCmdWithExcep("CREATE  INDEX IF NOT EXISTS  file_time ON xaf_Files (	LastModify )");
            // Rejects a second row with the same UserId and FullPath; created after the plain
            // indexes, and because it uses IF NOT EXISTS it is skipped when an index of that name
            // already exists.
            ExecuteCmdWithExcep("CREATE UNIQUE INDEX IF NOT EXISTS    file_unique ON xaf_Files (	UserId ,	FullPath )");
        }

        /// <summary>
        /// No unique index, so the same tag on the same file may be stored more than once.
        /// </summary>
        public void InitializeFileTagTable()
        {
            if (!TableExists("xaf_FileTags"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_FileTags(	DomainId VARCHAR(40) NULL,	UserId VARCHAR(40) NULL,	FullPath VARCHAR(400) NULL,	Tag VARCHAR(100) NULL	) ");

            ExecuteCmdWithExcep("CREATE  INDEX  IF NOT EXISTS file_tag ON xaf_FileTags (UserId ,	Tag )");
            ExecuteCmdWithExcep("CREATE  INDEX  IF NOT EXISTS tag_file ON xaf_FileTags (UserId ,	FullPath )");
        }

        /// <summary>
        /// The three indexes differ only in whether Tag and FileNameHash are present, serving
        /// lookups by folder or by file, with or without a tag.
        /// </summary>
        public void InitializeFileMetaTable()
        {
            if (!TableExists("xaf_FileMeta"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_FileMeta(	StorageType VARCHAR(10) ,	Bucket VARCHAR(64) ,	ContainerHash VARCHAR(40),  FileNameHash VARCHAR(40),	Meta VARCHAR(400), Tag VARCHAR(100))");

            ExecuteCmdWithExcep("CREATE  INDEX  IF NOT EXISTS folder_metas ON xaf_FileMeta ( ContainerHash ,Tag ,StorageType ,	Bucket  )");
            ExecuteCmdWithExcep("CREATE  INDEX  IF NOT EXISTS file_meta ON xaf_FileMeta (ContainerHash ,FileNameHash , Tag , StorageType ,	Bucket  )");
            ExecuteCmdWithExcep("CREATE  INDEX  IF NOT EXISTS  file_meta_notag ON xaf_FileMeta (ContainerHash ,FileNameHash , StorageType ,	Bucket  )");
        }

        /// <summary>
        /// Unlike the other Initialize methods, this one creates no indexes.
        /// </summary>
        public void InitializeLocalizeTable()
        {
            if (!TableExists("xaf_LocalTrans"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_LocalTrans ("
                                                + "	UpdateTime timestamp NULL,"
                                                + "	FileName VARCHAR (512) NULL,"
                                                + "	StringKey VARCHAR (256) NULL,"
                                                + "	LangId VARCHAR (128) NULL,"
                                                + "	StringValue VARCHAR  (1024) NULL,"
                                                + "    UpdateUser VARCHAR (128) NULL,"
                                                + "	ActionStatus int NULL, "
                                                + "	UniqueKey VARCHAR(64) ) ");
        }

        /// <summary>
        /// Indexes are keyed on TaskId first, so lookups are expected to be scoped to one task.
        /// </summary>
        public void InitializeSubtaskTable()
        {
            if (!TableExists("xaf_SubTasks"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_SubTasks(	TaskId VARCHAR(40) NULL,SubtaskId numeric(10, 0),TaskName VARCHAR(40) NULL,	TaskPara1 VARCHAR(1200),TaskPara2 VARCHAR(1200) NULL,TaskPara3 VARCHAR(300) NULL,	CreateTime timestamp NULL,	Status VARCHAR(40) NULL, Note VARCHAR(1200) NULL) ");

            ExecuteCmdWithExcep("CREATE  INDEX  IF NOT EXISTS subtask_main ON xaf_SubTasks (	TaskId , SubtaskId )");
            ExecuteCmdWithExcep("CREATE INDEX  IF NOT EXISTS subtask_status ON xaf_SubTasks (	TaskId , Status )");
            ExecuteCmdWithExcep("CREATE INDEX  IF NOT EXISTS subtask_task ON xaf_SubTasks (	TaskId , TaskName , TaskPara3 )");
        }

        /// <summary>
        /// TaskId is NOT NULL and made unique by the index below rather than by a table constraint.
        /// </summary>
        public void InitializeBackgroundTaskTable()
        {
            if (!TableExists("xaf_BackgroundTask"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_BackgroundTask(	TaskId VARCHAR(40) NOT NULL, TaskName VARCHAR(40) NULL,	TaskDesc VARCHAR(300) NULL, TaskStatus VARCHAR(10) NULL, TaskPara1 TEXT NULL, TaskPara2 TEXT NULL, TaskPara3 VARCHAR(300) NULL, TotalTaskCount bigint NULL, ProcessedCount bigint NULL, FailedTaskCount bigint NULL, SkippedTaskCount bigint NULL, LastError VARCHAR(1200) NULL, TaskLog TEXT NULL, CreateTime timestamp NULL, LastUpdate timestamp NULL) ");

            ExecuteCmdWithExcep("CREATE UNIQUE INDEX  IF NOT EXISTS bgtask_id ON xaf_BackgroundTask (	TaskId )");
        }

        /// <summary>
        /// The CompanyId index below is not unique, so duplicate company ids are not rejected by
        /// the database.
        /// </summary>
        public void InitializeResellerTable()
        {
            if (!TableExists("xaf_Reseller"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Reseller(	CompanyId VARCHAR(40) NOT NULL, CompanyName VARCHAR(200) NULL, ContactName VARCHAR(200) NULL, Addr1 VARCHAR(200) NULL, Addr2 VARCHAR(200) NULL, City VARCHAR(100) NULL, State VARCHAR(100) NULL, Zip VARCHAR(40) NULL, Country VARCHAR(100) NULL, Phone VARCHAR(60) NULL, Fax VARCHAR(60) NULL, Url VARCHAR(300) NULL, Email VARCHAR(200) NULL, EmailLowerCase VARCHAR(200) NULL, Password VARCHAR(100) NULL, UserLine int NULL, StorageLine int NULL, UserLineUsed int NULL, StorageLineUsed int NULL, Role VARCHAR(60) NULL, Rights VARCHAR(300) NULL, DomainId VARCHAR(40) NULL, CreateBy VARCHAR(40) NULL, CreateDate timestamp NULL) ");

            ExecuteCmdWithExcep("CREATE INDEX  IF NOT EXISTS reseller_id ON xaf_Reseller (	CompanyId )");
            ExecuteCmdWithExcep("CREATE INDEX  IF NOT EXISTS reseller_email ON xaf_Reseller (	EmailLowerCase )");
            ExecuteCmdWithExcep("CREATE INDEX  IF NOT EXISTS reseller_domain ON xaf_Reseller (	DomainId , Role )");
        }

        public void InitializeLocksTable()
        {
            // The unique constraint allows one lock per (OwnerGuid, ObjectId, Tag); ObjectId may
            // be NULL, and under PostgreSQL's default rules such rows do not collide.
            if (!TableExists("xaf_Locks"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Locks(OwnerGuid VARCHAR(64) NOT NULL,	ObjectId VARCHAR(512) NULL,	LockId VARCHAR(64) NOT NULL, Value VARCHAR(1024) NULL,	Tag VARCHAR(160) NOT NULL,	CreateTime timestamp NULL,	LastAccessTime timestamp NULL,	    CONSTRAINT UK_Lock_Value UNIQUE  (OwnerGuid ,ObjectId ,Tag  )) ");

            ExecuteCmdWithExcep("CREATE  INDEX  IF NOT EXISTS xaf_Index_GetLocks ON xaf_Locks(OwnerGuid ,	Tag )");
            ExecuteCmdWithExcep("CREATE  INDEX  IF NOT EXISTS xaf_Index_LockId ON xaf_Locks(	LockId )");
        }

        /// <summary>
        /// ObjectId is indexed but not unique, so several rows may hold values for the same object.
        /// </summary>
        public void InitializeScoreBoard()
        {
            if (!TableExists("xaf_ScoreBoard"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_ScoreBoard(ObjectId VARCHAR(64) NOT NULL,	ObjectValue numeric(18, 0) NULL) ");

            ExecuteCmdWithExcep("CREATE  INDEX IF NOT EXISTS  xaf_Index_GetValue ON xaf_ScoreBoard(	ObjectId )");
        }
        #endregion

        #region Audit Trace
        /// <summary>
        /// Copies dt into xaf_Audit in transactions of m_BatchSize rows, advancing TaskProcessed
        /// once per row. The break checks depend on TaskProcessed reaching dt.Rows.Count exactly,
        /// so the traces here assume it enters at zero; an empty dt gives zero batches and does
        /// nothing.
        /// </summary>
        public void BatchCopyAuditTrace(DataTable dt, ref long TaskProcessed)
        {
            string sql = "INSERT INTO xaf_Audit(DomainId,UserId,UserEmail,FullName,Action,Trace,TimeStamp) VALUES(@DomainId,@UserId,@UserEmail,@FullName,@Action,@Trace,@TimeStamp)";
            using (GladPostgresConnection Conn = new GladPostgresConnection(m_ConString))
            {
                // Fetches the whole xaf_Audit table so that new rows can be built with its
                // columns; these fetched rows stay unchanged, and Update sends only rows in the
                // Added state.
                NpgsqlDataAdapter da = new NpgsqlDataAdapter("SELECT * FROM xaf_Audit", Conn.DBConnection);
                DataSet ds = new DataSet();
                da.Fill(ds, "xaf_Audit");

                // Ceiling division: 1200 rows give 1200 / 500 = 2 with a remainder, so three
                // batches; exactly 500 rows give one.
                int cnt = dt.Rows.Count / m_BatchSize;
                if (dt.Rows.Count % m_BatchSize != 0)
                    cnt++;

                for (int i = 0; i < cnt; i++)
                {
                    // Each batch works on a fresh copy, so rows added in an earlier batch are not
                    // sent a second time.
                    DataSet ds1 = ds.Copy(); ;
                    using (ds1)
                    using (DbTransaction DbT = Conn.StartTranscation())
                    using (NpgsqlDataAdapter Adap1 = new NpgsqlDataAdapter())
                    {
                        // Each column is bound by source-column name, so every Added row in the
                        // table supplies one execution of this INSERT.
                        Adap1.InsertCommand = new NpgsqlCommand(sql, Conn.DBConnection);
                        Adap1.InsertCommand.Parameters.Add("@DomainId", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "DomainId");
                        Adap1.InsertCommand.Parameters.Add("@UserId", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "UserId");
                        Adap1.InsertCommand.Parameters.Add("@UserEmail", NpgsqlTypes.NpgsqlDbType.Varchar, 100, "UserEmail");
                        Adap1.InsertCommand.Parameters.Add("@FullName", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "FullName");
                        Adap1.InsertCommand.Parameters.Add("@Action", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "Action");
                        Adap1.InsertCommand.Parameters.Add("@Trace", NpgsqlTypes.NpgsqlDbType.Text, 2000, "Trace");
                        Adap1.InsertCommand.Parameters.Add("@TimeStamp", NpgsqlTypes.NpgsqlDbType.Timestamp, 8, "TimeStamp");
                        // No values are read back into the DataRows after each insert.
                        Adap1.InsertCommand.UpdatedRowSource = UpdateRowSource.None;

                        for (int j = 0; j < m_BatchSize; j++)
                        {
                            // The source row index is i * m_BatchSize + j: the third batch of 1200
                            // rows reads rows 1000 to 1199 and stops at j = 199, when
                            // TaskProcessed reaches 1200.
                            DataRow row = dt.Rows[i * m_BatchSize + j];
                            DataRow newrow = ds1.Tables["xaf_Audit"].NewRow();
                            newrow["DomainId"] = row["DomainId"];
                            newrow["UserId"] = row["UserId"];
                            newrow["UserEmail"] = row["UserEmail"];
                            newrow["FullName"] = row["FullName"];
                            newrow["Action"] = row["Action"];
                            newrow["Trace"] = row["Trace"];
                            newrow["TimeStamp"] = row["TimeStamp"];

                            ds1.Tables["xaf_Audit"].Rows.Add(newrow);

                            // TaskProcessed is a ref counter, so the caller sees progress even if
                            // a later batch throws.
                            TaskProcessed++;
                            if (TaskProcessed == dt.Rows.Count)
                            {
                                //database all updated
                                break;
                            }
                        }

                        // If Update throws, Commit is skipped and disposing the transaction rolls
                        // back this batch only; earlier batches stay committed.
                        Adap1.Update(ds1, "xaf_Audit");
                        DbT.Commit();
                    }

                    // Ends the outer loop once every row has been counted.
                    if (TaskProcessed == dt.Rows.Count)
                    {
                        //database all updated
                        break;
                    }
                }
            }
        }
        #endregion

        #region NamedValue
        /// <summary>
        /// Works like BatchCopyAuditTrace, but skips any row whose NvGuid string is a key in Dups;
        /// skipped rows still advance TaskProcessed, so the break still lines up with
        /// dt.Rows.Count.
        /// </summary>
        public void BatchCopyNamedValue(DataTable dt, ref long TaskProcessed, Dictionary<string, string> Dups)
        {
            string sql = "INSERT INTO xaf_namedvalue (UserGuid, Name, Value, Tag, CreateTime, LastAccessTime, NvGuid) "
                    + "Values (@UserGuid, @Name, @Value ,@Tag, @CreateTime,@LastAccessTime, @NvGuid)";

            using (GladPostgresConnection Conn = new GladPostgresConnection(m_ConString))
            {
                // Every existing row is fetched here, and Clear below discards them while keeping
                // the columns.
                NpgsqlDataAdapter da = new NpgsqlDataAdapter("SELECT * FROM xaf_namedvalue", Conn.DBConnection);
                DataSet ds = new DataSet();
                da.Fill(ds, "xaf_namedvalue");

                int cnt = dt.Rows.Count / m_BatchSize;
                if (dt.Rows.Count % m_BatchSize != 0)
                    cnt++;

                for (int i = 0; i < cnt; i++)
                {
                    // Clearing before each batch leaves only this batch's Added rows for Update to
                    // insert.
                    ds.Clear();
                    using (DbTransaction DbT = Conn.StartTranscation())
                    using (NpgsqlDataAdapter Adap1 = new NpgsqlDataAdapter())
                    {
                        Adap1.InsertCommand = new NpgsqlCommand(sql, Conn.DBConnection);
                        Adap1.InsertCommand.Parameters.Add("@UserGuid", NpgsqlTypes.NpgsqlDbType.Varchar, 64, "UserGuid");
                        Adap1.InsertCommand.Parameters.Add("@Name", NpgsqlTypes.NpgsqlDbType.Varchar, 256, "Name");
                        Adap1.InsertCommand.Parameters.Add("@Value", NpgsqlTypes.NpgsqlDbType.Varchar, 21000, "Value");
                        Adap1.InsertCommand.Parameters.Add("@Tag", NpgsqlTypes.NpgsqlDbType.Varchar, 160, "Tag");
                        Adap1.InsertCommand.Parameters.Add("@CreateTime", NpgsqlTypes.NpgsqlDbType.Timestamp, 8, "CreateTime");
                        Adap1.InsertCommand.Parameters.Add("@LastAccessTime", NpgsqlTypes.NpgsqlDbType.Timestamp, 8, "LastAccessTime");
                        Adap1.InsertCommand.Parameters.Add("@NvGuid", NpgsqlTypes.NpgsqlDbType.Varchar, 64, "NvGuid");

                        Adap1.InsertCommand.UpdatedRowSource = UpdateRowSource.None;

                        for (int j = 0; j < m_BatchSize; j++)
                        {
                            DataRow row = dt.Rows[i * m_BatchSize + j];

                            // The lookup key is the Guid's default string form, lowercase with
                            // hyphens, so Dups must hold its keys in that form to match.
                            Guid nvguid = DBTable.GetGuid(row["NvGuid"]);
                            if (Dups.ContainsKey(nvguid.ToString()))
                            {
                                //duplicated record, do nothing
                            }
                            else
                            {
                                // Only the in-memory row build is guarded: a value the DataRow
                                // rejects is logged as a bad record and skipped, while errors from
                                // the database during Update are not caught here.
                                try
                                {
                                    DataRow newrow = ds.Tables["xaf_namedvalue"].NewRow();
                                    newrow["UserGuid"] = row["UserGuid"];
                                    newrow["Name"] = row["Name"];
                                    newrow["Value"] = row["Value"];
                                    newrow["Tag"] = row["Tag"];
                                    newrow["CreateTime"] = row["CreateTime"];
                                    newrow["LastAccessTime"] = row["LastAccessTime"];
                                    newrow["NvGuid"] = row["NvGuid"];

                                    ds.Tables["xaf_namedvalue"].Rows.Add(newrow);
                                    Trace.WriteLine("[BatchCopyNamedValue]good record:" + nvguid);
                                }
                                catch (Exception)
                                {
                                    // A bad record is still counted in TaskProcessed below, so
                                    // progress reaches dt.Rows.Count even when rows are dropped.
                                    Trace.WriteLine("[BatchCopyNamedValue]Bad record:" + nvguid);
                                }
                            }

                            // Duplicates, bad records and added rows are all counted the same way.
                            TaskProcessed++;

                            if (TaskProcessed == dt.Rows.Count)
                            {
                                //database all updated
                                break;
                            }
                        }

                        // A row that breaks the (UserGuid, Name, Tag) unique constraint makes
                        // Update throw; the batch then rolls back and the exception reaches the
                        // caller.
                        Adap1.Update(ds, "xaf_namedvalue");
                        DbT.Commit();
                    }

                    if (TaskProcessed == dt.Rows.Count)
                    {
                        //database all updated
                        break;
                    }
                }
            }

        }
        #endregion

        /// <summary>
        /// Same batching and TaskProcessed rules as BatchCopyAuditTrace, targeting
        /// xaf_FileChangeLog.
        /// </summary>
        public void BatchCopyFileChangeLog(DataTable dt, ref long TaskProcessed)
        {
            string sql = "INSERT INTO xaf_FileChangeLog(UserName,UserId,Action,FileName,ResolvedUserId,ResolvedFileName,TimeStamp,ClientIp,DomainId, Note, ResolvedPath, HostId) "
                + "VALUES(@UserName,@UserId,@Action,@FileName,@ResolvedUserId,@ResolvedFileName,@TimeStamp,@ClientIp,@DomainId, @Note, @ResolvedPath,@HostId)";
            using (GladPostgresConnection Conn = new GladPostgresConnection(m_ConString))
            {
                // The full table is loaded only to obtain its column layout; Clear below drops the
                // fetched rows.
                NpgsqlDataAdapter da = new NpgsqlDataAdapter("SELECT * FROM xaf_FileChangeLog", Conn.DBConnection);
                DataSet ds = new DataSet();
                da.Fill(ds, "xaf_FileChangeLog");

                int cnt = dt.Rows.Count / m_BatchSize;
                if (dt.Rows.Count % m_BatchSize != 0)
                    cnt++;

                for (int i = 0; i < cnt; i++)
                {
                    // Clearing keeps the columns but removes the previous batch's rows, so each
                    // Update inserts only the current batch.
                    ds.Clear();
                    using (DbTransaction DbT = Conn.StartTranscation())
                    using (NpgsqlDataAdapter Adap1 = new NpgsqlDataAdapter())
                    {
                        Adap1.InsertCommand = new NpgsqlCommand(sql, Conn.DBConnection);
                        Adap1.InsertCommand.Parameters.Add("@UserName", NpgsqlTypes.NpgsqlDbType.Varchar, 60, "UserName");
                        Adap1.InsertCommand.Parameters.Add("@UserId", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "UserId");
                        Adap1.InsertCommand.Parameters.Add("@Action", NpgsqlTypes.NpgsqlDbType.Varchar, 30, "Action");
                        // The size arguments here are fixed, whereas AddBatchFileChangeLog reads
                        // them from the table schema.
                        Adap1.InsertCommand.Parameters.Add("@FileName", NpgsqlTypes.NpgsqlDbType.Text, 300, "FileName");
                        Adap1.InsertCommand.Parameters.Add("@ResolvedUserId", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "ResolvedUserId");
                        Adap1.InsertCommand.Parameters.Add("@ResolvedFileName", NpgsqlTypes.NpgsqlDbType.Text, 300, "ResolvedFileName");
                        Adap1.InsertCommand.Parameters.Add("@TimeStamp", NpgsqlTypes.NpgsqlDbType.Timestamp, 8, "TimeStamp");
                        Adap1.InsertCommand.Parameters.Add("@ClientIp", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "ClientIp");
                        Adap1.InsertCommand.Parameters.Add("@DomainId", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "DomainId");
                        Adap1.InsertCommand.Parameters.Add("@Note", NpgsqlTypes.NpgsqlDbType.Varchar, 600, "Note");
                        Adap1.InsertCommand.Parameters.Add("@ResolvedPath", NpgsqlTypes.NpgsqlDbType.Text, 390, "ResolvedPath");
                        Adap1.InsertCommand.Parameters.Add("@HostId", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "HostId");
                        Adap1.InsertCommand.UpdatedRowSource = UpdateRowSource.None;

                        for (int j = 0; j < m_BatchSize; j++)
                        {
                            // With 1200 rows, the third batch reads rows 1000 to 1199, and the
                            // break fires when TaskProcessed reaches 1200.
                            DataRow row = dt.Rows[i * m_BatchSize + j];
                            DataRow newrow = ds.Tables["xaf_FileChangeLog"].NewRow();
                            newrow["UserName"] = row["UserName"];
                            newrow["UserId"] = row["UserId"];
                            newrow["Action"] = row["Action"];
                            newrow["FileName"] = row["FileName"];
                            newrow["ResolvedUserId"] = row["ResolvedUserId"];
                            newrow["ResolvedFileName"] = row["ResolvedFileName"];
                            newrow["TimeStamp"] = row["TimeStamp"];
                            newrow["ClientIp"] = row["ClientIp"];
                            newrow["DomainId"] = row["DomainId"];
                            newrow["Note"] = row["Note"];
                            newrow["ResolvedPath"] = row["ResolvedPath"];
                            newrow["HostId"] = row["HostId"];

                            ds.Tables["xaf_FileChangeLog"].Rows.Add(newrow);
                            TaskProcessed++;
                            if (TaskProcessed == dt.Rows.Count)
                            {
                                //database all updated
                                break;
                            }
                        }

                        // A failure here skips Commit, so disposing the transaction rolls this
                        // batch back and the exception propagates.
                        Adap1.Update(ds, "xaf_FileChangeLog");
                        DbT.Commit();
                    }

                    if (TaskProcessed == dt.Rows.Count)
                    {
                        //database all updated
                        break;
                    }
                }
            }
        }


        //******************bandwith begin
        public bool AddBatchUsageRecords(List<GladUsageRecord> Records)
        {
            // Inserts all records in one transaction with no batching; the @Usage parameter takes
            // its value from the AUsage column.
            string sql = "INSERT INTO xaf_Bandwidth(DomainId,UserId,SlotId,AUsage,Upload) VALUES(@DomainId,@UserId,@SlotId,@Usage, @Upload)";

            try
            {
                // Returns true only after Commit; any exception is logged and turned into false,
                // and the uncommitted transaction is rolled back when it is disposed.
                DataSet ds = new DataSet();
                using (GladPostgresConnection Conn = new GladPostgresConnection(m_ConString))
                using (DbTransaction DbT = Conn.StartTranscation())
                {
                    // The select runs inside the same transaction and is used to obtain the
                    // table's columns; the rows it fetches stay unchanged, and Update inserts only
                    // the rows added below.
                    NpgsqlDataAdapter da = new NpgsqlDataAdapter("SELECT * FROM xaf_Bandwidth WHERE SlotId=0", Conn.DBConnection);
                    da.SelectCommand.Transaction = (NpgsqlTransaction)DbT;
                    da.Fill(ds, "xaf_Bandwidth");
                    using (NpgsqlDataAdapter Adap1 = new NpgsqlDataAdapter())
                    {
                        Adap1.InsertCommand = new NpgsqlCommand(sql, Conn.DBConnection);
                        Adap1.InsertCommand.Transaction = (NpgsqlTransaction)DbT;
                        Adap1.InsertCommand.Parameters.Add("@DomainId", NpgsqlTypes.NpgsqlDbType.Varchar, 40, "DomainId");
                        Adap1.InsertCommand.Parameters.Add("@UserId", NpgsqlTypes.NpgsqlDbType.Varchar, 40, "UserId");
                        // Each parameter's source column names the DataRow field it reads, so the
                        // column names set in the loop must match these.
                        Adap1.InsertCommand.Parameters.Add("@SlotId", NpgsqlTypes.NpgsqlDbType.Bigint, 8, "SlotId");
                        Adap1.InsertCommand.Parameters.Add("@Usage", NpgsqlTypes.NpgsqlDbType.Bigint, 8, "AUsage");
                        Adap1.InsertCommand.Parameters.Add("@Upload", NpgsqlTypes.NpgsqlDbType.Bigint, 3, "Upload");

                        // An empty list adds no rows, and the method still commits an empty
                        // transaction and returns true.
                        for (int i = 0; i < Records.Count; i++)
                        {
                            DataRow newrow = ds.Tables["xaf_Bandwidth"].NewRow();
                            newrow["DomainId"] = Records[i].m_DomainId;
                            newrow["UserId"] = Records[i].m_UserId;
                            newrow["SlotId"] = Records[i].m_SlotId;
                            newrow["AUsage"] = Records[i].m_Usage;
                            newrow["Upload"] = Records[i].m_Upload;
                            ds.Tables["xaf_Bandwidth"].Rows.Add(newrow);
                        }

                        // Every record added above is inserted here, and a single failing row
                        // undoes the whole call.
                        Adap1.Update(ds, "xaf_Bandwidth");
                        DbT.Commit();
                    }
                }

                // Reached only when both the inserts and the commit succeed.
                return true;
            }
            catch (System.Exception ex)
            {
                // The message names the method, and the exception text is the only detail kept.
                Trace.WriteLine("[ExecuteCmd]GladNpgsqlDatabase:AddBatchUsageRecords:excep:" + ex.Message);
            }

            return false;
        }
        //********************bandwith end

        // ******************* batch operations go here
        public bool AddBatchFileChangeLog(ref DataSet ds, List<ChangeItem> Items)
        {
            // Writes Items to xaf_FileChangeLog in one transaction. ds is passed by ref so that
            // the DataSet built on the first call can be reused on later ones; the items
            // themselves are normalised in place.
            Trace.WriteLine("[FCL]Batch Size:" + Items.Count);
            string sql = "INSERT INTO xaf_FileChangeLog(UserName,UserId,Action,FileName,ResolvedUserId,ResolvedFileName,TimeStamp,ClientIp,DomainId, Note, ResolvedPath, HostId) VALUES(@UserName,@UserId,@Action,@FileName,@ResolvedUserId,@ResolvedFileName,@TimeStamp,@ClientIp,@DomainId, @Note, @ResolvedPath,@HostId)";
            using (GladPostgresConnection Conn = new GladPostgresConnection(m_ConString))
            {
                // On the first call, FillSchema loads only column definitions, including
                // MaxLength, and assigns the DataSet back through ref so that later calls skip
                // this query.
                if (ds == null)
                {
                    NpgsqlDataAdapter da = new NpgsqlDataAdapter("SELECT *  FROM xaf_FileChangeLog  LIMIT 1", Conn.DBConnection);
                    ds = new DataSet();
                    da.FillSchema(ds, SchemaType.Source, "xaf_FileChangeLog");
                }
                // Removes rows left from the previous call while keeping the schema; a DataSet
                // passed in must already hold an xaf_FileChangeLog table, since new rows are
                // created from it below.
                ds.Clear();

                // Defaults used when the schema lookup below finds no table or no column; they
                // match the sizes hard-coded in BatchCopyFileChangeLog.
                int FileNameSize = 300;
                int ResolvedFileNameSize = 300;
                int NoteSize = 600;
                int ResolvedPathSize = 390;

                try
                {
                    // Sizes come from the column MaxLength values loaded by FillSchema, so the
                    // parameters follow the column lengths declared in
                    // InitializeFileChangeLogTable; any error here keeps the defaults.
                    DataTable dtt = ds.Tables["xaf_FileChangeLog"];
                    if (dtt != null)
                    {
                        DataColumn fn1 = dtt.Columns["FileName"];
                        if (fn1 != null)
                            FileNameSize = fn1.MaxLength;

                        DataColumn rfn1 = dtt.Columns["ResolvedFileName"];
                        if (rfn1 != null)
                            ResolvedFileNameSize = rfn1.MaxLength;

                        DataColumn note1 = dtt.Columns["Note"];
                        if (note1 != null)
                            NoteSize = note1.MaxLength;

                        DataColumn rp1 = dtt.Columns["ResolvedPath"];
                        if (rp1 != null)
                            ResolvedPathSize = rp1.MaxLength;
                    }
                }
                catch (System.Exception )
                {
                }

                // One transaction covers the whole list; if Update throws, nothing from this call
                // is committed and the exception reaches the caller.
                using (DbTransaction DbT = Conn.StartTranscation())
                using (NpgsqlDataAdapter Adap1 = new NpgsqlDataAdapter())
                {
                    Adap1.InsertCommand = new NpgsqlCommand(sql, Conn.DBConnection);
                    Adap1.InsertCommand.Parameters.Add("@UserName", NpgsqlTypes.NpgsqlDbType.Varchar, 60, "UserName");
                    Adap1.InsertCommand.Parameters.Add("@UserId", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "UserId");
                    Adap1.InsertCommand.Parameters.Add("@Action", NpgsqlTypes.NpgsqlDbType.Varchar, 30, "Action");
                    Adap1.InsertCommand.Parameters.Add("@FileName", NpgsqlTypes.NpgsqlDbType.Text, FileNameSize, "FileName");
                    Adap1.InsertCommand.Parameters.Add("@ResolvedUserId", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "ResolvedUserId");
                    Adap1.InsertCommand.Parameters.Add("@ResolvedFileName", NpgsqlTypes.NpgsqlDbType.Text, ResolvedFileNameSize, "ResolvedFileName");
                    Adap1.InsertCommand.Parameters.Add("@TimeStamp", NpgsqlTypes.NpgsqlDbType.Timestamp, 8, "TimeStamp");
                    Adap1.InsertCommand.Parameters.Add("@ClientIp", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "ClientIp");
                    Adap1.InsertCommand.Parameters.Add("@DomainId", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "DomainId");
                    Adap1.InsertCommand.Parameters.Add("@Note", NpgsqlTypes.NpgsqlDbType.Varchar, NoteSize, "Note");
                    Adap1.InsertCommand.Parameters.Add("@ResolvedPath", NpgsqlTypes.NpgsqlDbType.Text, ResolvedPathSize, "ResolvedPath");
                    Adap1.InsertCommand.Parameters.Add("@HostId", NpgsqlTypes.NpgsqlDbType.Varchar, 50, "HostId");
                    Adap1.InsertCommand.UpdatedRowSource = UpdateRowSource.None;

                    foreach (ChangeItem Item in Items)
                    {
                        DataRow newrow = ds.Tables["xaf_FileChangeLog"].NewRow();

                        //change the file path
                        if (string.Compare(Item.m_UserId, Item.m_ResolvedUserId, true) == 0)
                        {
                            // Applies only when UserId and ResolvedUserId match, ignoring case:
                            // the ResolvedFileName is rebuilt from FileName with
                            // DevBackupUserRootName replaced by DevBackupRootName, a '/', and the
                            // resolved user id.
                            if (Item.m_FileName.Contains(GladBackupMgr.DevBackupUserRootName))
                                Item.m_ResolvedFileName = Item.m_FileName.Replace(GladBackupMgr.DevBackupUserRootName, GladBackupMgr.DevBackupRootName + "/" + Item.m_ResolvedUserId);
                        }

                        // Leading slashes are stripped only after the replacement above, so a
                        // rebuilt name is trimmed as well.
                        if (Item.m_ResolvedFileName.StartsWith("/"))
                            Item.m_ResolvedFileName = Item.m_ResolvedFileName.Substring(1);

                        string ResolvedPath = "";
                        // ResolvedPath is everything before the last '/': "docs/2020/a.txt" gives
                        // "docs/2020", while "a.txt" gives "".
                        int index = Item.m_ResolvedFileName.LastIndexOf('/');
                        // Index 0 is excluded, so a name that began with "//" (now "/a") gets an
                        // empty path rather than an empty substring.
                        if (index != -1 && index != 0)
                        {
                            ResolvedPath = Item.m_ResolvedFileName.Substring(0, index);
                        }

                        // Null Desc and HostId become empty strings, so Note and HostId are stored
                        // as "" rather than NULL.
                        if (Item.m_Desc == null)
                            Item.m_Desc = "";

                        if (Item.m_FileName.StartsWith("/"))
                            Item.m_FileName = Item.m_FileName.Substring(1);

                        if (Item.m_HostId == null)
                            Item.m_HostId = "";


                        // These assignments feed the source columns bound to the InsertCommand
                        // parameters; the changes made above to the item's fields are also visible
                        // to the caller through the shared ChangeItem objects.
                        newrow["UserName"] = Item.m_UserName;
                        newrow["UserId"] = Item.m_UserId;
                        newrow["Action"] = Item.m_Action;
                        newrow["FileName"] = Item.m_FileName;
                        newrow["ResolvedUserId"] = Item.m_ResolvedUserId;
                        newrow["ResolvedFileName"] = Item.m_ResolvedFileName;
                        newrow["TimeStamp"] = Item.m_LogTime;
                        newrow["ClientIp"] = Item.m_ClientIP;
                        newrow["DomainId"] = Item.m_DomainId;
                        newrow["Note"] = Item.m_Desc;
                        newrow["ResolvedPath"] = ResolvedPath;
                        newrow["HostId"] = Item.m_HostId;

                        ds.Tables["xaf_FileChangeLog"].Rows.Add(newrow);
                    }

                    // Each row added in the loop is sent as one INSERT through this command.
                    Adap1.Update(ds, "xaf_FileChangeLog");

                    DbT.Commit();
                }
            }
            // The only return value is true; every failure surfaces as an exception instead.
            return true;
        }
    }
}
