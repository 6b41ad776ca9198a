/*
 * Holds one user record as public fields (DBUser) and wraps a single lazily created SqlConnection
 * whose connection string is read from Config. Callers use DBConnection to get the connection
 * without opening it, or OpenDBConnection to get it opened on demand. Both properties run
 * InitConnection first, so a disposed manager quietly builds a new connection on next access.
 * Dispose closes the connection and drops the reference.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace user
{
    public class DBUser
    {
        public long UserId = 0;
        public string FirstName = null;
        public string LastName = null;
        public string EmailLowerCase = null;
        public string Password = null;
        public Guid DomainId = Guid.Empty;
        public string Description = null;
        public string AssignedServer = null;
        public bool IsAdmin = false;
        public bool IsActivated = false;
        public bool IsDeleted = false;
        public bool IsSubDomain = false;
        public bool IsRootAdmin = false;
        public long Quota = 0;
        public long QuotaUsed = 0;
        public string Email = null;
        public DateTime LastVisit;
        public DateTime Created;
        public Guid UserGuid;
    }

    public class UserDBConnManager : IDisposable
    {
        private SqlConnection _connection = null;

        public UserDBConnManager()
        {
            InitConnection();
        }
        /// <summary>
        /// Creates the connection on first use. On later calls it re-reads Config.ConnectionString
        /// only while the connection is not open, because the string may only be changed on a
        /// closed connection.
        /// </summary>
        public void InitConnection()
        {
            if (_connection == null)
            {
                _connection = new SqlConnection();

                _connection.ConnectionString = Config.ConnectionString;
            }
            else if (_connection.State != ConnectionState.Open)
            {
                _connection.ConnectionString = Config.ConnectionString;
            }
        }

        public void CloseConnection()
        {
            // Close is skipped when the connection is missing or already closed, so calling this
            // or Dispose more than once is harmless.
            if (_connection != null && _connection.State != ConnectionState.Closed)
            {
                _connection.Close();
            }
        }


        public SqlConnection DBConnection
        {
            get
            {
                InitConnection();
                return _connection;
            }
        }

        public SqlConnection OpenDBConnection
        {
            get
            {
                InitConnection();

                // A connection that is not Open (closed or broken) is opened here, so each caller
                // receives an open connection.
                if (_connection.State != ConnectionState.Open)
                {
                    _connection.Open();
                }

                return _connection;
            }
        }

        public void Dispose()
        {
            CloseConnection();
            // Dropping the reference makes the next InitConnection create a fresh SqlConnection
            // instead of reusing the closed one.
            _connection = null;
        }
    }
}
