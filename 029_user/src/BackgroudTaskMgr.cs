using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace user
{
    /// <summary>
    /// Static store for background tasks, kept in the xaf_BackgroundTask table of the logging
    /// database. The table is created on first use, as xaf_SubTasks is. Status values: "0" pending,
    /// "1" running, "2" paused, "3" completed, "4" failed.
    /// </summary>
    public class BackgroudTaskMgr : GladLogginDB
    {
        public const string StatusPending = "0";
        public const string StatusRunning = "1";
        public const string StatusPaused = "2";
        public const string StatusCompleted = "3";
        public const string StatusFailed = "4";

        /// <summary>
        /// The database the table was last found in; a reloaded database is checked again.
        /// </summary>
        static GladDatabaseInterface m_CheckedDb = null;

        static void EnsureTable()
        {
            VerifyDBVer();
            if (m_CheckedDb == m_Database)
                return;
            if (!TableExists("xaf_BackgroundTask"))
            {
                GladDBSchemaMgr sMgr = new GladDBSchemaMgr(m_Database);
                sMgr.InitializeBackgroundTaskTable();
            }
            if (TableExists("xaf_BackgroundTask"))
                m_CheckedDb = m_Database;
        }

        /// <summary>
        /// Queues a task as pending. A task without an id gets a new one, which is returned.
        /// </summary>
        public static string AddBackgroundTask(GladBackgroundTask gt)
        {
            gt.TaskStatus = StatusPending;
            return AddTask(gt);
        }

        /// <summary>
        /// Stores a task row with the status it carries; backup targets keep theirs here with a
        /// status the task processor never picks up.
        /// </summary>
        internal static string AddTask(GladBackgroundTask gt)
        {
            EnsureTable();
            if (string.IsNullOrEmpty(gt.TaskId))
                gt.TaskId = Guid.NewGuid().ToString();

            using (DbCommand cmd = CreateDBCmd("INSERT INTO xaf_BackgroundTask(TaskId, TaskName, TaskDesc, TaskStatus, TaskPara1, TaskPara2, TaskPara3, TotalTaskCount, ProcessedCount, FailedTaskCount, SkippedTaskCount, CreateTime, LastUpdate) VALUES (@TaskId, @TaskName, @TaskDesc, @TaskStatus, @TaskPara1, @TaskPara2, @TaskPara3, 0, 0, 0, 0, @CreateTime, @LastUpdate)"))
            {
                AddParameter(cmd, "TaskId", gt.TaskId);
                AddParameter(cmd, "TaskName", gt.TaskName);
                AddParameter(cmd, "TaskDesc", gt.TaskDesc ?? "");
                AddParameter(cmd, "TaskStatus", gt.TaskStatus);
                AddParameter(cmd, "TaskPara1", gt.TaskPara1 ?? "");
                AddParameter(cmd, "TaskPara2", gt.TaskPara2 ?? "");
                AddParameter(cmd, "TaskPara3", gt.TaskPara3 ?? "");
                AddParameter(cmd, "CreateTime", DateTime.Now);
                AddParameter(cmd, "LastUpdate", DateTime.Now);
                ExecuteNonQuery(cmd);
            }
            return gt.TaskId;
        }

        /// <summary>
        /// All tasks, oldest first; null when the table cannot be read.
        /// </summary>
        public static List<GladBackgroundTask> LoadBackgroundTasks()
        {
            try
            {
                EnsureTable();
                using (DbCommand cmd = CreateDBCmd("SELECT * FROM xaf_BackgroundTask ORDER BY CreateTime"))
                {
                    DataTable dt = GetData(cmd);
                    if (dt == null)
                        return null;

                    List<GladBackgroundTask> list = new List<GladBackgroundTask>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        GladBackgroundTask gt = new GladBackgroundTask();
                        gt.TaskId = dr["TaskId"] as string;
                        gt.TaskName = dr["TaskName"] as string;
                        gt.TaskDesc = dr["TaskDesc"] as string;
                        gt.TaskStatus = dr["TaskStatus"] as string;
                        gt.TaskPara1 = dr["TaskPara1"] as string;
                        gt.TaskPara2 = dr["TaskPara2"] as string;
                        gt.TaskPara3 = dr["TaskPara3"] as string;
                        gt.TotalTaskCount = SafeConvertToLong(dr["TotalTaskCount"]);
                        gt.ProcessedCount = SafeConvertToLong(dr["ProcessedCount"]);
                        gt.FailedTaskCount = SafeConvertToLong(dr["FailedTaskCount"]);
                        gt.SkippedTaskCount = SafeConvertToLong(dr["SkippedTaskCount"]);
                        list.Add(gt);
                    }
                    return list;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[BackgroudTaskMgr]LoadBackgroundTasks:" + e.Message);
            }
            return null;
        }

        /// <summary>
        /// The stored status of one task, or null when it cannot be read.
        /// </summary>
        public static string GetTaskStatus(string TaskId)
        {
            try
            {
                EnsureTable();
                using (DbCommand cmd = CreateDBCmd("SELECT TaskStatus FROM xaf_BackgroundTask WHERE TaskId=@TaskId"))
                {
                    AddParameter(cmd, "TaskId", TaskId);
                    DataTable dt = GetData(cmd);
                    if (dt == null || dt.Rows.Count == 0)
                        return null;
                    return dt.Rows[0]["TaskStatus"] as string;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[BackgroudTaskMgr]GetTaskStatus:" + TaskId + "," + e.Message);
            }
            return null;
        }

        public static void DeleteBackgroundTask(string TaskId)
        {
            EnsureTable();
            using (DbCommand cmd = CreateDBCmd("DELETE FROM xaf_BackgroundTask WHERE TaskId=@TaskId"))
            {
                AddParameter(cmd, "TaskId", TaskId);
                ExecuteNonQuery(cmd);
            }
            GladDBSubTaskMgr.ResetSubtasks(TaskId);
        }

        public static void MarkTaskRunning(string TaskId)
        {
            SetTaskStatus(TaskId, StatusRunning);
        }

        public static void MarkTaskCompleted(string TaskId)
        {
            SetTaskStatus(TaskId, StatusCompleted);
        }

        public static void MarkTaskFailed(string TaskId)
        {
            SetTaskStatus(TaskId, StatusFailed);
        }

        static void SetTaskStatus(string TaskId, string Status)
        {
            Update(TaskId, "TaskStatus=@TaskStatus", "TaskStatus", Status);
        }

        public static void SetTaskLastError(string TaskId, string LastError)
        {
            if (LastError != null && LastError.Length > 1200)
                LastError = LastError.Substring(0, 1200);
            Update(TaskId, "LastError=@LastError", "LastError", LastError);
        }

        /// <summary>
        /// The log of the last run; only its newest part is kept when it is very long.
        /// </summary>
        internal static void SetTaskLog(string TaskId, string Log)
        {
            if (Log != null && Log.Length > 60000)
                Log = Log.Substring(Log.Length - 60000);
            Update(TaskId, "TaskLog=@TaskLog", "TaskLog", Log);
        }

        public static void SetTaskProgress(string TaskId, long TotalTaskCount, long ProcessedCount, long FailedTaskCount, long SkippedTaskCount)
        {
            try
            {
                EnsureTable();
                using (DbCommand cmd = CreateDBCmd("UPDATE xaf_BackgroundTask SET TotalTaskCount=@TotalTaskCount, ProcessedCount=@ProcessedCount, FailedTaskCount=@FailedTaskCount, SkippedTaskCount=@SkippedTaskCount, LastUpdate=@LastUpdate WHERE TaskId=@TaskId"))
                {
                    AddParameter(cmd, "TotalTaskCount", TotalTaskCount);
                    AddParameter(cmd, "ProcessedCount", ProcessedCount);
                    AddParameter(cmd, "FailedTaskCount", FailedTaskCount);
                    AddParameter(cmd, "SkippedTaskCount", SkippedTaskCount);
                    AddParameter(cmd, "LastUpdate", DateTime.Now);
                    AddParameter(cmd, "TaskId", TaskId);
                    ExecuteNonQuery(cmd);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[BackgroudTaskMgr]SetTaskProgress:" + TaskId + "," + e.Message);
            }
        }

        static void Update(string TaskId, string SetClause, string Name, string Value)
        {
            try
            {
                EnsureTable();
                using (DbCommand cmd = CreateDBCmd("UPDATE xaf_BackgroundTask SET " + SetClause + ", LastUpdate=@LastUpdate WHERE TaskId=@TaskId"))
                {
                    AddParameter(cmd, Name, Value ?? "");
                    AddParameter(cmd, "LastUpdate", DateTime.Now);
                    AddParameter(cmd, "TaskId", TaskId);
                    ExecuteNonQuery(cmd);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[BackgroudTaskMgr]Update:" + TaskId + "," + Name + "," + e.Message);
            }
        }
    }
}
