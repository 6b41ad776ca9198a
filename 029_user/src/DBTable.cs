/*
 * Static gateway that forwards database work to one shared GladDatabaseInterface taken from
 * GladDatabaseMgr, and fetches it again whenever the manager's config version differs from the one
 * last seen. Most public members call VerifyDBVer first and then delegate, so a reconfigured
 * database is picked up on the next call. The command-based ExecuteNonQuery and GetData overloads
 * also time the backend call with a DBPerfMon keyed by the command text. The remaining helpers
 * turn raw DataRow values into long, bool, Guid and string, and count a table's rows.
 */
using System;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.Common;

namespace user
{
    public class DBTable
    {
        /// <summary>
        /// Current backend; swapped by SetDatabase and by VerifyDBVer, and read outside the lock by
        /// the forwarding methods.
        /// </summary>
        static GladDatabaseInterface m_Database = null;
        static Object m_Lock = new Object( );

        /// <summary>
        /// Config version at which m_Database was last fetched; any other value from
        /// GladDatabaseMgr triggers a refetch.
        /// </summary>
        static public long m_DBVer = 0;
        static DBTable()
        {
            m_DBVer = GladDatabaseMgr.CurrentDBConfigVer();
            m_Database = GladDatabaseMgr.GetUserDatabase();
        }

        /// <summary>
        /// Returns the previous backend so the caller can put it back. The replacement lasts only
        /// until GladDatabaseMgr reports a version other than m_DBVer; the next VerifyDBVer then
        /// overwrites it with the manager's database.
        /// </summary>
        static public GladDatabaseInterface SetDatabase( GladDatabaseInterface db )
        {
            GladDatabaseInterface old = m_Database;
            m_Database = db;
            return old;
        }

        static public bool IsDBReady()
        {
            VerifyDBVer();
            return m_Database != null;
        }

        

        /// <summary>
        /// True only for a mysql backend that is a GladMySqlDatabase whose connection string
        /// contains server=localhost; a failed cast or any other exception gives false.
        /// </summary>
        static public bool IsMySqlAllInOne()
        {
            if (DBType != DatabaseType.mysql)
                return false;
            try
            {
                GladMySqlDatabase mysql = (GladMySqlDatabase)m_Database;
                if (mysql.m_ConString.Contains("server=localhost"))
                    return true;
            }
            catch( System.Exception )
            {
            }
            return false;
        }

        /// <summary>
        /// Continues when the type is mysql or the subtype is postgres; the backend must then cast
        /// to GladPostgresDatabase and have host=localhost in its connection string, and a failed
        /// cast gives false.
        /// </summary>
        static public bool IsMyPostgresAllInOne()
        {
            if (DBType != DatabaseType.mysql && DBSubType != DatabaseType.postgres )
                return false;
            try
            {
                GladPostgresDatabase mypost = (GladPostgresDatabase)m_Database;
                if (mypost.m_ConString.Contains("host=localhost"))
                    return true;
            }
            catch(System.Exception )
            {
            }
            return false;
        }

        /// <summary>
        /// Refreshes the backend before reading it; if the manager has no database, reading Type
        /// throws NullReferenceException.
        /// </summary>
        static public DatabaseType DBType
        {
            get
            {
                VerifyDBVer();
                return m_Database.Type;
            }
        }

        static public DatabaseType DBSubType
        {
            get
            {
                VerifyDBVer();
                return m_Database.SubType;
            }
        }

        static public DbCommand CreateDBCmd( string Sql )
        {
            VerifyDBVer();
            return m_Database.CreateDBCmd( Sql );
        }

        /// <summary>
        /// The monitor is created from the command text before execution and ended afterwards, so
        /// the timing covers only the backend call.
        /// </summary>
        static public void ExecuteNonQuery( DbCommand cmd )
        {
            VerifyDBVer();
            DBPerfMon mon = new DBPerfMon(cmd.CommandText);
            m_Database.ExecuteNonQuery( cmd );
            mon.EndOp();
        }

        static public bool ExecuteCmd( string cmdtxt )
        {
            VerifyDBVer();
            return m_Database.ExecuteCmd( cmdtxt );
        }

        static public DataTable GetData( DbCommand cmd )
        {
            VerifyDBVer();
            DBPerfMon mon = new DBPerfMon(cmd.CommandText);
            DataTable dt = m_Database.GetData( cmd );
            mon.EndOp();
            return dt;
        }

        static public DataTable GetData( string commandText )
        {
            VerifyDBVer();
            return m_Database.GetData( commandText );
        }

        static public void ExecuteCmdWithExcep( string cmdtxt )
        {
            VerifyDBVer();
            m_Database.ExecuteCmdWithExcep( cmdtxt );
        }

        /// <summary>
        /// These connection-and-transaction overloads let a caller run several statements in one
        /// transaction it owns, as AddOrUpdateSetting does with its select followed by an insert or
        /// update.
        /// </summary>
        static public void ExecuteNonQuery( GladDataBaseConnection Conn, System.Data.Common.DbTransaction DbT, System.Data.Common.DbCommand cmd )
        {
            VerifyDBVer();
            DBPerfMon mon = new DBPerfMon(cmd.CommandText);
            m_Database.ExecuteNonQuery( Conn, DbT, cmd );
            mon.EndOp();
        }

        static public DataTable GetData( GladDataBaseConnection Conn, System.Data.Common.DbTransaction DbT, System.Data.Common.DbCommand cmd )
        {
            VerifyDBVer();
            DBPerfMon mon = new DBPerfMon(cmd.CommandText);
            DataTable dt = m_Database.GetData( Conn, DbT, cmd );
            mon.EndOp();
            return dt;
        }

        static public void AddParameter( System.Data.Common.DbCommand cmd, string parameterName, object value )
        {
            VerifyDBVer();
            m_Database.AddParameter( cmd, parameterName, value );
        }

        static public bool TableExists( string TableName )
        {
            VerifyDBVer();
            return m_Database.TableExists( TableName );
        }

        static public bool IndexExists( string TableName, string IndexName )
        {
            VerifyDBVer();
            return m_Database.IndexExists( TableName, IndexName );
        }

        static public void SetDBCommandTimeOut( DbCommand cmd, int Seconds )
        {
            VerifyDBVer();
            m_Database.SetDBCommandTimeOut( cmd, Seconds );
        }

        /// <summary>
        /// The lock keeps two threads from refetching at once; callers read m_Database after it is
        /// released.
        /// </summary>
        static void VerifyDBVer()
        {
            lock(m_Lock)
            {
                long ver = GladDatabaseMgr.CurrentDBConfigVer( );
                if (ver != m_DBVer)
                {
                    m_DBVer = ver;
                    m_Database = GladDatabaseMgr.GetUserDatabase( );
                }
            }
        }

        #region utility funcs

        /// <summary>
        /// The table name is concatenated into the SQL, so it may contain only word characters,
        /// dots and square brackets: dbo.[Users] passes, while a name with a space or semicolon
        /// returns -1 without querying. The count gets a 1200-second timeout, and an empty result
        /// also returns -1.
        /// </summary>
        static public long GetRecordCount(string TableName)
        {
            if (String.IsNullOrEmpty(TableName) || !Regex.IsMatch(TableName, @"^[\w\.\[\]]+$"))
                return -1;
            using(DbCommand cmd = DBTable.CreateDBCmd("SELECT count(*) as TotalCount FROM " + TableName))
            {
                DBTable.SetDBCommandTimeOut(cmd, 1200);
                cmd.CommandType = CommandType.Text;
                DataTable dt = DBTable.GetData(cmd);
                if (null == dt.Rows || 0 == dt.Rows.Count)
                    return -1;

                string s = dt.Rows[0]["TotalCount"].ToString();
                return long.Parse(s);
            }
        }

        #endregion

        static public GladDataBaseConnection GetDbConnection()
        {
            VerifyDBVer();
            return m_Database.GetDbConnection();
        }

        /// <summary>
        /// DBNull becomes 0. Unboxing works only when the boxed value is exactly a long, so an int
        /// or decimal from the provider falls through to parsing its text: a boxed int 42 fails the
        /// cast, then "42" parses to 42. A null argument throws from ToString.
        /// </summary>
        static public long SafeConvertToLong( object o)
        {
            if (DBNull.Value.Equals(o))
            {
                return 0;
            }
            else
            {
                try
                {
                    return (long)o;
                }
                catch( System.Exception )
                {
                }
                return long.Parse(o.ToString());              
            }
        }

        /// <summary>
        /// For a mysql subtype the value is compared as text and only "1" counts as true; other
        /// backends must return a boxed bool or the cast throws.
        /// </summary>
        static public bool SafeConvertToBool(object o)
        {
            if (DBNull.Value.Equals(o))
                return false;
            else
            {
                if (DBSubType == DatabaseType.mysql)
                {
                    if (o.ToString() == "1")
                        return true;
                    else
                        return false;
                }
                else
                    return (bool)o;
            }
        }

        /// <summary>
        /// SQL Server returns native Guid values, which are unboxed directly; other backends are
        /// tried as a string, then through ToString. Any failure, including a wrong boxed type on
        /// SQL Server, gives Guid.Empty instead of throwing.
        /// </summary>
        static public Guid GetGuid( object o )
        {
            if( DBNull.Value.Equals(o) )
            {
                return Guid.Empty;
            }
            else
            {
                try
                {
                    if( DBType == DatabaseType.sqlserver )
                        return (Guid)o;

                    try
                    {
                        return new Guid((string)o);
                    }
                    catch(System.Exception )
                    {
                    }                
                    return new Guid(o.ToString());
                }
                catch( System.Exception )
                {
                    return Guid.Empty;
                }
            }            
        }

        /// <summary>
        /// DBNull becomes an empty string; a non-string value throws InvalidCastException.
        /// </summary>
        static public string GetStr( object o )
        {
            if(DBNull.Value.Equals(o) )
                return "";
            else
                return (string)o;
        }

    }
}
