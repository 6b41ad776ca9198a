/*
 * Holds one Npgsql connection for a PostgreSQL database, opened as soon as the object is built and
 * closed and released in Dispose. Transactions are started on that connection at read-committed
 * isolation. The two connection properties rebuild the connection object if it was cleared; one
 * returns it as it is and the other opens it first.
 */
using System;
using System.Data;
using System.Data.Common;

using Npgsql;


namespace user
{
    public class GladPostgresConnection : GladDataBaseConnection, IDisposable
    {
        private NpgsqlConnection _connection = null;
        private String _ConnString = null;

        /// <summary>
        /// Opens immediately, so a bad connection string or unreachable server makes the
        /// constructor throw; the caller owns the object and must dispose it to release the
        /// connection.
        /// </summary>
        public GladPostgresConnection(String ConnString)
        {
            _ConnString = ConnString;
            InitConnection();
            _connection.Open();
        }

        public DbTransaction StartTranscation()
        {
            return _connection.BeginTransaction(IsolationLevel.ReadCommitted) ;
        }

        public void EndTranscation(DbTransaction DbT)
        {
            DbT.Commit();
        }

        public String GetConnectionString()
        {
            return _ConnString;
        }

        /// <summary>
        /// Creates the connection lazily, including after Dispose has cleared it; the string is
        /// reassigned only while the connection is not open, so a live connection is left
        /// untouched.
        /// </summary>
        public void InitConnection()
        {
            if (_connection == null)
            {
                _connection = new NpgsqlConnection(GetConnectionString());
            }
            else
            {
                if (_connection.State != System.Data.ConnectionState.Open)
                    _connection.ConnectionString = GetConnectionString();
            }
        }

        /// <summary>
        /// Errors from Close are ignored so that Dispose on the connection still runs.
        /// </summary>
        public void CloseConnection()
        {
            if (_connection != null)
            {
                try
                {
                    if (_connection.State != ConnectionState.Closed) _connection.Close();
                }
                catch (Exception) { }
                _connection.Dispose();
            }
        }

        public NpgsqlConnection DBConnection
        {
            get
            {
                InitConnection();
                return _connection;
            }
        }

        public NpgsqlConnection OpenDBConnection
        {
            get
            {
                InitConnection();
                if (_connection.State != ConnectionState.Open)
                {
                    _connection.Open();
                }
                return _connection;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            CloseConnection();
            _connection = null;
        }

        #endregion
    }
}
