/*
 * Implements GladDatabaseInterface for SQL Server on top of a single stored connection string. Any
 * call that is not given a connection opens a fresh GladSqlConnection, runs its command and
 * disposes that connection. Commands built with CreateDBCmd and AddParameter flow into
 * ExecuteNonQuery or GetData. The overloads that take a GladDataBaseConnection and DbTransaction
 * let a caller holding a connection from GetDbConnection run several statements in one
 * transaction. TableExists, ColExists and IndexExists query the system catalogs and turn errors
 * into false; the Initialize methods use them to create each xaf_ table and index only when
 * absent, so they can be rerun safely.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Web;
using System.Data.SqlClient;
using System.Data.Common;
using System.Security.Cryptography;

namespace user
{
    /// <summary>
    /// The class holds no state except m_ConString, so a single instance can serve many independent
    /// calls; each call acquires and releases its own connection unless the caller passes one in.
    /// </summary>
    public class GladSqlDatabase : GladDatabaseInterface
    {
        /// <summary>
        /// Type and SubType both report sqlserver; this class has no further SQL Server variant
        /// distinction.
        /// </summary>
        public DatabaseType Type
        {
            get { return DatabaseType.sqlserver; }
        }
        public DatabaseType SubType
        {
            get { return DatabaseType.sqlserver; }
        }
        public bool IsSQLExpress
        {
            get
            {
                // A null or empty connection string returns false before any text search runs.
                if (string.IsNullOrEmpty(m_ConString)) return false;
                // The check is a case-insensitive substring test on the whole connection string.
                // For example, "Server=x;Integrated Security=true" gives true and "Server=x;User
                // Id=u" gives false. No connection is opened.
                if (m_ConString.ToLower().Contains("integrated security"))
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// Builds a display string of the form "host: product name (server version)". It opens its
        /// own SqlConnection each time it is read, so reading this property costs a round trip to
        /// the server.
        /// </summary>
        public string DBInfo
        {
            get 
            {
                // Reading IsSQLExpress here happens outside the try block, but IsSQLExpress
                // tolerates a null or empty connection string, so this trace line cannot throw for
                // that reason.
                Trace.WriteLine("[GladSqlDatabase]DBInfo,  IsSQLExpress:" + this.IsSQLExpress.ToString());
                //get IP
                string IP = "";
                string DBName = "MS SQL Server";
                string DBVer = "";

                try
                {
                    Trace.WriteLine("[GladSqlDatabase]DBInfo,  reading server info");
                    // The host is read only when the connection string contains a ';'. A
                    // single-key string such as "Data Source=db1" leaves IP empty, so the result
                    // starts with ": ".
                    if (m_ConString.Contains(";"))
                    {
                        string[] temp = m_ConString.Split(';');
                        foreach (string str in temp)
                        {
                            // The key is matched in lower case, but the value keeps its original
                            // case. An entry with a leading space, such as " Data Source=x", does
                            // not match StartsWith, and IP stays empty.
                            if (str.ToLower().StartsWith("data source="))
                            {
                                // "data source=" is exactly 12 characters long, so Substring(12)
                                // keeps only the value. For example, "Data Source=LocalHost"
                                // yields "LocalHost", which lowercases to "localhost" and becomes
                                // "All-In-One". A value such as "localhost\SQLEXPRESS" does not
                                // match and is kept as written.
                                IP = str.Substring(12);
                                if (IP.ToLower() == "localhost")
                                {
                                    IP = "All-In-One";
                                }
                                // Only the first Data Source entry is used.
                                break;
                            }
                        }
                    }

                    // This uses a plain SqlConnection instead of GladSqlConnection, so it does not
                    // go through the wrapper used by the other methods.
                    SqlConnection conn = new SqlConnection(this.m_ConString);
                    conn.Open();

                    SqlCommand cmd = new SqlCommand("SELECT @@VERSION", conn);
                    string dbHelp = cmd.ExecuteScalar().ToString();
                    // The product name is the trimmed text before the first '-' in the @@VERSION
                    // result. For example, "Product X (RTM) - build text" becomes "Product X
                    // (RTM)". A result with no '-' leaves the default "MS SQL Server" in place.
                    if (dbHelp.Contains("-"))
                    {
                        DBName = dbHelp.Split('-')[0].Trim();
                        // " Express" is appended only when the full version text mentions "express
                        // edition", matched case-insensitively.
                        if (dbHelp.ToLower().Contains("express edition"))
                        {
                            DBName += " Express";
                        }
                        Trace.WriteLine("[GladSqlDatabase]DBInfo,  dbname:" + DBName);
                    }

                    // ServerVersion is the version string reported by the open connection, so it
                    // must be read before Close.
                    DBVer = conn.ServerVersion;
                    conn.Close();

                }
                catch (System.Exception eee)
                {
                    // On any failure only DBVer is reset. IP and DBName keep whatever was gathered
                    // before the exception. For example, a null connection string throws at the
                    // first Contains call and the result is ": MS SQL Server ()".
                    Trace.WriteLine("[GladSqlDatabase]DBInfo,  ex:" + eee.Message);
                    DBVer = "";
                }

                // Example of a successful result: with Data Source=localhost and a server
                // reporting "Product X - ...", the string is "All-In-One: Product X (server
                // version)".
                return  IP + ": " +DBName + " (" + DBVer + ")" ;
            }
        }

        /// <summary>
        /// This connection string is the only field in the class. Every method that opens its own
        /// connection reads it; nothing after the constructor changes it.
        /// </summary>
        string m_ConString = "";
        public GladSqlDatabase(string ConnString)
        {
            // The string is stored as given and is not validated. A bad value shows up only when a
            // method first tries to connect.
            m_ConString = ConnString;
        }

        /// <summary>
        /// The command is returned without a connection. GetData(DbCommand) relies on that to
        /// decide whether to open its own connection.
        /// </summary>
        public DbCommand CreateDBCmd(string Sql)
        {
            return new SqlCommand(Sql);
        }
        public void SetDBCommandTimeOut(DbCommand cmd, int Seconds)
        {
            // The cast throws InvalidCastException for any DbCommand that is not a SqlCommand.
            // Commands from CreateDBCmd always pass.
            SqlCommand handle = (SqlCommand)cmd;
            handle.CommandTimeout = Seconds;
        }
        public void ExecuteNonQuery(DbCommand cmd)
        {
            try
            {
                // The connection lives only inside this using block. The command is executed
                // before the block ends, and exceptions from opening or executing reach the caller
                // unchanged.
                using (GladSqlConnection conn = new GladSqlConnection(this.m_ConString))
                {
                    cmd.Connection = conn.OpenDBConnection;
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
            }
        }
        

        public void ExecuteNonQuery(GladDataBaseConnection Conn, DbTransaction DbT, DbCommand cmd)
        {
            // The caller owns both the connection and the transaction. This overload neither
            // opens, commits nor disposes them, and the cast requires the connection to be a
            // GladSqlConnection.
            cmd.Connection = ((GladSqlConnection)Conn).DBConnection;
            // The transaction must belong to the same connection; SqlClient rejects a command
            // whose transaction and connection differ.
            cmd.Transaction = DbT;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// This is the non-throwing variant. Any failure, including a connection error, is logged
        /// together with the command text and reported as false.
        /// </summary>
        public bool ExecuteCmd(string cmdtxt)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(cmdtxt))
                {
                    using (GladSqlConnection conn = new GladSqlConnection(this.m_ConString))
                    {
                        cmd.Connection = conn.OpenDBConnection;
                        cmd.ExecuteNonQuery();
                    }

                }

                // True means only that ExecuteNonQuery returned; the number of affected rows is
                // not checked.
                return true;
            }
            catch (System.Exception ee)
            {
                Trace.WriteLine("[ExecuteCmd]GladSqlDatabase:" + cmdtxt + ",excep:" + ee.Message);
                return false;
            }
            finally
            {
            }
        }
        /// <summary>
        /// This is the throwing variant used by every Initialize method, so a failed CREATE or
        /// ALTER stops the rest of that method's steps.
        /// </summary>
        public void ExecuteCmdWithExcep(string cmdtxt)
        {
            using (SqlCommand cmd = new SqlCommand(cmdtxt))
            {
                using (GladSqlConnection conn = new GladSqlConnection(this.m_ConString))
                {
                    // The 120-second timeout gives DDL, such as index builds on large tables, more
                    // time than the default command timeout. It is set before execution.
                    cmd.CommandTimeout = 120;
                    cmd.Connection = conn.OpenDBConnection;
                    cmd.ExecuteNonQuery();
                }
            }
        }


    
    
        /// <summary>
        /// A command that already has a connection is filled through that connection as given.
        /// SqlDataAdapter.Fill opens a closed connection itself and closes it again afterwards.
        /// </summary>
        public DataTable GetData(DbCommand cmd)
        {
            if (cmd.Connection != null)
            {
                using (DataSet data= new DataSet())
                {
                    using (SqlDataAdapter adp= new SqlDataAdapter())
                    {
                        adp.SelectCommand = (SqlCommand)cmd;
                        adp.Fill(data);
                        // Only the first result set is returned. A command that produces no result
                        // set leaves the DataSet without tables, and the indexer throws.
                        return data.Tables[0];
                    }
                }
            }

            // When the command has no connection, a fresh one is used and disposed after the fill.
            // The command keeps that reference afterwards, so passing the same command into
            // GetData again takes the first branch with it.
            using (GladSqlConnection conn = new GladSqlConnection(this.m_ConString))
            {
                using (DataSet data = new DataSet())
                {
                    using (SqlDataAdapter adp = new SqlDataAdapter())
                    {
                        adp.SelectCommand = (SqlCommand)cmd;
                        adp.SelectCommand.Connection = conn.OpenDBConnection;
                        adp.Fill(data);
                        return data.Tables[0];
                    }
                }
            }

        }

        /// <summary>
        /// This is the transactional read. The transaction is assigned before the connection, and
        /// both must already be live on the caller's GladSqlConnection, which this overload does
        /// not dispose.
        /// </summary>
        public DataTable GetData(GladDataBaseConnection Conn, DbTransaction DbT, DbCommand cmd)
        {
            cmd.Transaction = DbT;
            cmd.Connection = ((GladSqlConnection)Conn).DBConnection;
            using (DataSet data = new DataSet())
            {
                using (SqlDataAdapter adp = new SqlDataAdapter())
                {
                    adp.SelectCommand = (SqlCommand)cmd;
                    adp.Fill(data);
                    return data.Tables[0];
                }
            }
        }

        /// <summary>
        /// The command is created from the wrapper's DBConnection rather than OpenDBConnection.
        /// Fill opens and closes that connection itself when it is not already open.
        /// </summary>
        public DataTable GetData(string commandText)
        {
            using (GladSqlConnection conn = new GladSqlConnection(this.m_ConString))
            {
                using (SqlCommand oCmd = conn.DBConnection.CreateCommand())
                {
                    oCmd.CommandType = CommandType.Text;
                    oCmd.CommandText = commandText;

                    using (DataSet data = new DataSet())
                    {
                        using (SqlDataAdapter adp = new SqlDataAdapter())
                        {
                            adp.SelectCommand = oCmd;
                            // This reassignment points to the same connection the command was
                            // created from, so it does not change the target.
                            adp.SelectCommand.Connection = conn.DBConnection;
                            adp.Fill(data);
                            return data.Tables[0];
                        }
                    }
                }
            }
        }
  
        /// <summary>
        /// AddWithValue infers the SQL type from the runtime type of value. Strings therefore
        /// become nvarchar sized to the value, and the cast requires a SqlCommand.
        /// </summary>
        public void AddParameter(DbCommand cmd, string parameterName, object value)
        {
            SqlCommand dbSqlCmd = (SqlCommand)cmd;
            dbSqlCmd.Parameters.AddWithValue(parameterName, value);
        }



        /// <summary>
        /// Looks the name up in sys.tables of the connection's current database. The schema is
        /// ignored, so dbo.X and other.X both match "X".
        /// </summary>
        public bool TableExists(string TableName)
        {
            try
            {
                SqlCommand cmd = new SqlCommand("SELECT *  FROM sys.tables  where name=@name");
                // A null name is replaced by an empty string. A parameter whose value is C# null
                // is sent as not supplied, and the query would fail.
                cmd.Parameters.AddWithValue("@name", (object)TableName ?? "");
                // The command has no connection, so GetData opens and disposes its own.
                DataTable dt = GetData(cmd);

                // Exactly one matching row is required. If the same table name exists in two
                // schemas, the count is 2 and the result is false; a query error also ends in
                // false.
                if (dt.Rows.Count == 1)
                {
                    Trace.WriteLine("[GladDBFileChangeLog]GladSqlDatabase:TableExists, exist");
                    return true;
                }
            }
            catch (System.Exception ee)
            {
                Trace.WriteLine("[GladDBFileChangeLog]TableExists, GladSqlDatabase,excep:" + ee.Message);
            }

            return false;

        }

        /// <summary>
        /// This follows the same pattern as TableExists but checks sys.databases on the server.
        /// Exactly one row means true, and any exception means false.
        /// </summary>
        public bool DatabaseExists(string DBName)
        {
            try
            {
                SqlCommand cmd = new SqlCommand("SELECT *  FROM sys.databases  where name=@name");
                cmd.Parameters.AddWithValue("@name", (object)DBName ?? "");
                DataTable dt = GetData(cmd);

                if (dt.Rows.Count == 1)
                {
                    Trace.WriteLine("[GladDBFileChangeLog]GladSqlDatabase:TableExists, exist");
                    return true;
                }
            }
            catch (System.Exception ee)
            {
                Trace.WriteLine("[GladDBFileChangeLog]TableExists, GladSqlDatabase,excep:" + ee.Message);
            }

            return false;

        }


        /// <summary>
        /// INFORMATION_SCHEMA.COLUMNS is filtered by table and column name only. Any schema counts,
        /// so unlike TableExists a match in several schemas still returns true.
        /// </summary>
        public bool ColExists(string TableName, string ColName)
        {
            try
            {
                SqlCommand cmd = new SqlCommand("SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE table_name = @table    AND column_name = @column");
                cmd.Parameters.AddWithValue("@table", (object)TableName ?? "");
                cmd.Parameters.AddWithValue("@column", (object)ColName ?? "");
                DataTable dt = GetData(cmd);

                if (dt.Rows.Count !=0 )
                {
                    Trace.WriteLine("[GladDBFileChangeLog]GladSqlDatabase:Index, exist");
                    return true;
                }
            }
            catch (System.Exception ee)
            {
                Trace.WriteLine("[GladDBFileChangeLog]Indexexists, GladSqlDatabase,excep:" + ee.Message);
            }

            return false;

        }

        /// <summary>
        /// Only the index name is matched, across sys.indexes for every table in the database;
        /// TableName plays no part in the query. An index with the same name on another table
        /// therefore counts as existing.
        /// </summary>
        public bool IndexExists(string TableName, string IndexName)
        {
            try
            {
                // A UNIQUE constraint is backed by an index of the same name, so this lookup also
                // finds constraints such as UK_User_Email. The Initialize methods rely on that
                // when they check constraint names here.
                SqlCommand cmd = new SqlCommand("SELECT *  FROM sys.indexes  where name=@name");
                cmd.Parameters.AddWithValue("@name", (object)IndexName ?? "");
                DataTable dt = GetData(cmd);

                if (dt.Rows.Count != 0)
                {
                    Trace.WriteLine("[GladDBFileChangeLog]GladSqlDatabase:Index, exist");
                    return true;
                }
            }
            catch (System.Exception ee)
            {
                Trace.WriteLine("[GladDBFileChangeLog]Indexexists, GladSqlDatabase,excep:" + ee.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns a new, unopened wrapper that the caller owns and must dispose. It is meant for
        /// the ExecuteNonQuery and GetData overloads that take a connection and transaction.
        /// </summary>
        public GladDataBaseConnection GetDbConnection()
        {
            return new GladSqlConnection(this.m_ConString);
        }

        /// <summary>
        /// Inserts every record through one SqlDataAdapter batch inside a single transaction. The
        /// result is all-or-nothing: true after commit, false after any exception.
        /// </summary>
        public bool AddBatchUsageRecords(List<GladUsageRecord> Records)
        {
            // The parameter names here must match those added below. Each parameter is bound to
            // the DataRow column of the same name.
            string strInstBandwidth = @"INSERT INTO xaf_Bandwidth(DomainId,UserId,SlotId,Usage,Upload) VALUES(@DomainId,@UserId,@SlotId,@Usage, @Upload)";
          
            try
            {
                DataSet dataset = new DataSet();
                using (GladSqlConnection conn = new GladSqlConnection(this.m_ConString))
                {
                    // The transaction comes from the same GladSqlConnection that the adapters use.
                    // Leaving this using block without Commit disposes the transaction, and
                    // SqlClient rolls it back.
                    using (DbTransaction dt1 = conn.StartTranscation())
                    {
                        // The select is run to give the DataSet a table with xaf_Bandwidth's
                        // columns. Any rows it loads are Unchanged, so Update does not send them
                        // again; only rows added below are inserted.
                        SqlDataAdapter bandwidthAdap = new SqlDataAdapter("SELECT * FROM xaf_Bandwidth WHERE SlotId=0", conn.DBConnection);
                        // Commands on a connection with an open transaction must be enlisted in
                        // it, or SqlClient refuses to run them.
                        bandwidthAdap.SelectCommand.Transaction = (SqlTransaction)dt1;
                        bandwidthAdap.Fill(dataset, "xaf_Bandwidth");
                        Trace.WriteLine("[ExecuteCmd]GladSqlDatabase:AddBatchUsageRecords:afetre select");

                        SqlDataAdapter bsddAdap = new SqlDataAdapter();
                        using (bsddAdap)
                        {
                            bsddAdap.InsertCommand = new SqlCommand(strInstBandwidth, conn.DBConnection);
                            bsddAdap.InsertCommand.Transaction = (SqlTransaction)dt1;
                            // The sizes follow the column types of xaf_Bandwidth's DomainId and
                            // UserId (nchar(40)). The last argument names the source DataRow
                            // column that each parameter reads.
                            bsddAdap.InsertCommand.Parameters.Add("@DomainId", SqlDbType.NChar, 40, "DomainId");
                            bsddAdap.InsertCommand.Parameters.Add("@UserId", SqlDbType.NChar, 40, "UserId");
                            bsddAdap.InsertCommand.Parameters.Add("@SlotId", SqlDbType.BigInt, 8, "SlotId");
                            bsddAdap.InsertCommand.Parameters.Add("@Usage", SqlDbType.BigInt, 8, "Usage");
                            bsddAdap.InsertCommand.Parameters.Add("@Upload", SqlDbType.Int, 4, "Upload");
                            Trace.WriteLine("[ExecuteCmd]GladSqlDatabase:AddBatchUsageRecords:afetre paramener");


                            for (int i = 0; i < Records.Count; i++)
                            {
                                // Each new row has the RowState Added, which is what makes Update
                                // route it to InsertCommand.
                                DataRow row = dataset.Tables["xaf_Bandwidth"].NewRow();
                                row["DomainId"] = Records[i].m_DomainId;
                                row["UserId"] = Records[i].m_UserId;
                                row["SlotId"] = Records[i].m_SlotId;
                                row["Usage"] = Records[i].m_Usage;
                                row["Upload"] = Records[i].m_Upload;

                                dataset.Tables["xaf_Bandwidth"].Rows.Add(row);
                            }

                            // With UpdatedRowSource set to None, nothing is read back into the
                            // rows after each insert. SqlDataAdapter requires that setting for
                            // batched commands.
                            bsddAdap.InsertCommand.UpdatedRowSource = UpdateRowSource.None;

                            // The batch size equals the record count, so the whole list goes in as
                            // few round trips as possible. For example, 500 records mean one batch
                            // of 500. An empty list sets 0, which SqlDataAdapter treats as no size
                            // limit, and Update then has no added rows to send.
                            bsddAdap.UpdateBatchSize = Records.Count;
                            bsddAdap.Update(dataset, "xaf_Bandwidth");

                            Trace.WriteLine("[ExecuteCmd]GladSqlDatabase:AddBatchUsageRecords:afetre update");
                            // Commit runs only after Update has returned. A failure on any row
                            // skips it, and the whole batch is rolled back.
                            dt1.Commit();
                        }

                    }
                }
                return true;

            }
            catch (System.Exception ee)
            {
                // The log entry includes the record count and the full exception text, not just
                // the message.
                Trace.WriteLine(string.Format("[bandwidth][add]batch[]{0}, {1}", Records.Count, ee));
                return false;
            }

        }

        /// <summary>
        /// Creates xaf_User only when absent, then adds each index that is not yet present. Every
        /// step throws through ExecuteCmdWithExcep, so a failure stops the later steps. UserId is
        /// an identity starting at 1000 and stepping by 1, and email uniqueness rests on
        /// EmailLowerCase.
        /// </summary>
        public void InitializeUserTable()
        {
            if (!this.TableExists("xaf_User"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_User](
	[UserId] [bigint] IDENTITY(1000,1) NOT NULL,
	[FirstName] [nvarchar](100) NULL,
	[LastName] [nvarchar](100) NULL,
	[Password] [nvarchar](100) NOT NULL,
	[Email] [nvarchar](200) NOT NULL,
	[EmailLowerCase] [nvarchar](200) NOT NULL,
	[LastVisit] [datetime] NULL,
	[Created] [datetime] NULL,
	[Description] [nvarchar](500) NULL,
	[AssignedServer] [nvarchar](200) NULL,
	[IsActivated] [bit] NULL,
	[IsAdmin] [bit] NULL,
	[IsDeleted] [bit] NULL,
	[IsSubDomain] [bit] NULL,
	[UserGuid] [uniqueidentifier] NOT NULL,
	[DomainId] [uniqueidentifier] NULL,
	[IsRootAdmin] [bit] NULL, CONSTRAINT [PK_xaf_User] PRIMARY KEY CLUSTERED 
(
	[UserId] ASC
), CONSTRAINT [UK_User_Email] UNIQUE NONCLUSTERED 
(
	[EmailLowerCase] ASC
)
)");
            // These checks run after the table step, so the indexes always target an existing
            // table.
            if (!this.IndexExists("xaf_User", "fcl_DomainId"))
                this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [fcl_DomainId] ON [xaf_User]([DomainId] ASC)");
            if (!this.IndexExists("xaf_User", "fcl_firstName")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [fcl_firstName] ON [xaf_User]([FirstName] ASC)");
            if (!this.IndexExists("xaf_User", "fcl_lastName")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [fcl_lastName] ON [xaf_User]([LastName] ASC)");
            // A freshly created table already has UK_User_Email. This ALTER only runs for a
            // xaf_User table that was created without that constraint. It fails if existing rows
            // already share an EmailLowerCase value.
            if (!this.IndexExists("xaf_User", "UK_User_Email")) this.ExecuteCmdWithExcep(@"ALTER TABLE [xaf_User] ADD  CONSTRAINT [UK_User_Email] UNIQUE NONCLUSTERED
(
	[EmailLowerCase] ASC
)");
            if (!this.IndexExists("xaf_User", "fcl_UserGuid")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [fcl_UserGuid] ON [xaf_User]([UserGuid] ASC)");
            if (!this.IndexExists("xaf_User", "fcl_isadmin")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [fcl_isadmin] ON [xaf_User]([IsAdmin] ASC)");
        }

        /// <summary>
        /// This follows the same create-then-index pattern. The unique key on UserGuid, Name and
        /// Tag means a user can hold only one value per name and tag pair.
        /// </summary>
        public void InitializeNamedValueTable()
        {
            if (!this.TableExists("xaf_NamedValue"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_NamedValue](
	[pkid] [int] IDENTITY(100,1) NOT NULL,
	[UserGuid] [uniqueidentifier] NULL,
	[Name] [nvarchar](256) NULL,
	[Value] [nvarchar](max) NULL,
	[Tag] [nvarchar](160) NULL,
	[CreateTime] [datetime] NULL,
	[LastAccessTime] [datetime] NULL,
	[Status] [nvarchar](50) NULL,
	[InheritParent] [bit] NULL,
	[NvGuid] [uniqueidentifier] NULL,
	CONSTRAINT [PK_xaf_NamedValue] PRIMARY KEY CLUSTERED 
(
	[pkid] ASC),
    CONSTRAINT [UK_User_Value] UNIQUE NONCLUSTERED 
(
	[UserGuid] ASC,[Name] ASC,[Tag] ASC
)
) ");
            // The index xaf_Index_GetNamedValue covers the same three columns as the UK_User_Value
            // constraint, in the same order.
            if (!this.IndexExists("xaf_NamedValue", "xaf_Index_GetNamedValue")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_Index_GetNamedValue] ON [xaf_NamedValue](
	[UserGuid] ASC,
	[Name] ASC,
	[Tag] ASC)");
            if (!this.IndexExists("xaf_NamedValue", "xaf_Index_GetValues")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_Index_GetValues] ON [xaf_NamedValue]([UserGuid] ASC,
	[Tag] ASC)");
            if (!this.IndexExists("xaf_NamedValue", "xaf_index_nametag")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_index_nametag] ON [xaf_NamedValue](
	[Name] ASC,
	[Tag] ASC)");
            if (!this.IndexExists("xaf_NamedValue", "xaf_index_tag")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_index_tag] ON [xaf_NamedValue](
	[Tag] ASC)");
            if (!this.IndexExists("xaf_NamedValue", "xaf_index_userguid")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_index_userguid] ON [xaf_NamedValue](
	[UserGuid] ASC)");
            // This ALTER adds UK_User_Value only to an existing table that lacks it. It fails if
            // duplicate UserGuid, Name and Tag triples are already stored.
            if (!this.IndexExists("xaf_NamedValue", "UK_User_Value"))  this.ExecuteCmdWithExcep(@"ALTER TABLE [xaf_NamedValue] ADD  CONSTRAINT [UK_User_Value] UNIQUE NONCLUSTERED
(
	[UserGuid] ASC,[Name] ASC,[Tag] ASC
)");
        }

        /// <summary>
        /// xaf_Quota has one lookup index, on UserGuid. The table itself enforces no uniqueness per
        /// user; only pkid is a key.
        /// </summary>
        public void InitializeQuotaTable()
        {
            if (!this.TableExists("xaf_Quota"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_Quota](
	[pkid] [int] IDENTITY(1,1) NOT NULL,
	[UserGuid] [uniqueidentifier] NULL,
	[Used] [bigint] NULL,
	[Quota] [bigint] NULL,
	[TotalFileCount] [bigint] NULL,
	[TotalDirCount] [bigint] NULL,
	[UsedFromFolderScan] [bigint] NULL,
	[FolderScanDate] [datetime] NULL,
	[UsedFromFullScan] [bigint] NULL,
	[FullScanStartTime] [datetime] NULL,
	[FullScanEndTime] [datetime] NULL, CONSTRAINT [PK_xaf_Quota] PRIMARY KEY CLUSTERED 
(
	[pkid] ASC
))");
            if (!this.IndexExists("xaf_Quota", "xaf_index_q_userguid")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_index_q_userguid] ON [xaf_Quota]([UserGuid] ASC)");
        }

        /// <summary>
        /// xaf_Share is keyed by ShareUid, which the caller supplies because the column has no
        /// identity or default. The two indexes serve lookups by publisher and by domain.
        /// </summary>
        public void InitializeShareTable()
        {
            if (!this.TableExists("xaf_Share"))
            this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_Share](
	[ShareUid] [uniqueidentifier] NOT NULL,
	[ShareName] [nvarchar](256) NULL,
	[Publisher] [uniqueidentifier] NULL,
	[DirLocation] [nvarchar](512) NULL,
	[CreateDate] [datetime] NULL,
	[Expiration] [datetime] NULL,
	[DomainId] [uniqueidentifier] NULL,
	CONSTRAINT [PK_xaf_Share] PRIMARY KEY CLUSTERED 
(
	[ShareUid] ASC
))");
            if (!this.IndexExists("xaf_Share", "xaf_index_publisher")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_index_publisher] ON [xaf_Share]
(
	[Publisher] ASC
)");
            if (!this.IndexExists("xaf_Share", "xaf_index_s_domainid")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_index_s_domainid] ON [xaf_Share]
(
	[DomainId] ASC
)");
        }

        /// <summary>
        /// xaf_Permission links shares and users through the ShareUid and UserUid columns. The
        /// schema declares no foreign keys, so those links are not enforced.
        /// </summary>
        public void InitializeSharePermsTable()
        {
            if (!TableExists("xaf_Permission"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_Permission](
	[pkid] [bigint] IDENTITY(1,1) NOT NULL,
	[ShareUid] [uniqueidentifier] NULL,
	[UserUid] [uniqueidentifier] NULL,
	[AllowDeny] [bit] NULL,
	[CanWrite] [bit] NULL,
	[CanRead] [bit] NULL,
	[DomainId] [uniqueidentifier] NULL, CONSTRAINT [PK_xaf_Permission] PRIMARY KEY CLUSTERED 
(
	[pkid] ASC
))");
            if (!this.IndexExists("xaf_Permission", "xaf_index_sp_uiid")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_index_sp_uiid] ON [xaf_Permission]([UserUid] ASC)");
            if (!this.IndexExists("xaf_Permission", "xaf_index_sp_suidd")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_index_sp_suidd] ON [xaf_Permission]([ShareUid] ASC)");
        }

        /// <summary>
        /// xaf_PeerShare requires PathLocation, IsDir, CreateDate and Expiration on every insert,
        /// since all four are NOT NULL and have no defaults.
        /// </summary>
        public void InitializePeerShareTable()
        {
            if (!TableExists("xaf_PeerShare"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_PeerShare](
	[ShareUid] [uniqueidentifier] NOT NULL,[OwnerUid] [uniqueidentifier] NOT NULL,
	[ShareName] [nvarchar](256) NULL,
	[PathLocation] [nvarchar](2048) NOT NULL,
	[IsDir] [bit] NOT NULL,
	[CreateDate] [datetime] NOT NULL,
	[Expiration] [datetime] NOT NULL,
	[Memo] [nvarchar](1024) NULL,
	[Password] [nvarchar](100) NULL,
	[FileSize] [bigint] NULL,
	[FileEtag] [nvarchar](100) NULL,
	[ModifiedDate] [datetime] NULL, CONSTRAINT [PK_xaf_SharePeer] PRIMARY KEY CLUSTERED 
(
	[ShareUid] ASC
))");
            // This index is created without the NONCLUSTERED keyword. The table already has a
            // clustered primary key, and SQL Server defaults to nonclustered.
            if (!this.IndexExists("xaf_PeerShare", "xaf_index_ps_oid")) this.ExecuteCmdWithExcep(@"CREATE  INDEX [xaf_index_ps_oid] ON [xaf_PeerShare]
(
	[OwnerUid] ASC
)");
        }

        /// <summary>
        /// Permissions here name users by UserEmail rather than by a GUID. The pp_email index
        /// supports lookups by that address.
        /// </summary>
        public void InitializePeerSharePermsTable()
        {
            if (!TableExists("xaf_PeerPermission"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_PeerPermission](
	[PermissionUid] [uniqueidentifier] NOT NULL,
	[ShareUid] [uniqueidentifier] NOT NULL,
	[UserEmail] [nvarchar](200) NOT NULL,
	[CanWrite] [bit] NOT NULL,
	[CanRead] [bit] NOT NULL,
	[CanDelete] [bit] NOT NULL,
	[Password] [nvarchar](100) NULL,
	[Expiration] [datetime] NULL, CONSTRAINT [PK_xaf_PeerPermission] PRIMARY KEY CLUSTERED 
(
	[PermissionUid] ASC
))");
            if (!this.IndexExists("xaf_PeerPermission", "xaf_index_pp_email")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_index_pp_email] ON [xaf_PeerPermission]
(
	[UserEmail] ASC
)");
        }

        /// <summary>
        /// xaf_Audit has no primary key. Every row is kept, including exact duplicates.
        /// </summary>
        public void InitializeAuditTraceTable()
        {
            if (!TableExists("xaf_Audit"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_Audit](
	[DomainId] [nvarchar](50) NULL,
	[UserId] [nvarchar](50) NULL,
	[UserEmail] [nvarchar](100) NULL,
	[FullName] [nvarchar](50) NULL,
	[Action] [nvarchar](50) NULL,
	[Trace] [nvarchar](max) NULL,
	[TimeStamp] [datetime] NULL
) ON [PRIMARY]");
            if (!this.IndexExists("xaf_Audit", "aud_action")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [aud_action] ON [xaf_Audit]
(
	[Action] ASC
)");
            // The index named aud_email covers the UserId column.
            if (!this.IndexExists("xaf_Audit", "aud_email")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [aud_email] ON [xaf_Audit]
(
	[UserId] ASC
)");
            if (!this.IndexExists("xaf_Audit", "aud_timestamp")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [aud_timestamp] ON [xaf_Audit]
(
	[TimeStamp] ASC
)");
            // The aud_dtime index covers DomainId and then TimeStamp, so it serves time ranges
            // filtered by domain. aud_timestamp covers time ranges across all domains.
            if (!this.IndexExists("xaf_Audit", "aud_dtime")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [aud_dtime] ON [xaf_Audit]
(
	[DomainId] ASC,
	[TimeStamp] ASC
)");
            if (!this.IndexExists("xaf_Audit", "aud_uname")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [aud_uname] ON [xaf_Audit]
(
	[FullName] ASC
)");

    }

        /// <summary>
        /// This creates the table that AddBatchUsageRecords writes to. SlotId and Usage are
        /// numeric(10,0) and Upload is numeric(5,0), so values beyond those precisions are rejected
        /// on insert even though the batch parameters are typed BigInt or Int.
        /// </summary>
        public void InitializeBandwidthTable()
        {
            if (!this.TableExists("xaf_Bandwidth"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_Bandwidth](
	[DomainId] [nchar](40) NULL,
	[UserId] [nchar](40) NULL,
	[SlotId] [numeric](10, 0) NULL,
	[Usage] [numeric](10, 0) NULL,[Upload] [numeric](5, 0) NULL)");
            // The b_userid and b_domainid indexes both end with SlotId and Upload, serving
            // per-user or per-domain queries over slots.
            if (!this.IndexExists("xaf_Bandwidth", "b_userid")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [b_userid] ON [xaf_Bandwidth]
(
	[UserId] ASC,
	[SlotId] ASC,
	[Upload] ASC
)");
            if (!this.IndexExists("xaf_Bandwidth", "b_domainid")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [b_domainid] ON [xaf_Bandwidth]
(
	[DomainId] ASC,
	[SlotId] ASC,
	[Upload] ASC
)");
            if (!this.IndexExists("xaf_Bandwidth", "b_slotid")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [b_slotid] ON [xaf_Bandwidth]
(		
	[SlotId] ASC
)");

        }

        /// <summary>
        /// Every column of xaf_Devices is nullable and there is no primary key. The unique index on
        /// InstanceId created last is the only uniqueness rule.
        /// </summary>
        public void InitializeDeviceTable()
        {
            if (!this.TableExists("xaf_Devices"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_Devices](
	[DomainId] [nvarchar](40) NULL,
	[UserId] [nvarchar](40) NULL,
	[UserEmail] [nvarchar](60) NULL,
	[DeviceType] [nvarchar](60) NULL,
	[HostName] [nvarchar](60) NULL,
	[OsVer] [nvarchar](40) NULL,
	[ClientVer] [nvarchar](40) NULL,
	[InstanceId] [nvarchar](40) NULL,
	[LastLogin] [datetime] NULL,
	[Status] [nvarchar](40) NULL
) ON [PRIMARY]");
            if (!this.IndexExists("xaf_Devices", "device_domain")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [device_domain] ON [xaf_Devices] (
	[DomainId] ASC)");
            if (!this.IndexExists("xaf_Devices", "device_useremail")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [device_useremail] ON [xaf_Devices] (
	[UserEmail] ASC)");
            if (!this.IndexExists("xaf_Devices", "device_userid")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [device_userid] ON [xaf_Devices] (
	[UserId] ASC)");
            if (!this.IndexExists("xaf_Devices", "device_devicetype")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [device_devicetype] ON [xaf_Devices] (
	[DeviceType] ASC)");
            if (!this.IndexExists("xaf_Devices", "device_osver")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [device_osver] ON [xaf_Devices] (
	[OsVer] ASC)");
            if (!this.IndexExists("xaf_Devices", "device_clientver")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [device_clientver] ON [xaf_Devices] (
	[ClientVer] ASC)");
            if (!this.IndexExists("xaf_Devices", "device_lastlogin")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [device_lastlogin] ON [xaf_Devices] (
	[LastLogin] ASC)");
            if (!this.IndexExists("xaf_Devices", "device_status")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [device_status] ON [xaf_Devices] (
	[Status] ASC)");
            // Once this unique index exists, inserting a repeated InstanceId fails, and only one
            // row may have a NULL InstanceId. Creating the index on a table that already holds
            // duplicates throws and stops the method here.
            if (!this.IndexExists("xaf_Devices", "device_instanceid")) this.ExecuteCmdWithExcep(@"CREATE UNIQUE NONCLUSTERED INDEX [device_instanceid] ON [xaf_Devices] (
	[InstanceId] ASC)");

        }

        /// <summary>
        /// xaf_FileChangeLog stores TimeStamp as datetime2 rather than datetime, unlike the other
        /// logging tables. HostId is fixed-width nchar(50), so shorter values are padded with
        /// spaces.
        /// </summary>
        public void InitializeFileChangeLogTable()
        {
            if (!TableExists("xaf_FileChangeLog"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_FileChangeLog](
	[UserName] [nvarchar](50) NULL,
	[UserId] [nvarchar](50) NULL,
	[Action] [nvarchar](30) NULL,
	[FileName] [nvarchar](500) NULL,
	[ResolvedUserId] [nvarchar](50) NULL,
	[ResolvedFileName] [nvarchar](500) NULL,
	[TimeStamp] [datetime2] NULL,
	[ClientIp] [nvarchar](50) NULL,
	[DomainId] [nvarchar](50) NULL,
	[Note] [nvarchar](600) NULL,
	[ResolvedPath] [nvarchar](390) NULL,
	[HostId] [nchar](50) NULL
) ON [PRIMARY]");
            if (!this.IndexExists("xaf_FileChangeLog", "fcl_action")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [fcl_action] ON [xaf_FileChangeLog] (
	[Action] ASC)");
            if (!this.IndexExists("xaf_FileChangeLog", "fcl_filename")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [fcl_filename] ON [xaf_FileChangeLog] (
	[FileName] ASC)");
            if (!this.IndexExists("xaf_FileChangeLog", "fcl_resolvedfile")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [fcl_resolvedfile] ON [xaf_FileChangeLog] (
	[ResolvedFileName] ASC)");
            if (!this.IndexExists("xaf_FileChangeLog", "fcl_resolvedpath")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [fcl_resolvedpath] ON [xaf_FileChangeLog] (
	[ResolvedPath] ASC)");
            if (!this.IndexExists("xaf_FileChangeLog", "fcl_timestamp")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [fcl_timestamp] ON [xaf_FileChangeLog](
	[TimeStamp] ASC)");
            if (!this.IndexExists("xaf_FileChangeLog", "fcl_user")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [fcl_user] ON [xaf_FileChangeLog] (
	[UserName] ASC)");
            // The file_changes index orders by ResolvedUserId, then TimeStamp, then HostId, which
            // serves time-ordered change queries per resolved user.
            if (!this.IndexExists("xaf_FileChangeLog", "file_changes")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [file_changes] ON [xaf_FileChangeLog] (
	[ResolvedUserId] ASC,
	[TimeStamp] ASC,
	[HostId] ASC)");
            if (!this.IndexExists("xaf_FileChangeLog", "fcl_domainid")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [fcl_domainid] ON [xaf_FileChangeLog] (
	[DomainId] ASC)");
            if (!this.IndexExists("xaf_FileChangeLog", "file_userchange")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [file_userchange] ON [xaf_FileChangeLog] ([UserId] ASC, [TimeStamp] ASC)");
            

        }

        /// <summary>
        /// xaf_Files indexes paths both as text (FullPath) and as the PathHash number. The
        /// file_foldercontent index pairs UserId with PathHash.
        /// </summary>
        public void InitializeFileIndexTable()
        {
            if (!TableExists("xaf_Files"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_Files](
	[DomainId] [nchar](40) NULL,
	[UserId] [nchar](40) NULL,
	[FullPath] [nvarchar](400) NULL,
	[FileId] [nchar](40) NULL,
	[FileName] [nvarchar](400) NULL,
	[Size] [numeric](18, 0) NULL,
	[LastModify] [datetime] NULL,
	[PathHash] [numeric](18, 0) NULL
) ON [PRIMARY]");
            if (!this.IndexExists("xaf_Files", "file_fname")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [file_fname] ON [xaf_Files] (
	[FileName] ASC)");
            if (!this.IndexExists("xaf_Files", "file_foldercontent")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [file_foldercontent] ON [xaf_Files] (
	[UserId] ASC,
	[PathHash] ASC)");
            if (!this.IndexExists("xaf_Files", "file_name")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [file_name] ON [xaf_Files]([FullPath] ASC)");
            if (!this.IndexExists("xaf_Files", "file_path")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [file_path] ON [xaf_Files] (
	[PathHash] ASC)");
            if (!this.IndexExists("xaf_Files", "file_uid")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [file_uid] ON [xaf_Files] (
	[UserId] ASC)");
            if (!this.IndexExists("xaf_Files", "file_time")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [file_time] ON [xaf_Files] (
	[LastModify] ASC)");
            // After this index exists, a user cannot have two rows with the same FullPath.
            // Building the index over existing duplicates throws.
            if (!this.IndexExists("xaf_Files", "file_unique")) this.ExecuteCmdWithExcep(@"CREATE UNIQUE NONCLUSTERED INDEX [file_unique] ON [xaf_Files] (
	[UserId] ASC,
	[FullPath] ASC)");            

        }

        /// <summary>
        /// xaf_FileTags has no uniqueness rule, so the same tag can be stored more than once for
        /// the same file.
        /// </summary>
        public void InitializeFileTagTable()
        {
            if (!TableExists("xaf_FileTags"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_FileTags](
	[DomainId] [nchar](40) NULL,
	[UserId] [nchar](40) NULL,
	[FullPath] [nvarchar](400) NULL,
	[Tag] [nvarchar](100) NULL
) ON [PRIMARY]");
            if (!this.IndexExists("xaf_FileTags", "file_tag")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [file_tag] ON [xaf_FileTags] ([UserId] ASC,
	[Tag] ASC)");
            if (!this.IndexExists("xaf_FileTags", "tag_file")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [tag_file] ON [xaf_FileTags] (
	[UserId] ASC,
	[FullPath] ASC)");
        }

        /// <summary>
        /// Unlike the other tables, xaf_FileMeta is created with an explicit dbo schema.
        /// TableExists still finds it because the lookup ignores the schema.
        /// </summary>
        public void InitializeFileMetaTable()
        {
            if (!TableExists("xaf_FileMeta"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [dbo].[xaf_FileMeta](
	[StorageType] [nchar](10),
	[Bucket] [nvarchar](64),
	[ContainerHash] [nchar](40),[FileNameHash] [nchar](40),
	[Meta] [nvarchar](400),[Tag] [nvarchar](100)
) ON [PRIMARY]");
            if (!this.IndexExists("xaf_FileMeta", "folder_metas")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [folder_metas] ON [dbo].[xaf_FileMeta] ([ContainerHash] ASC,
	[Tag] ASC, [StorageType] ASC,
	[Bucket] ASC)");
            if (!this.IndexExists("xaf_FileMeta", "file_meta")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [file_meta] ON [dbo].[xaf_FileMeta] (
	[ContainerHash] ASC,[FileNameHash] ASC,
	[Tag] ASC, [StorageType] ASC,
	[Bucket] ASC)");
            // The file_meta_notag index repeats the file_meta key without Tag, for lookups that do
            // not filter on a tag.
            if (!this.IndexExists("xaf_FileMeta", "file_meta_notag")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [file_meta_notag] ON [dbo].[xaf_FileMeta] (
	[ContainerHash] ASC,[FileNameHash] ASC, [StorageType] ASC,
	[Bucket] ASC)");

        }

        /// <summary>
        /// xaf_LocalTrans gets no indexes here, so queries on it scan the table.
        /// </summary>
        public void InitializeLocalizeTable()
        {
            if (!TableExists("xaf_LocalTrans"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_LocalTrans](
	[UpdateTime] [datetime] NULL,
	[FileName] [nvarchar](512) NULL,
	[StringKey] [nvarchar](256) NULL,
	[LangId] [nvarchar](128) NULL,
	[StringValue] [nvarchar](1024) NULL,
    [UpdateUser] [nvarchar](128) NULL,
	[ActionStatus] [int] NULL, 
	[UniqueKey] [uniqueidentifier] ) ON [PRIMARY]");
        }

        /// <summary>
        /// TaskId is the only NOT NULL column, and the unique index bgtask_id below makes it the
        /// task's identity.
        /// </summary>
        public void InitializeBackgroundTaskTable()
        {
            if (!TableExists("xaf_BackgroundTask"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_BackgroundTask](
	[TaskId] [nvarchar](40) NOT NULL,
	[TaskName] [nvarchar](40) NULL,
	[TaskDesc] [nvarchar](300) NULL,
	[TaskStatus] [nvarchar](10) NULL,
	[TaskPara1] [nvarchar](max) NULL,
	[TaskPara2] [nvarchar](max) NULL,
	[TaskPara3] [nvarchar](300) NULL,
	[TotalTaskCount] [bigint] NULL,
	[ProcessedCount] [bigint] NULL,
	[FailedTaskCount] [bigint] NULL,
	[SkippedTaskCount] [bigint] NULL,
	[LastError] [nvarchar](1200) NULL,
	[TaskLog] [nvarchar](max) NULL,
	[CreateTime] [datetime] NULL,
	[LastUpdate] [datetime] NULL
) ON [PRIMARY]");
            // Creating the unique index over existing duplicate TaskId values throws, and the
            // exception propagates to the caller.
            if (!this.IndexExists("xaf_BackgroundTask", "bgtask_id")) this.ExecuteCmdWithExcep(@"CREATE UNIQUE NONCLUSTERED INDEX [bgtask_id] ON [xaf_BackgroundTask] (
	[TaskId] ASC)");
        }

        /// <summary>
        /// xaf_Reseller is looked up by CompanyId, by EmailLowerCase and by DomainId with Role.
        /// None of these indexes is unique.
        /// </summary>
        public void InitializeResellerTable()
        {
            if (!TableExists("xaf_Reseller"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_Reseller](
	[CompanyId] [nvarchar](40) NOT NULL,
	[CompanyName] [nvarchar](200) NULL,
	[ContactName] [nvarchar](200) NULL,
	[Addr1] [nvarchar](200) NULL,
	[Addr2] [nvarchar](200) NULL,
	[City] [nvarchar](100) NULL,
	[State] [nvarchar](100) NULL,
	[Zip] [nvarchar](40) NULL,
	[Country] [nvarchar](100) NULL,
	[Phone] [nvarchar](60) NULL,
	[Fax] [nvarchar](60) NULL,
	[Url] [nvarchar](300) NULL,
	[Email] [nvarchar](200) NULL,
	[EmailLowerCase] [nvarchar](200) NULL,
	[Password] [nvarchar](100) NULL,
	[UserLine] [int] NULL,
	[StorageLine] [int] NULL,
	[UserLineUsed] [int] NULL,
	[StorageLineUsed] [int] NULL,
	[Role] [nvarchar](60) NULL,
	[Rights] [nvarchar](300) NULL,
	[DomainId] [nvarchar](40) NULL,
	[CreateBy] [nvarchar](40) NULL,
	[CreateDate] [datetime] NULL
) ON [PRIMARY]");
            if (!this.IndexExists("xaf_Reseller", "reseller_id")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [reseller_id] ON [xaf_Reseller] (
	[CompanyId] ASC)");
            if (!this.IndexExists("xaf_Reseller", "reseller_email")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [reseller_email] ON [xaf_Reseller] (
	[EmailLowerCase] ASC)");
            if (!this.IndexExists("xaf_Reseller", "reseller_domain")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [reseller_domain] ON [xaf_Reseller] (
	[DomainId] ASC,
	[Role] ASC)");
        }

        /// <summary>
        /// Subtasks refer to their parent through TaskId. The three indexes all lead with TaskId,
        /// so every lookup starts from one parent task.
        /// </summary>
        public void InitializeSubtaskTable()
        {
            if (!TableExists("xaf_SubTasks"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_SubTasks](
	[TaskId] [nvarchar](40) NULL,
	[SubtaskId] [numeric](10, 0),
	[TaskName] [nvarchar](40) NULL,
	[TaskPara1] [nvarchar](1200),
	[TaskPara2] [nvarchar](1200) NULL,
	[TaskPara3] [nvarchar](300) NULL,
	[CreateTime] [datetime] NULL,
	[Status] [nvarchar](40) NULL,
	[Note] [nvarchar](1200) NULL,
) ON [PRIMARY]");
            if (!this.IndexExists("xaf_SubTasks", "subtask_main")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [subtask_main] ON [xaf_SubTasks] (
	[TaskId] ASC,
	[SubtaskId] ASC)");
            if (!this.IndexExists("xaf_SubTasks", "subtask_status")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [subtask_status] ON [xaf_SubTasks] (
	[TaskId] ASC,
	[Status] ASC)");
            if (!this.IndexExists("xaf_SubTasks", "subtask_task")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [subtask_task] ON [xaf_SubTasks] (
	[TaskId] ASC,
	[TaskName] ASC, 
	[TaskPara3] ASC)");


        }

        /// <summary>
        /// Uniqueness of OwnerGuid, ObjectId and Tag is set only inside CREATE TABLE. A xaf_Locks
        /// table that already exists without UK_Lock_Value does not get it added later.
        /// </summary>
        public void InitializeLocksTable()
        {
            if (!TableExists("xaf_Locks"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_Locks](
	[OwnerGuid] [uniqueidentifier] NOT NULL,
    [ObjectId] [nvarchar](512) NOT NULL,
	[LockId] [uniqueidentifier] NOT NULL,
	[Value] [nvarchar](max) NULL,
	[Tag] [nvarchar](160) NOT NULL,
	[CreateTime] [datetime] NULL,
	[LastAccessTime] [datetime] NULL,
	CONSTRAINT [UK_Lock_Value] UNIQUE NONCLUSTERED 
(
	[OwnerGuid] ASC,[ObjectId] ASC,[Tag] ASC
)
) ");
            if (!this.IndexExists("xaf_Locks", "xaf_Index_GetLocks")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_Index_GetLocks] ON [xaf_Locks](
	[OwnerGuid] ASC,
	[Tag] ASC)");
            // LockId is NOT NULL, but this index is not unique, so the schema alone does not stop
            // two rows from sharing a LockId.
            if (!this.IndexExists("xaf_Locks", "xaf_Index_LockId")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_Index_LockId] ON [xaf_Locks]([LockId] ASC)");
        }

        /// <summary>
        /// xaf_ScoreBoard maps an ObjectId to a single numeric(18,0) value. Its index is not
        /// unique, so repeated ObjectId rows are allowed.
        /// </summary>
        public void InitializeScoreBoard()
        {
            if (!TableExists("xaf_ScoreBoard"))
                this.ExecuteCmdWithExcep(@"CREATE TABLE [xaf_ScoreBoard](
	[ObjectId] [uniqueidentifier] NOT NULL,
    [ObjectValue] [numeric](18, 0) NULL
    ) ");
            if (!this.IndexExists("xaf_ScoreBoard", "xaf_Index_GetValue")) this.ExecuteCmdWithExcep(@"CREATE NONCLUSTERED INDEX [xaf_Index_GetValue] ON [xaf_ScoreBoard](
	[ObjectId] ASC)");
        }

    }

}
