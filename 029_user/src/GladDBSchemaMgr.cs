/*
 * Wraps a database interface object and exposes schema setup for the application's tables. Each
 * Initialize method forwards to the matching call on that object and turns any exception into a
 * Result, so callers test Success or read Reason instead of catching. The partner register table
 * is the one built here directly, through existence checks followed by DDL commands, which lets
 * that setup be rerun. The object is built either from a connection string or from an existing
 * interface, and every call goes through the same m_Database field.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.Security.Cryptography;

namespace user
{
    /// <summary>
    /// Holds no state beyond m_Database, so it can be built for a single setup call and dropped, as
    /// the subtask manager does when its table is missing.
    /// </summary>
    public class GladDBSchemaMgr
    {
        /// <summary>
        /// Set once by a constructor and never reassigned; every member dereferences it, so if it
        /// is null each later call throws, and inside the Initialize methods that exception is
        /// caught and reported through Reason.
        /// </summary>
        private GladDatabaseInterface m_Database = null;

        /// <summary>
        /// Resolves the database object from the connection string through GladDatabaseMgr; whether
        /// a new object is made or an existing one reused is decided there.
        /// </summary>
        public GladDBSchemaMgr(String ConnString)
        {
            System.Diagnostics.Trace.WriteLine("[GladDBSchemaMgr]");
            // The connection string is not written to the trace log, as it may hold
            // credentials.
            m_Database = GladDatabaseMgr.GetDBByConnString(ConnString);
        }

        /// <summary>
        /// Reuses an already resolved database object, so schema setup works against the same
        /// object the caller already queries through.
        /// </summary>
        public GladDBSchemaMgr(GladDatabaseInterface db)
        {
            m_Database = db;
        }

        /// <summary>
        /// Lets callers and InitializePartnerRegisterTable choose SQL dialect per backend.
        /// </summary>
        public DatabaseType DBType
        {
            get { return m_Database.Type; }
        }

        private Boolean ExecuteCmd(String cmdtxt)
        {
            return m_Database.ExecuteCmd(cmdtxt);
        }

        /// <summary>
        /// Unlike the Initialize methods, lets exceptions from the command reach the caller;
        /// InitializePartnerRegisterTable relies on that so a failed statement stops the remaining
        /// steps and lands in its catch.
        /// </summary>
        public void ExecuteCmdWithExcep(String cmdtxt)
        {
            m_Database.ExecuteCmdWithExcep(cmdtxt);
        }

        public bool TableExists(String TableName)
        {
            return m_Database.TableExists(TableName);
        }

        public bool IndexExists(String TableName, String IndexName)
        {
            return m_Database.IndexExists(TableName, IndexName);
        }

        public bool DatabaseExists(String DBName)
        {
            return m_Database.DatabaseExists(DBName);
        }

        /// <summary>
        /// Same pattern as the other Initialize methods: the table work happens inside the database
        /// object, Success is set only after that call returns without throwing, and a thrown
        /// exception leaves Success untouched and puts its message in Reason.
        /// </summary>
        public Result InitializeFileMetaTable()
        {
            Result result = new Result();

            try
            {
                m_Database.InitializeFileMetaTable();
                result.Success = true;
            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }

            return result;
        }

        public Result InitializeUserTable()
        {
            Result result = new Result();

            try
            {
                m_Database.InitializeUserTable();
                result.Success = true;
            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }

            return result;
        }

        public Result InitializeNamedValueTable()
        {
            Result result = new Result();

            try
            {
                m_Database.InitializeNamedValueTable();
                result.Success = true;
            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }

            return result;
        }

        public Result InitializeShareTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeShareTable();
                result.Success = true;

            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        public Result InitializeSharePermsTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeSharePermsTable();
                result.Success = true;

            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        public Result InitializePeerShareTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializePeerShareTable();
                result.Success = true;

            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        public Result InitializePeerSharePermsTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializePeerSharePermsTable();
                result.Success = true;

            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        public Result InitializeQuotaTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeQuotaTable();
                result.Success = true;

            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        public Result InitializeAuditTraceTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeAuditTraceTable();
                result.Success = true;
            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }

            return result;
        }

        public Result InitializeBandwidthTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeBandwidthTable();
                result.Success = true;

            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        public Result InitializeDeviceTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeDeviceTable();
                result.Success = true;

            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        /// <summary>
        /// Builds the partner register table and its three indexes on non-SQL Server backends,
        /// checking each object first so the method can run again after a partial failure. Example:
        /// if creating pr_companyid throws, the table and pr_regid stay in place, Reason holds the
        /// message, and the next call skips straight to pr_companyid. The steps are not in a
        /// transaction, so nothing done before the failure is undone.
        /// </summary>
        public Result InitializePartnerRegisterTable()
        {
            Result result = new Result();
            try
            {
                if (DBType == DatabaseType.sqlserver)
                {
                }
                else
                {
                    // The trailing DEFAULT CHARACTER SET and COLLATE clause is MySQL table-option
                    // syntax; utf8mb4 allows four-byte characters in emails and company names.
                    if (TableExists("xaf_PartnerRegister") == false)
                        ExecuteCmdWithExcep("CREATE TABLE xaf_PartnerRegister(\tRegisterId VARCHAR(40) NOT NULL,\tPartnerCompanyId VARCHAR(40) NULL,\tUserEmail VARCHAR(60) NULL,UserEmailLowerCase VARCHAR(60) NULL,\tCompany VARCHAR(60) NULL,\tStatus VARCHAR(60) NULL, CreateTime datetime NULL, LastRecordTime datetime NULL\t) DEFAULT CHARACTER SET=utf8mb4 COLLATE utf8mb4_general_ci");

                    // Each index is checked by name before CREATE INDEX, so a rerun skips indexes
                    // that already exist instead of failing on a duplicate name.
                    if (IndexExists("xaf_PartnerRegister", "pr_regid") == false)
                        ExecuteCmdWithExcep(@"CREATE  INDEX pr_regid ON xaf_PartnerRegister (RegisterId ASC)");

                    if (IndexExists("xaf_PartnerRegister", "pr_companyid") == false)
                        ExecuteCmdWithExcep(@"CREATE  INDEX pr_companyid ON xaf_PartnerRegister (PartnerCompanyId ASC)");

                    // Unique on the lower-cased email, so two registrations that differ only in
                    // letter case collide and the second insert fails. This holds only when
                    // writers fill UserEmailLowerCase; rows with NULL in it are not constrained by
                    // a MySQL unique index.
                    if (IndexExists("xaf_PartnerRegister", "pr_email") == false)
                        ExecuteCmdWithExcep("CREATE  UNIQUE INDEX pr_email ON xaf_PartnerRegister (\tUserEmailLowerCase ASC)");
                }

                result.Success = true;
            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        public Result InitializeFileChangeLogTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeFileChangeLogTable();
                result.Success = true;


            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }
        public Result InitializeFileIndexTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeFileIndexTable();
                result.Success = true;


            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }
        public Result InitializeFileTagTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeFileTagTable();
                result.Success = true;


            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        public Result InitializeLocalizeTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeLocalizeTable();
                result.Success = true;

            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        public Result InitializeSubtaskTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeSubtaskTable();
                result.Success = true;

            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        public Result InitializeBackgroundTaskTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeBackgroundTaskTable();
                result.Success = true;
            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        public Result InitializeResellerTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeResellerTable();
                result.Success = true;
            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        public Result InitializeLocksTable()
        {
            Result result = new Result();
            try
            {
                m_Database.InitializeLocksTable();
                result.Success = true;

            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }
            return result;
        }

        /// <summary>
        /// The only Initialize method that writes to debug output, on entry and with the exception
        /// message on failure; Debug.WriteLine calls are compiled only into DEBUG builds, so
        /// release builds report failure through Reason alone.
        /// </summary>
        public Result InitializeScoreBoard()
        {
            Result result = new Result();
            Debug.WriteLine("[GladDBScoreBoard]create");
            try
            {
                m_Database.InitializeScoreBoard();
                result.Success = true;
            }
            catch (Exception excep)
            {
                Debug.WriteLine("[GladDBScoreBoard]create, excep:" + excep.Message);
                result.Reason = excep.Message;
            }
            return result;
        }
    }
}
