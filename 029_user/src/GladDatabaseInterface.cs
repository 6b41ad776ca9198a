/*
 * Hides which database engine is in use behind one set of calls. Callers build a DbCommand with
 * CreateDBCmd, bind values through AddParameter, then run it with ExecuteNonQuery or read rows
 * into a DataTable with GetData. Work spanning several commands uses a connection from
 * GetDbConnection plus its transaction, both passed to the three-argument overloads.
 */
using System;
using System.Data;
using System.Data.Common;

namespace user
{
    /// <summary>
    /// Engines an implementation reports through Type and SubType.
    /// </summary>
    public enum DatabaseType
    {
        sqlserver,
        mysql,
        postgres
    };

    public interface GladDatabaseInterface
    {
        DatabaseType Type { get;}
        DatabaseType SubType { get;}
        Boolean IsSQLExpress { get; }
        string DBInfo { get;}
        DbCommand CreateDBCmd(string Sql);
        void ExecuteNonQuery(DbCommand cmd);
        Boolean ExecuteCmd(string cmdtxt);
        void ExecuteCmdWithExcep(string cmdtxt);
        DataTable GetData(DbCommand cmd);
        DataTable GetData(string commandText);
        void AddParameter(DbCommand cmd, string parameterName, object value);

        Boolean TableExists(string TableName);
        Boolean ColExists(string TableName, string ColName);
        GladDataBaseConnection GetDbConnection();
        void SetDBCommandTimeOut(DbCommand cmd, int Seconds);
        Boolean IndexExists(string TableName, string IndexName);
        Boolean DatabaseExists(string DBName);

        /// <summary>
        /// These overloads take a connection and transaction, so several commands can share one
        /// DbTransaction from a GladDataBaseConnection.
        /// </summary>
        void ExecuteNonQuery(GladDataBaseConnection Conn, DbTransaction DbT, DbCommand cmd);
        DataTable GetData(GladDataBaseConnection Conn, DbTransaction DbT, DbCommand cmd);
        /// <summary>
        /// Table setup calls, one per table group; none takes arguments or returns a result.
        /// </summary>
        void InitializeUserTable();
        void InitializeNamedValueTable();
        void InitializeQuotaTable();
        void InitializeShareTable();
        void InitializeSharePermsTable();
        void InitializePeerShareTable();
        void InitializePeerSharePermsTable();
        void InitializeAuditTraceTable();
        void InitializeBandwidthTable();
        void InitializeDeviceTable();
        void InitializeFileChangeLogTable();
        void InitializeFileIndexTable();
        void InitializeFileTagTable();
        void InitializeFileMetaTable();
        void InitializeLocalizeTable();
        void InitializeSubtaskTable();
        void InitializeLocksTable();
        void InitializeScoreBoard();
        void InitializeBackgroundTaskTable();
        void InitializeResellerTable();
    }
}
