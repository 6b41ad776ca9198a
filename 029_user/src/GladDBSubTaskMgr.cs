/*
 * Stores the subtasks of long-running tasks in the xaf_SubTasks table: adding them in batches,
 * updating or deleting them by status, resetting a task, and reading them back by status, id range
 * or count. All members are static and go through the inherited GladLogginDB helpers; on first use
 * of the class the static initializer checks the table, adds the Note column if missing or creates
 * the table through GladDBSchemaMgr, and records the outcome in m_Enabled and m_NoteEnabled. Batch
 * writers open one connection and one transaction and pass both down to the Internal methods,
 * which build parameterized commands; the reset and query methods run each command on its own,
 * with no caller-supplied transaction. Rows read back become GladSubtask objects through
 * GetSubtasksFromDataTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace user
{
    public class GladDBSubTaskMgr : GladLogginDB
    {
        /// <summary>
        /// Set by TableExists; when false, status updates leave the Note column alone. Its
        /// initializer must stay above m_Enabled: static initializers run in textual order, and if
        /// declared below it, it would be reset to false after TableExists had set it.
        /// </summary>
        public static bool m_NoteEnabled = false;
        /// <summary>
        /// Evaluated once when the class is first used, so a database error here surfaces as a
        /// TypeInitializationException on that first access and on every later access to the class.
        /// </summary>
        public static bool m_Enabled = TableExists();

        /// <summary>
        /// Returns true whenever the table already exists, even if adding Note fails; that failure
        /// is swallowed and shows only as m_NoteEnabled staying false. When the table is absent it
        /// is created, and the result is whatever the second existence check says.
        /// </summary>
        public static bool TableExists()
        {
            GladLogginDB.VerifyDBVer();

            if (GladLogginDB.TableExists("xaf_SubTasks"))
            {
                m_NoteEnabled = GladLogginDB.ColExists("xaf_SubTasks", "Note");
                try
                {
                    if (m_NoteEnabled == false)
                    {
                        // Column type differs by backend: nvarchar for Unicode text on SQL Server,
                        // varchar elsewhere, both sized 1200.
                        if (GladLogginDB.DBType == DatabaseType.sqlserver)
                            GladLogginDB.ExecuteCmd("ALTER TABLE xaf_SubTasks ADD Note nvarchar(1200) ");
                        else
                            GladLogginDB.ExecuteCmd("ALTER TABLE xaf_SubTasks ADD Note varchar(1200) ");
                    }
                    // Re-read rather than assumed, so m_NoteEnabled reflects whether the ALTER
                    // actually took effect.
                    m_NoteEnabled = GladLogginDB.ColExists("xaf_SubTasks", "Note");
                }
                catch (Exception)
                {

                }

                return true;
            }
            else
            {
                InitializeSchema();
                m_NoteEnabled = GladLogginDB.ColExists("xaf_SubTasks", "Note");
                return GladLogginDB.TableExists("xaf_SubTasks");
            }
        }

        static void InitializeSchema()
        {
            GladDBSchemaMgr sMgr = new GladDBSchemaMgr(GladLogginDB.m_Database);
            sMgr.InitializeSubtaskTable();
        }

        /// <summary>
        /// Inserts the whole list in one transaction: if any insert or the commit throws, the
        /// exception is only traced and the transaction is disposed without a commit, so none of
        /// the batch is kept and the caller is not told. Because the deletes in InternalAddSubTask
        /// run in the same transaction, they also see rows inserted earlier in this batch.
        /// </summary>
        public static void AddSubTasks(List<GladSubtask> SubTasks)
        {
            if (SubTasks == null || SubTasks.Count == 0)
                return;

            try
            {
                using (GladDataBaseConnection conn = GladLogginDB.GetDbConnection())
                {
                    using (DbTransaction DbT = conn.StartTranscation())
                    {
                        foreach (GladSubtask subTask in SubTasks)
                            InternalAddSubTask(subTask.TaskId, subTask.SubtaskId, subTask.TaskName, subTask.TaskPara1, subTask.TaskPara2, subTask.TaskPara3, subTask.Status, conn, DbT);
                        DbT.Commit();
                    }
                }
            }
            catch (Exception excep)
            {
                Trace.WriteLine("[GladDBSubTaskMgr]AddSubTasks:" + excep.ToString());
            }
        }

        /// <summary>
        /// Applies status changes in one transaction; a subtask reported as completed is deleted
        /// instead of updated, so the table keeps only unfinished work. Unlike AddSubTasks,
        /// exceptions propagate to the caller, and the transaction is disposed without a commit.
        /// </summary>
        public static void UpdateSubtaskStatus(List<GladSubtask> SubTasks)
        {
            if (SubTasks == null || SubTasks.Count == 0)
                return;

            using (GladDataBaseConnection conn = GladLogginDB.GetDbConnection())
            {
                using (DbTransaction DbT = conn.StartTranscation())
                {
                    foreach (GladSubtask subTask in SubTasks)
                    {
                        // SubtaskStatus.completed.ToString() yields the member name "completed",
                        // so the match is on that exact, case-sensitive string.
                        if (subTask.Status == SubtaskStatus.completed.ToString())
                            InternalDelSubTask(subTask.TaskId, subTask.SubtaskId, conn, DbT);
                        else
                            InternalUpdateSubTask(subTask.TaskId, subTask.SubtaskId, subTask.Status, subTask.Note, conn, DbT);
                    }
                    DbT.Commit();
                }
            }
        }

        /// <summary>
        /// Deletes the listed subtask ids of one task in one transaction; an id with no row is a
        /// no-op because the DELETE matches nothing.
        /// </summary>
        public static void DeleteSubtasks(string TaskId, List<long> SubTasks)
        {
            if (SubTasks == null || SubTasks.Count == 0)
                return;

            using (GladDataBaseConnection conn = GladLogginDB.GetDbConnection())
            {
                using (DbTransaction DbT = conn.StartTranscation())
                {
                    foreach (long subTaskId in SubTasks)
                    {
                        InternalDelSubTask(TaskId, subTaskId, conn, DbT);
                    }
                    DbT.Commit();
                }
            }
        }

        /// <summary>
        /// Writes Note only when the column exists and Note has text; a null or empty note falls
        /// through to the status-only overload, so an existing note is kept rather than blanked.
        /// </summary>
        static void InternalUpdateSubTask(string TaskId, long SubtaskId, string Status, string Note, GladDataBaseConnection dbConn, DbTransaction DbT)
        {
            if (m_NoteEnabled == false || String.IsNullOrEmpty(Note))
            {
                InternalUpdateSubTask(TaskId, SubtaskId, Status, dbConn, DbT);
            }
            else
            {
                Trace.WriteLine("[GladDBSubTaskMgr]InternalUpdateSubTask:" + TaskId + "," + SubtaskId);

                DbCommand cmd = GladLogginDB.CreateDBCmd("UPDATE xaf_SubTasks SET Status=@Status, Note=@Note WHERE TaskId=@TaskId AND SubtaskId=@SubtaskId");
                GladLogginDB.AddParameter(cmd, "TaskId", TaskId);
                GladLogginDB.AddParameter(cmd, "SubtaskId", SubtaskId);
                GladLogginDB.AddParameter(cmd, "Status", Status);
                GladLogginDB.AddParameter(cmd, "Note", Note);

                using (cmd)
                {
                    GladLogginDB.ExecuteNonQuery(dbConn, DbT, cmd);
                }
            }
        }

        static void InternalUpdateSubTask(string TaskId, long SubtaskId, string Status, GladDataBaseConnection dbConn, DbTransaction DbT)
        {
            Trace.WriteLine("[GladDBSubTaskMgr]InternalUpdateSubTask:" + TaskId + "," + SubtaskId);

            DbCommand cmd = GladLogginDB.CreateDBCmd("UPDATE xaf_SubTasks SET Status=@Status WHERE TaskId=@TaskId AND SubtaskId=@SubtaskId");
            GladLogginDB.AddParameter(cmd, "TaskId", TaskId);
            GladLogginDB.AddParameter(cmd, "SubtaskId", SubtaskId);
            GladLogginDB.AddParameter(cmd, "Status", Status);

            using (cmd)
            {
                GladLogginDB.ExecuteNonQuery(dbConn, DbT, cmd);
            }
        }

        static void InternalDelSubTask(string TaskId, long SubtaskId, GladDataBaseConnection dbConn, DbTransaction DbT)
        {
            Trace.WriteLine("[GladDBSubTaskMgr]InternalDelubTask:" + TaskId + "," + SubtaskId);

            DbCommand cmd = GladLogginDB.CreateDBCmd("DELETE FROM xaf_SubTasks WHERE TaskId=@TaskId AND SubtaskId=@SubtaskId");
            GladLogginDB.AddParameter(cmd, "TaskId", TaskId);
            GladLogginDB.AddParameter(cmd, "SubtaskId", SubtaskId);

            using (cmd)
            {
                GladLogginDB.ExecuteNonQuery(dbConn, DbT, cmd);
            }
        }

        /// <summary>
        /// Matches on TaskName and TaskPara3 instead of SubtaskId; InternalAddSubTask uses it to
        /// drop earlier file operations on the same TaskPara3.
        /// </summary>
        static void InternalDelSubTask(string TaskId, string TaskName, string TaskPara3, GladDataBaseConnection dbConn, DbTransaction DbT)
        {
            Trace.WriteLine("[GladDBSubTaskMgr]InternalDelubTask:" + TaskId + "," + TaskName + "," + TaskPara3);
            DbCommand cmd = GladLogginDB.CreateDBCmd("DELETE FROM xaf_SubTasks WHERE TaskId=@TaskId AND TaskName=@TaskName AND TaskPara3=@TaskPara3");
            GladLogginDB.AddParameter(cmd, "TaskId", TaskId);
            GladLogginDB.AddParameter(cmd, "TaskName", TaskName);
            GladLogginDB.AddParameter(cmd, "TaskPara3", TaskPara3);

            using (cmd)
            {
                GladLogginDB.ExecuteNonQuery(dbConn, DbT, cmd);
            }
        }

        /// <summary>
        /// Removes every subtask row of the task, whatever its status, outside any transaction.
        /// </summary>
        public static void ResetSubtasks(string TaskId)
        {
            Trace.WriteLine("[GladDBSubTaskMgr]ResetSubtasks:" + TaskId);

            DbCommand cmd = GladLogginDB.CreateDBCmd("DELETE FROM xaf_SubTasks WHERE TaskId=@TaskId");
            GladLogginDB.AddParameter(cmd, "TaskId", TaskId);
            GladLogginDB.SetDBCommandTimeOut(cmd, 240);

            using (cmd)
            {
                GladLogginDB.SetDBCommandTimeOut(cmd, 1200);
                GladLogginDB.ExecuteNonQuery(cmd);
            }

        }

        /// <summary>
        /// Deletes only rows whose status is the literal 'failed', leaving pending and other rows
        /// in place.
        /// </summary>
        public static void ResetFailedSubtasks(string TaskId)
        {
            Trace.WriteLine("[GladDBSubTaskMgr]ResetSubtasks:" + TaskId);

            DbCommand cmd = GladLogginDB.CreateDBCmd("DELETE FROM xaf_SubTasks WHERE TaskId=@TaskId AND Status='failed'");
            GladLogginDB.AddParameter(cmd, "TaskId", TaskId);
            GladLogginDB.SetDBCommandTimeOut(cmd, 240);

            using (cmd)
            {
                GladLogginDB.SetDBCommandTimeOut(cmd, 1200);
                GladLogginDB.ExecuteNonQuery(cmd);
            }

        }

        /// <summary>
        /// Puts every remaining row of the task back to 'pending'; since UpdateSubtaskStatus
        /// deletes completed subtasks, this re-queues rows in any other status, such as 'failed'.
        /// </summary>
        public static void RestartTask(string TaskId)
        {
            Trace.WriteLine("[GladDBSubTaskMgr]Restart:" + TaskId);

            DbCommand cmd = GladLogginDB.CreateDBCmd("UPDATE xaf_SubTasks SET Status='pending' WHERE TaskId=@TaskId");
            GladLogginDB.AddParameter(cmd, "TaskId", TaskId);
            GladLogginDB.SetDBCommandTimeOut(cmd, 240);

            using (cmd)
            {
                GladLogginDB.SetDBCommandTimeOut(cmd, 1200);
                GladLogginDB.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Returns null for a null table and a possibly empty list otherwise. A row is skipped
        /// without notice if any required column fails, for example a DBNull TaskPara2 makes the
        /// string cast throw InvalidCastException. CreateTime and Note are optional: a missing
        /// column or NULL value just leaves the default in the object.
        /// </summary>
        public static List<GladSubtask> GetSubtasksFromDataTable(DataTable dt)
        {
            if (dt == null)
                return null;

            List<GladSubtask> retList = new List<GladSubtask>();
            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    GladSubtask current = new GladSubtask();
                    current.TaskId = (string)dr["TaskId"];
                    current.TaskName = (string)dr["TaskName"];
                    current.SubtaskId = SafeConvertToLong(dr["SubtaskId"]);
                    current.TaskPara1 = (string)dr["TaskPara1"];
                    current.TaskPara2 = (string)dr["TaskPara2"];
                    current.TaskPara3 = (string)dr["TaskPara3"];
                    current.Status = (string)dr["Status"];

                    try
                    {
                        current.CreateTime = (DateTime)dr["CreateTime"];
                    }
                    catch (Exception) { }

                    try
                    {
                        current.CreateTime = (DateTime)dr["CreateTime"];
                    }
                    catch (Exception) { }

                    try
                    {
                        current.Note = (string)dr["Note"];
                    }
                    catch (Exception) { }

                    retList.Add(current);
                }
                catch (Exception)
                {
                }
            }

            return retList;
        }

        /// <summary>
        /// Half-open id range: StartIndex 100 and EndIndex 200 return subtasks 100 through 199, so
        /// a following call with 200 and 300 never overlaps it.
        /// </summary>
        public static List<GladSubtask> GetSubTasks(string TaskId, string Status, long StartIndex, long EndIndex)
        {
            DbCommand cmd = GladLogginDB.CreateDBCmd("SELECT * FROM xaf_SubTasks WHERE TaskId=@TaskId AND Status=@Status AND SubtaskId>=@StartIndex AND SubtaskId<@EndIndex");
            using (cmd)
            {
                GladLogginDB.AddParameter(cmd, "TaskId", TaskId);
                GladLogginDB.AddParameter(cmd, "Status", Status);
                GladLogginDB.AddParameter(cmd, "StartIndex", StartIndex);
                GladLogginDB.AddParameter(cmd, "EndIndex", EndIndex);
                GladLogginDB.SetDBCommandTimeOut(cmd, 240);
                DataTable dt = GladLogginDB.GetData(cmd);

                return GetSubtasksFromDataTable(dt);
            }
        }

        /// <summary>
        /// Returns up to MaxCount rows, highest SubtaskId first. The limit is appended as text
        /// because SQL Server takes TOP while other backends take LIMIT; MaxCount is a long, so
        /// only digits and a minus sign can reach the SQL.
        /// </summary>
        public static List<GladSubtask> GetSubTasks(string TaskId, string Status, long MaxCount)
        {
            DbCommand cmd = null;
            if (GladLogginDB.DBType == DatabaseType.sqlserver)
                cmd = GladLogginDB.CreateDBCmd("SELECT TOP " + MaxCount + " *  FROM xaf_SubTasks  where TaskId=@TaskId AND Status=@Status ORDER BY SubtaskId DESC");
            else
                cmd = GladLogginDB.CreateDBCmd("SELECT  *  FROM xaf_SubTasks  where  TaskId=@TaskId AND Status=@Status ORDER BY SubtaskId DESC LIMIT " + MaxCount);
            using (cmd)
            {
                GladLogginDB.AddParameter(cmd, "TaskId", TaskId);
                GladLogginDB.AddParameter(cmd, "Status", Status);
                GladLogginDB.SetDBCommandTimeOut(cmd, 240);
                DataTable dt = GladLogginDB.GetData(cmd);

                return GetSubtasksFromDataTable(dt);
            }
        }

        /// <summary>
        /// Returns -1 when the query yields no row; the count goes through ToString and Int64.Parse
        /// because providers return COUNT as different numeric types.
        /// </summary>
        public static long GetSubTaskCount(string TaskId)
        {
            DbCommand cmd = GladLogginDB.CreateDBCmd("SELECT count(*) as TotalCount FROM xaf_SubTasks WHERE TaskId=@TaskId");

            using (cmd)
            {
                GladLogginDB.AddParameter(cmd, "TaskId", TaskId);

                DataTable dt = GladLogginDB.GetData(cmd);

                if (dt.Rows == null || dt.Rows.Count == 0)
                    return -1;

                string totalItem = dt.Rows[0]["TotalCount"].ToString();
                return Int64.Parse(totalItem);
            }
        }

        /// <summary>
        /// Gives the id span and number of rows in any status other than 'pending' for the task.
        /// When nothing matches, COUNT is 0 and MIN and MAX come back NULL, which is why they are
        /// parsed only for a nonzero count; all three outputs then stay 0. Example: non-pending
        /// rows 5, 9 and 12 give MinIndex 5, MaxIndex 12, TotalCount 3, so ids need not be
        /// contiguous and TotalCount can be below MaxIndex minus MinIndex plus one.
        /// </summary>
        public static void GetNonPeningTaskStat(string TaskId, out long MinIndex, out long MaxIndex, out long TotalCount)
        {
            DbCommand cmd = GladLogginDB.CreateDBCmd("SELECT MIN(SubtaskId) AS MinIndex, MAX(SubtaskId) AS MaxIndex, COUNT(SubtaskId) AS TotalCount FROM xaf_SubTasks WHERE TaskId=@TaskId AND Status<>'pending'");

            MinIndex = 0;
            MaxIndex = 0;
            TotalCount = 0;

            using (cmd)
            {
                GladLogginDB.AddParameter(cmd, "TaskId", TaskId);
                GladLogginDB.SetDBCommandTimeOut(cmd, 240);

                DataTable dt = GladLogginDB.GetData(cmd);

                if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    return;

                TotalCount = Int64.Parse(dt.Rows[0]["TotalCount"].ToString());
                if (TotalCount != 0)
                {
                    MinIndex = Int64.Parse(dt.Rows[0]["MinIndex"].ToString());
                    MaxIndex = Int64.Parse(dt.Rows[0]["MaxIndex"].ToString());
                }
            }
        }

        /// <summary>
        /// Same computation as GetNonPeningTaskStat, but restricted to one exact status instead of
        /// everything except 'pending'.
        /// </summary>
        public static void GetTaskStat(string TaskId, string Status, out long MinIndex, out long MaxIndex, out long TotalCount)
        {
            DbCommand cmd = GladLogginDB.CreateDBCmd("SELECT MIN(SubtaskId) AS MinIndex, MAX(SubtaskId) AS MaxIndex, COUNT(SubtaskId) AS TotalCount FROM xaf_SubTasks WHERE TaskId=@TaskId AND Status=@Status");

            MinIndex = 0;
            MaxIndex = 0;
            TotalCount = 0;

            using (cmd)
            {
                GladLogginDB.AddParameter(cmd, "TaskId", TaskId);
                GladLogginDB.AddParameter(cmd, "Status", Status);

                GladLogginDB.SetDBCommandTimeOut(cmd, 240);

                DataTable dt = GladLogginDB.GetData(cmd);

                if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    return;

                TotalCount = Int64.Parse(dt.Rows[0]["TotalCount"].ToString());

                if (TotalCount != 0)
                {
                    MinIndex = Int64.Parse(dt.Rows[0]["MinIndex"].ToString());
                    MaxIndex = Int64.Parse(dt.Rows[0]["MaxIndex"].ToString());
                }
            }
        }

        /// <summary>
        /// Before inserting a backupupdatedfile or deletefile subtask, removes earlier rows of
        /// either name with the same TaskId and TaskPara3, so only the newest of these two
        /// operations per TaskPara3 stays queued. Example: a backupupdatedfile on X followed by a
        /// deletefile on X leaves only the deletefile row.
        /// </summary>
        static void InternalAddSubTask(string TaskId, long SubtaskId, string TaskName, string TaskPara1, string TaskPara2, string TaskPara3, string Status, GladDataBaseConnection dbConn, DbTransaction DbT)
        {
            {
                if (String.Compare(TaskName, "backupupdatedfile") == 0)
                {
                    InternalDelSubTask(TaskId, "backupupdatedfile", TaskPara3, dbConn, DbT);
                    InternalDelSubTask(TaskId, "deletefile", TaskPara3, dbConn, DbT);
                }
                else if (String.Compare(TaskName, "deletefile") == 0)
                {
                    InternalDelSubTask(TaskId, "backupupdatedfile", TaskPara3, dbConn, DbT);
                    InternalDelSubTask(TaskId, "deletefile", TaskPara3, dbConn, DbT);
                }
                else if (String.Compare(TaskName, "rename") == 0)
                {
                }
            }

            Trace.WriteLine("[GladDBSubTaskMgr]InternalAddSubTask:" + TaskId + "," + SubtaskId + "," + TaskPara1 + ", " + TaskPara2 + ", " + TaskPara3);

            // No Note column is written here; a note can only be set later through
            // UpdateSubtaskStatus.
            DbCommand cmd = GladLogginDB.CreateDBCmd("INSERT INTO xaf_SubTasks(TaskId, SubtaskId,TaskName, TaskPara1, TaskPara2, TaskPara3, CreateTime, Status) Values (@TaskId, @SubtaskId, @TaskName, @TaskPara1, @TaskPara2, @TaskPara3, @CreateTime, @Status)");
            GladLogginDB.AddParameter(cmd, "TaskId", TaskId);
            GladLogginDB.AddParameter(cmd, "SubtaskId", SubtaskId);
            GladLogginDB.AddParameter(cmd, "TaskName", TaskName);
            GladLogginDB.AddParameter(cmd, "TaskPara1", TaskPara1);
            GladLogginDB.AddParameter(cmd, "TaskPara2", TaskPara2);
            GladLogginDB.AddParameter(cmd, "TaskPara3", TaskPara3);
            // Local time from DateTime.Now, not UTC.
            GladLogginDB.AddParameter(cmd, "CreateTime", DateTime.Now);

            GladLogginDB.AddParameter(cmd, "Status", Status);

            using (cmd)
            {
                GladLogginDB.ExecuteNonQuery(dbConn, DbT, cmd);
            }
        }
    }
}
