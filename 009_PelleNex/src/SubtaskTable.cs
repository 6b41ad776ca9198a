/*
 * Stores the sub-tasks of one task in a table of their own, one row per sub-task with a name,
 * three parameters, an index, a state, a reason text and a size. The constructor picks the
 * database and a table name suited to its type, InitializeSchema creates the table, and Close
 * drops it. Rows are added singly or in one transaction, read in batches by state or index range,
 * and updated or deleted as results come in. The statistic methods give the index span and count
 * for a state, so callers can page through rows with GetSubTasks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace PelleNex
{
    public class SubtaskTable
    {
        /// <summary>
        /// Database for this task, taken from ClientOSEnv.GetSubTaskDB. Its Type chooses between
        /// the SQLite schema and the other one, and between the two forms of DROP.
        /// </summary>
        private CSDatabaseInterface mDB;
        /// <summary>
        /// Spliced directly into every SQL statement. That is why, on the non-SQLite path, the
        /// constructor keeps it to letters, digits and underscores.
        /// </summary>
        private string mTableName;
        /// <summary>
        /// Copied into each SubTask read back, because the rows themselves do not carry it.
        /// </summary>
        private string mTaskId;

        /// <summary>
        /// On the non-SQLite path, braces are stripped, dashes become underscores, and any other
        /// character outside letters, digits and underscore is dropped before the prefix is added.
        /// Example: TaskId {1a2b-3c} becomes sub_1a2b_3c.
        /// </summary>
        public SubtaskTable(string TaskId)
        {
            mTaskId = TaskId;

            mDB = ClientOSEnv.GetSubTaskDB(TaskId);
            // On SQLite the name is fixed, so rows of different tasks stay apart only if
            // GetSubTaskDB gives each task its own database.
            if (mDB.Type == CSDBType.sqlite)
            {
                mTableName = "SubTaskDBWorker";
            }
            else
            {
                // dashes are not allowed in non-quoted table name
                mTableName = "sub_" + Regex.Replace(TaskId.Replace("{", "").Replace("}", "").Replace("-", "_"), "[^A-Za-z0-9_]", "");
            }

            GTrace.TraceI("[subtasktbl]{new]" + mDB.Type.ToString() + "," + mTableName);
        }

        /// <summary>
        /// Returns false only when the non-SQLite path throws. The SQLite path catches its own
        /// errors and reports true.
        /// </summary>
        public bool InitializeSchema()
        {
            try
            {
                if (mDB.Type == CSDBType.sqlite)
                {
                    return InitializeSQLiteSchema();
                }

                return InitializePostGresSchema();
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[subtasktbl]Init,exce:" + exc.Message);
            }

            return false;
        }

        /// <summary>
        /// A failing statement is logged and the statements after it are skipped, yet true is still
        /// returned, so a missing table only shows up at the first later query. The TaskId column
        /// is created, but no insert here fills it.
        /// </summary>
        private bool InitializeSQLiteSchema()
        {
            // For datatype support see http://www.sqlite.org/datatype3.html
            try
            {
                GTrace.TraceI("[subtasktbl][InitializeSQLiteSchema]" + mTableName);

                mDB.ExecuteCmdWithExcep(String.Format("CREATE TABLE IF NOT EXISTS {0}(TaskId TEXT, TaskName TEXT, TaskPara1 TEXT, TaskPara2 TEXT, TaskPara3 TEXT, TaskIndex INTEGER, TaskState INTEGER, LastRun TEXT,TaskSize INTEGER)",
                    mTableName));

                // Index names are fixed here because the SQLite table name is fixed too.
                mDB.ExecuteCmdWithExcep(String.Format("CREATE INDEX IF NOT EXISTS Index1 ON {0}(TaskIndex)", mTableName));
                // Index3 leads with TaskPara1, the column ExistTaskByPath filters on.
                mDB.ExecuteCmdWithExcep(String.Format("CREATE INDEX IF NOT EXISTS Index3 ON {0}(TaskPara1, TaskName)", mTableName));
                // coutn pending thread worker need this
                mDB.ExecuteCmdWithExcep(String.Format("CREATE INDEX IF NOT EXISTS Index2 ON {0}(TaskState)", mTableName));
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[subtasktbl][InitializeSQLiteSchema]" + mTableName + "," + exc.ToString());
            }

            return true;
        }

        /// <summary>
        /// CITEXT columns make comparisons ignore case, so path lookups match regardless of letter
        /// case. The type comes from the PostgreSQL citext extension, which must be available. No
        /// exception is caught here; InitializeSchema turns one into false.
        /// </summary>
        private bool InitializePostGresSchema()
        {
            GTrace.TraceI("[subtasktbl][InitializePostGresSchema]" + mTableName);
            mDB.ExecuteCmdWithExcep(String.Format(@"CREATE TABLE IF NOT EXISTS {0}(TaskName CITEXT, TaskPara1 CITEXT, TaskPara2 CITEXT, TaskPara3 CITEXT, TaskIndex INTEGER, TaskState INTEGER, LastRun TEXT,TaskSize bigint)",
                mTableName));

            // Each index name carries the table name as a suffix, because PostgreSQL index names
            // share one namespace per schema and each task has its own table there.
            mDB.ExecuteCmdWithExcep(String.Format(@"CREATE INDEX IF NOT EXISTS Index1_{0} ON {1}(TaskIndex)", mTableName, mTableName));
            mDB.ExecuteCmdWithExcep(String.Format(@"CREATE INDEX IF NOT EXISTS Index3_{0} ON {1}(TaskPara1, TaskName)", mTableName, mTableName));
            // coutn pending thread worker need this
            mDB.ExecuteCmdWithExcep(String.Format(@"CREATE INDEX IF NOT EXISTS Index2_{0} ON {1}(TaskState)", mTableName, mTableName));

            return true;
        }

        /// <summary>
        /// All inserts share one transaction. The per-row failure is caught inside
        /// InternalAddSubTask, and a failed row ends the batch without a commit, so no row is kept
        /// and false is returned.
        /// </summary>
        public bool AddSyncTasks(List<SubTask> tasks)
        {
            // Exceptions outside InternalAddSubTask, such as a failure opening the connection or
            // committing, are logged and give false.
            try
            {
                // The connection and transaction are disposed on every exit, including the early
                // return inside the loop.
                using (CSDataBaseConnection dbConn = mDB.GetDbConnection())
                using (DbTransaction DbT = dbConn.StartTranscation())
                {
                    foreach (SubTask t in tasks)
                    {
                        GTrace.TraceI("[Task][AddBatch]" + t.TaskName + ", " + t.Para1 + "," + t.Para2 + ", " + t.TotalSize.ToString());
                        if (!InternalAddSubTask(t.TaskName, t.Para1, t.Para2, t.Para3, t.Index, t.TaskState, t.Reason, t.TotalSize, dbConn, DbT))
                        {
                            return false;
                        }
                    }

                    DbT.Commit();
                }

                return true;
            }
            catch (Exception exc)
            {
                GTrace.TraceI("[Task][AddBatch][ex]" + mTaskId + "," + mTableName + exc.ToString());
            }

            return false;
        }

        /// <summary>
        /// Passes no connection or transaction, so the insert runs on its own and is kept at once.
        /// Errors are logged and give false.
        /// </summary>
        public bool AddSubTask(string TaskName, string TaskPara1, string TaskPara2, string TaskPara3, Int64 TaskIndex, int TaskState, string LastRun, Int64 TaskSize)
        {
            return InternalAddSubTask(TaskName, TaskPara1, TaskPara2, TaskPara3, TaskIndex, TaskState, LastRun, TaskSize, null, null);
        }

        /// <summary>
        /// Parsing the text form accepts whatever integer type the provider returns for count(*).
        /// -1 is returned only when the result has no row.
        /// </summary>
        public Int64 GetSubTaskCount()
        {
            using (DbCommand DBCmd = mDB.CreateDBCmd("SELECT count(*) as TotalCount FROM " + mTableName))
            {
                DataTable TaskTb = mDB.GetData(DBCmd);

                if (TaskTb.Rows == null || TaskTb.Rows.Count == 0)
                {
                    return -1;
                }

                return Int64.Parse(TaskTb.Rows[0]["TotalCount"].ToString());
            }
        }

        /// <summary>
        /// Covers every row whose state is not 0. All three outputs are set to 0 first, so every
        /// early return leaves zeros.
        /// </summary>
        public void GetNonPeningTaskStat(out Int64 MinIndex, out Int64 MaxIndex, out Int64 TotalCount)
        {
            using (DbCommand DBCmd = mDB.CreateDBCmd("SELECT MIN(TaskIndex) AS MinIndex, MAX(TaskIndex) AS MaxIndex, COUNT(TaskIndex) AS TotalCount FROM " + mTableName + " WHERE  TaskState<>0"))
            {
                MinIndex = 0;
                MaxIndex = 0;
                TotalCount = 0;

                mDB.SetDBCommandTimeOut(DBCmd, 240);

                DataTable TaskTb = mDB.GetData(DBCmd);
                if (TaskTb == null || TaskTb.Rows == null || TaskTb.Rows.Count == 0)
                {
                    return;
                }

                TotalCount = Int64.Parse(TaskTb.Rows[0]["TotalCount"].ToString());
                // Checked before MIN and MAX are read. With no matching row those two come back
                // NULL, whose text is empty, and Int64.Parse would throw on it.
                if (TotalCount == 0)
                {
                    return;
                }

                MinIndex = Int64.Parse(TaskTb.Rows[0]["MinIndex"].ToString());
                MaxIndex = Int64.Parse(TaskTb.Rows[0]["MaxIndex"].ToString());
            }
        }

        /// <summary>
        /// Each completed sub-task is removed, and every other one has its state and reason written
        /// back. All changes share one transaction, committed after the loop. There is no catch: an
        /// exception escapes before Commit, the transaction is disposed uncommitted, and none of
        /// the batch's changes are kept.
        /// </summary>
        public void UpdateSubtaskStatus(List<SubTask> SubTasks)
        {
            if (SubTasks == null || SubTasks.Count == 0)
            {
                return;
            }

            using (CSDataBaseConnection dbConn = mDB.GetDbConnection())
            using (DbTransaction DbT = dbConn.StartTranscation())
            {
                foreach (SubTask t in SubTasks)
                {
                    if (t.TaskState == (int)SyncTaskStatus.Completed)
                    {
                        InternalDelSubTask(t.Index, dbConn, DbT);
                    }
                    else
                    {
                        InternalUpdateSubTask(t.Index, t.TaskState, t.Reason, dbConn, DbT);
                    }
                }

                DbT.Commit();
            }
        }

        /// <summary>
        /// Puts every row of the table back to state 0, the state GetPendingTasks selects, whatever
        /// state it held before.
        /// </summary>
        public void RestartTask()
        {
            GTrace.TraceI("[sbtb]Restart:" + mTaskId);
            using (DbCommand DBCmd = mDB.CreateDBCmd("UPDATE " + mTableName + " SET TaskState=0"))
            {
                mDB.SetDBCommandTimeOut(DBCmd, 240);
                mDB.SetDBCommandTimeOut(DBCmd, 1200);
                mDB.ExecuteNonQuery(DBCmd);
            }
        }

        /// <summary>
        /// Works like GetNonPeningTaskStat but for one exact state. Example: rows with indexes 5, 9
        /// and 12 in that state give MinIndex 5, MaxIndex 12 and TotalCount 3. Because GetSubTasks
        /// excludes EndIndex, fetching all three needs EndIndex 13.
        /// </summary>
        public void GetTaskStat(int TaskState, out Int64 MinIndex, out Int64 MaxIndex, out Int64 TotalCount)
        {
            using (DbCommand DBCmd = mDB.CreateDBCmd("SELECT MIN(TaskIndex) AS MinIndex, MAX(TaskIndex) AS MaxIndex, COUNT(TaskIndex) AS TotalCount FROM " + mTableName + " WHERE TaskState=@TaskState"))
            {
                MinIndex = 0;
                MaxIndex = 0;
                TotalCount = 0;
                mDB.AddParameter(DBCmd, "TaskState", TaskState);

                mDB.SetDBCommandTimeOut(DBCmd, 240);

                DataTable TaskTb = mDB.GetData(DBCmd);
                if (TaskTb == null || TaskTb.Rows == null || TaskTb.Rows.Count == 0)
                {
                    return;
                }

                TotalCount = Int64.Parse(TaskTb.Rows[0]["TotalCount"].ToString());
                if (TotalCount == 0)
                {
                    return;
                }

                MinIndex = Int64.Parse(TaskTb.Rows[0]["MinIndex"].ToString());
                MaxIndex = Int64.Parse(TaskTb.Rows[0]["MaxIndex"].ToString());
            }
        }

        /// <summary>
        /// Runs on the caller's connection and transaction, and stores the reason text in the
        /// LastRun column. Every row with this TaskIndex is updated.
        /// </summary>
        private void InternalUpdateSubTask(Int64 TaskIndex, int TaskState, string Reason, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            DbCommand DBCmd = mDB.CreateDBCmd("UPDATE " + mTableName + " SET TaskState=@TaskState, LastRun=@Reason WHERE TaskIndex=@TaskIndex");
            mDB.AddParameter(DBCmd, "TaskState", TaskState);
            mDB.AddParameter(DBCmd, "Reason", Reason);
            mDB.AddParameter(DBCmd, "TaskIndex", TaskIndex);

            using (DBCmd)
            {
                mDB.ExecuteNonQuery(dbConn, DbT, DBCmd);
            }
        }

        /// <summary>
        /// Deletes inside the caller's transaction, so the removal is undone if that transaction is
        /// not committed.
        /// </summary>
        private void InternalDelSubTask(Int64 TaskIndex, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            DbCommand DBCmd = mDB.CreateDBCmd("DELETE FROM " + mTableName + " WHERE TaskIndex=@TaskIndex");
            mDB.AddParameter(DBCmd, "TaskIndex", TaskIndex);

            using (DBCmd)
            {
                mDB.ExecuteNonQuery(dbConn, DbT, DBCmd);
            }
        }

        /// <summary>
        /// Both dbConn and DbT must be non-null to join a transaction; if either is null, the
        /// insert runs on its own. Any exception is logged and gives false, which AddSyncTasks
        /// treats as the end of the batch.
        /// </summary>
        private bool InternalAddSubTask(string TaskName, string TaskPara1, string TaskPara2, string TaskPara3, Int64 TaskIndex, int TaskState, string LastRun, Int64 TaskSize, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            try
            {
                DbCommand DBCmd = null;
                {
                    DBCmd = mDB.CreateDBCmd(String.Format("INSERT INTO {0} ( TaskName, TaskPara1, TaskPara2, TaskPara3, TaskIndex, TaskState, LastRun,TaskSize) VALUES ( @TaskName, @TaskPara1, @TaskPara2, @TaskPara3, @TaskIndex, @TaskState, @LastRun,@TaskSize)", mTableName));

                    using (DBCmd)
                    {
                        mDB.AddParameter(DBCmd, "TaskName", TaskName);
                        mDB.AddParameter(DBCmd, "TaskPara1", TaskPara1);
                        mDB.AddParameter(DBCmd, "TaskPara2", TaskPara2);
                        mDB.AddParameter(DBCmd, "TaskPara3", TaskPara3);
                        mDB.AddParameter(DBCmd, "TaskIndex", TaskIndex);
                        mDB.AddParameter(DBCmd, "TaskState", TaskState);
                        mDB.AddParameter(DBCmd, "LastRun", LastRun);
                        mDB.AddParameter(DBCmd, "TaskSize", TaskSize);

                        if (dbConn != null && DbT != null)
                        {
                            mDB.ExecuteNonQuery(dbConn, DbT, DBCmd);
                        }
                        else
                        {
                            mDB.ExecuteNonQuery(DBCmd);
                        }
                    }
                }

                return true;
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[Task][AddInternal][ex]" + mTaskId + "," + mTableName + "," + TaskName + "," + TaskPara1 + "," + exc.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns rows in the given state with StartIndex &lt;= TaskIndex &lt; EndIndex, in no
        /// guaranteed order. Example: StartIndex 100 and EndIndex 200 return indexes 100 through
        /// 199. An empty list means no match; exceptions are not caught.
        /// </summary>
        public List<SubTask> GetSubTasks(int TaskState, Int64 StartIndex, Int64 EndIndex)
        {
            DbCommand DBCmd = mDB.CreateDBCmd("SELECT * FROM " + mTableName + " WHERE TaskState=@TaskState AND TaskIndex>=@StartIndex AND TaskIndex<@EndIndex");

            GTrace.TraceI("[stb][GetSubTasks]" + TaskState.ToString() + "," + StartIndex.ToString() + "," + EndIndex.ToString());
            List<SubTask> tasks = new List<SubTask>();
            using (DBCmd)
            {
                mDB.AddParameter(DBCmd, "TaskState", TaskState);
                mDB.AddParameter(DBCmd, "StartIndex", StartIndex);
                mDB.AddParameter(DBCmd, "EndIndex", EndIndex);

                mDB.SetDBCommandTimeOut(DBCmd, 240);

                DataTable DT = mDB.GetData(DBCmd);
                if (DT == null || DT.Rows == null || DT.Rows.Count == 0)
                {
                    return tasks;
                }

                foreach (DataRow dr in DT.Rows)
                {
                    SubTask tsk = GetTaskSubFromRow(dr);
                    if (tsk != null)
                    {
                        tasks.Add(tsk);
                    }
                }

                return tasks;
            }
        }

        public List<SubTask> GetFailedTasks()
        {
            try
            {
                List<SubTask> tasks = new List<SubTask>();
                DbCommand DBCmd = null;
                // Takes at most the 100 lowest-indexed rows in state 3 or 8, so a caller with more
                // rows must delete or change these before a later call reaches the rest. Returns
                // an empty list when none match and null on error.
                string strQry = String.Format("SELECT * FROM {0} WHERE  (TaskState =3 OR TaskState =8) ORDER BY TaskIndex ASC LIMIT 100", mTableName);
                DBCmd = mDB.CreateDBCmd(strQry);

                using (DBCmd)
                {
                    DataTable DT = mDB.GetData(DBCmd);
                    if (DT == null || DT.Rows == null || DT.Rows.Count == 0)
                    {
                        return tasks;
                    }

                    foreach (DataRow dr in DT.Rows)
                    {
                        SubTask tsk = GetTaskSubFromRow(dr);
                        if (tsk != null)
                        {
                            tasks.Add(tsk);
                        }
                    }

                    return tasks;
                }
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetFailedTasks,exec:" + exc.Message);
            }

            return null;
        }

        public List<SubTask> GetRunningTasks()
        {
            try
            {
                List<SubTask> tasks = new List<SubTask>();
                DbCommand DBCmd = null;
                // Same batching as GetFailedTasks, for rows in state 1.
                string strQry = String.Format("SELECT * FROM {0} WHERE (TaskState = 1) ORDER BY TaskIndex ASC LIMIT 100", mTableName);
                GTrace.TraceI("[GetRunningTasks]" + strQry);
                DBCmd = mDB.CreateDBCmd(strQry);

                using (DBCmd)
                {
                    DataTable DT = mDB.GetData(DBCmd);
                    if (DT == null || DT.Rows == null || DT.Rows.Count == 0)
                    {
                        return tasks;
                    }

                    foreach (DataRow dr in DT.Rows)
                    {
                        SubTask tsk = GetTaskSubFromRow(dr);
                        if (tsk != null)
                        {
                            tasks.Add(tsk);
                        }
                    }

                    return tasks;
                }
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetRunningTasks task,exec:" + exc.Message);
            }

            return null;
        }

        public List<SubTask> GetPendingTasks()
        {
            try
            {
                List<SubTask> tasks = new List<SubTask>();
                DbCommand DBCmd = null;
                // Same batching, for state 0, the state RestartTask resets rows to.
                string strQry = String.Format("SELECT * FROM {0} WHERE  (TaskState =0) ORDER BY TaskIndex ASC LIMIT 100",
                    mTableName);
                GTrace.TraceI("[GetPendingTasks]" + strQry);
                DBCmd = mDB.CreateDBCmd(strQry);

                using (DBCmd)
                {
                    DataTable DT = mDB.GetData(DBCmd);
                    if (DT == null || DT.Rows == null || DT.Rows.Count == 0)
                    {
                        return tasks;
                    }

                    foreach (DataRow dr in DT.Rows)
                    {
                        SubTask tsk = GetTaskSubFromRow(dr);
                        if (tsk != null)
                        {
                            tasks.Add(tsk);
                        }
                    }

                    return tasks;
                }
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]Getpending task,exec:" + exc.Message);
            }

            return null;
        }

        /// <summary>
        /// True when at least one row has exactly this TaskPara1; on the CITEXT schema the match
        /// ignores case. Exceptions are not caught.
        /// </summary>
        public bool ExistTaskByPath(string path)
        {
            DbCommand DBCmd = mDB.CreateDBCmd("SELECT * FROM " + mTableName + " WHERE TaskPara1=@Path");

            GTrace.TraceI("[stb][GetSubTasksByPath]" + path);
            using (DBCmd)
            {
                mDB.AddParameter(DBCmd, "Path", path);

                DataTable DT = mDB.GetData(DBCmd);
                if (DT == null || DT.Rows == null || DT.Rows.Count == 0)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Removes every row carrying this index, outside any transaction. True means the statement
        /// ran, not that a row existed.
        /// </summary>
        public bool DeleteSubTask(Int64 Index)
        {
            try
            {
                DbCommand DBCmd = null;
                string strQry = String.Format("DELETE FROM {0} WHERE TaskIndex=@TaskIndex ", mTableName);

                DBCmd = mDB.CreateDBCmd(strQry);

                using (DBCmd)
                {
                    mDB.AddParameter(DBCmd, "TaskIndex", Index);

                    mDB.ExecuteNonQuery(DBCmd);

                    return true;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetFailedTasks,exec:" + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Both parameters hold the same value, so rows already in the target state are skipped,
        /// along with rows in state 7 or 8. Example: setting 0 changes rows in states 1 and 3 but
        /// leaves rows in 0, 7 and 8 alone.
        /// </summary>
        public bool SetTaskState(SyncTaskStatus TaskState)
        {
            try
            {
                DbCommand DBCmd = null;
                string strQry = String.Format("UPDATE {0} Set TaskState =@TaskState WHERE TaskState <> 7 AND TaskState<>8 AND TaskState <>@OldTaskState  ",
                    mTableName);

                DBCmd = mDB.CreateDBCmd(strQry);

                using (DBCmd)
                {
                    mDB.AddParameter(DBCmd, "TaskState", (int)TaskState);
                    mDB.AddParameter(DBCmd, "OldTaskState", (int)TaskState);

                    mDB.ExecuteNonQuery(DBCmd);

                    return true;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetFailedTasks,exec:" + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Broader than SetTaskState: only rows in state 7 are protected, so rows in state 8 and
        /// rows already in the target state are overwritten too.
        /// </summary>
        public bool SetTaskStateEx(SyncTaskStatus TaskState)
        {
            try
            {
                DbCommand DBCmd = null;
                string strQry = String.Format("UPDATE {0} Set TaskState =@TaskState WHERE TaskState <> 7", mTableName);

                DBCmd = mDB.CreateDBCmd(strQry);

                using (DBCmd)
                {
                    mDB.AddParameter(DBCmd, "TaskState", (int)TaskState);

                    mDB.ExecuteNonQuery(DBCmd);

                    return true;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetFailedTasks,exec:" + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns -1 both when the result has no row and when the query throws, so -1 is never a
        /// real count.
        /// </summary>
        public int GetTaskCountByState(SyncTaskStatus TaskState)
        {
            try
            {
                DbCommand DBCmd = null;
                string strQry = String.Format("SELECT COUNT(TaskState) FROM {0} WHERE TaskState=@TaskState ", mTableName);

                DBCmd = mDB.CreateDBCmd(strQry);
                using (DBCmd)
                {
                    mDB.AddParameter(DBCmd, "TaskState", (int)TaskState);
                    DataTable DT = mDB.GetData(DBCmd);
                    if (DT == null || DT.Rows == null || DT.Rows.Count == 0)
                    {
                        return -1;
                    }

                    return DBUtils.SafeConvertToInt(DT.Rows[0][0]);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetFailedTasks,exec:" + e.Message);
            }
            return -1;
        }
        /// <summary>
        /// Returns 0 when the query yields no row or throws. Otherwise the maximum is read through
        /// SafeConvertToInt.
        /// </summary>
        public long GetMaxTaskIndex()
        {
            try
            {
                DbCommand DBCmd = null;
                string strQry = String.Format("SELECT Max(TaskIndex) AS LastIndex FROM {0} ", mTableName);

                DBCmd = mDB.CreateDBCmd(strQry);
                using (DBCmd)
                {
                    DataTable DT = mDB.GetData(DBCmd);
                    if (DT == null || DT.Rows == null || DT.Rows.Count == 0)
                    {
                        return 0;
                    }

                    return DBUtils.SafeConvertToInt(DT.Rows[0][0]);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetFailedTasks,exec:" + e.Message);
            }
            return 0;
        }

        /// <summary>
        /// Drops this task's table. CASCADE is used only off SQLite, whose DROP TABLE does not
        /// accept it. The result is ExecuteCmd's, and any exception is swallowed and turned into
        /// false.
        /// </summary>
        public bool Close()
        {
            try
            {
                string strQry = String.Format("DROP TABLE IF EXISTS {0} CASCADE", mTableName);
                if (mDB.Type == CSDBType.sqlite)
                {
                    strQry = String.Format("DROP TABLE IF EXISTS {0}", mTableName);
                }
                return mDB.ExecuteCmd(strQry);
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// TaskId comes from mTaskId rather than the row, and the LastRun column fills Reason,
        /// matching where InternalUpdateSubTask stores it. A column that cannot be read makes this
        /// return null, and the list readers skip such rows.
        /// </summary>
        private SubTask GetTaskSubFromRow(DataRow dr)
        {
            try
            {
                try {
                var tsk = new SubTask
                {
                    TaskId = mTaskId,
                    Index = DBUtils.SafeConvertToLong(dr["TaskIndex"]),
                    Para1 = DBUtils.SafeConvertToString(dr["TaskPara1"]),
                    Para2 = DBUtils.SafeConvertToString(dr["TaskPara2"]),
                    Para3 = DBUtils.SafeConvertToString(dr["TaskPara3"]),
                    TotalSize = DBUtils.SafeConvertToLong(dr["TaskSize"]),
                    TaskName = DBUtils.SafeConvertToString(dr["TaskName"]),
                    TaskState = DBUtils.SafeConvertToInt(dr["TaskState"]),
                    Reason = DBUtils.SafeConvertToString(dr["LastRun"])
                };
                return tsk;
                }catch(Exception exc)
                {
                    System.Diagnostics.Trace.WriteLine("[cshell][stbl][gte]ex:" + exc.ToString());
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetTaskFromRow,exec:" + e.Message);
            }

            return null;
        }
    }
}
