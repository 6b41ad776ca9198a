/*
 * Declares the database kinds and two contracts: a disposable connection that can start and end a
 * transaction, and a database access layer. Callers build a DbCommand with CreateDBCmd, add values
 * with AddParameter, then run it with ExecuteNonQuery or GetData. The overloads that take a
 * connection and a transaction object run the command on that connection.
 */
using System;
using System.Data;
using System.Data.Common;

namespace PelleNex
{
    //database type
    public enum CSDBType
    {
        /// <summary>
        /// Type and SubType both use this enum, so a sub type is also one of these four kinds.
        /// </summary>
        sqlserver,
        mysql,
        postgres,
        sqlite
    }

    //database connection
    public interface CSDataBaseConnection : IDisposable
    {
        //begin a transaction
        DbTransaction StartTranscation();
        //end a transaction
        void EndTranscation(object DbT);
    }

    //database access interface
    public interface CSDatabaseInterface
    {
        //database type
        CSDBType Type
        {
            get;
        }
        //database sub type
        CSDBType SubType
        {
            get;
        }
        //sql express ?
        bool IsSQLExpress
        {
            get;
        }
        DbCommand CreateDBCmd(string Sql);
        void ExecuteNonQuery(DbCommand cmd);
        bool ExecuteCmd(string cmdtxt);
        void ExecuteCmdWithExcep(string cmdtxt);
        DataTable GetData(DbCommand cmd);
        DataTable GetData(string commandText);
        void AddParameter(DbCommand cmd, string parameterName, object value);
        bool TableExists(string TableName);
        bool ColExists(string TableName, string ColName);
        CSDataBaseConnection GetDbConnection();
        void SetDBCommandTimeOut(DbCommand cmd, int Seconds);
        bool IndexExists(string TableName, string IndexName);
        bool DatabaseExists(string DBName);
        /// <summary>
        /// The transaction is passed as IDisposable here but as object to EndTranscation.
        /// </summary>
        void ExecuteNonQuery(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd);
        DataTable GetData(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd);
    }
}
