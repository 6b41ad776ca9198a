/*
 * Keeps the client's list of scheduled tasks in a single Scheduler table, reached through one
 * shared static database handle. Initialize must run first: it fetches that handle from
 * ClientOSEnv and can create the table and index. Every later query and update uses the same
 * handle until UnInitialize clears it. Reads turn each result row into a WOSCheduledTask through
 * GetTaskFromRow, and writes insert a task, change its state or start time, or delete it by
 * TaskId. Public methods catch their own exceptions and report failure as null or false instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace PelleNex
{
    public class ScheduledTasks
    {
        /// <summary>
        /// Shared by every method. It is null before Initialize and after UnInitialize; in that
        /// state calls fail inside their try blocks and return null or false.
        /// </summary>
        static CSDatabaseInterface mDB;

        /// <summary>
        /// Gets the handle, then lets InitializeSchema decide whether the table is created, and
        /// returns that step's result.
        /// </summary>
        static public bool Initialize()
        {
            mDB = ClientOSEnv.GetSchedulerDB();

            return InitializeSchema();
        }
        /// <summary>
        /// Unlike the parameterless overload, this ignores ClientOSEnv.DotNetOnlyClient. With
        /// InitSchema true it always attempts the CREATE statements; with false it only fetches the
        /// handle and reports success.
        /// </summary>
        static public bool Initialize(bool InitSchema)
        {
            mDB = ClientOSEnv.GetSchedulerDB();

            if (!InitSchema)
            {
                return true;
            }

            try
            {
                return InitializeSQLiteSchema();
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[subtasktbl]Init,exce:" + exc.Message);
            }

            return false;
        }

        /// <summary>
        /// Only drops the reference; it closes nothing itself.
        /// </summary>
        static public void UnInitialize()
        {
            mDB = null;
        }
        /// <summary>
        /// The table is created only when ClientOSEnv.DotNetOnlyClient is set; otherwise true is
        /// returned and the database is left untouched. A failed CREATE is logged and turns into
        /// false.
        /// </summary>
        static private bool InitializeSchema()
        {
            if (!ClientOSEnv.DotNetOnlyClient)
            {
                return true;
            }

            try
            {
                return InitializeSQLiteSchema();
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[subtasktbl]Init,exce:" + exc.Message);
            }

            return false;
        }

        /// <summary>
        /// Both statements use IF NOT EXISTS, so running this again on an existing database changes
        /// nothing. Exceptions are not caught here; both callers catch them.
        /// </summary>
        static private bool InitializeSQLiteSchema()
        {
            // No column is a key or unique, so several rows can share a TaskId. Lookups take the
            // first match, while updates and deletes by TaskId touch all of them.
            mDB.ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS Scheduler(TaskId TEXT, TaskHandler TEXT, TaskName TEXT, TaskDesc Text, TaskCmdLine Text, StartTime Text, ScheduleInfo BLOB, State INTEGER, LastRunTime Text, SubState INTEGER, TotalSubTasks INTEGER, VerStr Text, UserData1 Text, UserData2 Text, FileTrasnferCount INTEGER,FileTrasnferSize INTEGER, FileCabCount INTEGER,FileCabSize INTEGER)");

            // Index1 leads with TaskId, the column that the get, update and delete methods filter
            // on.
            mDB.ExecuteCmdWithExcep("CREATE INDEX IF NOT EXISTS Index1 ON Scheduler(TaskId,StartTime)");
            return true;
        }

        /// <summary>
        /// Returns the first row whose TaskDesc matches, or null when none matches, the row cannot
        /// be converted, or the query throws. There is no ORDER BY, so with several matches the
        /// database decides which row comes first.
        /// </summary>
        static public WOSCheduledTask GetTaskByDesc(string TaskDesc)
        {
            try
            {
                DbCommand DBCmd = null;
                DBCmd = mDB.CreateDBCmd("Select * from Scheduler where TaskDesc==@TaskDesc");
                using (DBCmd)
                {
                    mDB.AddParameter(DBCmd, "TaskDesc", TaskDesc);
                    DataTable DT = mDB.GetData(DBCmd);
                    if (DT == null || DT.Rows == null || DT.Rows.Count == 0)
                    {
                        return null;
                    }

                    return GetTaskFromRow(DT.Rows[0]);
                }
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetTaskByDesc,exec:" + exc.Message);
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetTaskByDesc but keyed on TaskId. Null means either not found or failed,
        /// and callers cannot tell the two apart.
        /// </summary>
        static public WOSCheduledTask GetTaskByTaskId(string TaskId)
        {
            try
            {
                DbCommand DBCmd = null;
                DBCmd = mDB.CreateDBCmd("Select * from Scheduler where TaskId==@TaskId");
                using (DBCmd)
                {
                    mDB.AddParameter(DBCmd, "TaskId", TaskId);
                    DataTable DT = mDB.GetData(DBCmd);
                    if (DT == null || DT.Rows == null || DT.Rows.Count == 0)
                    {
                        return null;
                    }

                    return GetTaskFromRow(DT.Rows[0]);
                }
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetTaskByDesc,exec:" + exc.Message);
            }
            return null;
        }
        /// <summary>
        /// Returns an empty list when the table has no rows and null when the query throws, so a
        /// caller must check for both. Rows that GetTaskFromRow cannot convert are left out rather
        /// than failing the whole list.
        /// </summary>
        public static List<WOSCheduledTask> GetScheduleTasks()
        {
            try
            {
                List<WOSCheduledTask> tasks = new List<WOSCheduledTask>();
                DbCommand DBCmd = null;
                DBCmd = mDB.CreateDBCmd("Select * from Scheduler");
                using (DBCmd)
                {
                    DataTable DT = mDB.GetData(DBCmd);
                    if (DT == null || DT.Rows == null || DT.Rows.Count == 0)
                    {
                        GTrace.TraceE("[sts][GetscheduledTaks]no task");
                        return tasks;
                    }
                    GTrace.TraceI("[sts][GetscheduledTaks]" + DT.Rows.Count.ToString());
                    foreach (DataRow dr in DT.Rows)
                    {
                        WOSCheduledTask tsk = GetTaskFromRow(dr);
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
                GTrace.TraceE("[sts][GetscheduledTaks]exec:" + exc.ToString());
            }
            return null;
        }


        /// <summary>
        /// Fills only eight columns; the rest, such as LastRunTime and TotalSubTasks, stay NULL
        /// until something else sets them. TaskHandler is always written as the fixed text
        /// NetClient, whatever the task holds. Nothing checks for an existing TaskId, so a second
        /// call adds a second row.
        /// </summary>
        static public bool AddScheduledTask(WOSCheduledTask ws)
        {
            try
            {
                DbCommand DBCmd = null;
                DBCmd = mDB.CreateDBCmd("INSERT INTO Scheduler (TaskId,TaskName, TaskDesc,TaskCmdLine, StartTime, State, SubState, TaskHandler) VALUES (@TaskId,@TaskName, @TaskDesc,@TaskCmdLine, @StartTime, @State, @SubState,@TaskHandler) ");

                using (DBCmd)
                {
                    mDB.AddParameter(DBCmd, "TaskId", ws.TaskId);
                    mDB.AddParameter(DBCmd, "TaskName", ws.TaskName);
                    mDB.AddParameter(DBCmd, "TaskDesc", ws.TaskDesc);
                    mDB.AddParameter(DBCmd, "TaskCmdLine", ws.TaskCmdLine);
                    mDB.AddParameter(DBCmd, "StartTime", ws.StartTime);
                    mDB.AddParameter(DBCmd, "State", ws.TaskState);
                    mDB.AddParameter(DBCmd, "SubState", ws.SubState);
                    mDB.AddParameter(DBCmd, "TaskHandler", "NetClient");

                    mDB.ExecuteNonQuery(DBCmd);
                }

                return true;
            }
            catch (Exception exc)
            {
                GTrace.TraceE("[stdb]AddScheduledTask,exec:" + ws.TaskDesc + "," + exc.Message);
            }

            return false;
        }

        /// <summary>
        /// Stores the enum as its integer value. Returns true once the statement runs, even when no
        /// row has that TaskId.
        /// </summary>
        static public bool SetTaskState(string TaskId, SyncTaskStatus State)
        {
            try
            {
                DbCommand DBCmd = null;
                DBCmd = mDB.CreateDBCmd("UPDATE Scheduler Set State=@State WHERE TaskId=@TaskId");

                using (DBCmd)
                {
                    mDB.AddParameter(DBCmd, "State", (int)State);
                    mDB.AddParameter(DBCmd, "TaskId", TaskId);

                    mDB.ExecuteNonQuery(DBCmd);
                }

                return true;
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]SetTaskState,exec:" + exc.Message);
            }

            return false;
        }

        /// <summary>
        /// Writes a start time one minute in the past, so the stored start has already passed.
        /// Example: called at 14:00:30, it writes the current date followed by 13:59:30,
        /// zero-padded and in 24-hour form.
        /// </summary>
        static public bool StartTaskNow(string TaskId)
        {
            try
            {
                DbCommand DBCmd = null;

                DateTime now7 = DateTime.Now;
                now7 = now7.AddMinutes(-1).ToLocalTime(); 
                string ach = String.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}",
                    now7.Year, now7.Month, now7.Day,
                    now7.Hour, now7.Minute, now7.Second);

                // State is reset to 0 only for rows not in state 1, so a row in state 1 keeps both
                // its state and its start time.
                DBCmd = mDB.CreateDBCmd("UPDATE Scheduler Set StartTime=@StartTime,  State=0 WHERE TaskId=@TaskId AND State <> 1");

                using (DBCmd)
                {
                    mDB.AddParameter(DBCmd, "StartTime", ach);
                    mDB.AddParameter(DBCmd, "TaskId", TaskId);

                    mDB.ExecuteNonQuery(DBCmd);
                }

                return true;
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]SetTaskState,exec:" + exc.Message);
            }

            return false;
        }

        /// <summary>
        /// Removes every row with this TaskId. Returns true once the statement runs, even if
        /// nothing matched.
        /// </summary>
        static public bool DeleteTask(string TaskId)
        {
            try
            {
                DbCommand DBCmd = null;
                DBCmd = mDB.CreateDBCmd("DELETE FROM Scheduler WHERE TaskId=@TaskId");

                using (DBCmd)
                {
                    mDB.AddParameter(DBCmd, "TaskId", TaskId);

                    mDB.ExecuteNonQuery(DBCmd);
                }

                return true;
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]SetTaskState,exec:" + exc.Message);
            }

            return false;
        }
        /// <summary>
        /// Copies nine columns into a new task; ScheduleInfo, VerStr, the UserData columns and the
        /// file counters are not read. Any exception while reading a column is logged and yields
        /// null, which GetScheduleTasks skips.
        /// </summary>
        static private WOSCheduledTask GetTaskFromRow(DataRow dr)
        {
            try
            {
                try
                {
                    WOSCheduledTask tsk = new WOSCheduledTask
                    {
                        TaskId = DBUtils.SafeConvertToString(dr["TaskId"]),
                        TaskName = DBUtils.SafeConvertToString(dr["TaskName"]),
                        TaskDesc = DBUtils.SafeConvertToString(dr["TaskDesc"]),
                        TaskState = DBUtils.SafeConvertToInt(dr["State"]),
                        Total = DBUtils.SafeConvertToInt(dr["TotalSubTasks"]),
                        StartTime = DBUtils.SafeConvertToString(dr["StartTime"]),
                        LastRunTime = DBUtils.SafeConvertToString(dr["LastRunTime"]),
                        TaskCmdLine = DBUtils.SafeConvertToString(dr["TaskCmdLine"]),
                        SubState = DBUtils.SafeConvertToInt(dr["SubState"])
                    };

                    return tsk;
                }catch(Exception exc)
                {
                    GTrace.TraceE("[sts][GetTaskFromRow],exec:" + exc.ToString());
                }

            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][stdb]GetTaskFromRow,exec:" + exc.Message);
            }

            return null;
        }
    }

}
