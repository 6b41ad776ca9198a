/*
 * Keeps this process's restore tasks in one static list and exposes string-in, Result-out
 * operations on them. AddRestoreTask(string) decodes a Base64 text request into a RestoreTask,
 * then saves and starts it and adds it to the list. Start reloads every stored "restore_task"
 * setting at startup. The query methods find a task by parsing the given id as a Guid and scanning
 * the list under a lock, then put plain text or Json.NET output in Result.Context. Methods with a
 * try block report exceptions through Reason; the others let exceptions propagate.
 */
using System;
using PelleNex;
using user;
using System.Collections.Generic;
using Newtonsoft.Json;

using Newtonsoft.Json.Converters;
using System.Text;

namespace DraviFen
{
    /// <summary>
    /// Values start at -1 for none and 0 for created and rise by one, so discovering is 1 and
    /// completed is 5.
    /// </summary>
    public enum RestoreTaskStaus
    {
        none=-1,
        created=0,
        discovering,
        discover_failed,
        processing,
        process_failed,
        completed
    }

    /// <summary>
    /// The numeric values match the second field of the location line parsed in AddRestoreTask; for
    /// example, "2" becomes overwrite.
    /// </summary>
    public enum RestoreExistFileOption
    {
        rename_new=0,
        rename_old=1,
        overwrite=2,
        skip=3
    }

    /// <summary>
    /// AddRestoreTask compares location codes as strings and maps only "0", "2" and "3" explicitly;
    /// any other code, including "1", ends up as downloads.
    /// </summary>
    public enum RestoreLocationType
    {
        original=0,
        downloads=1,
        desktop=2,
        other=3
    }
    

    public class RestoreManager
    {
        /// <summary>
        /// Shared by all callers and used as the lock object by the lookups, by
        /// AddRestoreTask(RestoreTask, bool) and by both deletes.
        /// </summary>
        private static List<RestoreTask> mRestoreTasks = new List<RestoreTask>();

        
        public RestoreManager()
        {
           
            
        }

        /// <summary>
        /// Returns the shared list itself, not a copy; the lock covers only reading the reference.
        /// </summary>
        public static List<RestoreTask> GetRestoreTasks()
        {
            lock(mRestoreTasks)
            {
                return mRestoreTasks;
            }
        }
        /// <summary>
        /// Deletes the task's stored data first with flag false, then removes the first list entry
        /// whose TaskId matches. If nothing matches, the list is unchanged. The break stops the
        /// loop right after the list is modified.
        /// </summary>
        public static void DeleteRestoreTask( RestoreTask rt)
        {
           
            rt.Delete(false);
            lock (mRestoreTasks)
            {
                foreach (RestoreTask r in mRestoreTasks)
                {
                    if (r.TaskId.Equals(rt.TaskId))
                    {
                        mRestoreTasks.Remove(r);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A task found in the list is deleted with flag true and removed. Otherwise the stored
        /// "restore_task" setting with this id is deleted directly, and Success mirrors that call.
        /// When the list is not empty, a malformed id throws from the Guid constructor, and the
        /// exception is not caught here.
        /// </summary>
        public static Result DeleteRestoreTask(string TaskId)
        {
            Result r = new Result();

            lock (mRestoreTasks)
            {
                foreach (RestoreTask rf in mRestoreTasks)
                {
                    if (rf.TaskId.Equals(new Guid(TaskId)))
                    {
                        rf.Delete(true);
                        mRestoreTasks.Remove(rf);
                        r.Success = true;
                        return r;
                    }
                }
            }
            r.Success = CSSettings.DeleteCloudUserSetting(TaskId, "restore_task", true);
            return r;
        }

        /// <summary>
        /// Expects Base64 of UTF-8 text with at least five newline-separated lines: the device id;
        /// "setGuid|setName"; "snapshotId|snapshotName"; "locationCode|existOption" with an
        /// optional third field for the other location; then one line per item as
        /// "originalPath|itemPath|excluded...". Any decode, parse or index error is caught, and the
        /// exception's full text becomes Reason.
        /// </summary>
        public static Result AddRestoreTask(string Para)
        {
            Result r = new Result();
            if (String.IsNullOrEmpty(Para))
            {
                r.Reason = "Empty parameter";
                return r;
            }
           
            try
            {
               
                byte[] ary = Convert.FromBase64String(Para);
                string contents = UTF8Encoding.UTF8.GetString(ary);


                string[] strContents = contents.Split('\n');
                // Items start at index 4, so fewer than five lines leaves no room for even one
                // item line.
                if (strContents.Length < 5)
                {
                    r.Reason = "Bad parameter";
                    return r;
                }

                string deviceId = strContents[0].Trim();
                string[] setId = strContents[1].Trim().Split('|');
                string[] strSnapshotId = strContents[2].Trim().Split('|');
                string[] otherLocationStr = strContents[3].Trim().Split('|');
                RestoreTask rt = new RestoreTask();
               
                // Downloads stays as the default for any code not matched below.
                rt.LocationType = RestoreLocationType.downloads;
                if (otherLocationStr[0] == "0")
                {
                    rt.LocationType = RestoreLocationType.original;
                }
                else if (otherLocationStr[0] == "2")
                {
                    rt.LocationType = RestoreLocationType.desktop;
                }
                else if (otherLocationStr[0] == "3")
                {
                    rt.LocationType = RestoreLocationType.other;
                }

                // Int32.Parse throws on non-numeric text, which the catch turns into Reason; the
                // cast itself does not check the enum range.
                rt.RestoreOption = (RestoreExistFileOption)Int32.Parse(otherLocationStr[1]);

                rt.DeviceId = deviceId;

                rt.SetId = new Guid(setId[0]);
                
                rt.SetName = setId[1];

                rt.SnapshotId = strSnapshotId[0];

                rt.Snapshotname = strSnapshotId[1];

                // The other location is read only when the line has exactly three fields; with
                // more fields it stays unset.
                if (otherLocationStr.Length == 3)
                    rt.OtherLocation = otherLocationStr[2];

                // For example, the line "a|b|c| " gives an item for "b" with OriginalPath "a" and
                // one excluded item "c"; the blank fourth field is skipped.
                for (int i = 4; i < strContents.Length; i++)
                {
                    if (String.IsNullOrEmpty(strContents[i]))
                        continue;

                    string[] item = strContents[i].Split('|');

                    // An entry whose first field is blank is skipped before item[1] is read. A
                    // non-blank first field with no '|' throws here and fails the whole request
                    // through the catch.
                    if (String.IsNullOrEmpty(item[0]) || String.IsNullOrEmpty(item[0].Trim()) ||
                        String.IsNullOrEmpty(item[1]) || String.IsNullOrEmpty(item[1].Trim()))
                        continue;

                    // Each item and each excluded item gets the new task's TaskId as a string.
                    RestoreItem rti = new RestoreItem(item[1].Trim(), true, rt.TaskId.ToString());

                    rti.OriginalPath = item[0].Trim();

                    for (int j = 2; j < item.Length; j++)
                    {
                        if (String.IsNullOrEmpty(item[j]) || String.IsNullOrEmpty(item[j].Trim()))
                            continue;

                        rti.ExcludedItems.Add(new RestoreItem(item[j].Trim(), true, rt.TaskId.ToString()));
                    }

                    rt.RestoreItemList.Add(rti);
                }
                
                // A request whose item lines were all blank or skipped is rejected before anything
                // is saved.
                if (rt.RestoreItemList.Count == 0)
                {
                    r.Reason = "no selected retore items";
                    return r;
                }

                // Saving, starting and listing the task all happen in AddRestoreTask(RestoreTask,
                // bool), called here with ForceSync true.
                AddRestoreTask(rt, true);
                r.Success = true;



            }
            catch (Exception ex)
            {
                r.Reason = ex.ToString();
                
            }

            return r;


        }

        /// <summary>
        /// Context encodes the task's state: "0" when paused, "2|progress|text" while discovering
        /// or processing, and otherwise "1|" plus the status name, such as "1|completed". Paused is
        /// checked first, so a paused task reports "0" whatever its status.
        /// </summary>
        public static Result PollRestoreTaskStatus(string RestoreTaskId)
        {
            Result r = new Result();
            RestoreTask rt = null;
            lock (mRestoreTasks)
            {
                foreach (RestoreTask rtm in mRestoreTasks)
                {
                    if (rtm.TaskId.Equals(new Guid(RestoreTaskId)))
                    {
                        rt = rtm;
                        break;
                    }
                }
            }

            if (rt == null)
            {
                r.Success = false;
                r.Reason = "Restore task not found";
                return r;
            }
            else 
            {
                if (rt.Paused)
                {
                    r.Context = "0";
                }
                else if ((rt.TaskStatus == RestoreTaskStaus.discovering)||
                    (rt.TaskStatus == RestoreTaskStaus.processing))
                {
                    // For example, progress 40 with 10 files, 4 restored and 1 failed gives
                    // "2|40|Total files:10&nbsp;&nbsp;Files restored:4&nbsp;&nbsp;Failed:1"; the
                    // entities render as spaces in HTML.
                    r.Context = "2|" + rt.TaskProgress.ToString() + 
                                "|Total files:" + rt.TotalTaskCount.ToString() + 
                                "&nbsp;&nbsp;Files restored:" + rt.ProcessedCount.ToString() + 
                                "&nbsp;&nbsp;Failed:" + rt.FailedCount.ToString();
                }
                else
                {
                    r.Context = "1|"  + rt.TaskStatus.ToString();
                }

                r.Success = true;
                return r;
            }
            

        }

        /// <summary>
        /// Calls Retry outside the lock; Success means only that the task was found.
        /// </summary>
        public static Result RetryRestoreTask(string RestoreTaskId)
        {
            Result r = new Result();
            RestoreTask rt = null;
            lock (mRestoreTasks)
            {
                foreach (RestoreTask rtm in mRestoreTasks)
                {
                    if (rtm.TaskId.Equals(new Guid(RestoreTaskId)))
                    {
                        rt = rtm;
                        break;
                    }
                }
            }

            if (rt == null)
            {
                r.Success = false;
                r.Reason = "Restore task not found";
                return r;
            }
            else
            {
                rt.Retry();
                r.Success = true;
                return r;
            }


        }

        public static Result GetRestoreAudit(string RestoreTaskId)
        {
            Result r = new Result();
            RestoreTask rt = null;
            lock (mRestoreTasks)
            {
                foreach (RestoreTask rtm in mRestoreTasks)
                {
                    if (rtm.TaskId.Equals(new Guid(RestoreTaskId)))
                    {
                        rt = rtm;
                        break;
                    }
                }
            }

            if (rt == null)
            {
                r.Success = false;
                r.Reason = "Restore task not found";
                return r;
            }

            // Requests the audit trace with arguments 0 and 400. Each entry becomes one
            // tab-separated line of type, subject, trace and time, with the time in UTC "u" format
            // (yyyy-MM-dd HH:mm:ssZ).
            List<TaskProcessAuditEntrty> ate = rt.GetAuditTrace(0, 400);

            StringBuilder sb = new StringBuilder();

            if (ate != null && ate.Count > 0)
            {
                foreach (TaskProcessAuditEntrty t in ate)
                {
                    sb.AppendLine(t.AuditType.ToString() + "\t" + t.Subject +
                        "\t" + t.Trace + "\t" + t.TraceTime.ToUniversalTime().ToString("u"));
                }
            }

            // Success is true even when the trace is null or empty, in which case Context is an
            // empty string.
            r.Success = true;
            r.Context = sb.ToString();

            return r;
        }

        /// <summary>
        /// Para must split on '\n' into exactly three lines: the task id, then a long and an int
        /// passed to GetAuditTrace in that order. A null trace is returned as the empty JSON array
        /// "[]".
        /// </summary>
        public static Result GetRestoreAuditEx(string Para)
        {
            Result r = new Result();
            RestoreTask rt = null;
            string[] paras = Para.Split('\n');
            if (paras.Length != 3)
            {
                r.Reason = FAILED_REASON.INVALID_PARAMETER.ToString();
                return r;
            }

            try
            {
                lock (mRestoreTasks)
                {
                    foreach (RestoreTask rtm in mRestoreTasks)
                    {
                        if (rtm.TaskId.Equals(new Guid(paras[0])))
                        {
                            rt = rtm;
                            break;
                        }
                    }
                }

                if (rt == null)
                {
                    r.Success = false;
                    r.Reason = FAILED_REASON.RESTORE_TASK_NOT_FOUND.ToString();
                    return r;
                }

                List<TaskProcessAuditEntrty> ate = rt.GetAuditTrace(long.Parse( paras[1]), Int32.Parse(paras[2]));
                if (ate == null)
                    ate = new List<TaskProcessAuditEntrty>();
                string s= JsonConvert.SerializeObject(ate, Formatting.None );
                r.Success = true;
                r.Context = s;
               
            }
            catch (Exception ex)
            {
                r.Reason=ex.Message;
                GTrace.TraceException("[GetRestoreAuditEx]",ex);
            }

            
            return r;
        }

        /// <summary>
        /// Para must hold exactly three lines: the task id, a string passed through unchanged, and
        /// a long, in the order GetDisplayPendingSubTasks takes them. A null result is returned as
        /// "[]".
        /// </summary>
        public static Result GetRestorePendingSubTasks(string Para)
        {
            Result r = new Result();
            RestoreTask rt = null;
            string[] paras = Para.Split('\n');
            if (paras.Length != 3)
            {
                r.Reason = FAILED_REASON.INVALID_PARAMETER.ToString();
                return r;
            }

            try
            {
                lock (mRestoreTasks)
                {
                    foreach (RestoreTask rtm in mRestoreTasks)
                    {
                        if (rtm.TaskId.Equals(new Guid(paras[0])))
                        {
                            rt = rtm;
                            break;
                        }
                    }
                }

                if (rt == null)
                {
                    r.Success = false;
                    r.Reason = FAILED_REASON.RESTORE_TASK_NOT_FOUND.ToString();
                    return r;
                }

                List<SubTask> sts = rt.GetDisplayPendingSubTasks(paras[1], long.Parse(paras[2]));
                if (sts == null)
                    sts = new List<SubTask>();
                string s = JsonConvert.SerializeObject(sts, Formatting.None);
                r.Success = true;
                r.Context = s;

            }
            catch (Exception ex)
            {
                r.Reason = ex.Message;
                GTrace.TraceException("[GetRestorePendingSubTasks]", ex);
            }


            return r;
        }


        /// <summary>
        /// Para is the task id itself, with no extra lines.
        /// </summary>
        public static Result GetRestoreRunningTasks(string Para)
        {
            Result r = new Result();
            RestoreTask rt = null;

            try
            {
                lock (mRestoreTasks)
                {
                    foreach (RestoreTask rtm in mRestoreTasks)
                    {
                        if (rtm.TaskId.Equals(new Guid(Para)))
                        {
                            rt = rtm;
                            break;
                        }
                    }
                }

                if (rt == null)
                {
                    r.Success = false;
                    r.Reason = FAILED_REASON.RESTORE_TASK_NOT_FOUND.ToString();
                    return r;
                }

                List<GladBackupSubRunningTask> gbrts = rt.GetRunningTasks();
                if (gbrts == null)
                    gbrts = new List<GladBackupSubRunningTask>();
                string s = JsonConvert.SerializeObject(gbrts, Formatting.None);
                r.Success = true;
                r.Context = s;

            }
            catch (Exception ex)
            {
                r.Reason = ex.Message;
                GTrace.TraceException("[GetRestoreRunningTasks]", ex);
            }


            return r;
        }

        /// <summary>
        /// Para holds two lines: the task id and the status text passed to GetSubTaskCountByStatus.
        /// The count is returned as decimal text in Context.
        /// </summary>
        public static Result GetRestoreSubTaskCountByStatus(string Para)
        {
            Result r = new Result();
            RestoreTask rt = null;
            string[] paras = Para.Split('\n');
            if (paras.Length != 2)
            {
                r.Reason = FAILED_REASON.INVALID_PARAMETER.ToString();
                return r;
            }

           
            try
            {
                lock (mRestoreTasks)
                {
                    foreach (RestoreTask rtm in mRestoreTasks)
                    {
                        if (rtm.TaskId.Equals(new Guid(paras[0])))
                        {
                            rt = rtm;
                            break;
                        }
                    }
                }

                if (rt == null)
                {
                    r.Success = false;
                    r.Reason = FAILED_REASON.RESTORE_TASK_NOT_FOUND.ToString();
                    return r;
                }

                long l = rt.GetSubTaskCountByStatus(paras[1]);
                r.Success = true;
                r.Context = l.ToString();

            }
            catch (Exception ex)
            {
                r.Reason = ex.Message;
                GTrace.TraceException("[GetRestoreSubTaskCountByStatus]", ex);
            }


            return r;
        }

        /// <summary>
        /// Serializes the whole task with Json.NET defaults, so Context carries every member
        /// Json.NET includes for RestoreTask.
        /// </summary>
        public static Result GetRestoreTask(string RestoreTaksId)
        {
            Result r = new Result();
            RestoreTask rt = null;

            try
            {
                lock (mRestoreTasks)
                {
                    foreach (RestoreTask rtm in mRestoreTasks)
                    {
                        if (rtm.TaskId.Equals(new Guid(RestoreTaksId)))
                        {
                            rt = rtm;
                            break;
                        }
                    }
                }

                if (rt == null)
                {
                    r.Success = false;
                    r.Reason = FAILED_REASON.RESTORE_TASK_NOT_FOUND.ToString();
                    return r;
                }


                string ss = JsonConvert.SerializeObject(rt, Formatting.None);
                r.Success = true;
                r.Context = ss;

            }
            catch (Exception ex)
            {
                r.Reason = ex.Message;
                GTrace.TraceException("[GetRestoreSubTaskCountByStatus]", ex);
            }


            return r;
        }

        /// <summary>
        /// Returns only the task's RestoreItemList as JSON.
        /// </summary>
        public static Result GetRestoreTaskItems(string RestoreTaksId)
        {
            Result r = new Result();
            RestoreTask rt = null;

            try
            {
                lock (mRestoreTasks)
                {
                    foreach (RestoreTask rtm in mRestoreTasks)
                    {
                        if (rtm.TaskId.Equals(new Guid(RestoreTaksId)))
                        {
                            rt = rtm;
                            break;
                        }
                    }
                }

                if (rt == null)
                {
                    r.Success = false;
                    r.Reason = FAILED_REASON.RESTORE_TASK_NOT_FOUND.ToString();
                    return r;
                }


                string ss = JsonConvert.SerializeObject(rt.RestoreItemList, Formatting.None);
                r.Success = true;
                r.Context = ss;

            }
            catch (Exception ex)
            {
                r.Reason = ex.Message;
                GTrace.TraceException("[GetRestoreSubTaskCountByStatus]", ex);
            }


            return r;
        }

        /// <summary>
        /// The task is saved and started before it is added under the lock, so lookups by its id
        /// fail until Start returns; if Save or Start throws, the task is never listed.
        /// </summary>
        public static void AddRestoreTask(RestoreTask rt,bool ForceSync)
        {
            rt.Save(ForceSync);

            rt.Start();

            lock (mRestoreTasks)
            {
                mRestoreTasks.Add(rt);
            }
        }
        /// <summary>
        /// Loads every stored "restore_task" setting, the same category DeleteRestoreTask(string)
        /// deletes from. Each entry is deserialized, initialized, started and added, in that order.
        /// An entry that throws, including one that deserializes to null, is logged and skipped
        /// while the rest still load.
        /// </summary>
        public static void Start()
        {
            GTrace.TraceI("[restore][mgr]start");
            List<NamedValue> nvs = CSSettings.GetUserSettings("restore_task");

            if (nvs == null || nvs.Count == 0)
            {
                GTrace.TraceI("[restore][mgr]start: no restore tasks");
                return;
            }
            GTrace.TraceI("[restore][mgr]start:" + nvs.Count);
            foreach (NamedValue nv in nvs)
            {
                try
                {
                    RestoreTask rt = RestoreTask.FromString<RestoreTask>(nv.Value);

                    GTrace.TraceI("[restore][mgr]LOAD:" + rt.TaskId.ToString() + "," + rt.SetName);

                    // Initialize runs here before Start; tasks added through AddRestoreTask are
                    // started without this call.
                    rt.Initialize();

                    rt.Start();

                    mRestoreTasks.Add(rt);

                }
                catch(Exception ex)
                {
                    GTrace.TraceE("[restore][ngr]start,ex:" + ex.ToString());
                    
                }
            }
        }
        
    }
}
