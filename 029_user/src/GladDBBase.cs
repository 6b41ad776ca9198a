/*
 * SQL Server helpers that open a short-lived connection per call through FileChangeDBConnManager,
 * start a transaction at the shared isolation level, run the command, commit, and close the
 * connection when the manager is disposed. The connection string is resolved on first use from the
 * LoggingConnectionString config entry, falling back to Config.ConnectionString, and kept in a
 * static field for later instances. ExecuteCmd turns failures into false; the other methods let
 * exceptions reach the caller.
 */
using System;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Data;
using System.Configuration;


namespace user
{
    /// <summary>
    /// Static entry points; each call opens its own connection unless the command passed to GetData
    /// already has one.
    /// </summary>
    public class GladDBBase
    {
        /// <summary>
        /// ReadUncommitted lets these reads see rows other transactions have not yet committed
        /// instead of waiting on their locks.
        /// </summary>
        static System.Data.IsolationLevel _isolationLevel = System.Data.IsolationLevel.ReadUncommitted;
        static public System.Data.IsolationLevel IsolationLevel { get { return _isolationLevel; } }

        /// <summary>
        /// Errors propagate; if ExecuteNonQuery throws, Commit is skipped and disposing the
        /// transaction rolls it back.
        /// </summary>
        static public void ExecuteNonQuery( SqlCommand cmd )
        {
            Trace.WriteLine("ExecuteNonQuery:" + cmd.CommandText );
            try
            {
                using(FileChangeDBConnManager ConnManager = new FileChangeDBConnManager( ))
                {
                    // OpenDBConnection has to come before BeginTransaction, because a transaction
                    // can only start on an open connection; the command is then bound to both.
                    using(SqlTransaction tran = ConnManager.OpenDBConnection.BeginTransaction(_isolationLevel))
                    {
                        cmd.Connection = ConnManager.DBConnection;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                        tran.Commit();
                    }
                }
            }//try
            finally
            {
            }
        }//ExecuteNonQuery

        /// <summary>
        /// Same sequence as ExecuteNonQuery, but any exception is traced with its message and
        /// reported as false.
        /// </summary>
        static public bool ExecuteCmd( string cmdtxt )
        {
            Trace.WriteLine("[ExecuteCmd]:" + cmdtxt );
            try
            {
                SqlCommand cmd = new SqlCommand( cmdtxt );
                using(FileChangeDBConnManager ConnManager = new FileChangeDBConnManager( ))
                {
                    using(SqlTransaction tran = ConnManager.OpenDBConnection.BeginTransaction(_isolationLevel))
                    {
                        cmd.Connection = ConnManager.DBConnection;
                        cmd.Transaction = tran;
                        cmd.ExecuteNonQuery();
                        tran.Commit();
                    }
                }

                return true;
            }//try
            catch( System.Exception excep )
            {
                Trace.WriteLine("[ExecuteCmd]:" + cmdtxt + ",excep:" + excep.Message );
                return false;
            }
            finally
            {
            }
        }//ExecuteCmd

        /// <summary>
        /// A command that already carries a connection is filled on it with no transaction from
        /// here, and the caller keeps ownership of that connection; otherwise a fresh connection
        /// and transaction are used. Only the first result set is returned, and a command that
        /// yields none makes Tables[0] throw.
        /// </summary>
        static public DataTable GetData( SqlCommand cmd )
        {
            Trace.WriteLine("GetData:" + cmd.CommandText );
            try
            {
                if( null != cmd.Connection )
                {
                    using(DataSet dataset = new DataSet())
                    {
                        using(SqlDataAdapter ad = new SqlDataAdapter())
                        {
                            ad.SelectCommand = cmd;
                            ad.Fill( dataset );
                            return dataset.Tables[0];
                        }
                    }
                }
                using(FileChangeDBConnManager ConnManager = new FileChangeDBConnManager( ))
                {
                    using(SqlTransaction tran = ConnManager.OpenDBConnection.BeginTransaction(_isolationLevel))
                    {
                        // The finally commits even when Fill throws, so the read transaction ends
                        // with a commit; the exception still propagates.
                        try
                        {
                            cmd.Transaction = tran;
                            using(DataSet dataset = new DataSet())
                            {
                                using(SqlDataAdapter ad = new SqlDataAdapter())
                                {
                                    ad.SelectCommand = cmd;
                                    // SelectCommand is the caller's command object, so its
                                    // Connection now points at this connection and still does
                                    // after it is closed; passing the same command again takes the
                                    // first branch above.
                                    ad.SelectCommand.Connection = ConnManager.DBConnection;
                                    ad.Fill( dataset );
                                    return dataset.Tables[0];
                                }
                            }//using
                        }//try
                        finally
                        {
                            tran.Commit();
                        }//finally
                    }//using
                }//using
            }//try
            finally
            {
            }//finally
        }//GetData

        /// <summary>
        /// Builds the command from the managed connection itself, so no caller-owned command or
        /// connection is touched.
        /// </summary>
        static public DataTable GetData( string commandText )
        {
            Trace.WriteLine("GetData:" + commandText );
            try
            {
                using(FileChangeDBConnManager ConnManager = new FileChangeDBConnManager( ))
                {
                    using(SqlTransaction tran = ConnManager.OpenDBConnection.BeginTransaction(_isolationLevel))
                    {
                        try
                        {
                            using(SqlCommand cmd = ConnManager.DBConnection.CreateCommand())
                            {
                                cmd.Transaction = tran;
                                cmd.CommandType = CommandType.Text;
                                cmd.CommandText = commandText;
                                using(DataSet dataset = new DataSet())
                                {
                                    using(SqlDataAdapter ad = new SqlDataAdapter())
                                    {
                                        ad.SelectCommand = cmd;
                                        ad.SelectCommand.Connection = ConnManager.DBConnection;
                                        ad.Fill( dataset );
                                        return dataset.Tables[0];
                                    }
                                }//using
                            }//using
                        }//try
                        finally
                        {
                            tran.Commit();
                        }//finally
                    }//using
                }//using
            }//try
            finally
            {
            }//finally
        }//GetData
    }// class GladDBBase

    /// <summary>
    /// Owns one SqlConnection for the span of a using block; Dispose closes it and drops the
    /// reference.
    /// </summary>
    public class FileChangeDBConnManager: IDisposable
    {
        SqlConnection _connection = null;
        /// <summary>
        /// Static, so the first resolved string is reused by every instance for the life of the
        /// process; later config changes are not seen.
        /// </summary>
        static string _ConnString = null;


        public FileChangeDBConnManager( )
        {
            InitConnection();
        }

        /// <summary>
        /// A missing named entry makes the ConnectionString access throw, which is swallowed; a
        /// missing or empty entry falls back to Config.ConnectionString. A null fallback leaves the
        /// cache unset, so the next call resolves again.
        /// </summary>
        public String GetConnectionString( )
        {
            if(null != _ConnString )
                return _ConnString;
            String strDBConnStr = null;
            try
            {
                strDBConnStr = ConfigurationManager.ConnectionStrings["LoggingConnectionString"].ConnectionString;
                if(!String.IsNullOrEmpty(strDBConnStr) )
                {
                    _ConnString = strDBConnStr;
                    return strDBConnStr;
            }
            }
            catch( System.Exception )
            {
            }

            strDBConnStr = Config.ConnectionString;
            _ConnString = strDBConnStr;
            return strDBConnStr;
        }

        /// <summary>
        /// The string is assigned only while the connection is not open, because SqlConnection
        /// rejects changing it on an open connection.
        /// </summary>
        public void InitConnection( )
        {
            if(_connection == null)
            {
                _connection = new SqlConnection( );
                _connection.ConnectionString = GetConnectionString();
            }//if( _connection == null )
            else if(_connection.State != ConnectionState.Open)
            {
                _connection.ConnectionString = GetConnectionString( );
            }//if( _connection.State != ConnectionState.Open  )
        }//InitConnection()

        public void CloseConnection( )
        {
            if(_connection != null && _connection.State != ConnectionState.Closed)
            {
                _connection.Close( );
            }
        }//CloseConnection()

        public SqlConnection DBConnection
        {
            get
            {
                InitConnection( );
                return _connection;
            }
        }//DBConnection

        /// <summary>
        /// Opens lazily; DBConnection returns the same object without opening it.
        /// </summary>
        public SqlConnection OpenDBConnection
        {
            get
            {
                InitConnection( );
                if(_connection.State != ConnectionState.Open)
                    _connection.Open();
                return _connection;
            }
        }//OpenDBConnection

        /// <summary>
        /// After Dispose, reading DBConnection or OpenDBConnection creates a fresh SqlConnection
        /// through InitConnection.
        /// </summary>
        public void Dispose( )
        {
            CloseConnection( );
            _connection = null;
        }//Dispose()
    }//class FileChangeDBConnManager
}
