/*
 * Implements the client's database interface for SQLite on Mono.Data.Sqlite. DBSQLite holds only a
 * connection string, and its single-call methods open a DBSQLiteConn, run the command and dispose
 * the connection. The overloads that take a connection and transaction let a caller run several
 * commands on one connection. To use them, get a connection from GetDbConnection, call
 * StartTranscation, pass both to ExecuteNonQuery or GetData, then call EndTranscation and dispose
 * the connection. Schema checks query the sqlite master table through the same GetData path.
 */
using System;
using System.Linq;
using System.Data;
using SQLiteConnection = Mono.Data.Sqlite.SqliteConnection;
using SQLiteCommand = Mono.Data.Sqlite.SqliteCommand;
using SQLiteTransaction = Mono.Data.Sqlite.SqliteTransaction;
using SQLiteDataReader = Mono.Data.Sqlite.SqliteDataReader;
using System.Data.Common;
using System.Diagnostics;
using PelleNex;

namespace macclientshell
{
    /// <summary>
    /// Wraps one connection, which the constructor opens immediately, so construction itself throws
    /// if the file can't be opened.
    /// </summary>
    public class DBSQLiteConn : CSDataBaseConnection,IDisposable
    {
        private SQLiteConnection mConn;
        private string mConnString;
        public DBSQLiteConn(string ConnString)
        {
            mConnString = ConnString;
            InitConnection();
        }
        /// <summary>
        /// Opens a connection only when none is held, so repeated calls reuse it. Because Dispose
        /// sets mConn to null, the next DBConnection access after Dispose opens a fresh connection.
        /// </summary>
        public void InitConnection()
        {
            if (mConn != null)
            {
                return;
            }
            mConn = new SQLiteConnection(mConnString);
            mConn.Open();
        }
        public DbTransaction StartTranscation()
        {
            return mConn.BeginTransaction();
        }
        /// <summary>
        /// DbT has to be the transaction StartTranscation returned on this connection; the cast
        /// fails for any other type.
        /// </summary>
        public void EndTranscation(object DbT)
        {
            ((SQLiteTransaction)DbT).Commit();
        }
        public SQLiteConnection DBConnection
        {
            get 
            {
                InitConnection();
                return mConn;
            }
        }

        /// <summary>
        /// Runs at the end of each using block in DBSQLite, closing the connection opened for that
        /// single call.
        /// </summary>
        public void Dispose()
        {
            mConn.Close();
            mConn.Dispose();
            mConn = null;
        }
    }
    public class DBSQLite : CSDatabaseInterface
    {
        public CSDBType Type
        {
            get { return CSDBType.sqlite; }
        }
        public CSDBType SubType
        {
            get { return CSDBType.sqlite; }
        }

        public bool IsSQLExpress
        {
            get { return false; }
        }

        public String m_ConString="";
        public DBSQLite(String ConnString) 
        {
            m_ConString = ConnString;
            Trace.WriteLine("[cshell][SQLite][connstr]" + m_ConString);
            
        }
        /// <summary>
        /// The command has no connection yet; the Execute and GetData methods attach one before
        /// running it.
        /// </summary>
        public DbCommand CreateDBCmd(string Sql)
        {
            return new SQLiteCommand(Sql);
        }
        public CSDataBaseConnection GetDbConnection()
        {
            return new DBSQLiteConn(m_ConString);
        }
        /// <summary>
        /// The unchecked cast keeps the bit pattern, so ulong.MaxValue is stored as -1 and 2^63 as
        /// long.MinValue.
        /// </summary>
        public void AddParameter(DbCommand cmd, string parameterName, object value)
        {
            // Mono.Data.Sqlite converts a UInt64 with overflow checking; stored as System.Data.SQLite stores it (its bits).
            if (value is ulong)
            {
                value = unchecked((long)(ulong)value);
            }
            ((SQLiteCommand)cmd).Parameters.AddWithValue(parameterName, value);
        }
        /// <summary>
        /// Opens a connection for this command only and closes it afterwards, so no transaction
        /// spans separate calls.
        /// </summary>
        public void ExecuteNonQuery(DbCommand cmd)
        {
            using (DBSQLiteConn Conn = new DBSQLiteConn(m_ConString))
            {
                cmd.Connection = Conn.DBConnection;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs on the caller's connection and transaction. DbT may be null to run outside a
        /// transaction; otherwise it has to be a SQLiteTransaction.
        /// </summary>
        public void ExecuteNonQuery(CSDataBaseConnection Conn, IDisposable DbT,DbCommand cmd)
        {
            cmd.Connection = ((DBSQLiteConn)Conn).DBConnection;
            cmd.Transaction = (SQLiteTransaction)DbT;
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Exceptions propagate to the caller, unlike ExecuteCmd, which traces them and returns
        /// false.
        /// </summary>
        public void ExecuteCmdWithExcep(string cmdtxt)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(cmdtxt))
            {
                using (DBSQLiteConn Conn = new DBSQLiteConn(m_ConString))
                {
                    cmd.Connection = Conn.DBConnection;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public bool ExecuteCmd(string cmdtxt)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(cmdtxt))
                {
                    using (DBSQLiteConn Conn = new DBSQLiteConn(m_ConString))
                    {
                        cmd.Connection = Conn.DBConnection;
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[ExecuteCmd]GladMySqlDatabase:"+ cmdtxt+",excep:"+e.Message);
                return false;
            }
        }
        /// <summary>
        /// Copies the reader into a DataTable whose columns take their names and types from the
        /// result set, adding one row per record. Returns null on any exception, so callers tell a
        /// failure from an empty result by checking for null.
        /// </summary>
        public DataTable GetData(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd)
        {
            try
            {
                cmd.Connection = ((DBSQLiteConn)Conn).DBConnection;
                cmd.Transaction = (SQLiteTransaction)DbT;
                using (SQLiteDataReader r = (SQLiteDataReader)cmd.ExecuteReader())
                {
                    DataTable dt = new DataTable();
                    int i, cnt = r.FieldCount;
                    for (i = 0; i < cnt; i++)
                    {
                        DataColumn dc = new DataColumn();
                        dc.DataType = r.GetFieldType(i);
                        dc.ColumnName = r.GetName(i);
                        dt.Columns.Add(dc);
                    }

                    while (r.Read())
                    {
                        DataRow row = dt.NewRow();
                        object[] newRowData = new object[cnt];
                        r.GetValues(newRowData);
                        row.ItemArray = newRowData;
                        dt.Rows.Add(row);
                    }
                    return dt;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[cshell][SQLite][GetData]ex:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Opens a connection for this call only. The reader is fully copied into the table before
        /// the connection is disposed, so the table stays usable afterwards.
        /// </summary>
        public DataTable GetData(DbCommand cmd)
        {
            using (DBSQLiteConn Conn = new DBSQLiteConn(m_ConString))
            {
                return GetData((CSDataBaseConnection)Conn,null,cmd);
            }
        }

        public DataTable GetData(string commandText)
        {
            using (DbCommand cmd = CreateDBCmd(commandText))
            {
                return GetData(cmd);
            }
        }
        public bool IsLive()
        {
            return true;
        }
        public bool DatabaseExists(string DBName)
        {
            return false;
            
        }
        /// <summary>
        /// Reports the table as present when the lookup returns at least one row. A null table from
        /// a failed query counts as absent.
        /// </summary>
        public bool TableExists(string TableName)
        {
            try
            {
                String schemasql = "SELECT name FROM SQLite_master WHERE type='table' AND name=@name";
                using (DbCommand cmd = CreateDBCmd(schemasql))
                {
                    AddParameter(cmd, "@name", TableName);
                    DataTable dt = GetData(cmd);
                    if (dt == null || dt.Rows == null || dt.Rows.Count <= 0)
                    {
                        Trace.WriteLine("[cshell][SQLite][TableExists]not:" + TableName);
                        return false;
                    }
                }
                
                Trace.WriteLine("[cshell][SQLite][TableExists]exists:"+TableName);
                return true;

            }
            catch (Exception e)
            {
                Trace.WriteLine("[cshell][SQLite][TableExists]ex:" + TableName + "," + e.ToString());
            }
            return false;
        }
        public bool ColExists(string TableName, string ColName)
        {
            return false;

        }
        /// <summary>
        /// Matches both the table and the index name, so an index with this name on another table
        /// is not found.
        /// </summary>
        public bool IndexExists(string TableName, string IndexName)
        {
            try
            {
                String schemasql = "SELECT name FROM SQLite_master WHERE type='index' AND tbl_name=@tbl AND name= @name";
                using (DbCommand cmd = CreateDBCmd(schemasql))
                {
                    AddParameter(cmd, "@tbl", TableName);
                    AddParameter(cmd, "@name", IndexName);
                    DataTable dt = GetData(cmd);
                    if (dt == null || dt.Rows == null || dt.Rows.Count <= 0)
                    {
                        Trace.WriteLine("[cshell][SQLite][IndexExists]not:" + TableName + ", " + IndexName);
                        return false;
                    }
                }

                 Trace.WriteLine("[cshell][SQLite][IndexExists]exists:" + TableName + ", " + IndexName);
                 return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[cshell][SQLite][IndexExists]ex:" + e.Message);
            }
            return false;

        }
        public void SetDBCommandTimeOut(DbCommand cmd, int Seconds)
        {
            ((SQLiteCommand)cmd).CommandTimeout = Seconds;
        }

    }
}
