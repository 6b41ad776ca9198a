/*
 * Implements GladDataBaseConnection over one SqlConnection that is opened in the constructor; the
 * transactions it starts run at ReadCommitted and are committed through EndTranscation.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace user
{
    internal class GladSqlConnection:
        GladDataBaseConnection,
        IDisposable
    {
        SqlConnection _connection = null;
        string _ConnString = null;

        /// <summary>
        /// Opens right away, so a bad connection string or unreachable server fails at
        /// construction.
        /// </summary>
        public GladSqlConnection( string ConnString )
        {
            _ConnString = ConnString;
            InitConnection();
            if(_connection.State != ConnectionState.Open)
                _connection.Open();
        }

        /// <summary>
        /// ReadCommitted, unlike the ReadUncommitted used by GladDBBase, so reads inside these
        /// transactions see only committed rows.
        /// </summary>
        public System.Data.Common.DbTransaction StartTranscation( )
        {
            return OpenDBConnection.BeginTransaction( IsolationLevel.ReadCommitted );
        }

        /// <summary>
        /// Only commits; a transaction never passed here is left to its own disposal.
        /// </summary>
        public void EndTranscation( System.Data.Common.DbTransaction DbT )
        {
            DbT.Commit();
        }

        public String GetConnectionString( )
        {
            return _ConnString;
        }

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

        /// <summary>
        /// Close errors are swallowed so that disposing the SqlConnection still runs.
        /// </summary>
        public void CloseConnection( )
        {
            if(_connection != null)
            {
                try
                {
                    if(_connection.State != ConnectionState.Closed)
                        _connection.Close();
                }
                catch(Exception )
                {
                }
                _connection.Dispose( );
            }//if( _connection != null )
        }//CloseConnection()

        public SqlConnection DBConnection
        {
            get
            {
                InitConnection( );
                return _connection;
            }
        }//DBConnection

        public SqlConnection OpenDBConnection
        {
            get
            {
                InitConnection( );
                if( _connection == null )
                    return null;
                if(_connection.State != ConnectionState.Open)
                    _connection.Open();
                return _connection;
            }
        }//OpenDBConnection

        /// <summary>
        /// After Dispose, reading DBConnection builds a new, unopened SqlConnection from the stored
        /// string.
        /// </summary>
        public void Dispose( )
        {
            CloseConnection( );
            _connection = null;
        }//Dispose()
        
    }//class GladSqlConnection
}//namespace user
