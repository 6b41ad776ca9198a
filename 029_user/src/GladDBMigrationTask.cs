/*
 * Copies a fixed set of tables from the source databases reached through DBTable and GladLogginDB
 * into a destination database named by a connection string, on a background thread, with progress
 * fields another thread can poll. TaskProcessor first creates the destination schema, then runs
 * one Migrate step per table; each step reads the whole source table into a DataTable and inserts
 * its rows through the destination wrappers near the end of the class. Task counters track steps,
 * and sub-task counters track rows or schema calls within a step. Setting m_Cancled makes the next
 * CheckStoped throw, which ends the run as failed; only a complete run stores the new connection
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Threading;
namespace user
{
    public class GladDBMigrationTask
    {
        /// <summary>
        /// Destination database, resolved from the connection string in the constructor. Every
        /// insert, transaction and batch copy goes to it, while every source read goes through
        /// DBTable or GladLogginDB instead.
        /// </summary>
        GladDatabaseInterface m_Database = null;
        /// <summary>
        /// Number of top-level steps for this run, set at the start of TaskProcessor and lowered
        /// when logging is off; m_TaskProcessed below counts the finished ones, and both are
        /// reported by GetStatus.
        /// </summary>
        public int m_TotalTaskCount = 0;
        public int m_TaskProcessed = 0;
        /// <summary>
        /// Label of the current step for GetStatus. Each Migrate method sets it twice: once while
        /// counting and reading the source, once while copying.
        /// </summary>
        public String m_CurrentTaskDesc = "";

        /// <summary>
        /// Size of the current step: the number of schema calls for InitializeSchema, or the source
        /// row count for a Migrate step. Every step overwrites it, so it never holds a running
        /// total across steps.
        /// </summary>
        public long m_SubTaskCount = 0;
        /// <summary>
        /// Rows or schema calls done in the current step. The batch copy helpers receive it by ref
        /// and advance it directly, and CopyDataTable also uses it, not its loop indexes, to find
        /// the last row.
        /// </summary>
        public long m_SubTaskProcessed = 0;

        /// <summary>
        /// Set from outside to request a stop. It is only read in CheckStoped, so a table copied
        /// through CopyDataTable or a database batch copy finishes before the stop takes effect.
        /// </summary>
        public bool m_Cancled = false;
        /// <summary>
        /// Starts as pending, becomes running when the worker starts, and ends as succeed or
        /// failed; a cancelled run also ends as failed.
        /// </summary>
        public DBMIGTaskStatus m_Status = DBMIGTaskStatus.pending;
        /// <summary>
        /// Empty on success; on failure it holds the exception message, or the text returned by the
        /// registry write.
        /// </summary>
        public String m_ResultDesc = "";

        /// <summary>
        /// Used twice: InitializeSchema builds its own schema manager from it, and at the end of a
        /// complete run it is encrypted and written to the registry.
        /// </summary>
        string m_ConnString = "";
        string m_DBName = "";

        /// <summary>
        /// When true, the logging tables and xaf_Quota are neither created nor copied, and the step
        /// and sub-task totals are lowered.
        /// </summary>
        bool m_NoLogging = false;

        //Batch commitment
        public int m_BatchSize = 1000;
        /// <summary>
        /// Only records the settings and looks up the destination; nothing is read or written until
        /// StartTask. NoLogging fixes for the whole run which tables are included.
        /// </summary>
        public GladDBMigrationTask(String ConnString, String DBName, bool NoLogging)
        {
            m_ConnString = ConnString;
            m_DBName = DBName;
            m_NoLogging = NoLogging;
            m_Database = GladDatabaseMgr.GetDBByConnString(ConnString);
        }

        /// <summary>
        /// Type reported by the destination database; AddBandwidtheRecord checks it to pick the
        /// usage column name.
        /// </summary>
        public DatabaseType DBType
        {
            get
            {
                return m_Database.Type;
            }
        }

        /// <summary>
        /// Sub-type of the destination; the audit, file change log and named value steps check it
        /// to choose a MySQL or PostgreSQL batch copy over row-by-row inserts.
        /// </summary>
        public DatabaseType DBSubType
        {
            get
            {
                return m_Database.SubType;
            }
        }
        /// <summary>
        /// Runs TaskProcessor on a new thread and returns at once. The caller learns the outcome
        /// only by polling GetStatus or the public fields.
        /// </summary>
        public void StartTask()
        {
            ThreadStart tsProcessor = new ThreadStart(TaskProcessor);
            Thread thProcessor = new Thread(tsProcessor);
            thProcessor.Start();
        }

        /// <summary>
        /// Seven fields joined by '^' in this order: status, result text, total steps, steps done,
        /// step label, sub-task size, sub-task done. For example, a running task at step 5 of 15
        /// that has copied 1200 of 2500 rows gives "running^^15^4^Copy over team folder
        /// records^2500^1200".
        /// </summary>
        public String GetStatus()
        {
            return this.m_Status.ToString() +"^"+this.m_ResultDesc +"^"+ m_TotalTaskCount + "^"+m_TaskProcessed+"^"+ this.m_CurrentTaskDesc
                   +"^"+this.m_SubTaskCount+"^"+this.m_SubTaskProcessed;
        }
        
        /// <summary>
        /// Worker body. It runs every step in a fixed order, bumping m_TaskProcessed and checking
        /// for cancellation after each one, and turns any exception from a step, a schema call or a
        /// cancellation into a failed status carrying the message.
        /// </summary>
        void TaskProcessor()
        {
            // With logging there are 15 steps: schema, two peer share steps, quota, two share
            // steps, user, seven logging tables and named values. Without logging, 15 - 8 = 7
            // leaves schema, the two peer share steps, the two share steps, user and named values.
            m_TotalTaskCount = 15;
            m_TaskProcessed = 0;
            m_Status = DBMIGTaskStatus.running;
            
            //Check whether the logging related tables exist
            if (m_NoLogging == false)
            {
                // These checks run before the main try, so any error they raise is dropped here
                // and the migration goes on regardless.
                try
                {
                    GladDBAuditTrace.TableExists();
                    GladDBBandwidth.TableExists();
                    GladDBDevices.TableExists();
                    GladDBFileChangeLog.TableExists();
                    GladDBFiles.TableExists();
                    GladDBFileTags.TableExists();
                    GladDBLocalize.TableExists();
                    GladDBFileMeta.TableExists();

                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Takes out the seven logging table steps and the quota step.
                m_TotalTaskCount -= 8;
            }
            // Every step below throws on failure, so the first failing step stops the run and the
            // remaining steps are not attempted.
            try
            {
                
                // Schema creation comes first so that every later step inserts into tables that
                // already exist on the destination.
                InitializeSchema();
                m_TaskProcessed++;
                CheckStoped();

                
                // Each Migrate step resets m_SubTaskCount and m_SubTaskProcessed for itself, so
                // GetStatus shows progress within the current step only.
                MigratePeerShare();
                m_TaskProcessed++;
                CheckStoped();

                MigratePeerSharePermisison();
                m_TaskProcessed++;
                CheckStoped();

                if (m_NoLogging == false)
                {
                    //We will not migrate xaf_quota if the m_NoLogging is true, xaf_quota
                    //is part of user db, but intentionally moved to logging db, owing to 
                    //estimation of about 300% performance improvement
                    MigrateQuota();
                    m_TaskProcessed++;
                    CheckStoped();
                    
                }
                

                MigrateShare();
                m_TaskProcessed++;
                CheckStoped();

                MigrateSharePermission();
                m_TaskProcessed++;
                CheckStoped();

                MigrateUser();
                m_TaskProcessed++;
                CheckStoped();


                if (m_NoLogging == false)
                {
                    //If the logging is turned on, we need to migrate the following tables,
                    //which are less important overall.  if we finsh this before the user
                    //created table, then we can't turn on the logging feature, which we want
                    //to do whenever possible
                    
                    MigrateFileTags();
                    m_TaskProcessed++;
                    CheckStoped();

                    MigrateLocalize();
                    m_TaskProcessed++;
                    CheckStoped();

                    MigrateAuditTrace();
                    m_TaskProcessed++;
                    CheckStoped();

                    MigrateBandwidth();
                    m_TaskProcessed++;
                    CheckStoped();

                    MigrateDevices();
                    m_TaskProcessed++;
                    CheckStoped();

                    MigrateFileChangeLog();
                    m_TaskProcessed++;
                    CheckStoped();

                    MigrateFileMeta();
                    m_TaskProcessed++;
                    CheckStoped();
                   
                }

                // Named values are copied last, after the logging tables when those are included.
                // This step also leaves out duplicate records.
                MigrateNamedValue();
                m_TaskProcessed++;
                CheckStoped();

                //now write this update to registry                
                string ret = TallanorCloud.AddRegValue("DBConn",AccessTicket.Encrypt(m_ConnString, 1));
                // A null or empty return from the registry write counts as success; any other text
                // is kept as the failure reason.
                if (String.IsNullOrEmpty(ret))
                {
                    // Only after a successful write is the database manager notified and the
                    // status set to succeed.
                    GladDatabaseMgr.NotifyDBConfigChange();
                    m_Status = DBMIGTaskStatus.succeed;
                    m_ResultDesc = "";
                }
                else
                {
                    m_Status = DBMIGTaskStatus.failed;
                    m_ResultDesc = ret;
                }

              
            }
            catch (Exception ex)
            {
                // Reached on a failed schema call, a read that returns no rows, any insert error,
                // or cancellation, whose message is "Task cancelled".
                m_Status = DBMIGTaskStatus.failed;
                m_ResultDesc = ex.Message;
            }
                                    
        }

        /// <summary>
        /// Called between steps, between schema calls, and after each row in the row-by-row Migrate
        /// methods. Throwing lets the single catch in TaskProcessor handle a stop the same way as
        /// any other failure.
        /// </summary>
        void CheckStoped()
        {
            if (m_Cancled)
            {
                throw new Exception("Task cancelled");
            }
            
        }
        //Now we are using the MySQL Database, we'll setup the same table schema
        void InitializeSchema()
        {
            Result ret = null;
            // 18 matches the number of schema calls made when logging is on.
            m_SubTaskCount = 18;
            m_SubTaskProcessed = 0;
            m_CurrentTaskDesc = "Initialize DB schema";
            //These "count" should match the number of schema initialzation calls
            GladDBSchemaMgr schemaMgr = new GladDBSchemaMgr(m_ConnString);

            //Since Table schema creation is in the order of user table, logging table, we can't turn on
            //log processing switch even this conversion is done.
            if (m_NoLogging == true)
            {
                m_SubTaskCount -= 8;
            }
            // Each call returns a Result. A false Success is raised as an exception carrying
            // Reason, which TaskProcessor then stores in m_ResultDesc.
            ret = schemaMgr.InitializeUserTable();            
            if (ret.Success == false) throw new Exception(ret.Reason);
            m_SubTaskProcessed++;
            CheckStoped();

            ret = schemaMgr.InitializeNamedValueTable();
            if (ret.Success == false) throw new Exception(ret.Reason);
            m_SubTaskProcessed++;
            CheckStoped();
            
            // The quota table is only created with logging on, just as MigrateQuota only runs with
            // logging on.
            if (m_NoLogging == false)
            {
                ret = schemaMgr.InitializeQuotaTable();
                if (ret.Success == false) throw new Exception(ret.Reason);
                m_SubTaskProcessed++;
                CheckStoped();
            }

            ret = schemaMgr.InitializeShareTable();
            if (ret.Success == false) throw new Exception(ret.Reason);
            m_SubTaskProcessed++;
            CheckStoped();


            ret = schemaMgr.InitializeSharePermsTable();
            if (ret.Success == false) throw new Exception(ret.Reason);
            m_SubTaskProcessed++;
            CheckStoped();


            ret = schemaMgr.InitializePeerShareTable();
            if (ret.Success == false) throw new Exception(ret.Reason);
            m_SubTaskProcessed++;
            CheckStoped();
            

            ret = schemaMgr.InitializePeerSharePermsTable();
            if (ret.Success == false) throw new Exception(ret.Reason);
            m_SubTaskProcessed++;
            CheckStoped();

            // This block creates the logging tables and also the sub-task, locks and score board
            // tables, so with NoLogging those three are not created either.
            if (m_NoLogging == false)
            {

                ret = schemaMgr.InitializeAuditTraceTable();
                if (ret.Success == false) throw new Exception(ret.Reason);
                m_SubTaskProcessed++;
                CheckStoped();


                ret = schemaMgr.InitializeBandwidthTable();
                if (ret.Success == false) throw new Exception(ret.Reason);
                m_SubTaskProcessed++;
                CheckStoped();


                ret = schemaMgr.InitializeDeviceTable();
                if (ret.Success == false) throw new Exception(ret.Reason);
                m_SubTaskProcessed++;
                CheckStoped();


                ret = schemaMgr.InitializeFileChangeLogTable();
                if (ret.Success == false) throw new Exception(ret.Reason);
                m_SubTaskProcessed++;
                CheckStoped();


                ret = schemaMgr.InitializeFileIndexTable();
                if (ret.Success == false) throw new Exception(ret.Reason);
                m_SubTaskProcessed++;
                CheckStoped();


                ret = schemaMgr.InitializeFileTagTable();
                if (ret.Success == false) throw new Exception(ret.Reason);
                m_SubTaskProcessed++;
                CheckStoped();


                ret = schemaMgr.InitializeLocalizeTable();
                if (ret.Success == false) throw new Exception(ret.Reason);
                m_SubTaskProcessed++;
                CheckStoped();

                ret = schemaMgr.InitializeFileMetaTable();
                if (ret.Success == false) throw new Exception(ret.Reason);
                m_SubTaskProcessed++;
                CheckStoped();

                ret = schemaMgr.InitializeSubtaskTable();
                if (ret.Success == false) throw new Exception(ret.Reason);
                m_SubTaskProcessed++;
                CheckStoped();

                ret = schemaMgr.InitializeLocksTable();
                if (ret.Success == false) throw new Exception(ret.Reason);
                m_SubTaskProcessed++;

                ret = schemaMgr.InitializeScoreBoard();
                if (ret.Success == false) throw new Exception(ret.Reason);
                m_SubTaskProcessed++;
                
                CheckStoped();

             
            }
           
        }

        /// <summary>
        /// Signature shared by every transactional row inserter, so that CopyDataTable can run any
        /// of them on its own connection and transaction.
        /// </summary>
        public delegate void AddRecordDelegate(GladDataBaseConnection Conn, DbTransaction DbT, DataRow dr);
        /// <summary>
        /// Inserts every row of dt through Delegate on one connection, in transactions of
        /// m_BatchSize rows. The caller must have reset m_SubTaskProcessed to 0 beforehand, because
        /// that counter is what detects the last row.
        /// </summary>
        void CopyDataTable(DataTable dt, AddRecordDelegate Delegate)
        {
            // Ceiling division: 2500 rows with a batch size of 1000 give 2, plus 1 for the
            // remainder, so 3 batches of 1000, 1000 and 500 rows. A batch size of 0 throws
            // DivideByZeroException here.
            int batchcount =  dt.Rows.Count/m_BatchSize;
            if (dt.Rows.Count%m_BatchSize != 0) batchcount++;
            using (GladDataBaseConnection Conn = GetDbConnection())
            {   
                for (int i = 0; i < batchcount; i++)
                {                    
                    // Each batch has its own transaction, so rows from batches already committed
                    // stay on the destination if a later insert throws.
                    using (DbTransaction DbT = Conn.StartTranscation())
                    {
                        for (int j = 0; j < m_BatchSize; j++)
                        {
                            // Row index i * m_BatchSize + j walks the table in order: batch 2 with
                            // size 1000 starts at row 2000.
                            Delegate(Conn, DbT, dt.Rows[i * m_BatchSize + j]);
                            m_SubTaskProcessed++;
                            // Ends the last, short batch. In the 2500 row example, row 2499 brings
                            // the counter to 2500 and the inner loop stops instead of indexing
                            // past the end of the table.
                            if (m_SubTaskProcessed == dt.Rows.Count)
                            {
                                break;
                            }
                        }
                        // Commit runs for a full batch and for the short final batch alike.
                        DbT.Commit();
                    } 
                    
                    // After the final commit the outer loop stops too. With an exact multiple such
                    // as 2000 rows, this is reached at the end of batch 2, which is the last batch
                    // anyway.
                    if (m_SubTaskProcessed == dt.Rows.Count)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same batching as CopyDataTable, except that a row whose NvGuid is a key in Dups is not
        /// inserted. Skipped rows still advance m_SubTaskProcessed, so the counter still reaches
        /// Rows.Count and ends both loops.
        /// </summary>
        void CopyNamedValueDataTable(DataTable dt, AddRecordDelegate Delegate, Dictionary<String, String> Dups)
        {
            int batchcount = dt.Rows.Count / m_BatchSize;
            if (dt.Rows.Count % m_BatchSize != 0) batchcount++;
            using (GladDataBaseConnection Conn = GetDbConnection())
            {
                for (int i = 0; i < batchcount; i++)
                {
                    using (DbTransaction DbT = Conn.StartTranscation())
                    {
                        for (int j = 0; j < m_BatchSize; j++)
                        {
                            DataRow dr = dt.Rows[i * m_BatchSize + j];
                            // The NvGuid is compared in its string form, the same form
                            // GetDuplicatedNamedValueEntrys uses for the keys it stores.
                            Guid Nvuid = DBTable.GetGuid(dr["NvGuid"]);
                            if (Dups.ContainsKey(Nvuid.ToString()) == false)
                            {
                                Delegate(Conn, DbT, dt.Rows[i * m_BatchSize + j]);
                            }
                                
                            m_SubTaskProcessed++;
                            if (m_SubTaskProcessed == dt.Rows.Count)
                            {
                                break;
                            }
                        }
                        DbT.Commit();
                    }

                    if (m_SubTaskProcessed == dt.Rows.Count)
                    {
                        break;
                    }
                }
            }
        }

        //Copy Actitvity Records
        void MigrateAuditTrace()
        {
            // Only audit records from the last 365 days are counted and copied.
            m_CurrentTaskDesc = "Enumerating audit trace records";
            // The cutoff is computed once from the local clock and used for both the count and the
            // query, so the two agree on it.
            DateTime SinceTime = DateTime.Now.AddDays(-365);
            // If the count is 0 the step ends here and nothing is read or copied.
            m_SubTaskCount = GladLogginDB.GetRecordCountSince("xaf_Audit", "TimeStamp", SinceTime);
            m_SubTaskProcessed = 0;
            if (m_SubTaskCount == 0) return;
            using (DbCommand dbCmd = GladLogginDB.CreateDBCmd("SELECT * FROM xaf_Audit WHERE TimeStamp>@SinceTime"))
            {
               GladLogginDB.SetDBCommandTimeOut(dbCmd, 1200);
               dbCmd.CommandType = CommandType.Text;
               GladLogginDB.AddParameter(dbCmd, "SinceTime", SinceTime);
               DataTable table = GladLogginDB.GetData(dbCmd);
               // A nonzero count followed by an empty read is treated as an error, which fails the
               // whole task instead of skipping the table.
               if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over audit trace records";
                using (table)
                {
                    // MySQL and PostgreSQL destinations use their own batch copy, which advances
                    // m_SubTaskProcessed through the ref; any other sub-type falls back to
                    // CopyDataTable with AddAuditTraceRecord.
                    if (DBSubType == DatabaseType.mysql)
                    {
                        GladMySqlDatabase my = m_Database as GladMySqlDatabase;
                        my.BatchCopyAuditTrace(table, ref m_SubTaskProcessed);
                        
                    }
                    else if (DBSubType == DatabaseType.postgres)
                    {
                        GladPostgresDatabase my = m_Database as GladPostgresDatabase;
                        my.BatchCopyAuditTrace(table, ref m_SubTaskProcessed);                                              
                    }
                    else
                    {                    
                   CopyDataTable(table, new AddRecordDelegate(AddAuditTraceRecord));
                    }
                }
            }
        }

        //Copy Bandwidth
        void MigrateBandwidth()
        {
            m_CurrentTaskDesc = "Enumerating bandwidth usage records";
            // The whole table is counted and copied, with no date filter, unlike the audit
            // records.
            m_SubTaskCount = GladLogginDB.GetRecordCount("xaf_Bandwidth");
            m_SubTaskProcessed = 0;
            if (m_SubTaskCount == 0) return;
            using (DbCommand dbCmd = GladLogginDB.CreateDBCmd("SELECT * FROM xaf_Bandwidth"))
            {
                GladLogginDB.SetDBCommandTimeOut(dbCmd, 1200);
                dbCmd.CommandType = CommandType.Text;
                DataTable table = GladLogginDB.GetData(dbCmd);
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over bandwidth usage records";
                using (table)
                {

                    // Rows are inserted one statement at a time, without a transaction, with a
                    // cancellation check after each row, so a stop leaves the rows already
                    // inserted in place.
                    foreach (DataRow dr in table.Rows)
                    {
                        AddBandwidtheRecord(dr);
                        m_SubTaskProcessed++;
                        CheckStoped();
                    }
                }
            }
        }

        //Copy Device
        void MigrateDevices()
        {
            m_CurrentTaskDesc = "enumerating device records";
            m_SubTaskCount = GladLogginDB.GetRecordCount("xaf_Devices");
            m_SubTaskProcessed = 0;
            if (m_SubTaskCount == 0) return;
            using (DbCommand dbCmd = GladLogginDB.CreateDBCmd("SELECT * FROM xaf_Devices"))
            {
                GladLogginDB.SetDBCommandTimeOut(dbCmd, 1200);
                dbCmd.CommandType = CommandType.Text;
                DataTable table = GladLogginDB.GetData(dbCmd);
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over device records";
                using (table)
                {
                    // Copied in batches through CopyDataTable, with no cancellation check until
                    // the whole table is done.
                    CopyDataTable(table, new AddRecordDelegate(AddDeviceRecord));
                }
            }
        }

        void MigrateFileMeta()
        {
            m_CurrentTaskDesc = "Enumerating file meta records";
            m_SubTaskCount = GladLogginDB.GetRecordCount("xaf_FileMeta");
            m_SubTaskProcessed = 0;
            if (m_SubTaskCount == 0) return;
            using (DbCommand dbCmd = GladLogginDB.CreateDBCmd("SELECT * FROM xaf_FileMeta"))
            {
                GladLogginDB.SetDBCommandTimeOut(dbCmd, 1200);
                dbCmd.CommandType = CommandType.Text;
                DataTable table = GladLogginDB.GetData(dbCmd);
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over file change meta records";
                using (table)
                {
                    // Same batched copy as the device records, using AddFileMetaRecord.
                    CopyDataTable(table, new AddRecordDelegate(AddFileMetaRecord));
                }
            }
        }

        void MigrateFileChangeLog()
        {
            m_CurrentTaskDesc = "Enumerating file change log records";
            m_SubTaskCount = GladLogginDB.GetRecordCount("xaf_FileChangeLog");
            m_SubTaskProcessed = 0;
            if (m_SubTaskCount == 0) return;
            using (DbCommand dbCmd = GladLogginDB.CreateDBCmd("SELECT * FROM xaf_FileChangeLog"))
            {
                GladLogginDB.SetDBCommandTimeOut(dbCmd, 1200);
                dbCmd.CommandType = CommandType.Text;                            
                DataTable table = GladLogginDB.GetData(dbCmd);
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over file change log records";
                using (table)
                {
                    // Same three-way choice as the audit records: a database batch copy for MySQL
                    // or PostgreSQL, otherwise CopyDataTable with AddFileChangeRecord.
                    if (DBSubType == DatabaseType.mysql)
                    {
                        GladMySqlDatabase my = m_Database as GladMySqlDatabase;
                        my.BatchCopyFileChangeLog(table, ref m_SubTaskProcessed);

                    }
                    else if (DBSubType == DatabaseType.postgres)
                    {
                        GladPostgresDatabase my = m_Database as GladPostgresDatabase;
                        my.BatchCopyFileChangeLog(table, ref m_SubTaskProcessed);                        
                    }

                    else
                    {
                   CopyDataTable(table, new AddRecordDelegate(AddFileChangeRecord));
                    }
                }
            }
        }

        void MigrateFileTags()
        {
            m_CurrentTaskDesc = "Enumerate file tag records";
            m_SubTaskCount = GladLogginDB.GetRecordCount("xaf_FileTags");
            m_SubTaskProcessed = 0;
            if (m_SubTaskCount == 0) return;
            using (DbCommand dbCmd = GladLogginDB.CreateDBCmd("SELECT * FROM xaf_FileTags"))
            {
                GladLogginDB.SetDBCommandTimeOut(dbCmd, 1200);
                dbCmd.CommandType = CommandType.Text;
                DataTable table = GladLogginDB.GetData(dbCmd);
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over file tag records";
                using (table)
                {

                    // Copied one row at a time outside any transaction, with a cancellation check
                    // after each row, like the bandwidth records.
                    foreach (DataRow dr in table.Rows)
                    {
                        AddFileTagRecord(dr);
                        m_SubTaskProcessed++;
                        CheckStoped();
                    }
                }
            }
        }

        void MigrateLocalize()
        {
            m_CurrentTaskDesc = "Enumerate localized string records";
            m_SubTaskCount = GladLogginDB.GetRecordCount("xaf_LocalTrans");
            m_SubTaskProcessed = 0;
            if (m_SubTaskCount == 0) return;
            using (DbCommand dbCmd = GladLogginDB.CreateDBCmd("SELECT * FROM xaf_LocalTrans"))
            {
                GladLogginDB.SetDBCommandTimeOut(dbCmd, 1200);
                dbCmd.CommandType = CommandType.Text;
                DataTable table = GladLogginDB.GetData(dbCmd);
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over localized string records";
                using (table)
                {

                    // Same row-by-row copy as the file tags, using AddLocalTranRecord.
                    foreach (DataRow dr in table.Rows)
                    {
                        AddLocalTranRecord(dr);
                        m_SubTaskProcessed++;
                        CheckStoped();
                    }
                }
            }
        }

        //By Design Convert bool 
        public static bool SafeConvertToBool(Object o)
        {
            // A DBNull becomes false, so a missing flag is written as false rather than null.
            if (DBNull.Value.Equals(o)) return false;
            try
            {
                // Unboxing succeeds only for a boxed bool; any other type throws
                // InvalidCastException, which the catch below absorbs.
                return (bool)o;
            }
            catch (Exception )
            {
               
            }

            // Fallback for values that are not bool: only the text "1" gives true. For example, a
            // boxed integer 1 prints "1" and becomes true, while 0, 2 or the string "true" become
            // false.
            if (o.ToString() == "1") return true; else return false;
        }

        //By Design Convert long 
        public static Int64 SafeConvertToLong(Object o)
        {
            // A DBNull becomes 0.
            if (DBNull.Value.Equals(o)) return 0;
            try
            {
                // Unboxing to Int64 only works for a boxed long; a boxed Int32 throws here and
                // falls through to parsing.
                return (Int64)o;
            }
            catch (Exception )
            {

            }

            // For example, a boxed Int32 of 3 prints "3" and parses to 3. Text that is not a whole
            // number makes Int64.Parse throw, and that exception fails the task.
            return Int64.Parse(o.ToString());            
        }

        /* For each (UserGuid, Name, Tag) that has more than one record, all but
         * the most recently accessed record are put into a dictionary keyed by
         * NvGuid, so that those records are skipped during the migration.
         * 
         * Since this is ramdom search needed, need to insert guid into a hashmap                  
         */
        void GetDuplicatedNamedValueEntrys(Guid UserGuid, String Name, String Tag, Dictionary<string, string> Dups)
        {
            // Ascending LastAccessTime puts the most recently accessed record last.
            using (DbCommand cmd = DBTable.CreateDBCmd("SELECT * FROM xaf_NamedValue WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag ORDER BY LastAccessTime"))
            {
                DBTable.AddParameter(cmd, "UserGuid", UserGuid);
                DBTable.AddParameter(cmd, "Name", Name);
                DBTable.AddParameter(cmd, "Tag", Tag);
                DataTable table = DBTable.GetData(cmd);

                // This lookup is only made for groups that the grouping query reported with more
                // than one row, so an empty result here is treated as an error and fails the run.
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to verify namedvalue table, conflict result");
                using (table)
                {
                    //loop to add the first n-1, because the last one is the latest update
                    //that one should be copied into new schema
                    //set Dups[key]=value, so the next migration will be aware of this
                    //and treated as dups, so that not migrated                    
                    for (int i = 0; i < table.Rows.Count - 1; i++)
                    {
                        // For example, three records with access times t1 < t2 < t3 give i = 0 and
                        // 1, so the NvGuids of t1 and t2 go into Dups and the t3 record is
                        // migrated.
                        Guid guValue = DBTable.GetGuid(table.Rows[i]["NvGuid"]);
                        try
                        {
                            // Key and value are the same GUID string, and only the key is checked
                            // later. Assigning through the indexer overwrites an existing key
                            // instead of adding a second one.
                            Dups[guValue.ToString()] = guValue.ToString();
                        }
                        catch (Exception )
                        {
                               
                        }
                        
                    }
                }
            }
        }

         /// <summary>
         /// Finds every (UserGuid, Name, Tag) group with more than one row and fills Dups, through
         /// one query per such group, with the NvGuids of the records to leave out.
         /// </summary>
         void GetDuplicatedNamedValueEntrys( Dictionary<string, string> Dups)
        {            
            // Sorting by count in descending order puts every group that has duplicates first.
            using (DbCommand cmd = DBTable.CreateDBCmd("SELECT Count(NvGuid) as TotalCount, UserGuid, Name, Tag FROM xaf_namedvalue group by UserGuid, Name, Tag order by Count(NvGuid) desc;"))
            {
                DBTable.SetDBCommandTimeOut(cmd, 1200);
                cmd.CommandType = CommandType.Text;
                DataTable table = DBTable.GetData(cmd);

                // An empty result is an error; MigrateNamedValue only calls this after its own
                // count was nonzero.
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to verify namedvalue table");
                using (table)
                {
                    foreach (DataRow dr in table.Rows)
                    {
                        Int64 TotalCount = SafeConvertToLong(dr["TotalCount"]);
                        Guid UserGuid = DBTable.GetGuid(dr["UserGuid"]);
                        // A DBNull Name or Tag reads as null, and such a group is not checked
                        // for duplicates.
                        String   Name = dr["Name"] as string;
                        string Tag = dr["Tag"] as string;
                        // Because of the descending sort, the first group with a count of 1 means
                        // all later groups also have 1, so the loop stops there. For example,
                        // counts 3, 2, 1, 1 process only the first two groups.
                        if (TotalCount == 1) break;
                        if (Name == null || Tag == null) continue;
                        GetDuplicatedNamedValueEntrys(UserGuid, Name, Tag, Dups);                    
                    }
                }
            }
        }

         void MigrateNamedValue()
        {
            m_CurrentTaskDesc = "Enumerat settings record";
            m_SubTaskCount = DBTable.GetRecordCount("xaf_NamedValue");
            m_SubTaskProcessed = 0;
            // An empty table skips duplicate detection entirely.
            if (m_SubTaskCount == 0) return;

            m_CurrentTaskDesc = "fix duplicated system settings records";
            // Keys are the NvGuid strings of records to leave out. The dictionary is filled before
            // the copy and is read by the batch copy or by CopyNamedValueDataTable.
            Dictionary<String, String> Dups = new Dictionary<string, string>();

            GetDuplicatedNamedValueEntrys(Dups);
            using (DbCommand cmd = DBTable.CreateDBCmd("SELECT * FROM xaf_NamedValue"))
            {
                // This read gets a timeout ten times that of the other reads, 12000 against 1200.
                DBTable.SetDBCommandTimeOut(cmd, 12000);
                cmd.CommandType = CommandType.Text;
                 
                DataTable table = DBTable.GetData(cmd);
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over system settings records";
                using (table)
                {
                    // Same three-way choice as the other large tables, with Dups passed along so
                    // that duplicates are left out on every path.
                    if (DBSubType == DatabaseType.mysql)
                    {
                        GladMySqlDatabase my = m_Database as GladMySqlDatabase;
                        my.BatchCopyNamedValue(table, ref m_SubTaskProcessed, Dups);
                        
                    }
                    else if (DBSubType == DatabaseType.postgres)
                    {
                        GladPostgresDatabase my = m_Database as GladPostgresDatabase;
                        my.BatchCopyNamedValue(table, ref m_SubTaskProcessed, Dups);
                    }
                    
                    else
                    {
                        CopyNamedValueDataTable(table, new AddRecordDelegate(AddNameValueRecord), Dups);
                    }
                }
            }
        }

         void MigratePeerShare()
        {
            m_CurrentTaskDesc = "enumerate share records";
            m_SubTaskCount = DBTable.GetRecordCount("xaf_PeerShare");
            m_SubTaskProcessed = 0;
            if (m_SubTaskCount == 0) return;
            using (DbCommand cmd = DBTable.CreateDBCmd("SELECT * FROM xaf_PeerShare"))
            {
                DBTable.SetDBCommandTimeOut(cmd, 1200);
                cmd.CommandType = CommandType.Text;
                DataTable table = DBTable.GetData(cmd);
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over share records";
                using (table)
                {
                    // Peer shares are copied before their permission records, which is the next
                    // step.
                    CopyDataTable(table, new AddRecordDelegate(AddPeerShareRecord));
                }
            }
        }

         void MigratePeerSharePermisison()
        {
            m_CurrentTaskDesc = "Enumerate share permisison records";
            // Counted and read through DBTable, the same source as the other user tables.
            m_SubTaskCount = DBTable.GetRecordCount("xaf_PeerPermission");
            m_SubTaskProcessed = 0;
            if (m_SubTaskCount == 0) return;
            using (DbCommand cmd = DBTable.CreateDBCmd("SELECT * FROM xaf_PeerPermission"))
            {
                DBTable.SetDBCommandTimeOut(cmd, 1200);
                cmd.CommandType = CommandType.Text;
                DataTable table = DBTable.GetData(cmd);
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over share permisison records";
                using (table)
                {
                    CopyDataTable(table, new AddRecordDelegate(AddPeerSharePermRecord));
                }
            }
        }

         void MigrateQuota()
        {
            m_CurrentTaskDesc = "Enumerate storage quota/usage records";
            // Read through DBTable like the user tables, even though this step only runs when
            // logging is on.
            m_SubTaskCount = DBTable.GetRecordCount("xaf_Quota");
            m_SubTaskProcessed = 0;
            if (m_SubTaskCount == 0) return;
            using (DbCommand cmd = DBTable.CreateDBCmd("SELECT * FROM xaf_Quota"))
            {
                DBTable.SetDBCommandTimeOut(cmd, 1200);
                cmd.CommandType = CommandType.Text;
                DataTable table = DBTable.GetData(cmd);
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over storage quota/usage records";
                using (table)
                {
                    CopyDataTable(table, new AddRecordDelegate(AddQuotaRecord));
                }
            }
        }

         void MigrateShare()
        {
            m_CurrentTaskDesc = "Enumerate over team folder records";
            m_SubTaskCount = DBTable.GetRecordCount("xaf_share");
            m_SubTaskProcessed = 0;
            if (m_SubTaskCount == 0) return;
            using (DbCommand cmd = DBTable.CreateDBCmd("SELECT * FROM xaf_share"))
            {
                DBTable.SetDBCommandTimeOut(cmd, 1200);
                cmd.CommandType = CommandType.Text;
                DataTable table = DBTable.GetData(cmd);
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over team folder records";
                using (table)
                {
                    // Team folder records use the same batched copy as the other user tables,
                    // through AddShareRecord.
                    CopyDataTable(table, new AddRecordDelegate(AddShareRecord));
                }
            }
        }

         void MigrateSharePermission()
        {
            m_CurrentTaskDesc = "Enumerate team folder permission records";
            m_SubTaskCount = DBTable.GetRecordCount("xaf_Permission");
            m_SubTaskProcessed = 0;
            if (m_SubTaskCount == 0) return;
            using (DbCommand cmd = DBTable.CreateDBCmd("SELECT * FROM xaf_Permission"))
            {
                DBTable.SetDBCommandTimeOut(cmd, 1200);
                cmd.CommandType = CommandType.Text;
                DataTable table = DBTable.GetData(cmd);
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over team folder permission records";
                using (table)
                {
                    // Permission rows are copied after the team folder records they refer to, each
                    // through AddSharePermRecord.
                    CopyDataTable(table, new AddRecordDelegate(AddSharePermRecord));
                }
            }
        }

         void MigrateUser()
        {
            m_CurrentTaskDesc = "Enumerate user records";
            m_SubTaskCount = DBTable.GetRecordCount("xaf_User");
            m_SubTaskProcessed = 0;
            if (m_SubTaskCount == 0) return;
            using (DbCommand cmd = DBTable.CreateDBCmd("SELECT * FROM xaf_User"))
            {
                DBTable.SetDBCommandTimeOut(cmd, 1200);
                cmd.CommandType = CommandType.Text;
                DataTable table = DBTable.GetData(cmd);
                if (table.Rows == null || table.Rows.Count == 0) throw new Exception("Failed to retrieve records");
                m_CurrentTaskDesc = "Copy over user records";
                using (table)
                {
                    // User records are the last of the core user tables before the logging tables
                    // and named values.
                    CopyDataTable(table, new AddRecordDelegate(AddUserRecord));
                }
            }
        }

        /// <summary>
        /// These five methods forward to m_Database, the destination, unlike DBTable and
        /// GladLogginDB, which are used for reads. Every Add*Record method goes through them, so
        /// every insert lands on the new database.
        /// </summary>
        public DbCommand CreateDBCmd(String Sql)
        {
            return m_Database.CreateDBCmd(Sql);
        }

        public void ExecuteNonQuery(DbCommand cmd)
        {
            // This overload takes no connection or transaction; the row-by-row copies of
            // bandwidth, file tags and localized strings use it.
            m_Database.ExecuteNonQuery(cmd);
        }

        public void AddParameter(DbCommand cmd, String parameterName, Object value)
        {
            m_Database.AddParameter(cmd, parameterName, value);
        }

        public GladDataBaseConnection GetDbConnection()
        {
            return m_Database.GetDbConnection();
        }

        /// <summary>
        /// Transactional overload, used by every inserter that CopyDataTable or
        /// CopyNamedValueDataTable calls.
        /// </summary>
        public void ExecuteNonQuery(GladDataBaseConnection Conn, DbTransaction DbT, DbCommand cmd)
        {
            m_Database.ExecuteNonQuery(Conn, DbT, cmd);
        }

        
        #region each rows of database models
        /// <summary>
        /// Inserts one audit row inside the caller's transaction. Source columns are copied by
        /// name, without any conversion.
        /// </summary>
        void AddAuditTraceRecord(GladDataBaseConnection Conn, DbTransaction DbT, DataRow dr)
        {
            using (DbCommand cmd = CreateDBCmd("INSERT INTO xaf_Audit(DomainId,UserId,UserEmail,FullName,Action,Trace,TimeStamp) VALUES(@DomainId,@UserId,@UserEmail,@FullName,@Action,@Trace,@TimeStamp)"))
            {
                
                cmd.CommandType = CommandType.Text;
                AddParameter(cmd, "DomainId", dr["DomainId"]);
                AddParameter(cmd, "UserId", dr["UserId"]);
                m_Database.AddParameter(cmd, "UserEmail", dr["UserEmail"]);
                AddParameter(cmd, "FullName", dr["FullName"]);
                AddParameter(cmd, "Action", dr["Action"]);
                AddParameter(cmd, "Trace", dr["Trace"]);
                AddParameter(cmd, "TimeStamp", dr["TimeStamp"]);
                ExecuteNonQuery(Conn,DbT, cmd);
            }
        }

        /// <summary>
        /// Runs outside any transaction, one statement per row.
        /// </summary>
        void AddBandwidtheRecord(DataRow dr)
        {
            DbCommand cmd = null;
            // A MySQL destination names the usage column AUsage; the parameter stays @Usage in
            // both forms of the statement.
            if (DBType == DatabaseType.mysql)
                cmd = CreateDBCmd("INSERT INTO xaf_Bandwidth(DomainId,UserId,SlotId,AUsage,Upload) VALUES(@DomainId,@UserId,@SlotId,@Usage, @Upload)");
            else
                cmd = CreateDBCmd("INSERT INTO xaf_Bandwidth(DomainId,UserId,SlotId,Usage,Upload) VALUES(@DomainId,@UserId,@SlotId,@Usage, @Upload)");

            cmd.CommandType = CommandType.Text;
            AddParameter(cmd, "DomainId", dr["DomainId"]);
            AddParameter(cmd, "UserId", dr["UserId"]);
            AddParameter(cmd, "SlotId", dr["SlotId"]);
            // If the source row has no Usage column, the DataRow indexer throws ArgumentException
            // and the catch reads AUsage instead, so sources using either column name can be
            // copied.
            try
            {
                //try to avoid exception by adding null    
                if (dr["Usage"] != null)
                    AddParameter(cmd, "Usage", dr["Usage"]);
                else
                    AddParameter(cmd, "Usage", dr["AUsage"]);
            }
            catch(Exception)
            {
                AddParameter(cmd, "Usage", dr["AUsage"]);
            }
            using (cmd)
            {
                AddParameter(cmd, "Upload", dr["Upload"]);
               
                
                ExecuteNonQuery(cmd);
            }

        }

        /// <summary>
        /// Inserts one device row inside the caller's transaction, copying every column as it is.
        /// </summary>
        void AddDeviceRecord(GladDataBaseConnection Conn, DbTransaction DbT, DataRow dr)
        {
            using (DbCommand cmd = CreateDBCmd("INSERT INTO xaf_Devices(DomainId,UserId,UserEmail,DeviceType, HostName,OsVer, ClientVer, InstanceId, LastLogin, Status) VALUES(@DomainId,@UserId,@UserEmail,@DeviceType, @HostName,@OsVer, @ClientVer, @InstanceId, @LastLogin,@Status)"))
            {

                cmd.CommandType = CommandType.Text;
                AddParameter(cmd, "DomainId", dr["DomainId"]);
                AddParameter(cmd, "UserId", dr["UserId"]);
                AddParameter(cmd, "UserEmail", dr["UserEmail"]);
                AddParameter(cmd, "DeviceType", dr["DeviceType"]);
                AddParameter(cmd, "HostName", dr["HostName"]);
                AddParameter(cmd, "OsVer", dr["OsVer"]);
                AddParameter(cmd, "ClientVer", dr["ClientVer"]);
                AddParameter(cmd, "InstanceId", dr["InstanceId"]);
                AddParameter(cmd, "LastLogin", dr["LastLogin"]);

                AddParameter(cmd, "Status", dr["Status"]);                
                ExecuteNonQuery(Conn, DbT, cmd);
            }
        }

        void AddFileChangeRecord(GladDataBaseConnection Conn, DbTransaction DbT, DataRow dr)
        {
            using (DbCommand cmd = CreateDBCmd("INSERT INTO xaf_FileChangeLog(UserName,UserId,Action,FileName,ResolvedUserId,ResolvedFileName,TimeStamp,ClientIp,DomainId, Note, ResolvedPath, HostId) VALUES(@UserName,@UserId,@Action,@FileName,@ResolvedUserId,@ResolvedFileName,@TimeStamp,@ClientIp,@DomainId, @Desc, @ResolvedPath,@HostId)"))
            {

                cmd.CommandType = CommandType.Text;
                AddParameter(cmd, "UserName", dr["UserName"]);
                AddParameter(cmd, "UserId", dr["UserId"]);
                AddParameter(cmd, "Action", dr["Action"]);
                AddParameter(cmd, "FileName", dr["FileName"]);
                AddParameter(cmd, "ResolvedUserId", dr["ResolvedUserId"]);
                AddParameter(cmd, "ResolvedFileName", dr["ResolvedFileName"]);

                AddParameter(cmd, "TimeStamp", dr["TimeStamp"]);
                AddParameter(cmd, "ClientIp", dr["ClientIp"]);
                AddParameter(cmd, "DomainId", dr["DomainId"]);
                // The destination column Note is bound through a parameter named Desc; the name
                // only has to match the one in the VALUES list.
                AddParameter(cmd, "Desc", dr["Note"]);
                AddParameter(cmd, "ResolvedPath", dr["ResolvedPath"]);
                AddParameter(cmd, "HostId", dr["HostId"]); 
                ExecuteNonQuery(Conn, DbT, cmd);
            }
        }

        /// <summary>
        /// Inserts one file meta row inside the caller's transaction, with no conversion.
        /// </summary>
        void AddFileMetaRecord(GladDataBaseConnection Conn, DbTransaction DbT, DataRow dr)
        {
            using (DbCommand cmd = CreateDBCmd("INSERT INTO xaf_FileMeta (StorageType, Bucket, ContainerHash,FileNameHash, Meta, Tag) Values (@StorageType, @Bucket, @ContainerHash ,@FileNameHash, @Meta,@Tag)"))
            {

                cmd.CommandType = CommandType.Text;
                AddParameter(cmd, "StorageType", dr["StorageType"]);
                AddParameter(cmd, "Bucket", dr["Bucket"]);
                AddParameter(cmd, "ContainerHash", dr["ContainerHash"]);
                AddParameter(cmd, "FileNameHash", dr["FileNameHash"]);
                AddParameter(cmd, "Meta", dr["Meta"]);
                AddParameter(cmd, "Tag", dr["Tag"]);                
                ExecuteNonQuery(Conn, DbT, cmd);
            }
        }

        /// <summary>
        /// Runs outside any transaction, one statement per tag row.
        /// </summary>
        void AddFileTagRecord(DataRow dr)
        {
            using (DbCommand cmd = CreateDBCmd("INSERT INTO xaf_FileTags(DomainId,UserId,FullPath,Tag) VALUES(@DomainId,@UserId,@FullPath,@Tag)"))
            {

                cmd.CommandType = CommandType.Text;
                AddParameter(cmd, "DomainId", dr["DomainId"]);
                AddParameter(cmd, "UserId", dr["UserId"]);
                AddParameter(cmd, "FullPath", dr["FullPath"]);
                AddParameter(cmd, "Tag", dr["Tag"]);
              
                ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Runs outside any transaction, one statement per localized string row.
        /// </summary>
        void AddLocalTranRecord(DataRow dr)
        {
            using (DbCommand cmd = CreateDBCmd("INSERT INTO xaf_LocalTrans      (UpdateTime,FileName,StringKey,LangId,StringValue,UpdateUser,ActionStatus,UniqueKey) VALUES (@UpdateTime ,@FileName ,@StringKey ,@LangId ,@StringValue ,@UpdateUser ,@ActionStatus, @UniqueKey)"))
            {

                cmd.CommandType = CommandType.Text;
                AddParameter(cmd, "UpdateTime", dr["UpdateTime"]);
                AddParameter(cmd, "FileName", dr["FileName"]);
                AddParameter(cmd, "StringKey", dr["StringKey"]);
                AddParameter(cmd, "LangId", dr["LangId"]);
                AddParameter(cmd, "StringValue", dr["StringValue"]);
                AddParameter(cmd, "UpdateUser", dr["UpdateUser"]);
                AddParameter(cmd, "ActionStatus", dr["ActionStatus"]);
                AddParameter(cmd, "UniqueKey", dr["UniqueKey"]);
                
                ExecuteNonQuery(cmd);
            }
        }

        
        /// <summary>
        /// Does not check Dups itself; CopyNamedValueDataTable and the batch copies skip duplicates
        /// before any insert is made.
        /// </summary>
        void AddNameValueRecord(GladDataBaseConnection Conn, DbTransaction DbT, DataRow dr)
        {

            DbCommand cmd = CreateDBCmd("INSERT INTO xaf_NamedValue (UserGuid, Name, Value, Tag, CreateTime, LastAccessTime, NvGuid) Values (@UserGuid, @Name, @Value ,@Tag, @CreateTime,@LastAccessTime, @NvGuid)");
            AddParameter(cmd, "UserGuid", dr["UserGuid"]);
            AddParameter(cmd, "Name", dr["Name"]);
            AddParameter(cmd, "Value", dr["Value"]);
            AddParameter(cmd, "Tag", dr["Tag"]);
            AddParameter(cmd, "CreateTime", dr["CreateTime"]);
            AddParameter(cmd, "LastAccessTime", dr["LastAccessTime"]);
            AddParameter(cmd, "NvGuid", dr["NvGuid"]);
            using (cmd)
            {
                ExecuteNonQuery(Conn, DbT, cmd);
            }
        }

        void AddPeerShareRecord(GladDataBaseConnection Conn, DbTransaction DbT, DataRow dr)
        {
            DbCommand cmd = CreateDBCmd("insert into xaf_PeerShare(ShareUid, OwnerUid, ShareName, PathLocation, IsDir, CreateDate, Expiration, Memo, Password, FileSize) values(@ShareUid, @OwnerUid, @ShareName, @PathLocation, @IsDir, @CreateDate, @Expiration, @Memo, @Password, @FileSize)");
            using (cmd)
            {
                // Parameter names here carry the '@' prefix, unlike the user and audit inserters;
                // both forms are passed to the same AddParameter.
                AddParameter(cmd, "@ShareUid",      dr["ShareUid"]);
                AddParameter(cmd, "@OwnerUid",      dr["OwnerUid"]);
                AddParameter(cmd, "@ShareName",     dr["ShareName"]);
                AddParameter(cmd, "@PathLocation",  dr["PathLocation"]);
                // IsDir goes through SafeConvertToBool, so a source that stores it as a number,
                // text or DBNull is written as a bool.
                AddParameter(cmd, "@IsDir",         SafeConvertToBool(dr["IsDir"]));
                AddParameter(cmd, "@CreateDate",    dr["CreateDate"]);
                AddParameter(cmd, "@Expiration",    dr["Expiration"]);
                AddParameter(cmd, "@Memo",          dr["Memo"]);
                AddParameter(cmd, "@Password",      dr["Password"]);
                AddParameter(cmd, "@FileSize",      dr["FileSize"]);
                ExecuteNonQuery(Conn, DbT, cmd);
            }
        }


        void AddPeerSharePermRecord(GladDataBaseConnection Conn, DbTransaction DbT, DataRow dr)
        {
            DbCommand cmd = CreateDBCmd("insert into xaf_PeerPermission(PermissionUid, ShareUid, UserEmail, CanWrite, CanRead, CanDelete, Password, Expiration) values (@PermissionUid, @ShareUid, @UserEmail, @CanWrite, @CanRead, @CanDelete, @Password, @Expiration)");
            using (cmd)
            {
                AddParameter(cmd, "@PermissionUid", dr["PermissionUid"]);
                AddParameter(cmd, "@ShareUid", dr["ShareUid"]);
                AddParameter(cmd, "@UserEmail", dr["UserEmail"]);
                // Permission flags are converted to bool, and a DBNull flag becomes false.
                AddParameter(cmd, "@CanWrite", SafeConvertToBool( dr["CanWrite"]));
                AddParameter(cmd, "@CanRead", SafeConvertToBool(dr["CanRead"]));
                AddParameter(cmd, "@CanDelete", SafeConvertToBool(dr["CanDelete"]));
                AddParameter(cmd, "@Password", dr["Password"]);
                AddParameter(cmd, "@Expiration", dr["Expiration"]);

                ExecuteNonQuery(Conn, DbT, cmd);
            }
        }

        /// <summary>
        /// Copies one quota row inside the caller's transaction, with every value as it is.
        /// </summary>
        void AddQuotaRecord(GladDataBaseConnection Conn, DbTransaction DbT, DataRow dr)
        {

            String sql = "insert into xaf_Quota (UserGuid, Used, Quota, TotalFileCount, TotalDirCount) values (@UserGuid, @Used, @Quota, @TotalFileCount, @TotalDirCount)";
                   
            using (DbCommand cmd = CreateDBCmd(sql))
            {
                AddParameter(cmd, "@UserGuid", dr["UserGuid"]);
                AddParameter(cmd, "@Used", dr["Used"]);
                AddParameter(cmd, "@Quota", dr["Quota"]);
                AddParameter(cmd, "@TotalFileCount", dr["TotalFileCount"]);
                AddParameter(cmd, "@TotalDirCount", dr["TotalDirCount"]);

                ExecuteNonQuery(Conn, DbT , cmd);
            }
        }

         /// <summary>
         /// Inserts one team folder row inside the caller's transaction, with no conversion.
         /// </summary>
         void AddShareRecord(GladDataBaseConnection Conn, DbTransaction DbT, DataRow dr)
        {
                     
            DbCommand cmd = CreateDBCmd("INSERT INTO   xaf_share(ShareUid, Publisher,ShareName, DirLocation, CreateDate,Expiration,DomainId) VALUES (@ShareUid, @Publisher, @ShareName, @DirLocation, @CreateDate, @Expiration, @DomainId)");
            using (cmd)
            {
                AddParameter(cmd, "@ShareUid", dr["ShareUid"]);
                AddParameter(cmd, "@Publisher", dr["Publisher"]);
                AddParameter(cmd, "@ShareName", dr["ShareName"]);
                AddParameter(cmd, "@DirLocation", dr["DirLocation"]);
                AddParameter(cmd, "@CreateDate", dr["CreateDate"]);
                AddParameter(cmd, "@Expiration", dr["Expiration"]);
                AddParameter(cmd, "@DomainId", dr["DomainId"]);

                ExecuteNonQuery(Conn, DbT, cmd);
            }
        }

         void AddSharePermRecord(GladDataBaseConnection Conn, DbTransaction DbT, DataRow dr)
        {
            DbCommand cmd = CreateDBCmd("insert into xaf_Permission (ShareUid, UserUid, AllowDeny, CanWrite, CanRead, DomainId) values (@ShareUid, @UserUid, @AllowDeny, @CanWrite, @CanRead, @DomainId)");
            using (cmd)
            {
                AddParameter(cmd, "@ShareUid", dr["ShareUid"]);
                AddParameter(cmd, "@UserUid", dr["UserUid"]);
                // The three permission flags are converted to bool, and a DBNull flag becomes
                // false.
                AddParameter(cmd, "@AllowDeny", SafeConvertToBool(dr["AllowDeny"]));
                AddParameter(cmd, "@CanWrite", SafeConvertToBool(dr["CanWrite"]));
                AddParameter(cmd, "@CanRead", SafeConvertToBool(dr["CanRead"]));
                AddParameter(cmd, "@DomainId", dr["DomainId"]);

                ExecuteNonQuery(Conn, DbT, cmd);
            }
        }

         void AddUserRecord(GladDataBaseConnection Conn, DbTransaction DbT, DataRow dr)
        {
            DbCommand cmd = CreateDBCmd("INSERT INTO xaf_User (FirstName,	LastName,	Password,	Email,	EmailLowerCase,	LastVisit,	Created,	Description,AssignedServer,	IsActivated,	IsAdmin,	IsDeleted,	IsSubDomain,	UserGuid,	DomainId,	IsRootAdmin) Values (@FirstName,	@LastName,	@Password,	@Email,	@EmailLowerCase,	@LastVisit,	@Created,	@Description,	@AssignedServer,	@IsActivated,	@IsAdmin,	@IsDeleted,	@IsSubDomain,	@UserGuid,	@DomainId,	@IsRootAdmin)");
            using (cmd)
            {
                AddParameter(cmd, "FirstName", dr["FirstName"]);
                AddParameter(cmd, "LastName", dr["LastName"]);
                AddParameter(cmd, "Password", dr["Password"]);
                AddParameter(cmd, "Email", dr["Email"]);
                AddParameter(cmd, "EmailLowerCase", dr["EmailLowerCase"]);
                AddParameter(cmd, "LastVisit", dr["LastVisit"]);
                AddParameter(cmd, "Created", dr["Created"]);
                AddParameter(cmd, "Description", dr["Description"]);
                AddParameter(cmd, "AssignedServer", dr["AssignedServer"]);
                // The five flag columns are converted to bool; a DBNull flag, such as IsDeleted,
                // is written as false.
                AddParameter(cmd, "IsActivated", SafeConvertToBool(dr["IsActivated"]));
                AddParameter(cmd, "IsAdmin", SafeConvertToBool(dr["IsAdmin"]));
                AddParameter(cmd, "IsDeleted", SafeConvertToBool(dr["IsDeleted"]));
                AddParameter(cmd, "IsSubDomain", SafeConvertToBool(dr["IsSubDomain"]));
                AddParameter(cmd, "UserGuid", dr["UserGuid"]);
                AddParameter(cmd, "DomainId", dr["DomainId"]);
                AddParameter(cmd, "IsRootAdmin", SafeConvertToBool(dr["IsRootAdmin"]));
                ExecuteNonQuery(Conn, DbT ,cmd );
            }
        }

        #endregion
    }
}
