using System;
using System.Data;
using System.Data.Common;

using MySql.Data.MySqlClient;

namespace user
{
    /// <summary>
    /// MySQL/MariaDB connection that is opened as soon as it is constructed. Callers wrap it in
    /// using, so Dispose closes it.
    /// </summary>
    public class GladMySqlConnection : GladDataBaseConnection, IDisposable
    {
        private MySqlConnection _connection = null;
        private String _ConnString = null;

        public GladMySqlConnection(String ConnString)
        {
            _ConnString = ConnString;
            _connection = new MySqlConnection(_ConnString);
            _connection.Open();
        }

        public DbTransaction StartTranscation()
        {
            return DBConnection.BeginTransaction(IsolationLevel.ReadCommitted);
        }

        public void EndTranscation(DbTransaction DbT)
        {
            DbT.Commit();
        }

        public MySqlConnection DBConnection
        {
            get
            {
                if (_connection.State != ConnectionState.Open)
                    _connection.Open();
                return _connection;
            }
        }

        public void Dispose()
        {
            if (_connection != null)
            {
                try
                {
                    if (_connection.State != ConnectionState.Closed) _connection.Close();
                }
                catch (Exception) { }
                _connection.Dispose();
                _connection = null;
            }
        }
    }
}
