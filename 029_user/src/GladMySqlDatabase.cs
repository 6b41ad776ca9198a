/*
 * Implements the database interface for MySQL: it builds a connection string from app settings,
 * runs commands and queries, checks for schemas, tables, columns and indexes, creates the tables
 * and indexes the application uses, and bulk-inserts rows. Each public operation opens its own
 * connection wrapper from m_ConString and disposes it before returning, except the overloads that
 * take a caller's connection and transaction. The constructor must finish first, because every
 * later call reads the pool, lifetime and timeout settings it appends to m_ConString. The
 * Initialize methods create a table before its indexes, because IndexExists on a missing table
 * returns false. The batch-copy methods fill a DataSet from the target table to get its columns,
 * add new rows, and let a data adapter insert them in committed transactions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Configuration;
using System.Threading;

using System.Data;
using System.Data.Common;
using System.Data.OleDb;

using MySql.Data.MySqlClient;
using userlib;

namespace user
{
    /// <summary>
    /// MySQL implementation of GladDatabaseInterface; the only state it keeps is the connection
    /// string and two fixed batch sizes, and each call builds its own connection from that string.
    /// </summary>
    public class GladMySqlDatabase : GladDatabaseInterface
    {
        /// <summary>
        /// Type and SubType both report mysql, and IsSQLExpress is always false for this provider.
        /// </summary>
        public DatabaseType Type { get { return DatabaseType.mysql; } }
        public DatabaseType SubType { get { return DatabaseType.mysql; } }
        public bool IsSQLExpress { get { return false; } }

        /// <summary>
        /// Builds a label of the form "&lt;server&gt;: MySQL (&lt;server version&gt;)" and opens a
        /// live connection to read the version, so every read costs a round trip to the server.
        /// </summary>
        public string DBInfo
        {
            get
            {
                // Both parts start empty so a failure still yields a label, such as ": MySQL ()"
                // when neither step succeeds.
                string dataSource = "";
                string serverVersion = "";

                try
                {

                    // A string with no ';' has no key/value pairs to scan, so dataSource stays
                    // empty.
                    if (m_ConString.Contains(";"))
                    {
                        string[] pars = m_ConString.Split(';');
                        foreach (string par in pars)
                        {
                            // The key is matched case-insensitively but without trimming, so
                            // "Server=db1;..." gives "db1", while " server=db1" with a leading
                            // space is not found.
                            if (par.ToLower().StartsWith("server="))
                            {
                                dataSource = par.Substring(7);
                                // A local server is shown as "All-In-One", so "server=LOCALHOST"
                                // gives "All-In-One: MySQL (...)".
                                if (dataSource.ToLower() == "localhost") dataSource = "All-In-One";
                                break;
                            }
                        }
                    }

                    // This connection is opened and closed directly rather than through the
                    // wrapper, only to read ServerVersion.
                    MySqlConnection Conn = new

                    MySqlConnection(m_ConString);
                    Conn.Open();
                    serverVersion = Conn.ServerVersion;
                    Conn.Close();

                }
                catch (Exception ex)
                {
                    // Any failure, such as a refused connection, is traced and the label is still
                    // returned with an empty version.
                    Trace.WriteLine("[GladMySqlDatabase]DBInfo,  ex:" + ex.Message);
                    //don't throw
                    serverVersion = "";
                }
                // For example, "server=db1" with version text V gives "db1: MySQL (V)".
                return dataSource + ": MySQL (" + serverVersion + ")";
            }
        }
        /// <summary>
        /// The full connection string after the constructor has appended pool, lifetime and timeout
        /// options; every connection this class opens is built from it.
        /// </summary>
        public string m_ConString = "";
        /// <summary>
        /// Number of source rows staged per transaction in the BatchCopy methods; 1201 rows give
        /// three transactions of 500, 500 and 201 rows.
        /// </summary>
        private int m_BatchSize = 500;
        /// <summary>
        /// Number of insert statements the data adapter groups into one round trip when it sends
        /// staged rows.
        /// </summary>
        private int m_UpdateBatchSize = 500;

        /// <summary>
        /// Trims the given string and appends options read from app settings, each clamped to a
        /// range; the order of the steps keeps a ';' between appended options.
        /// </summary>
        public GladMySqlDatabase(string ConnString)
        {
            m_ConString = ConnString.Trim();

            // MySqlConnPoolSize is optional; when it is missing or empty, no maxpoolsize option is
            // added and the driver default applies.
            string txt1 = ConfigurationManager.AppSettings["MySqlConnPoolSize"];
            if (!String.IsNullOrEmpty(txt1))
            {

                try
                {
                    // uint.Parse throws on text such as "abc" or "-5"; the catch below then skips
                    // the option entirely instead of using a default.
                    uint poolsize = uint.Parse(txt1);
                    if (poolsize < 10) poolsize = 10;
                    if (poolsize > 10000) poolsize = 10000;

                    // The separator is added only when needed, so "server=a" becomes
                    // "server=a;maxpoolsize=N;" and "server=a;" does not get a double ';'.
                    if (!m_ConString.EndsWith(";")) m_ConString += ";";
                    m_ConString += "maxpoolsize=" + poolsize + ";";

                    GladTrace.WritePerfLine("[Mysql][Conn]" + m_ConString);
                }
                catch (Exception)
                {

                }
            }


            // The lifetime option is always appended, with 120 seconds when the setting is missing
            // or unparsable.
            Int32 life;
            life = 120;
            txt1 = ConfigurationManager.AppSettings["MySqlConnLifeSeconds"];

            // Values are clamped to 10..3600 seconds: "5" gives 10, "7200" gives 3600, "300" stays
            // 300.
            if (!String.IsNullOrEmpty(txt1))
            {

                try
                {
                    Int32 liftime;
                    liftime = Int32.Parse(txt1);
                    life = liftime;
                    // The clamps test the parsed value but assign life, which was already set to
                    // that value, so an in-range value is kept as parsed.
                    if (liftime < 10) life = 10;
                    if (liftime > 3600) life = 3600;
                }
                catch (Exception)
                {
                }
            }
            // This step always leaves the string ending in ';', which the timeout step below
            // relies on.
            if (!m_ConString.EndsWith(";")) m_ConString += ";";
            m_ConString += "ConnectionLifeTime=" + life + ";";


            // MySqlConnTimeoutSeconds is clamped to 10..120 seconds; unparsable text adds no
            // timeout option.
            txt1 = ConfigurationManager.AppSettings["MySqlConnTimeoutSeconds"];

            if (!String.IsNullOrEmpty(txt1))
            {

                try
                {
                    Int32 liftime;
                    liftime = Int32.Parse(txt1);
                    if (liftime < 10) liftime = 10;
                    if (liftime > 120) liftime = 120;

                    // No separator check is needed here because the lifetime step always leaves a
                    // trailing ';'.
                    m_ConString += "Connection Timeout=" + liftime + ";";

                }
                catch (Exception)
                {

                }
            }

            Trace.WriteLine("[Mysql][Conn]" + m_ConString);
        }

        /// <summary>
        /// Only creates the command and traces its text; the caller must attach a connection, or
        /// pass it to GetData(DbCommand), which supplies one when Connection is null.
        /// </summary>
        public DbCommand CreateDBCmd(string Sql)
        {
            GladTrace.WritePerfLine("[DbCmd]" + Sql);
            return new MySqlCommand(Sql);

        }

        /// <summary>
        /// Returns a new wrapper over m_ConString; the caller owns it and must dispose it, and can
        /// pair it with the overloads that take a connection and transaction.
        /// </summary>
        public GladDataBaseConnection GetDbConnection()
        {
            return new GladMySqlConnection(m_ConString);
        }

        /// <summary>
        /// Runs the command on a fresh connection that is disposed when the call returns;
        /// exceptions reach the caller.
        /// </summary>
        public void ExecuteNonQuery(DbCommand cmd)
        {

            try
            {
                using (GladMySqlConnection Conn = new GladMySqlConnection(m_ConString))
                {
                    // The command keeps this connection reference after the wrapper is disposed,
                    // and GetData(DbCommand) reuses any non-null Connection, so a command should
                    // not be passed on after this call.
                    cmd.Connection = Conn.DBConnection;
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {

            }

        }


        /// <summary>
        /// Runs the command inside the caller's connection and transaction; the connection must be
        /// a GladMySqlConnection or the cast throws, and commit or rollback is left to the caller.
        /// </summary>
        public void ExecuteNonQuery(GladDataBaseConnection Conn, DbTransaction DbT, DbCommand cmd)
        {
            cmd.Connection = ((GladMySqlConnection)Conn).DBConnection;
            cmd.Transaction = DbT;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Fills a table within the caller's transaction; the command must be a MySqlCommand and
        /// the connection a GladMySqlConnection, or the casts throw.
        /// </summary>
        public DataTable GetData(GladDataBaseConnection Conn, DbTransaction DbT, DbCommand cmd)
        {
            cmd.Connection = ((GladMySqlConnection)Conn).DBConnection;
            cmd.Transaction = DbT;
            using (DataSet DS = new DataSet())
            {
                using (MySqlDataAdapter DA = new MySqlDataAdapter())
                {
                    DA.SelectCommand = (MySqlCommand)cmd;
                    DA.Fill(DS);
                    // Only the first result set is returned; a command that produces no result set
                    // leaves the DataSet without tables, so this index throws.
                    return DS.Tables[0];
                }
            }

        }


        /// <summary>
        /// Runs SQL text on its own connection and lets any exception propagate; the Initialize
        /// methods use it so a failed CREATE stops the setup.
        /// </summary>
        public void ExecuteCmdWithExcep(string cmdtxt)
        {
            using (MySqlCommand cmd = new MySqlCommand(cmdtxt))
            {
                using (GladMySqlConnection Conn = new GladMySqlConnection(m_ConString))
                {
                    cmd.Connection = Conn.DBConnection;
                    cmd.ExecuteNonQuery();
                }
            }

        }
        /// <summary>
        /// Same as ExecuteCmdWithExcep but reports failure as false and traces the SQL text with
        /// the error message instead of throwing.
        /// </summary>
        public bool ExecuteCmd(string cmdtxt)
        {

            try
            {
                using (MySqlCommand cmd = new MySqlCommand(cmdtxt))
                {
                    using (GladMySqlConnection Conn = new GladMySqlConnection(m_ConString))

                    {
                        cmd.Connection = Conn.DBConnection;
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;

            }
            catch (Exception ex)
            {
                // The failed SQL text is written to the trace along with the message.
                Trace.WriteLine("[ExecuteCmd]GladMySqlDatabase:" + cmdtxt + ",excep:" + ex.Message);
                return false;
            }
            finally
            {

            }

        }

        /// <summary>
        /// Runs a query command and returns its first result table; a command that already has a
        /// connection uses it, otherwise a connection is opened for this call only. Exceptions
        /// propagate.
        /// </summary>
        public DataTable GetData(DbCommand cmd)

        {
            try
            {

                // A preset connection is used as is, with no transaction set here, so a caller can
                // reuse an open connection across queries.
                if (cmd.Connection != null)
                {
                    using (DataSet DS = new DataSet())
                    {
                        using (MySqlDataAdapter DA = new MySqlDataAdapter())
                        {
                            DA.SelectCommand = (MySqlCommand)cmd;
                            DA.Fill(DS);
                            return DS.Tables[0];
                        }
                    }

                }
                else
                {
                    // With no connection, the command is attached to a new wrapper that is
                    // disposed on return, so the command must not be reused with that connection
                    // afterwards.
                    using (GladMySqlConnection Conn = new GladMySqlConnection(m_ConString))
                    {
                        try
                        {
                            using (DataSet DS = new DataSet())
                            {
                                using (MySqlDataAdapter DA = new MySqlDataAdapter())
                                {
                                    DA.SelectCommand = (MySqlCommand)cmd;
                                    DA.SelectCommand.Connection = Conn.DBConnection;
                                    DA.Fill(DS);
                                    return DS.Tables[0];
                                }
                            }
                        }
                        finally
                        {

                        }
                    }

                }
            }
            finally
            {

            }
        }
        /// <summary>
        /// Runs SQL text and returns its first result table, or null on any failure; callers must
        /// check for null rather than expect an exception.
        /// </summary>
        public DataTable GetData(string commandText)
        {
            try
            {

                using (GladMySqlConnection Conn = new GladMySqlConnection(m_ConString))
                {
                    try
                    {
                        // The command comes from the wrapper's connection and is disposed with the
                        // using block, after the table has been filled.
                        using (MySqlCommand mycmd = Conn.DBConnection.CreateCommand())
                        {
                            mycmd.CommandType = CommandType.Text;
                            mycmd.CommandText = commandText;
                            using (DataSet DS = new DataSet())
                            {
                                using (MySqlDataAdapter DA = new MySqlDataAdapter())
                                {
                                    DA.SelectCommand = mycmd;
                                    DA.SelectCommand.Connection = Conn.DBConnection;
                                    DA.Fill(DS);
                                    return DS.Tables[0];
                                }
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        // Query and fill errors are traced with the full exception text and then
                        // fall through to the null return.
                        Trace.WriteLine("[Mysql]getadata, excep:" + e.ToString());
                    }
                    finally
                    {

                    }

                }
            }
            catch (Exception ex)
            {
                // This outer catch covers failures building the connection wrapper itself, which
                // happen outside the inner try.
                Trace.WriteLine("[Mysql]getadat, excep:" + ex.ToString());
            }
            finally
            {

            }

            // Reached after either catch; a null result means the query failed, not that it
            // returned no rows, because an empty result still returns a table.
            return null;
        }

        /// <summary>
        /// Binds a named parameter by value; the command must be a MySqlCommand, and the type is
        /// inferred from the value.
        /// </summary>
        public void AddParameter(DbCommand cmd, string parameterName, object value)
        {
            MySqlCommand mycmd = (MySqlCommand)cmd;
            mycmd.Parameters.AddWithValue(parameterName, value);
        }



        /// <summary>
        /// Treats the server as live when its INFORMATION_SCHEMA lists at least one table.
        /// </summary>
        public bool IsLive()
        {
            try
            {
                // When GetData returns null on a failed query, reading Rows throws, and the catch
                // turns that into false.
                DataTable DT = GetData("SELECT  TABLE_NAME, TABLE_SCHEMA   FROM INFORMATION_SCHEMA.TABLES ");
                if (DT.Rows.Count != 0)
                {
                    Trace.WriteLine("[IsLive]IsLive, exist");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[IsLive]IsLive, excep:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Looks up the schema name through a bound parameter; only a single matching row counts as
        /// present.
        /// </summary>
        public bool DatabaseExists(string DBName)
        {
            try
            {
                using (MySqlCommand cmd = new MySqlCommand("SELECT SCHEMA_NAME FROM INFORMATION_SCHEMA.SCHEMATA WHERE SCHEMA_NAME =@DBName"))
                {
                    cmd.Parameters.AddWithValue("@DBName", DBName);
                    DataTable DT = GetData(cmd);
                    // GetData(DbCommand) opens its own connection here because the new command has
                    // none, and any query error is caught below and gives false.
                    if (DT.Rows.Count == 1)
                    {
                        Trace.WriteLine("[Mysql]DatabaseExists, exist");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Mysql]DatabaseExists, excep:" + ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Looks up the table in the schema named by the connection string's database key; any
        /// error gives false.
        /// </summary>
        public bool TableExists(string TableName)
        {
            try
            {
                // mysql is case-insensitive, so ignore the case when comparing..
                string[] pars = m_ConString.Split(';');
                string db = "";
                foreach (string par in pars)
                {
                    // Pairs without exactly one '=' are skipped, so an entry whose value itself
                    // contains '=' is not read.
                    string[] vals = par.Split('=');
                    if (vals.Length != 2) continue;
                    // The key match ignores case but not surrounding spaces, so "Database=app"
                    // gives "app" while " Database=app" is skipped.
                    if (String.Compare(vals[0], "database", true) == 0)
                    {
                        db = vals[1];
                        break;
                    }
                }

                // Both name and schema are bound parameters; exactly one row means the table
                // exists in that schema.
                using (MySqlCommand cmd = new MySqlCommand("SELECT  TABLE_NAME, TABLE_SCHEMA   FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME=@TableName AND TABLE_SCHEMA=@TableSchema"))
                {
                    cmd.Parameters.AddWithValue("@TableName", TableName);
                    cmd.Parameters.AddWithValue("@TableSchema", db);
                    DataTable DT = GetData(cmd);
                    if (DT.Rows.Count == 1)
                    {
                        Trace.WriteLine("[Mysql]TableExists, exist");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Mysql]TableExists, excep:" + ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Checks for a column with SHOW COLUMNS; the table name goes into the SQL text because
        /// identifiers can't be bound, while the column name is bound.
        /// </summary>
        public bool ColExists(string TableName, string ColName)
        {
            try
            {
                // The bound value is used as a LIKE pattern, so '%' and '_' in ColName act as
                // wildcards and can match other columns.
                using (MySqlCommand cmd = new MySqlCommand("SHOW COLUMNS  FROM " + TableName + " LIKE @ColName"))
                {
                    cmd.Parameters.AddWithValue("@ColName", ColName);
                    DataTable DT = GetData(cmd);
                    if (DT.Rows.Count != 0)
                    {
                        Trace.WriteLine("[GladDBFileChangeLog]ColExists, exist");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GladDBFileChangeLog]ColExists, excep:" + ex.Message);
            }
            return false;
        }


        /// <summary>
        /// Looks for an index by key name; UNIQUE constraints also show up in SHOW INDEX under
        /// their constraint name, so UK_ names are found by the first query.
        /// </summary>
        public bool IndexExists(string TableName, string IndexName)
        {
            try
            {
                // The table name is placed in the SQL text, so it must be a plain identifier; the
                // index name is bound.
                using (MySqlCommand cmd = new MySqlCommand("SHOW INDEX FROM " + TableName + " where Key_name=@IndexName"))
                {
                    cmd.Parameters.AddWithValue("@IndexName", IndexName);
                    DataTable DT = GetData(cmd);
                    if (DT.Rows.Count != 0)
                    {
                        Trace.WriteLine("[GladDBFileChangeLog]TableExists, exist");
                        return true;
                    }
                }
                // Reached only when the first query finds no rows; any exception from either query
                // is caught below and gives false, so callers then try to create the index.
                using (MySqlCommand cmd = new MySqlCommand("SHOW CONSTRAINT FROM " + TableName + " where Key_name=@IndexName"))
                {
                    cmd.Parameters.AddWithValue("@IndexName", IndexName);
                    DataTable DT = GetData(cmd);
                    if (DT.Rows.Count != 0)
                    {

                        Trace.WriteLine("[Mysql]IndexExists, exist");
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[Mysql]IndexExists, excep:" + e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Sets the command timeout in seconds; the command must be a MySqlCommand or the cast
        /// throws.
        /// </summary>
        public void SetDBCommandTimeOut(DbCommand cmd, Int32 Seconds)
        {
            MySqlCommand mycmd = (MySqlCommand)cmd;
            mycmd.CommandTimeout = Seconds;
        }




        /// <summary>
        /// Creates the user table and its indexes if they are missing; it is safe to run again
        /// because each step first checks for its object, and failures throw from
        /// ExecuteCmdWithExcep.
        /// </summary>
        public void InitializeUserTable()
        {

            # region xaf_User
            // EmailLowerCase carries the unique constraint, so two users whose emails differ only
            // in case would collide.
            if (!TableExists("xaf_User"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_User" +
                "(UserId bigint  NOT NULL AUTO_INCREMENT," +
                "FirstName VARCHAR(100) NULL," +
                "	LastName VARCHAR(100) NULL," +
                "	Password VARCHAR(100) NOT NULL," +
                "	Email VARCHAR(200) NOT NULL," +
                "	EmailLowerCase VARCHAR(200) NOT NULL," +
                "	LastVisit datetime NULL," +
                "	Created datetime NULL," +
                "	Description VARCHAR(500) NULL," +
                "	AssignedServer VARCHAR(200) NULL," +
                "	IsActivated bit NULL," +
                "	IsAdmin bit NULL," +
                "	IsDeleted bit NULL," +
                "	IsSubDomain bit NULL," +
                "	UserGuid VARCHAR(64) NOT NULL," +
                "	DomainId VARCHAR(64) NULL," +
                "	IsRootAdmin bit NULL,      " +
                "CONSTRAINT PK_xaf_User PRIMARY KEY  (UserId ASC)," +
                "                               CONSTRAINT UK_User_Email UNIQUE  (EmailLowerCase ASC))" +
                     " DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");

            # endregion

            # region imp_xaf_User
            // Each index is created only if IndexExists finds no key of that name; because
            // IndexExists also returns false on errors, a query failure leads to a CREATE that
            // then throws.
            if (!IndexExists("xaf_User", "fcl_DomainId"))
                ExecuteCmdWithExcep("CREATE  INDEX fcl_DomainId ON xaf_User(DomainId ASC)");
            if (!IndexExists("xaf_User", "fcl_firstName"))
                ExecuteCmdWithExcep("CREATE INDEX fcl_firstName ON xaf_User(FirstName ASC)");
            if (!IndexExists("xaf_User", "fcl_lastName"))
                ExecuteCmdWithExcep("CREATE INDEX fcl_lastName ON xaf_User(LastName ASC)");
            // Covers an existing table that lacks the unique constraint; on a table just created
            // above, the constraint already exists and this step is skipped.
            if (!IndexExists("xaf_User", "UK_User_Email"))
                ExecuteCmdWithExcep("ALTER TABLE xaf_User ADD  CONSTRAINT UK_User_Email UNIQUE " +
                                "(	EmailLowerCase ASC)");
            if (!IndexExists("xaf_User", "fcl_UserGuid"))
                ExecuteCmdWithExcep("CREATE INDEX fcl_UserGuid ON xaf_User(UserGuid ASC)");
            if (!IndexExists("xaf_User", "fcl_isadmin"))
                ExecuteCmdWithExcep("CREATE INDEX fcl_isadmin ON xaf_User(IsAdmin ASC)");
            # endregion
        }

        /// <summary>
        /// Creates the named-value table, whose unique key is (UserGuid, Name, Tag), plus its
        /// lookup indexes.
        /// </summary>
        public void InitializeNamedValueTable()
        {

            # region xaf_NamedValue

            // A NULL Tag does not collide under the unique key, because MySQL unique indexes allow
            // repeated NULLs, so rows differing only by a NULL Tag can coexist.
            if (!TableExists("xaf_NamedValue"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_NamedValue" +
                "(pkid  bigint  NOT NULL AUTO_INCREMENT," +
                "	UserGuid VARCHAR(64) NULL," +
                "	Name VARCHAR(256) NULL," +
                "	Value MEDIUMTEXT NULL," +
                "	Tag VARCHAR(160) NULL," +
                "	CreateTime datetime NULL," +
                "	LastAccessTime datetime NULL," +
                "	Status VARCHAR(50) NULL," +
                "	InheritParent bit NULL," +
                "	NvGuid VARCHAR(64) NULL," +
                "CONSTRAINT PK_xaf_NamedValue PRIMARY KEY  (" +
                "	pkid ASC)," +
                "   CONSTRAINT UK_User_Value UNIQUE  (UserGuid ASC,Name ASC,Tag ASC ))" +
                     " DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");

            # endregion

            # region imp_xaf_NamedValue



            // This index covers the same columns as UK_User_Value; both are kept, under different
            // key names.
            if (!IndexExists("xaf_NamedValue", "xaf_Index_GetNamedValue"))
                ExecuteCmdWithExcep("CREATE  INDEX xaf_Index_GetNamedValue ON xaf_NamedValue(" +
                "	UserGuid ASC," +
                "	Name ASC," +
                "	Tag ASC)");


            if (!IndexExists("xaf_NamedValue", "xaf_Index_GetValues"))
                ExecuteCmdWithExcep("CREATE  INDEX xaf_Index_GetValues ON xaf_NamedValue(UserGuid ASC," +
                "	Tag ASC)");


            if (!IndexExists("xaf_NamedValue", "xaf_index_nametag"))
                ExecuteCmdWithExcep("CREATE  INDEX xaf_index_nametag ON xaf_NamedValue(" +
                   "	Name ASC," +
               "	Tag ASC)");
            if (!IndexExists("xaf_NamedValue", "xaf_index_tag"))
                ExecuteCmdWithExcep("CREATE  INDEX xaf_index_tag ON xaf_NamedValue(" +
                   " Tag ASC)");
            if (!IndexExists("xaf_NamedValue", "xaf_index_userguid"))

                ExecuteCmdWithExcep("CREATE  INDEX xaf_index_userguid ON xaf_NamedValue(" +
                    "	UserGuid ASC)");

            // Adds the unique key to an existing table that lacks it; inserting into a table that
            // already has duplicate triples makes this ALTER fail and throw.
            if (!IndexExists("xaf_NamedValue", "UK_User_Value"))
                ExecuteCmdWithExcep("ALTER TABLE xaf_NamedValue ADD  CONSTRAINT UK_User_Value UNIQUE " +
                    "(UserGuid ASC,Name ASC,Tag ASC )");
            # endregion

        }
        /// <summary>
        /// Creates the quota table with an auto-increment key and an index on UserGuid; nothing
        /// here enforces one row per user.
        /// </summary>
        public void InitializeQuotaTable()
        {
            # region xaf_Quota
            if (!TableExists("xaf_Quota"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Quota" +
                "(" +
                "	pkid bigint  NOT NULL AUTO_INCREMENT," +
                "	UserGuid VARCHAR(64) NULL," +
                "	Used bigint NULL," +
                "	Quota bigint NULL," +
                "	TotalFileCount bigint NULL," +
                "	TotalDirCount bigint NULL," +
                "	UsedFromFolderScan bigint NULL," +
                "	FolderScanDate datetime NULL," +
                "	UsedFromFullScan bigint NULL," +
                "	FullScanStartTime datetime NULL," +
                "	FullScanEndTime datetime NULL," +
                "CONSTRAINT PK_xaf_Quota PRIMARY KEY  (" +
                "	pkid ASC))" +
                                      " DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");
            # endregion

            # region imp_xaf_Quota
            if (!IndexExists("xaf_Quota", "xaf_index_q_userguid"))
                ExecuteCmdWithExcep("CREATE  INDEX xaf_index_q_userguid " +
                                "                               " +
                                                "ON xaf_Quota(UserGuid ASC)");

            # endregion
        }
        /// <summary>
        /// Creates the share table keyed by ShareUid, with indexes for lookups by publisher and by
        /// domain.
        /// </summary>
        public void InitializeShareTable()
        {
            # region xaf_Share

            if (!TableExists("xaf_Share"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Share" +
                "(" +
                "	ShareUid VARCHAR(64) NOT NULL," +
                "	ShareName VARCHAR(256) NULL," +
                "	Publisher VARCHAR(64) NULL," +
                "	DirLocation VARCHAR(512) NULL," +
                "	CreateDate datetime NULL," +
                "	Expiration datetime NULL," +
                "	DomainId VARCHAR(64) NULL," +
                "CONSTRAINT PK_xaf_Share PRIMARY KEY  (" +
                "	ShareUid ASC))" +
                                      " DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");
            # endregion

            # region imp_xaf_Share
            if (!IndexExists("xaf_Share", "xaf_index_publisher"))
                ExecuteCmdWithExcep("CREATE  INDEX xaf_index_publisher " +
                                "                               " +
                                                "ON xaf_Share(Publisher ASC)");
            if (!IndexExists("xaf_Share", "xaf_index_s_domainid"))
                ExecuteCmdWithExcep("CREATE  INDEX xaf_index_s_domainid " +
                                "                               " +
                                                "ON xaf_Share(DomainId ASC)");

            # endregion
        }
        /// <summary>
        /// Creates the share permission table, one row per grant with an auto-increment key,
        /// indexed by user and by share.
        /// </summary>
        public void InitializeSharePermsTable()
        {
            # region xaf_Permission

            if (!TableExists("xaf_Permission"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Permission" +
                "(" +
                "	pkid  bigint  NOT NULL AUTO_INCREMENT," +
                "	ShareUid VARCHAR(64) NULL," +
                "	UserUid VARCHAR(64) NULL," +
                "	AllowDeny bit NULL," +
                "	CanWrite bit NULL," +
                "	CanRead bit NULL," +
                "	DomainId VARCHAR(64) NULL," +
                "CONSTRAINT PK_xaf_Permission PRIMARY KEY  (" +
                "	pkid ASC))" +
                                       " DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");
            # endregion

            # region imp_xaf_Permission
            if (!IndexExists("xaf_Permission", "xaf_index_sp_uiid"))
                ExecuteCmdWithExcep("CREATE  INDEX xaf_index_sp_uiid " +
                                "                               " +
                                                "ON xaf_Permission(UserUid ASC)");
            if (!IndexExists("xaf_Permission", "xaf_index_sp_suidd"))
                ExecuteCmdWithExcep("CREATE  INDEX xaf_index_sp_suidd " +
                                "                               " +
                                                "ON xaf_Permission(ShareUid ASC)");

            # endregion
        }

        /// <summary>
        /// Creates the peer share table keyed by ShareUid; PathLocation, IsDir, CreateDate and
        /// Expiration are NOT NULL, so inserts must supply them.
        /// </summary>
        public void InitializePeerShareTable()
        {
            # region xaf_PeerShare

            if (!TableExists("xaf_PeerShare"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_PeerShare" +
                "(" +
                "	ShareUid VARCHAR(64) NOT NULL," +
                "	OwnerUid VARCHAR(64) NOT NULL," +
                "	ShareName VARCHAR(256) NULL," +
                "	PathLocation VARCHAR(2048) NOT NULL," +
                "	IsDir bit NOT NULL," +
                "	CreateDate datetime NOT NULL," +
                "	Expiration datetime NOT NULL," +
                "	Memo VARCHAR(1024) NULL," +
                "	Password VARCHAR(100) NULL," +
                "	FileSize bigint NULL," +
                "	FileEtag VARCHAR(100) NULL," +
                "	ModifiedDate datetime NULL," +
                "CONSTRAINT PK_xaf_SharePeer PRIMARY KEY  (" +
                "	ShareUid ASC))" +
                                       " DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");
            # endregion

            # region imp_xaf_PeerShare
            if (!IndexExists("xaf_PeerShare", "xaf_index_ps_oid"))
                ExecuteCmdWithExcep("CREATE  INDEX xaf_index_ps_oid " +
                                "                               " +
                                                "ON xaf_PeerShare(OwnerUid ASC)");

            # endregion
        }

        /// <summary>
        /// Creates the peer permission table keyed by PermissionUid and indexed by UserEmail.
        /// </summary>
        public void InitializePeerSharePermsTable()
        {
            # region xaf_PeerPermission

            if (!TableExists("xaf_PeerPermission"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_PeerPermission" +
                "(" +
                "	PermissionUid VARCHAR(64) NOT NULL," +
                "	ShareUid VARCHAR(64) NOT NULL," +
                "	UserEmail VARCHAR(200) NOT NULL," +
                "	CanWrite bit NOT NULL," +
                "	CanRead bit NOT NULL," +
                "	CanDelete bit NOT NULL," +
                "   Password VARCHAR(100) NULL," +
                "	Expiration datetime NULL," +
                "CONSTRAINT PK_xaf_PeerPermission PRIMARY KEY  (" +
                "	PermissionUid ASC))" +
                     " DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");
            # endregion

            # region imp_xaf_PeerPermission
            if (!IndexExists("xaf_PeerPermission", "xaf_index_pp_email"))
                ExecuteCmdWithExcep("CREATE  INDEX xaf_index_pp_email " +
                                "                               " +
                                                "ON xaf_PeerPermission(UserEmail ASC)");
            # endregion
        }

        /// <summary>
        /// Creates the audit table, which has no primary key, plus indexes for filtering by action,
        /// user, time, name and domain with time.
        /// </summary>
        public void InitializeAuditTraceTable()
        {
            # region xaf_Audit

            // BatchCopyAuditTrace inserts into exactly these seven columns.
            if (!TableExists("xaf_Audit"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Audit" +
                "(" +
                "	DomainId VARCHAR(50) NULL," +
                "	UserId VARCHAR(50) NULL," +
                "	UserEmail VARCHAR(100) NULL," +
                "	FullName VARCHAR(50) NULL," +
                "	Action VARCHAR(50) NULL," +
                "	Trace TEXT NULL," +
                "	TimeStamp datetime NULL)" +
                " DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");
            # endregion

            # region imp_xaf_Audit

            if (!IndexExists("xaf_Audit", "aud_action"))
                ExecuteCmdWithExcep("CREATE INDEX aud_action ON xaf_Audit (" +
                 "	Action ASC)");
            if (!IndexExists("xaf_Audit", "aud_email"))
                ExecuteCmdWithExcep("CREATE INDEX aud_email ON xaf_Audit (UserId ASC)");
            if (!IndexExists("xaf_Audit", "aud_timestamp"))
                ExecuteCmdWithExcep("CREATE INDEX aud_timestamp ON xaf_Audit ("+
                "	TimeStamp ASC)");
            if (!IndexExists("xaf_Audit", "aud_uname"))
                ExecuteCmdWithExcep("CREATE INDEX aud_uname ON xaf_Audit (FullName ASC)");
            if (!IndexExists("xaf_Audit", "aud_dtime"))
                ExecuteCmdWithExcep("CREATE INDEX aud_dtime ON xaf_Audit (DomainId ASC, TimeStamp ASC)");
            #endregion
        }
        /// <summary>
        /// Creates the bandwidth table, which has no key and allows duplicate rows;
        /// AddBatchUsageRecords inserts into it.
        /// </summary>
        public void InitializeBandwidthTable()
        {
            # region xaf_Bandwidth
            // numeric(10, 0) holds whole numbers of up to ten digits.
            if (!TableExists("xaf_Bandwidth"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Bandwidth" +
                "(" +
                "	DomainId VARCHAR(40) NULL," +
                "	UserId VARCHAR(40) NULL," +
                "	SlotId numeric(10, 0) NULL," +
                "	AUsage numeric(10, 0) NULL," +
                "Upload numeric(10, 0) NULL" +
                ") DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");
            # endregion

            # region imp_xaf_Bandwidth
            // Upload is the trailing column in both composite indexes, so lookups by user or
            // domain plus slot can read Upload straight from the index.
            if (!IndexExists("xaf_Bandwidth", "b_userid"))
                ExecuteCmdWithExcep("CREATE  INDEX b_userid ON xaf_Bandwidth (" +
                " UserId ASC," +
                "	SlotId ASC, Upload)");

            if (!IndexExists("xaf_Bandwidth", "b_domainid"))
                ExecuteCmdWithExcep("CREATE  INDEX b_domainid ON xaf_Bandwidth (" +
                " DomainId ASC," +
                "	SlotId ASC, Upload)");

            if (!IndexExists("xaf_Bandwidth", "b_slotid"))
                ExecuteCmdWithExcep("CREATE  INDEX b_slotid ON xaf_Bandwidth (" +
                " SlotId ASC)");
            # endregion

        }
        /// <summary>
        /// Creates the device table, which has no primary key; the unique index on InstanceId is
        /// what keeps instances from repeating.
        /// </summary>
        public void InitializeDeviceTable()
        {
            # region xaf_Devices
            if (!TableExists("xaf_Devices"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Devices" +
                "(" +
                "	DomainId VARCHAR(40) NULL," +
                "	UserId VARCHAR(40) NULL," +
                "	UserEmail VARCHAR(60) NULL," +
                "	DeviceType VARCHAR(60) NULL," +
                "	HostName VARCHAR(60) NULL," +
                "	OsVer VARCHAR(80) NULL," +
                "ClientVer VARCHAR(40) NULL," +
                "	InstanceId VARCHAR(40) NULL," +
                "		LastLogin datetime NULL," +
                "	Status VARCHAR(40) NULL" +
                ") DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");
            # endregion

            # region imp_xaf_Devices
            if (!IndexExists("xaf_Devices", "device_domain"))
                ExecuteCmdWithExcep("CREATE  INDEX device_domain ON xaf_Devices (" +
                "	DomainId ASC)");
            if (!IndexExists("xaf_Devices", "device_useremail"))
                ExecuteCmdWithExcep("CREATE  INDEX device_useremail ON xaf_Devices (" +
                "	UserEmail ASC)");
            if (!IndexExists("xaf_Devices", "device_userid"))
                ExecuteCmdWithExcep("CREATE  INDEX device_userid ON xaf_Devices (" +
                "	UserId ASC)");
            if (!IndexExists("xaf_Devices", "device_devicetype"))
                ExecuteCmdWithExcep("CREATE  INDEX device_devicetype ON xaf_Devices (" +
                "	DeviceType ASC)");
            if (!IndexExists("xaf_Devices", "device_osver"))
                ExecuteCmdWithExcep("CREATE  INDEX device_osver ON xaf_Devices (" +
                "	OsVer ASC)");
            if (!IndexExists("xaf_Devices", "device_clientver"))
                ExecuteCmdWithExcep("CREATE  INDEX device_clientver ON xaf_Devices (" +
                "	ClientVer ASC)");
            if (!IndexExists("xaf_Devices", "device_lastlogin"))
                ExecuteCmdWithExcep("CREATE  INDEX device_lastlogin ON xaf_Devices (" +
                "	LastLogin ASC)");
            if (!IndexExists("xaf_Devices", "device_status"))
                ExecuteCmdWithExcep("CREATE  INDEX device_status ON xaf_Devices (" +
                "	Status ASC)");
            // Because the unique index allows repeated NULLs in MySQL, only non-null InstanceId
            // values must be distinct.
            if (!IndexExists("xaf_Devices", "device_instanceid"))
                ExecuteCmdWithExcep("CREATE UNIQUE  INDEX device_instanceid ON xaf_Devices (" +
                "	InstanceId ASC)");

            # endregion
        }
        /// <summary>
        /// Creates the file change log table; its long text columns need prefix lengths to be
        /// indexed, which the index step below supplies.
        /// </summary>
        public void InitializeFileChangeLogTable()
        {
            # region xaf_FileChangeLog

            // TEXT(n) lets MySQL choose the smallest TEXT type that fits n characters; TimeStamp
            // keeps microseconds through datetime(6).
            if (!TableExists("xaf_FileChangeLog"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_FileChangeLog" +
                "(" +
                "	UserName VARCHAR(60) NULL," +
                "	UserId VARCHAR(50) NULL," +
                "	Action VARCHAR(30) NULL,"+

                "FileName	TEXT (3000) NULL," +
                "	ResolvedUserId VARCHAR(50) NULL," +

                "	ResolvedFileName TEXT(3000) NULL," +
                "	TimeStamp datetime(6) NULL," +
                "	ClientIp VARCHAR(50) NULL," +
                "	DomainId VARCHAR(50) NULL," +
                "	Note VARCHAR(3000) NULL," +
                "	ResolvedPath TEXT(3000) NULL," +
                "	HostId VARCHAR(50) NULL) " +
                " DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");

            # endregion

            # region imp_xaf_FileChangeLog
            if (!IndexExists("xaf_FileChangeLog", "fcl_action"))
                ExecuteCmdWithExcep("CREATE  INDEX fcl_action ON xaf_FileChangeLog (" +
                "	Action ASC)");
            // MySQL can only index a TEXT column through a prefix, so these indexes cover the
            // first 250 characters of each path.
            if (!IndexExists("xaf_FileChangeLog", "fcl_filename"))
                ExecuteCmdWithExcep("CREATE INDEX fcl_filename ON xaf_FileChangeLog (FileName(250) ASC)");
            if (!IndexExists("xaf_FileChangeLog", "fcl_resolvedfile"))
                ExecuteCmdWithExcep("CREATE INDEX fcl_resolvedfile ON xaf_FileChangeLog (ResolvedFileName(250) ASC)");
            if (!IndexExists("xaf_FileChangeLog", "fcl_resolvedpath"))
                ExecuteCmdWithExcep("CREATE INDEX fcl_resolvedpath ON xaf_FileChangeLog (ResolvedPath(250) ASC)");
            if (!IndexExists("xaf_FileChangeLog", "fcl_timestamp"))
                ExecuteCmdWithExcep("CREATE INDEX fcl_timestamp ON xaf_FileChangeLog(TimeStamp ASC)");
            if (!IndexExists("xaf_FileChangeLog", "fcl_user"))
                ExecuteCmdWithExcep("CREATE INDEX fcl_user ON xaf_FileChangeLog (UserName ASC)");
            if (!IndexExists("xaf_FileChangeLog", "file_changes"))
                ExecuteCmdWithExcep("CREATE INDEX file_changes ON xaf_FileChangeLog (" +
                "	ResolvedUserId ASC," +
                "	TimeStamp ASC," +
                "	HostId ASC)");
            if (!IndexExists("xaf_FileChangeLog", "fcl_domainid"))
                ExecuteCmdWithExcep("CREATE INDEX fcl_domainid ON xaf_FileChangeLog (DomainId ASC)");

            if (!IndexExists("xaf_FileChangeLog", "file_userchange"))
                ExecuteCmdWithExcep("CREATE INDEX file_userchange ON xaf_FileChangeLog ("+
                            "		UserId Asc, TimeStamp ASC)");
            # endregion
        }
        /// <summary>
        /// Creates the file index table; the unique index over UserId and the first 250 characters
        /// of FullPath makes each path unique per user.
        /// </summary>
        public void InitializeFileIndexTable()
        {
            # region xaf_Files

            // PathHash is stored as numeric(18, 0) and indexed both with UserId and alone.
            if (!TableExists("xaf_Files"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Files" +
                "(" +
                "	DomainId VARCHAR(40) NULL," +
                "	UserId VARCHAR(40) NULL," +
                "	FullPath TEXT(400) NULL," +
                 "	FileId VARCHAR(40) NULL," +
                "	FileName TEXT(400) NULL," +
                "	Size numeric(18, 0) NULL," +
                "	LastModify datetime NULL," +
                "PathHash numeric(18, 0) NULL" +
                ") DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");

            # endregion

            # region xaf_Files
            // FileName and FullPath are TEXT, so their indexes use 250-character prefixes.
            if (!IndexExists("xaf_Files", "file_fname"))
                ExecuteCmdWithExcep("CREATE  INDEX file_fname ON xaf_Files ("+
                	"	FileName(250) ASC)");
            if (!IndexExists("xaf_Files", "file_foldercontent"))
                ExecuteCmdWithExcep("CREATE  INDEX file_foldercontent ON xaf_Files (" +
                "		UserId ASC," +
                "	PathHash ASC)");
            if (!IndexExists("xaf_Files", "file_name"))
                ExecuteCmdWithExcep("CREATE  INDEX file_name ON xaf_Files ("+
                "	FullPath(250) ASC)");
            if (!IndexExists("xaf_Files", "file_path"))
                ExecuteCmdWithExcep("CREATE  INDEX file_path ON xaf_Files ("+
                	"	PathHash ASC)");
            if (!IndexExists("xaf_Files", "file_uid"))
                ExecuteCmdWithExcep("CREATE  INDEX file_uid ON xaf_Files ("+
                	"	UserId ASC)");

            if (!IndexExists("xaf_Files", "file_time"))
                ExecuteCmdWithExcep("CREATE  INDEX file_time ON xaf_Files (" +
                               "	LastModify ASC)");
            // Uniqueness applies only to the prefix, so two paths for one user that share their
            // first 250 characters are rejected as duplicates.
            if (!IndexExists("xaf_Files", "file_unique"))
                ExecuteCmdWithExcep("CREATE UNIQUE  INDEX file_unique ON xaf_Files (" +
                "	UserId ASC," +
                "	FullPath(250) ASC)");
            # endregion
        }
        /// <summary>
        /// Creates the file tag table, which has no key, indexed by user with tag and by user with
        /// path.
        /// </summary>
        public void InitializeFileTagTable()
        {

            # region xaf_FileTags

            if (!TableExists("xaf_FileTags"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_FileTags" +
                "(" +
                "	DomainId VARCHAR(40) NULL," +
                "	UserId VARCHAR(40) NULL," +
                "	FullPath TEXT(400) NULL," +

                "	Tag VARCHAR(100) NULL" +
                ") DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");

            # endregion

            # region imp_xaf_FileTags
            if (!IndexExists("xaf_FileTags", "file_tag"))
                ExecuteCmdWithExcep("CREATE  INDEX file_tag ON xaf_FileTags (" +
                "	UserId ASC,"+
                	"	Tag ASC)");
            if (!IndexExists("xaf_FileTags", "tag_file"))

                ExecuteCmdWithExcep("CREATE  INDEX tag_file ON xaf_FileTags ("+
                "	UserId ASC,"+
                	"	FullPath(250) ASC)");
            # endregion
        }

        /// <summary>
        /// Creates the file metadata table with three composite indexes; file_meta_notag serves
        /// lookups that do not filter on Tag.
        /// </summary>
        public void InitializeFileMetaTable()
        {

            # region xaf_FileMeta

            if (!TableExists("xaf_FileMeta"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_FileMeta" +
                "(" +
                "	StorageType VARCHAR(10) ," +
                "	Bucket VARCHAR(64) ," +
                "	ContainerHash VARCHAR(40),"+
                "   FileNameHash VARCHAR(40),"+

                "	Meta VARCHAR(400), " +
                "	Tag VARCHAR(100)" +
                ") DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");

            # endregion

            # region imp_xaf_FileMeta
            // Index column order follows the lookup order: container hash first, then tag, storage
            // type and bucket.
            if (!IndexExists("xaf_FileMeta", "folder_metas"))
                ExecuteCmdWithExcep("CREATE  INDEX folder_metas ON xaf_FileMeta (" +
                " ContainerHash ASC,Tag ASC,StorageType ASC,"+
                	"	Bucket ASC )");
            if (!IndexExists("xaf_FileMeta", "file_meta"))
                ExecuteCmdWithExcep("CREATE  INDEX file_meta ON xaf_FileMeta (ContainerHash ASC,FileNameHash ASC, Tag ASC, StorageType ASC,"+
                	"	Bucket ASC )");
            if (!IndexExists("xaf_FileMeta", "file_meta_notag"))
                ExecuteCmdWithExcep("CREATE  INDEX file_meta_notag ON xaf_FileMeta (ContainerHash ASC,FileNameHash ASC, StorageType ASC,"+
                	"	Bucket ASC )");
            # endregion
        }


        /// <summary>
        /// Creates the translation table only; this method adds no indexes.
        /// </summary>
        public void InitializeLocalizeTable()
        {
            # region xaf_LocalTrans
            if (!TableExists("xaf_LocalTrans"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_LocalTrans " +
                "(" +
                "	UpdateTime datetime NULL," +
                "	FileName TEXT (512) NULL," +
                "	StringKey TEXT (256) NULL," +
                "	LangId VARCHAR (128) NULL," +
                "	StringValue TEXT  (1024) NULL," +
                "    UpdateUser VARCHAR (128) NULL," +
                "	ActionStatus int NULL, " +
                "	UniqueKey VARCHAR(64) " +
                ") DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");
            # endregion
        }

        // Child task itself
        public void InitializeSubtaskTable()
        {

            # region xaf_SubTasks
            // Creates the subtask table without a key; subtask_main orders rows by TaskId then
            // SubtaskId, but nothing makes that pair unique.
            if (!TableExists("xaf_SubTasks"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_SubTasks" +
                "(" +
                	"	TaskId VARCHAR(40) NULL," +
                	"SubtaskId numeric(10, 0)," +
                "TaskName VARCHAR(40) NULL," +
                "	TaskPara1 VARCHAR(1200)," +
                "	TaskPara2 VARCHAR(1200) NULL," +
                "TaskPara3 VARCHAR(300) NULL,"+
                "	CreateTime datetime NULL," +
                "	Status VARCHAR(40) NULL," +
                " Note VARCHAR(1200) NULL) DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");

            # endregion

            # region imp_xaf_SubTasks
            if (!IndexExists("xaf_SubTasks", "subtask_main"))

                ExecuteCmdWithExcep("CREATE  INDEX subtask_main ON xaf_SubTasks (" +
                "	TaskId ASC, SubtaskId ASC)");
            if (!IndexExists("xaf_SubTasks", "subtask_status"))

                ExecuteCmdWithExcep("CREATE INDEX subtask_status ON xaf_SubTasks (" +
                "	TaskId ASC, Status ASC)");
            if (!IndexExists("xaf_SubTasks", "subtask_task"))

                ExecuteCmdWithExcep("CREATE INDEX subtask_task ON xaf_SubTasks (" +
                "	TaskId ASC, TaskName ASC, TaskPara3 ASC)");

            # endregion
        }


        /// <summary>
        /// Creates the background task table; the unique index on TaskId gives each task one row.
        /// </summary>
        public void InitializeBackgroundTaskTable()
        {
            if (!TableExists("xaf_BackgroundTask"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_BackgroundTask" +
                "(" +
                "	TaskId VARCHAR(40) NOT NULL," +
                "	TaskName VARCHAR(40) NULL," +
                "	TaskDesc VARCHAR(300) NULL," +
                "	TaskStatus VARCHAR(10) NULL," +
                "	TaskPara1 TEXT NULL," +
                "	TaskPara2 TEXT NULL," +
                "	TaskPara3 VARCHAR(300) NULL," +
                "	TotalTaskCount bigint NULL," +
                "	ProcessedCount bigint NULL," +
                "	FailedTaskCount bigint NULL," +
                "	SkippedTaskCount bigint NULL," +
                "	LastError VARCHAR(1200) NULL," +
                "	TaskLog MEDIUMTEXT NULL," +
                "	CreateTime datetime NULL," +
                "	LastUpdate datetime NULL) DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");

            // Runs whether or not the table was just created, which adds the unique index to an
            // older table; existing duplicate TaskId values would make it throw.
            if (!IndexExists("xaf_BackgroundTask", "bgtask_id"))
                ExecuteCmdWithExcep("CREATE UNIQUE INDEX bgtask_id ON xaf_BackgroundTask (TaskId ASC)");
        }

        /// <summary>
        /// Creates the reseller table and indexes for lookups by company, by lowercased email and
        /// by domain with role.
        /// </summary>
        public void InitializeResellerTable()
        {
            if (!TableExists("xaf_Reseller"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Reseller" +
                "(" +
                "	CompanyId VARCHAR(40) NOT NULL," +
                "	CompanyName VARCHAR(200) NULL," +
                "	ContactName VARCHAR(200) NULL," +
                "	Addr1 VARCHAR(200) NULL," +
                "	Addr2 VARCHAR(200) NULL," +
                "	City VARCHAR(100) NULL," +
                "	State VARCHAR(100) NULL," +
                "	Zip VARCHAR(40) NULL," +
                "	Country VARCHAR(100) NULL," +
                "	Phone VARCHAR(60) NULL," +
                "	Fax VARCHAR(60) NULL," +
                "	Url VARCHAR(300) NULL," +
                "	Email VARCHAR(200) NULL," +
                "	EmailLowerCase VARCHAR(200) NULL," +
                "	Password VARCHAR(100) NULL," +
                "	UserLine int NULL," +
                "	StorageLine int NULL," +
                "	UserLineUsed int NULL," +
                "	StorageLineUsed int NULL," +
                "	Role VARCHAR(60) NULL," +
                "	Rights VARCHAR(300) NULL," +
                "	DomainId VARCHAR(40) NULL," +
                "	CreateBy VARCHAR(40) NULL," +
                "	CreateDate datetime NULL) DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");

            // reseller_id is not declared unique, so CompanyId values are not enforced to be
            // distinct.
            if (!IndexExists("xaf_Reseller", "reseller_id"))
                ExecuteCmdWithExcep("CREATE INDEX reseller_id ON xaf_Reseller (CompanyId ASC)");
            if (!IndexExists("xaf_Reseller", "reseller_email"))
                ExecuteCmdWithExcep("CREATE INDEX reseller_email ON xaf_Reseller (EmailLowerCase ASC)");
            if (!IndexExists("xaf_Reseller", "reseller_domain"))
                ExecuteCmdWithExcep("CREATE INDEX reseller_domain ON xaf_Reseller (DomainId ASC, Role ASC)");
        }

        /// <summary>
        /// Creates the lock table with a unique (OwnerGuid, ObjectId, Tag) triple and indexes by
        /// owner with tag and by LockId.
        /// </summary>
        public void InitializeLocksTable()
        {

            # region xaf_Locks
            // ObjectId allows NULL, and repeated NULLs don't collide in the unique key, so locks
            // with no object are not limited to one per owner and tag.
            if (!TableExists("xaf_Locks"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_Locks" +
                "(OwnerGuid VARCHAR(64) NOT NULL,"+
                	"	ObjectId VARCHAR(512) NULL,"+

                	"	LockId VARCHAR(64) NOT NULL," +
                	"   Value MEDIUMTEXT NULL,"+
                	"	Tag VARCHAR(160) NOT NULL,"+
                	"	CreateTime datetime NULL," +
                	"	LastAccessTime datetime NULL,"+
                	"   CONSTRAINT UK_Lock_Value UNIQUE  (OwnerGuid ASC,ObjectId ASC,Tag ASC ))" +
                    " DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");


            # endregion

            # region imp_xaf_Locks
            if (!IndexExists("xaf_Locks", "xaf_Index_GetLocks"))
                ExecuteCmdWithExcep("CREATE  INDEX xaf_Index_GetLocks ON xaf_Locks("+
                "	OwnerGuid ASC,"+
                	"	Tag ASC)");

            if (!IndexExists("xaf_Locks", "xaf_Index_LockId"))
                ExecuteCmdWithExcep("CREATE  INDEX xaf_Index_LockId ON xaf_Locks("+
                	"	LockId ASC)");


            # endregion


        }

        /// <summary>
        /// Creates the score board table of ObjectId and numeric value pairs with a non-unique
        /// index on ObjectId.
        /// </summary>
        public void InitializeScoreBoard()
        {
            # region xaf_ScoreBoard
            if (!TableExists("xaf_ScoreBoard"))
                ExecuteCmdWithExcep("CREATE TABLE xaf_ScoreBoard" +
                "(ObjectId VARCHAR(64) NOT NULL,"+
                "	ObjectValue numeric(18, 0) NULL"+
                ") DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");


            # endregion

            # region imp_xaf_ScoreBoard
            if (!IndexExists("xaf_ScoreBoard", "xaf_Index_GetValue"))

                ExecuteCmdWithExcep("CREATE  INDEX xaf_Index_GetValue ON xaf_ScoreBoard("+
                	"	ObjectId ASC)");

            # endregion
        }



        /// <summary>
        /// Copies the rows of dt into xaf_Audit in transactions of m_BatchSize rows, adding to
        /// TaskProcessed for each row staged; the loop bounds assume TaskProcessed starts at zero,
        /// so that it reaches dt.Rows.Count exactly on the last row.
        /// </summary>
        public void BatchCopyAuditTrace(DataTable dt, ref long TaskProcessed)
        {

            string insertCmd = "INSERT INTO xaf_Audit(DomainId,UserId,UserEmail,FullName,Action,Trace,TimeStamp) " +
                                        "VALUES(@DomainId,@UserId,@UserEmail,@FullName,@Action,@Trace,@TimeStamp)";

            using (GladMySqlConnection Conn = new GladMySqlConnection(m_ConString))
            {
                // Filling from the target table supplies its columns; the existing rows load as
                // Unchanged, so Update inserts only the rows added below.
                MySqlDataAdapter Adpt = new MySqlDataAdapter("SELECT * FROM xaf_Audit", Conn.DBConnection);
                DataSet Ds = new DataSet();
                Adpt.Fill(Ds, "xaf_Audit");
                int N;
                // Ceiling division: 1201 rows give 2 full batches plus 1 for the remainder of 201,
                // so N = 3; an empty dt gives N = 0 and nothing is sent.
                N = (dt.Rows.Count / m_BatchSize);
                if ((dt.Rows.Count % m_BatchSize) != 0) N++;

                for (int i = 0; i < N; i++)
                {

                    // Each batch works on a fresh copy of the filled DataSet, so rows added in
                    // earlier batches are not sent again.
                    using (DataSet batchToSend = Ds.Copy())
                    {

                        // One transaction per batch: a failure in batch k leaves batches before it
                        // committed and throws out of the method.
                        using (DbTransaction DbT = Conn.StartTranscation())
                        {
                            using (MySqlDataAdapter mySqlAdapter = new MySqlDataAdapter())
                            {

                                mySqlAdapter.InsertCommand = new
                                MySqlCommand(insertCmd, Conn.DBConnection);

                                mySqlAdapter.InsertCommand.Parameters.Add("@DomainId", MySqlDbType.VarChar, 50, "DomainId");
                                mySqlAdapter.InsertCommand.Parameters.Add("@UserId", MySqlDbType.VarChar, 50, "UserId");
                                mySqlAdapter.InsertCommand.Parameters.Add("@UserEmail", MySqlDbType.VarChar, 100, "UserEmail");
                                mySqlAdapter.InsertCommand.Parameters.Add("@FullName", MySqlDbType.VarChar, 50, "FullName");
                                mySqlAdapter.InsertCommand.Parameters.Add("@Action", MySqlDbType.VarChar, 50, "Action");
                                mySqlAdapter.InsertCommand.Parameters.Add("@Trace", MySqlDbType.Text, 2000, "Trace");
                                mySqlAdapter.InsertCommand.Parameters.Add("@TimeStamp", MySqlDbType.DateTime, 8, "TimeStamp");


                                // The inserted row is not refreshed from the server, which the
                                // adapter needs before it can group statements by UpdateBatchSize.
                                mySqlAdapter.InsertCommand.UpdatedRowSource = UpdateRowSource.None;

                                // The source row index runs from i * 500 to i * 500 + 499; in the
                                // last batch the break below stops it at the final row, e.g.
                                // 1000..1200 for 1201 rows.
                                for (int n = 0; n < m_BatchSize; n++)
                                {
                                    // Only the seven audit columns are copied; dt must have
                                    // columns with these names.
                                    DataRow dr = dt.Rows[i * m_BatchSize + n];
                                    DataRow newrow = batchToSend.Tables["xaf_Audit"].NewRow();

                                    newrow["DomainId"] = dr["DomainId"];
                                    newrow["UserId"] = dr["UserId"];
                                    newrow["UserEmail"] = dr["UserEmail"];
                                    newrow["FullName"] = dr["FullName"];
                                    newrow["Action"] = dr["Action"];
                                    newrow["Trace"] = dr["Trace"];
                                    newrow["TimeStamp"] = dr["TimeStamp"];

                                    batchToSend.Tables["xaf_Audit"].Rows.Add(newrow);
                                    // Counts rows staged, not written, so if Update throws,
                                    // TaskProcessed already includes the failed batch.
                                    TaskProcessed++;
                                    if (TaskProcessed == dt.Rows.Count)
                                    {
                                        // Voila done
                                        break;
                                    }
                                }
                                mySqlAdapter.UpdateBatchSize = m_UpdateBatchSize;
                                // Only the rows in Added state are sent as INSERTs using the
                                // parameter-to-column mapping above.
                                mySqlAdapter.Update(batchToSend, "xaf_Audit");
                                DbT.Commit();
                            }
                        }
                    }
                    // Leaves the outer loop once every row has been staged, so no batch follows
                    // the final partial one.
                    if (TaskProcessed == dt.Rows.Count)
                    {
                        break;
                    }
                }
            }

        }

        /// <summary>
        /// Copies dt into xaf_NamedValue in batches, skipping rows whose NvGuid, as a Guid string,
        /// is a key in Dups; skipped rows still advance TaskProcessed.
        /// </summary>
        public void BatchCopyNamedValue(DataTable dt, ref long TaskProcessed, Dictionary<string, string> Dups)
        {

            string insertCmd = "INSERT INTO xaf_NamedValue (UserGuid, Name, Value, Tag, CreateTime, LastAccessTime, NvGuid) " +
                "Values (@UserGuid, @Name, @Value ,@Tag, @CreateTime,@LastAccessTime, @NvGuid)";

            using (GladMySqlConnection Conn = new GladMySqlConnection(m_ConString))
            {
                // Filled only to get the table's columns; the Clear at the start of each batch
                // discards the loaded rows before any are added.
                MySqlDataAdapter Adpt = new MySqlDataAdapter("SELECT * FROM xaf_NamedValue", Conn.DBConnection);
                DataSet Ds = new DataSet();
                Adpt.Fill(Ds, "xaf_NamedValue");
                int N;
                N = (dt.Rows.Count / m_BatchSize);
                if ((dt.Rows.Count % m_BatchSize) != 0) N++;

                for (int i = 0; i < N; i++)
                {
                    // Emptying the set each batch means Update sends only this batch's new rows.
                    Ds.Clear();
                    using (DbTransaction DbT = Conn.StartTranscation())
                    {
                        using (MySqlDataAdapter mySqlAdapter = new MySqlDataAdapter())
                        {

                            mySqlAdapter.InsertCommand = new
                            MySqlCommand(insertCmd, Conn.DBConnection);

                            mySqlAdapter.InsertCommand.Parameters.Add("@UserGuid", MySqlDbType.VarChar, 64, "UserGuid");
                            mySqlAdapter.InsertCommand.Parameters.Add("@Name", MySqlDbType.VarChar, 256, "Name");
                            mySqlAdapter.InsertCommand.Parameters.Add("@Value", MySqlDbType.VarChar, 21000, "Value");
                            mySqlAdapter.InsertCommand.Parameters.Add("@Tag", MySqlDbType.VarChar, 160, "Tag");
                            mySqlAdapter.InsertCommand.Parameters.Add("@CreateTime", MySqlDbType.DateTime, 8, "CreateTime");
                            mySqlAdapter.InsertCommand.Parameters.Add("@LastAccessTime", MySqlDbType.DateTime, 8, "LastAccessTime");
                            mySqlAdapter.InsertCommand.Parameters.Add("@NvGuid", MySqlDbType.VarChar, 64, "NvGuid");

                            mySqlAdapter.InsertCommand.UpdatedRowSource = UpdateRowSource.None;

                            for (int n = 0; n < m_BatchSize; n++)
                            {
                                DataRow dr = dt.Rows[i * m_BatchSize + n];
                                // The lookup key is the Guid returned by DBTable.GetGuid for the
                                // row's NvGuid cell, in Guid.ToString form.
                                Guid g = DBTable.GetGuid(dr["NvGuid"]);
                                if (Dups.ContainsKey(g.ToString()) == false)
                                {
                                    // A row that fails to build or add is traced as bad and left
                                    // out, and the batch goes on with the next row.
                                    try
                                    {
                                        DataRow newrow = Ds.Tables["xaf_NamedValue"].NewRow();

                                        newrow["UserGuid"] = dr["UserGuid"];
                                        newrow["Name"] = dr["Name"];
                                        newrow["Value"] = dr["Value"];
                                        newrow["Tag"] = dr["Tag"];
                                        newrow["CreateTime"] = dr["CreateTime"];
                                        newrow["LastAccessTime"] = dr["LastAccessTime"];
                                        newrow["NvGuid"] = dr["NvGuid"];

                                        Ds.Tables["xaf_NamedValue"].Rows.Add(newrow);
                                        Trace.WriteLine("[BatchCopyNamedValue]good record:" + g);
                                    }
                                    catch (Exception)
                                    {
                                        Trace.WriteLine("[BatchCopyNamedValue]Bad record:" + g);
                                    }
                                }
                                // Counted for copied, skipped and bad rows alike, so the break
                                // below still fires on the last source row.
                                TaskProcessed++;
                                if (TaskProcessed == dt.Rows.Count)
                                {
                                    // Voila done
                                    break;
                                }
                            }


                            mySqlAdapter.UpdateBatchSize = m_UpdateBatchSize;
                            mySqlAdapter.Update(Ds, "xaf_NamedValue");
                            DbT.Commit();
                        }
                    }
                    if (TaskProcessed == dt.Rows.Count)
                    {
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Copies dt into xaf_FileChangeLog in batches of m_BatchSize rows, one transaction each,
        /// with the same counting and stopping rules as BatchCopyAuditTrace.
        /// </summary>
        public void BatchCopyFileChangeLog(DataTable dt, ref long TaskProcessed)
        {
            string insertCmd = "INSERT INTO xaf_FileChangeLog(" +
                "UserName,UserId,Action,FileName,ResolvedUserId,ResolvedFileName,TimeStamp,ClientIp,DomainId, Note, ResolvedPath, HostId) " +
                    "VALUES(" +
                    "@UserName,@UserId,@Action,@FileName,@ResolvedUserId,@ResolvedFileName,@TimeStamp,@ClientIp,@DomainId, @Note, @ResolvedPath,@HostId)";

            using (GladMySqlConnection Conn = new GladMySqlConnection(m_ConString))
            {
                MySqlDataAdapter Adpt = new MySqlDataAdapter("SELECT * FROM xaf_FileChangeLog", Conn.DBConnection);
                DataSet Ds = new DataSet();
                Adpt.Fill(Ds, "xaf_FileChangeLog");
                int N;
                N = (dt.Rows.Count / m_BatchSize);
                if ((dt.Rows.Count % m_BatchSize) != 0) N++;

                for (int i = 0; i < N; i++)
                {
                    // Clears the loaded rows and the previous batch's rows so each Update inserts
                    // only the current batch.
                    Ds.Clear();
                    using (DbTransaction DbT = Conn.StartTranscation())
                    {
                        using (MySqlDataAdapter mySqlAdapter = new MySqlDataAdapter())
                        {

                            mySqlAdapter.InsertCommand = new
                            MySqlCommand(insertCmd, Conn.DBConnection);

                            mySqlAdapter.InsertCommand.Parameters.Add("@UserName", MySqlDbType.VarChar, 60, "UserName");
                            mySqlAdapter.InsertCommand.Parameters.Add("@UserId", MySqlDbType.VarChar, 50, "UserId");
                            mySqlAdapter.InsertCommand.Parameters.Add("@Action", MySqlDbType.VarChar, 30, "Action");
                            mySqlAdapter.InsertCommand.Parameters.Add("@FileName", MySqlDbType.Text, 300, "FileName");
                            mySqlAdapter.InsertCommand.Parameters.Add("@ResolvedUserId", MySqlDbType.VarChar, 50, "ResolvedUserId");
                            mySqlAdapter.InsertCommand.Parameters.Add("@ResolvedFileName", MySqlDbType.Text, 300, "ResolvedFileName");
                            mySqlAdapter.InsertCommand.Parameters.Add("@TimeStamp", MySqlDbType.DateTime, 8, "TimeStamp");
                            mySqlAdapter.InsertCommand.Parameters.Add("@ClientIp", MySqlDbType.VarChar, 50, "ClientIp");
                            mySqlAdapter.InsertCommand.Parameters.Add("@DomainId", MySqlDbType.VarChar, 50, "DomainId");
                            mySqlAdapter.InsertCommand.Parameters.Add("@Note", MySqlDbType.VarChar, 600, "Note");
                            mySqlAdapter.InsertCommand.Parameters.Add("@ResolvedPath", MySqlDbType.Text, 390, "ResolvedPath");
                            mySqlAdapter.InsertCommand.Parameters.Add("@HostId", MySqlDbType.VarChar, 50, "HostId");

                            mySqlAdapter.InsertCommand.UpdatedRowSource = UpdateRowSource.None;

                            for (int n = 0; n < m_BatchSize; n++)
                            {
                                DataRow dr = dt.Rows[i * m_BatchSize + n];
                                DataRow newrow = Ds.Tables["xaf_FileChangeLog"].NewRow();

                                newrow["UserName"] = dr["UserName"];
                                newrow["UserId"] = dr["UserId"];
                                newrow["Action"] = dr["Action"];
                                newrow["FileName"] = dr["FileName"];
                                newrow["ResolvedUserId"] = dr["ResolvedUserId"];
                                newrow["ResolvedFileName"] = dr["ResolvedFileName"];
                                newrow["TimeStamp"] = dr["TimeStamp"];
                                newrow["ClientIp"] = dr["ClientIp"];
                                newrow["DomainId"] = dr["DomainId"];
                                newrow["Note"] = dr["Note"];
                                newrow["ResolvedPath"] = dr["ResolvedPath"];
                                newrow["HostId"] = dr["HostId"];

                                Ds.Tables["xaf_FileChangeLog"].Rows.Add(newrow);
                                TaskProcessed++;
                                if (TaskProcessed == dt.Rows.Count)
                                {
                                    // Voila done
                                    break;
                                }
                            }


                            mySqlAdapter.UpdateBatchSize = m_UpdateBatchSize;
                            mySqlAdapter.Update(Ds, "xaf_FileChangeLog");
                            DbT.Commit();
                        }
                    }
                    if (TaskProcessed == dt.Rows.Count)
                    {
                        break;
                    }
                }
            }
        }



        /// <summary>
        /// Inserts all usage records in one transaction and returns true, or traces and returns
        /// false on any error, in which case nothing from this call is committed.
        /// </summary>
        public bool AddBatchUsageRecords(List<GladUsageRecord> Records)
        {

            string insertCmd = "INSERT INTO xaf_Bandwidth(DomainId,UserId,SlotId,AUsage,Upload) " +
                    "VALUES(@DomainId,@UserId,@SlotId,@Usage, @Upload)";

            try
            {
                DataSet Ds = new DataSet();
                using (GladMySqlConnection Conn = new GladMySqlConnection(m_ConString))
                {
                    using (DbTransaction DbT = Conn.StartTranscation())
                    {

                        // Run inside the transaction to load the columns; any existing rows with
                        // SlotId 0 load as Unchanged and are not inserted again.
                        MySqlDataAdapter Adpt = new MySqlDataAdapter("SELECT * FROM xaf_Bandwidth WHERE SlotId=0", Conn.DBConnection);
                        Adpt.SelectCommand.Transaction = (MySqlTransaction)DbT;
                        Adpt.Fill(Ds, "xaf_Bandwidth");

                        using (MySqlDataAdapter mySqlAdapter = new MySqlDataAdapter())
                        {

                            mySqlAdapter.InsertCommand = new
                            MySqlCommand(insertCmd, Conn.DBConnection);

                            mySqlAdapter.InsertCommand.Transaction = (MySqlTransaction)DbT;

                            mySqlAdapter.InsertCommand.Parameters.Add("@DomainId", MySqlDbType.VarChar, 40, "DomainId");
                            mySqlAdapter.InsertCommand.Parameters.Add("@UserId", MySqlDbType.VarChar, 40, "UserId");
                            mySqlAdapter.InsertCommand.Parameters.Add("@SlotId", MySqlDbType.Int64, 8, "SlotId");
                            mySqlAdapter.InsertCommand.Parameters.Add("@Usage", MySqlDbType.Int64, 8, "AUsage");
                            mySqlAdapter.InsertCommand.Parameters.Add("@Upload", MySqlDbType.Int24, 3, "Upload");
                            

                            for (int i = 0; i < Records.Count; i++)
                            {
                                DataRow newrow = Ds.Tables["xaf_Bandwidth"].NewRow();

                                newrow["DomainId"] = Records[i].m_DomainId; ;
                                newrow["UserId"] = Records[i].m_UserId;
                                newrow["SlotId"] = Records[i].m_SlotId;
                                newrow["AUsage"] = Records[i].m_Usage;
                                newrow["Upload"] = Records[i].m_Upload;


                                Ds.Tables["xaf_Bandwidth"].Rows.Add(newrow);
                            }
                            // The batch size follows the record count, so 40 records are sent
                            // together; with no records nothing is added, Update sends nothing,
                            // and the call still returns true.
                            mySqlAdapter.UpdateBatchSize = Records.Count;
                            mySqlAdapter.Update(Ds, "xaf_Bandwidth");
                            DbT.Commit();
                        }
                    }
                }
                // Reached only after Commit; an exception before it leaves the uncommitted
                // transaction to be discarded when it is disposed.
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[ExecuteCmd]GladMySqlDatabase:AddBatchUsageRecords:excep:" + ex.Message);
                return false;
            }
            finally
            {

            }


        }

        // changes is the size of xaf_FileChangeLog with 0 row, just use to map column for faster bult insert
        public bool AddBatchFileChangeLog(ref DataSet ds, List<ChangeItem> Items)
        {

            // Inserts the change items into xaf_FileChangeLog in one transaction, normalizing each
            // item's paths first; it changes the caller's ChangeItem objects and lets exceptions
            // propagate.
            Trace.WriteLine("[FCL]Batch Size:" + Items.Count);
            string insertCmd = "INSERT INTO xaf_FileChangeLog(" +
                "UserName,UserId,Action,FileName,ResolvedUserId,ResolvedFileName,TimeStamp,ClientIp,DomainId, Note, ResolvedPath, HostId) " +
                    "VALUES(" +
                    "@UserName,@UserId,@Action,@FileName,@ResolvedUserId,@ResolvedFileName,@TimeStamp,@ClientIp,@DomainId, @Note, @ResolvedPath,@HostId)";

            using (GladMySqlConnection Conn = new GladMySqlConnection(m_ConString))
            {
                // The first call loads only the schema, with no rows, into ds; the caller keeps ds
                // through the ref parameter so later calls skip this query.
                if (ds == null)
                {
                    MySqlDataAdapter Adpt = new MySqlDataAdapter("SELECT *  FROM xaf_FileChangeLog  LIMIT 1", Conn.DBConnection);
                    ds = new DataSet();
                    // FillSchema gives the columns their source MaxLength, which the region below
                    // reads for parameter sizes.
                    Adpt.FillSchema(ds, SchemaType.Source, "xaf_FileChangeLog");
                }
                // Removes rows left from the previous call so they are not inserted twice.
                ds.Clear();

                #region figure out length limit for each col
                // Defaults are used when the table or a column is missing from ds, or when reading
                // the schema throws.
                Int32 mlFileName = 300;
                Int32 mlResolvedFileName = 300;
                Int32 mlNote = 600;
                Int32 mlResolvedPath = 390;

                // filename <= 300
                // resolvedfilename <= 300
                // note <= 600
                // resolvedpath <= 390
                try
                {
                    // Each column's MaxLength, when present, replaces its default and becomes the
                    // size of the matching parameter.
                    DataTable currtable = ds.Tables["xaf_FileChangeLog"];
                    if (currtable != null)
                    {
                        DataColumn thecol = currtable.Columns["FileName"];
                        if (thecol != null)
                            mlFileName = thecol.MaxLength;


                        thecol = currtable.Columns["ResolvedFileName"];
                        if (thecol != null)
                            mlResolvedFileName = thecol.MaxLength;
                        thecol = currtable.Columns["Note"];
                        if (thecol != null)
                            mlNote = thecol.MaxLength;

                        thecol = currtable.Columns["ResolvedPath"];
                        if (thecol != null)
                            mlResolvedPath = thecol.MaxLength;
                    }
                }
                catch (Exception) {
                    // dont' throw , just use default value
                }
                #endregion

                // All items go in one transaction; if Update throws, Commit is skipped and none of
                // the items are kept.
                using (DbTransaction DbT = Conn.StartTranscation())
                {
                    using (MySqlDataAdapter mySqlAdapter = new MySqlDataAdapter())
                    {

                        mySqlAdapter.InsertCommand = new
                        MySqlCommand(insertCmd, Conn.DBConnection);

                        mySqlAdapter.InsertCommand.Parameters.Add("@UserName", MySqlDbType.VarChar, 60, "UserName");
                        mySqlAdapter.InsertCommand.Parameters.Add("@UserId", MySqlDbType.VarChar, 50, "UserId");
                        mySqlAdapter.InsertCommand.Parameters.Add("@Action", MySqlDbType.VarChar, 30, "Action");

                        // Only these four text parameters take sizes from the schema; the other
                        // sizes are fixed.
                        mySqlAdapter.InsertCommand.Parameters.Add("@FileName", MySqlDbType.Text, mlFileName, "FileName");
                        mySqlAdapter.InsertCommand.Parameters.Add("@ResolvedUserId", MySqlDbType.VarChar, 50, "ResolvedUserId");
                        mySqlAdapter.InsertCommand.Parameters.Add("@ResolvedFileName", MySqlDbType.Text, mlResolvedFileName, "ResolvedFileName");
                        mySqlAdapter.InsertCommand.Parameters.Add("@TimeStamp", MySqlDbType.DateTime, 8, "TimeStamp");
                        mySqlAdapter.InsertCommand.Parameters.Add("@ClientIp", MySqlDbType.VarChar, 50, "ClientIp");
                        mySqlAdapter.InsertCommand.Parameters.Add("@DomainId", MySqlDbType.VarChar, 50, "DomainId");
                        mySqlAdapter.InsertCommand.Parameters.Add("@Note", MySqlDbType.VarChar, mlNote, "Note");
                        mySqlAdapter.InsertCommand.Parameters.Add("@ResolvedPath", MySqlDbType.Text, mlResolvedPath, "ResolvedPath");
                        mySqlAdapter.InsertCommand.Parameters.Add("@HostId", MySqlDbType.VarChar, 50, "HostId");

                        mySqlAdapter.InsertCommand.UpdatedRowSource = UpdateRowSource.None;


                        foreach (ChangeItem item in Items)
                        {
                            DataRow newrow = ds.Tables["xaf_FileChangeLog"].NewRow();

                            // Applies only when the acting user and the resolved user match,
                            // ignoring case; the resolved name is then rebuilt from the unstripped
                            // FileName, so a FileName of "/" + R + "/f" becomes "/" + B + "/" +
                            // user + "/f", where R and B are the two backup root names.
                            if (string.Compare(item.m_UserId,item.m_ResolvedUserId, true) == 0)
                            {
                                // backup user? replace with non .backup name, so Activity report works
                                if (item.m_FileName.Contains(GladBackupMgr.DevBackupUserRootName))
                                    item.m_ResolvedFileName = item.m_FileName.Replace(GladBackupMgr.DevBackupUserRootName, GladBackupMgr.DevBackupRootName + "/" + item.m_ResolvedUserId);
                            }
                            // One leading '/' is removed, so "/a/b.txt" becomes "a/b.txt" and
                            // "//x" becomes "/x".
                            if (item.m_ResolvedFileName.StartsWith("/"))
                                item.m_ResolvedFileName = item.m_ResolvedFileName.Substring(1);

                            string rpath = "";
                            // The folder part is everything before the last '/': "a/b/c.txt" gives
                            // "a/b", while "c.txt" (pos -1) and "/x" (pos 0) give an empty path.
                            int pos = item.m_ResolvedFileName.LastIndexOf('/');
                            if (pos != -1 && pos != 0)
                            {
                                rpath = item.m_ResolvedFileName.Substring(0, pos);
                            }

                            // Null note and host id are stored as empty strings; FileName loses
                            // its leading '/' only after the resolved name has been built from it.
                            if (item.m_Desc == null) item.m_Desc = "";
                            if (item.m_FileName.StartsWith("/")) item.m_FileName = item.m_FileName.Substring(1);
                            if (item.m_HostId == null) item.m_HostId = "";
                            newrow["UserName"] = item.m_UserName;
                            newrow["UserId"] = item.m_UserId;
                            newrow["Action"] = item.m_Action;
                            newrow["FileName"] = item.m_FileName;
                            newrow["ResolvedUserId"] = item.m_ResolvedUserId;
                            newrow["ResolvedFileName"] = item.m_ResolvedFileName;
                            newrow["TimeStamp"] = item.m_LogTime;
                            newrow["ClientIp"] = item.m_ClientIP;
                            newrow["DomainId"] = item.m_DomainId;
                            newrow["Note"] = item.m_Desc;
                            newrow["ResolvedPath"] = rpath;
                            newrow["HostId"] = item.m_HostId;

                            ds.Tables["xaf_FileChangeLog"].Rows.Add(newrow);
                        }

                        // Rows are sent in groups of m_UpdateBatchSize statements, but all of them
                        // are in the single transaction above.
                        mySqlAdapter.UpdateBatchSize = m_UpdateBatchSize;
                        mySqlAdapter.Update(ds, "xaf_FileChangeLog");
                        // Commits every item from this call at once; the method returns true only
                        // after this point.
                        DbT.Commit();
                    }
                }
            }

            // The method has no catch, so failure shows up as an exception, never as a false
            // return.
            return true;
        }

    }
}
