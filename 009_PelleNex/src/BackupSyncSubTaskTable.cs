/*
 * Keeps one sub-task table per task id, in the database that ClientOSEnv returns for that id. The
 * constructor picks the table name, and Initialize creates the table and its three indexes when
 * the table is missing. Batch writes (AddSubTasks, UpdateSubtaskStatus, DeleteSubtasks) open one
 * connection and one transaction, pass it to the private Internal* helpers for each item, and
 * commit once at the end. Reads build a parameterized SELECT, load a DataTable through the base
 * class, and map the rows into GladSubtask or SubTask objects. The count and stat queries parse
 * aggregate columns into Int64.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Data.Common;
using user;

namespace PelleNex
{
    /// <summary>
    /// All database access goes through inherited members: mDB, DBType, CreateDBCmd, AddParameter,
    /// GetData, ExecuteNonQuery and the timeout setter.
    /// </summary>
    public class BackupSyncSubTaskTable:BaseTable
    {
        /// <summary>
        /// Set once in the constructor and concatenated straight into every SQL string, so it is
        /// never sent as a parameter.
        /// </summary>
        String mTableName;
        /// <summary>
        /// Used only in trace messages.
        /// </summary>
        String mTaskId;

        public BackupSyncSubTaskTable(String TaskId)
        {
            mTaskId = TaskId;
            mDB = ClientOSEnv.GetBackupSyncSubTaskDB(TaskId);

            // On sqlite every task uses the same table name, while other database types put the
            // task id into the name.
            if (mDB.Type == CSDBType.sqlite)
            {
                mTableName = "bsstable";
            }
            else
            {
                // Braces and dashes are stripped because they cannot stand in an unquoted
                // identifier. Example: "{ab-cd}" becomes "bss_ab_cd".
                mTableName = "bss_" + TaskId.Replace("{", "").Replace("}", "").Replace("-", "_");
            }
        }

        /// <summary>
        /// Returns true at once if the table exists, without checking its indexes. Otherwise it
        /// creates the table, then the indexes. Any exception in any step is traced and gives
        /// false, and whatever was already created stays in place.
        /// </summary>
        public bool Initialize()
        {
            if (TableExists(mTableName))
            {
                return true;
            }
            try
            {
                // Note is the only column that the insert here never writes. It is filled later by
                // the note overload of InternalUpdateSubTask.
                ExecuteCmdWithExcep("CREATE TABLE " + mTableName + "(" +
                    "\tSubtaskId numeric(10, 0)," +
                    "TaskName VARCHAR(40) NULL," +

                    //------  basic info
                    "\tTaskPara1 VARCHAR(1200)," +
                          "TaskPara2 VARCHAR(1200) NULL," +
                          "TaskPara3 VARCHAR(300) NULL," +
                          "\tCreateTime timestamp NULL," +
                      "\tStatus VARCHAR(40) NULL, Note VARCHAR(1200) NULL) ");

                // SQL Server's CREATE INDEX does not accept IF NOT EXISTS, so the clause is left
                // out there and added for the other database types.
                String IfNotExists = (DBType == CSDBType.sqlserver) ? "" : "IF NOT EXISTS ";
                ExecuteCmdWithExcep("CREATE  INDEX  " + IfNotExists + mTableName + "_main ON " + mTableName + " ( SubtaskId )");
                ExecuteCmdWithExcep("CREATE INDEX  " + IfNotExists + mTableName + "_status ON " + mTableName + " (\t Status )");
                // A composite index with TaskName first, then TaskPara1.
                ExecuteCmdWithExcep("CREATE INDEX  " + IfNotExists + mTableName + "_task ON " + mTableName + " (\t TaskName , TaskPara1 )");

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][bss]Initialize,ex:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// A null or empty list returns without opening a connection. Each item is inserted through
        /// InternalAddSubTask on the shared transaction. That helper catches insert failures, so
        /// one bad row does not stop the others from being committed. An exception from its delete
        /// steps is not caught and leaves the using blocks before Commit.
        /// </summary>
        public void AddSubTasks(List<GladSubtask> SubTasks)
        {
            if (SubTasks == null || SubTasks.Count == 0)
            {
                return;
            }

            using (CSDataBaseConnection Conn = GetDbConnection())
            using (DbTransaction DbT = Conn.StartTranscation())
            {
                foreach (GladSubtask Si in SubTasks)
                {
                    InternalAddSubTask(Si.SubtaskId, Si.TaskName, Si.TaskPara1, Si.TaskPara2, Si.TaskPara3, Si.Status, Conn, DbT);
                }
                // Nothing written in the loop is committed until this single call.
                DbT.Commit();
            }
        }

        /// <summary>
        /// An item whose Status equals SubtaskStatus.deleted.ToString(), the enum member's name,
        /// has its row removed instead of updated. Any other item gets its Status set, and also its
        /// Note when the Note is non-empty. All of this happens in one transaction.
        /// </summary>
        public void UpdateSubtaskStatus(List<GladSubtask> SubTasks)
        {
            if (SubTasks == null || SubTasks.Count == 0)
            {
                return;
            }

            using (CSDataBaseConnection Conn = GetDbConnection())
            using (DbTransaction DbT = Conn.StartTranscation())
            {
                foreach (GladSubtask Si in SubTasks)
                {
                    if (Si.Status == SubtaskStatus.deleted.ToString())
                    {
                        InternalDelSubTask(Si.SubtaskId, Conn, DbT);
                        continue;
                    }
                    InternalUpdateSubTask(Si.SubtaskId, Si.Status, Si.Note, Conn, DbT);
                }
                DbT.Commit();
            }
        }

        /// <summary>
        /// Deletes by SubtaskId in one transaction. An id with no row deletes nothing and raises no
        /// error.
        /// </summary>
        public void DeleteSubtasks(List<long> SubTasks)
        {
            if (SubTasks == null || SubTasks.Count == 0)
            {
                return;
            }

            using (CSDataBaseConnection Conn = GetDbConnection())
            using (DbTransaction DbT = Conn.StartTranscation())
            {
                foreach (long Si in SubTasks)
                {
                    InternalDelSubTask(Si, Conn, DbT);
                }
                DbT.Commit();
            }
        }
        /// <summary>
        /// Removes every row of this task's table, whatever its status.
        /// </summary>
        public void ResetSubtasks()
        {
            Trace.WriteLine("[bss]ResetSubtasks:"+mTaskId);

            DbCommand DbCmd = CreateDBCmd("DELETE FROM " + mTableName);
            SetDBCommandTimeOut(DbCmd, 240);
            using (DbCmd)
            {
                // This call replaces the 240 set above, so the statement runs with 1200.
                SetDBCommandTimeOut(DbCmd, 1200);
                ExecuteNonQuery(DbCmd);
            }
        }
        /// <summary>
        /// Removes only rows whose Status is exactly 'failed'. Rows with other statuses or a NULL
        /// status remain.
        /// </summary>
        public void ResetFailedSubtasks()
        {
            Trace.WriteLine("[bss]ResetSubtasks:"+mTaskId );

            DbCommand DbCmd = CreateDBCmd("DELETE FROM " + mTableName + " WHERE Status='failed'");
            SetDBCommandTimeOut(DbCmd, 240);
            using (DbCmd)
            {
                SetDBCommandTimeOut(DbCmd, 1200);
                ExecuteNonQuery(DbCmd);
            }
        }
        /// <summary>
        /// Sets every row back to 'pending', including rows that had failed or finished.
        /// </summary>
        public void RestartTask()
        {
            Trace.WriteLine("[bss]Restart:"+mTaskId);

            DbCommand DbCmd = CreateDBCmd("UPDATE " + mTableName + " SET Status='pending'");
            SetDBCommandTimeOut(DbCmd, 240);
            using (DbCmd)
            {
                SetDBCommandTimeOut(DbCmd, 1200);
                ExecuteNonQuery(DbCmd);
            }
        }

        /// <summary>
        /// Selects the half-open id range [StartIndex, EndIndex) for one status. For example, 100
        /// and 200 give SubtaskIds 100 through 199. There is no ORDER BY, so rows come in the
        /// database's order. A null DataTable yields null through the mapper.
        /// </summary>
        public List<GladSubtask> GetSubTasks(String Status, Int64 StartIndex, Int64 EndIndex)
        {
            DbCommand DbCmd = CreateDBCmd("SELECT * FROM " + mTableName + " WHERE Status=@Status AND SubtaskId>=@StartIndex AND SubtaskId<@EndIndex");
            Trace.WriteLine("[cshell][bss][GetSubTasks]" + Status + "," + StartIndex + "," + EndIndex);

            using (DbCmd)
            {
                AddParameter(DbCmd, "Status", Status);
                AddParameter(DbCmd, "StartIndex", StartIndex);
                AddParameter(DbCmd, "EndIndex", EndIndex);
                SetDBCommandTimeOut(DbCmd, 240);
                DataTable dt = GetData(DbCmd);
                return GetSubtasksFromDataTable(dt);
            }
        }
        /// <summary>
        /// MaxCount is concatenated as a number. With 50 the query becomes "SELECT TOP 50 ..." on
        /// sqlserver and ends in "LIMIT 50" elsewhere. Rows come highest SubtaskId first and are
        /// mapped to display objects.
        /// </summary>
        public List<SubTask> GetDisplaySubTasksByStaus(String Status, Int64 MaxCount)
        {
            DbCommand DbCmd =null;
            if (DBType == CSDBType.sqlserver)
            {
                DbCmd = CreateDBCmd("SELECT TOP " + MaxCount + " *  FROM " + mTableName + "  where Status=@Status ORDER BY SubtaskId DESC");
            }
            else {
                DbCmd = CreateDBCmd("SELECT  *  FROM " + mTableName + "  where   Status=@Status ORDER BY SubtaskId DESC LIMIT " + MaxCount);
            }
            using (DbCmd)
            {
                AddParameter(DbCmd, "Status", Status);
                SetDBCommandTimeOut(DbCmd, 240);
                DataTable dt = GetData(DbCmd);
                return GetDisplaySubtasksFromDataTable(dt);
            }
        }
        /// <summary>
        /// Same query as GetDisplaySubTasksByStaus, but each row is mapped to a full GladSubtask.
        /// </summary>
        public List<GladSubtask> GetSubTasks(String Status, Int64 MaxCount)
        {
            DbCommand DbCmd = null;
            if (DBType == CSDBType.sqlserver)
            {
                DbCmd = CreateDBCmd("SELECT TOP " + MaxCount + " *  FROM " + mTableName + "  where Status=@Status ORDER BY SubtaskId DESC");
            }
            else {
                DbCmd = CreateDBCmd("SELECT  *  FROM " + mTableName + "  where   Status=@Status ORDER BY SubtaskId DESC LIMIT " + MaxCount);
            }
            using (DbCmd)
            {
                AddParameter(DbCmd, "Status", Status);
                SetDBCommandTimeOut(DbCmd, 240);
                DataTable dt = GetData(DbCmd);
                return GetSubtasksFromDataTable(dt);
            }
        }
        /// <summary>
        /// Returns -1 when no row comes back, which is distinct from a real count of 0. Going
        /// through ToString before Int64.Parse accepts either an Int32 or an Int64 count from the
        /// provider.
        /// </summary>
        public Int64 GetSubTaskCount()
        {
            DbCommand DbCmd = CreateDBCmd("SELECT count(*) as TotalCount FROM " + mTableName);
            using (DbCmd)
            {
                DataTable dt = GetData(DbCmd);
                if (dt.Rows == null || dt.Rows.Count == 0)
                {
                    return -1;
                }
                return Int64.Parse(dt.Rows[0]["TotalCount"].ToString());
            }
        }
        /// <summary>
        /// A null Status becomes "" so the parameter always has a value. Rows whose Status is NULL
        /// never match, because NULL = '' is not true in SQL.
        /// </summary>
        public Int64 GetSubTaskCountByStatus(String Status)
        {
            DbCommand DbCmd = CreateDBCmd("SELECT count(*) as TotalCount FROM " + mTableName + " WHERE  Status=@Status");
            using (DbCmd)
            {
                AddParameter(DbCmd, "Status", Status ?? "");
                DataTable dt = GetData(DbCmd);
                if (dt.Rows == null || dt.Rows.Count == 0)
                {
                    return -1;
                }
                return Int64.Parse(dt.Rows[0]["TotalCount"].ToString());
            }
        }

        /// <summary>
        /// Rows with a NULL Status are not counted, because NULL &lt;&gt; 'pending' is not true.
        /// MIN and MAX are NULL on an empty set, and DBNull's ToString is "", which Int64.Parse
        /// rejects. So they are parsed only when the count is non-zero, and otherwise stay 0. For
        /// example, non-pending ids 5, 9 and 12 give 5, 12 and 3.
        /// </summary>
        public void GetNonPeningTaskStat(out Int64 MinIndex, out Int64 MaxIndex, out Int64 TotalCount)
        {
            DbCommand DbCmd = CreateDBCmd("SELECT MIN(SubtaskId) AS MinIndex, MAX(SubtaskId) AS MaxIndex, COUNT(SubtaskId) AS TotalCount FROM " + mTableName + " WHERE  Status<>'pending'");

            MinIndex = 0;
            MaxIndex = 0;
            TotalCount = 0;

            using (DbCmd)
            {
                SetDBCommandTimeOut(DbCmd, 240);
                DataTable dt = GetData(DbCmd);
                if (dt != null && dt.Rows != null&&dt.Rows.Count!=0)
                {
                    TotalCount = Int64.Parse(dt.Rows[0]["TotalCount"].ToString());
                    if (TotalCount != 0)
                    {
                        MinIndex = Int64.Parse(dt.Rows[0]["MinIndex"].ToString());
                        MaxIndex = Int64.Parse(dt.Rows[0]["MaxIndex"].ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Same aggregation as GetNonPeningTaskStat, but for rows equal to one status, with the
        /// same zero results when none match.
        /// </summary>
        public void GetTaskStat(String Status, out Int64 MinIndex, out Int64 MaxIndex, out Int64 TotalCount)
        {
            DbCommand DbCmd = CreateDBCmd("SELECT MIN(SubtaskId) AS MinIndex, MAX(SubtaskId) AS MaxIndex, COUNT(SubtaskId) AS TotalCount FROM " + mTableName + " WHERE Status=@Status");

            MinIndex = 0;
            MaxIndex = 0;
            TotalCount = 0;


            using (DbCmd)
            {
                AddParameter(DbCmd, "Status", Status);
                SetDBCommandTimeOut(DbCmd, 240);
                DataTable dt = GetData(DbCmd);
                if (dt != null && dt.Rows != null && dt.Rows.Count != 0)
                {
                    TotalCount = Int64.Parse(dt.Rows[0]["TotalCount"].ToString());
                    if (TotalCount != 0)
                    {
                        MinIndex = Int64.Parse(dt.Rows[0]["MinIndex"].ToString());
                        MaxIndex = Int64.Parse(dt.Rows[0]["MaxIndex"].ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Runs on its own, outside any transaction. Returns true even when no row matched. Any
        /// exception is traced and gives false.
        /// </summary>
        public bool DeleteSubTask(Int64 SubtaskId)
        {
            try
            {
                Trace.WriteLine("[bss]DeleteSubTask:," + SubtaskId);
                DbCommand DbCmd = CreateDBCmd("DELETE FROM " + mTableName + " WHERE SubtaskId=@SubtaskId");
                using (DbCmd)
                {
                    AddParameter(DbCmd, "SubtaskId", SubtaskId);
                    ExecuteNonQuery(DbCmd);
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[bss]DeleteSubTask,excep:,"+SubtaskId+","+ex.ToString());
            }
            return false;
        }

        private void InternalUpdateSubTask(Int64 SubtaskId, String Status, String Note, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            // A null or empty Note goes to the status-only overload, so an existing Note is kept
            // rather than cleared.
            if (String.IsNullOrEmpty(Note))
            {
                InternalUpdateSubTask(SubtaskId, Status, dbConn, DbT);
                return;
            }

            Trace.WriteLine("[bss]InternalUpdateSubTask:"+SubtaskId);
            DbCommand DbCmd = CreateDBCmd("UPDATE " + mTableName + " SET Status=@Status, Note=@Note WHERE  SubtaskId=@SubtaskId");
            AddParameter(DbCmd, "SubtaskId", SubtaskId);
            AddParameter(DbCmd, "Status", Status);
            AddParameter(DbCmd, "Note", Note);
            using (DbCmd)
            {
                ExecuteNonQuery(dbConn, DbT, DbCmd);
            }
        }
        private void InternalUpdateSubTask(Int64 SubtaskId, String Status, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            Trace.WriteLine("[bss]InternalUpdateSubTask:"+SubtaskId);
            DbCommand DbCmd = CreateDBCmd("UPDATE " + mTableName + " SET Status=@Status WHERE SubtaskId=@SubtaskId");
            AddParameter(DbCmd, "SubtaskId", SubtaskId);
            AddParameter(DbCmd, "Status", Status);
            using (DbCmd)
            {
                ExecuteNonQuery(dbConn, DbT, DbCmd);
            }

        }
        /// <summary>
        /// Runs on the caller's connection and transaction, so it takes effect only when the caller
        /// commits.
        /// </summary>
        private void InternalDelSubTask(Int64 SubtaskId, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            Trace.WriteLine("[bss]InternalDelubTask:,"+SubtaskId);
            DbCommand DbCmd = CreateDBCmd("DELETE FROM " + mTableName + " WHERE SubtaskId=@SubtaskId");
            AddParameter(DbCmd, "SubtaskId", SubtaskId);
            using (DbCmd)
            {
                ExecuteNonQuery(dbConn, DbT,DbCmd);
            }
        }
        /// <summary>
        /// Removes every row with this TaskName and TaskPara3 pair, whatever its SubtaskId.
        /// </summary>
        private void InternalDelSubTask(String TaskName, String TaskPara3,CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            Trace.WriteLine("[bss]InternalDelubTask:" + TaskName + "," + TaskPara3);
            DbCommand DbCmd = CreateDBCmd("DELETE FROM " + mTableName + " WHERE TaskName=@TaskName AND TaskPara3=@TaskPara3");
            AddParameter(DbCmd, "TaskName", TaskName);
            AddParameter(DbCmd, "TaskPara3", TaskPara3);
            using (DbCmd)
            {
                ExecuteNonQuery(dbConn, DbT, DbCmd);
            }
        }

        private void InternalAddSubTask(Int64 SubtaskId, String TaskName, String TaskPara1, String TaskPara2,
            String TaskPara3, String Status, CSDataBaseConnection dbConn, DbTransaction DbT)
        {
            // Adding a backupupdatedfile or deletefile entry first removes existing rows of either
            // kind for the same TaskPara3. The new row replaces them. For example, a queued
            // deletefile for X is dropped when a backupupdatedfile for X is added.
            if (String.Compare(TaskName, "backupupdatedfile") == 0)
            {
                InternalDelSubTask("backupupdatedfile", TaskPara3, dbConn, DbT);
                InternalDelSubTask("deletefile", TaskPara3, dbConn, DbT);
            }
            else if (String.Compare(TaskName, "deletefile") == 0)
            {
                InternalDelSubTask("backupupdatedfile", TaskPara3, dbConn, DbT);
                InternalDelSubTask("deletefile", TaskPara3, dbConn, DbT);
            }


            Trace.WriteLine("[bss]InternalAddSubTask:"+SubtaskId+","+TaskPara1 + ", " + TaskPara2+", "+TaskPara3);

            DbCommand DbCmd = CreateDBCmd("INSERT INTO " + mTableName +
                    "( SubtaskId,TaskName, TaskPara1, TaskPara2, TaskPara3, CreateTime, Status) " +
                    "Values ( @SubtaskId, @TaskName, @TaskPara1, @TaskPara2, @TaskPara3, @CreateTime, @Status)");

            AddParameter(DbCmd, "SubtaskId", SubtaskId);
            AddParameter(DbCmd, "TaskName", TaskName);

            AddParameter(DbCmd, "TaskPara1", TaskPara1);
            AddParameter(DbCmd, "TaskPara2", TaskPara2);
            AddParameter(DbCmd, "TaskPara3", TaskPara3);
            // Stores local time from DateTime.Now, not UTC.
            AddParameter(DbCmd, "CreateTime", DateTime.Now);

            AddParameter(DbCmd, "Status", Status);

            // Insert failures are traced and swallowed, so the caller still commits, just without
            // this row.
            try
            {
                using (DbCmd)
                {
                    ExecuteNonQuery(dbConn, DbT,DbCmd);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][btbl][add]ex:" + TaskName + "," + TaskPara1 + "," + ex.ToString());
            }
        }

        /// <summary>
        /// Returns null for a null table. A row whose required columns cannot be cast is traced
        /// and dropped, not returned.
        /// </summary>
        private List<GladSubtask> GetSubtasksFromDataTable(DataTable dt)
        {
            if (dt == null)
            {
                Trace.WriteLine("[cshell][bss][GetSubtasksFromDataTable] null tabel");
                return null;
            }
            List<GladSubtask> SubTasks = new List<GladSubtask>();

            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    GladSubtask SubTask = new GladSubtask();
                    // TaskName, TaskPara1 and Status use direct casts, so a DBNull in any of them
                    // drops the whole row.
                    SubTask.TaskName = (String)dr["TaskName"];
                    SubTask.SubtaskId = DBUtils.SafeConvertToLong(dr["SubtaskId"]);
                    SubTask.TaskPara1 = (String)dr["TaskPara1"];
                    // The as-casts turn DBNull into null instead of throwing.
                    SubTask.TaskPara2 = dr["TaskPara2"] as String;
                    SubTask.TaskPara3 = dr["TaskPara3"] as String;
                    SubTask.Status = (String)dr["Status"];
                    try
                    {
                        // A failed read of CreateTime or Note is ignored and leaves that property
                        // at its default.
                        SubTask.CreateTime = (DateTime)dr["CreateTime"];
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        SubTask.CreateTime = (DateTime)dr["CreateTime"];
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        SubTask.Note = (String)dr["Note"];
                    }
                    catch (Exception)
                    {
                    }

                    SubTasks.Add(SubTask);
                }
                catch (Exception Ex)
                {
                    Trace.WriteLine("[cshell][bstbl][gte]ex:" + Ex.ToString());
                }
            }
            return SubTasks;
        }
        /// <summary>
        /// Maps SubtaskId to Index, TaskPara1 and TaskPara2 to Para1 and Para2, and Note to Reason.
        /// TaskPara3, Status and CreateTime are not copied. A null table returns null, and a row
        /// that fails a cast is traced and dropped.
        /// </summary>
        private List<SubTask> GetDisplaySubtasksFromDataTable(DataTable dt)
        {
            if (dt == null)
            {
                Trace.WriteLine("[cshell][bss][GetSubtasksFromDataTable] null tabel");
                return null;
            }
            List<SubTask> SubTasks = new List<SubTask>();

            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    SubTask SubTask = new SubTask();
                    SubTask.TaskName = (String)dr["TaskName"];
                    SubTask.Index = DBUtils.SafeConvertToLong(dr["SubtaskId"]);
                    SubTask.Para1 = (String)dr["TaskPara1"];
                    SubTask.Para2 = dr["TaskPara2"] as String;
                    try
                    {
                        SubTask.Reason = (String)dr["Note"];
                    }
                    catch (Exception)
                    {
                    }
                    SubTasks.Add(SubTask);
                }
                catch (Exception Ex)
                {
                    Trace.WriteLine("[cshell][bstbl][getdisp]ex:" + Ex.ToString());
                }
            }
            return SubTasks;
        }
    }
}
