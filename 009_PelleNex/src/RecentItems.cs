/*
 * Keeps a small SQLite log of the latest change per file, and maps sync task names to icon glyphs
 * and display labels. RecentItemsTable is static: Initialize stores the database handle in mDB,
 * creates the table and indexes, then purges entries older than fifteen days. Every other method
 * reads or writes through mDB, so Initialize must run first. AddChange deletes a file's earlier
 * rows before inserting its new one. The read methods turn rows into RecentChangeItem objects
 * through GetItemFromRow. SubTask fills two case-insensitive lookup tables once in its static
 * constructor and reads them through both instance properties and static helpers.
 */
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Net;

namespace PelleNex
{
    /// <summary>
    /// Static access layer over the RecentChanges table; it has no instances and keeps all its
    /// state in mDB.
    /// </summary>
    public class RecentItemsTable
    {
        /// <summary>
        /// Shared database handle, null before Initialize and after Uninitialize. Calls made while
        /// it is null throw inside their try blocks and end in the logged-error path of each
        /// method.
        /// </summary>
        static CSDatabaseInterface mDB;

        public static bool Initialize()
        {
            // Initialize returns true whatever happens in InitializeSchema, because schema and
            // purge errors are logged or swallowed there.
            mDB = ClientOSEnv.GetRecentFilesDB();
            InitializeSchema();
            return true;
        }

        public static void InitializeSchema()
        {
            // Schema creation and the startup purge both run only for the .NET-only client; any
            // other client returns here before either.
            if (!ClientOSEnv.DotNetOnlyClient)
            {
                return;
            }
            try
            {
                GTrace.TraceI("[RecentItems][InitializeSQLiteSchema]");
                // COLLATE NOCASE on FileName makes equality tests on that column case-insensitive
                // in SQLite. A delete or lookup for "Docs/A.txt" therefore also matches a row
                // stored as "docs/a.txt".
                mDB.ExecuteCmdWithExcep(@"CREATE TABLE IF NOT EXISTS RecentChanges(ChangeId INTEGER, FileName TEXT COLLATE NOCASE, Action TEXT COLLATE NOCASE, User TEXT COLLATE NOCASE)");
                // The FileName index serves DeleteChange and the per-file queries. The ChangeId
                // index serves the range filters, the ordering and Purge.
                mDB.ExecuteCmdWithExcep(@"CREATE INDEX IF NOT EXISTS IndexName ON RecentChanges(FileName)");
                mDB.ExecuteCmdWithExcep(@"CREATE INDEX IF NOT EXISTS IndexChangeId ON RecentChanges(ChangeId)");
            }
            catch (Exception e)
            {
                GTrace.TraceE("[RecentItems][InitializeSQLiteSchema][ex]" + e.Message);
            }

            // The purge sits in its own try block, so it still runs when schema creation failed,
            // and none of its exceptions reach the caller.
            try
            {
                Purge();
            }
            catch(Exception e)
            {

            }

        }
        public static void Uninitialize()
        {
            mDB = null;
        }
        /// <summary>
        /// Records one change for a path and returns false if the insert throws, including when mDB
        /// is null. ChangeId is expected in local-time ticks, the same scale Purge compares
        /// against. A caller-supplied value such as 5 falls below any purge cutoff and is removed
        /// at the next purge.
        /// </summary>
        public static bool AddChange(string FileName, string Action, string User, long ChangeId = 0)
        {
            // Deleting first means that, when both statements succeed, the table holds only the
            // newest row for this path. A failure here is logged inside DeleteChange and the
            // insert still goes ahead.
            DeleteChange(FileName);

            try
            {
                // Zero means "now". Local DateTime ticks count 100-nanosecond intervals, so one
                // day adds 864,000,000,000 to the id and newer changes always get larger ids.
                if (ChangeId == 0)
                {
                    DateTime t = DateTime.UtcNow.ToLocalTime();
                    ChangeId = t.Ticks;
                }

                using (DbCommand c = mDB.CreateDBCmd(@"INSERT INTO RecentChanges(ChangeId, FileName, Action, User) VALUES(@ChangeId, @FileName, @Action, @User)"))
                {
                    c.CommandType = CommandType.Text;
                    mDB.AddParameter(c, "ChangeId", ChangeId);
                    mDB.AddParameter(c, "FileName", FileName);
                    mDB.AddParameter(c, "Action", Action);
                    mDB.AddParameter(c, "User", User);
                    mDB.ExecuteNonQuery(c);
                }
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecentItems][add]ex:" + FileName + "," + Action + ex.ToString());
                return false;
            }
        }


        /// <summary>
        /// Removes every row whose FileName matches, ignoring case through the column collation.
        /// Errors are only traced and never reach the caller.
        /// </summary>
        public static void DeleteChange(string FileName)
        {
            try
            {
                using (DbCommand c = mDB.CreateDBCmd(@"DELETE FROM RecentChanges WHERE FileName=@FileName"))
                {
                    c.CommandType = CommandType.Text;
                    mDB.AddParameter(c, "FileName", FileName);
                    mDB.ExecuteNonQuery(c);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecentItems][purge]ex:" + ex.ToString());
            }
        }

        /// <summary>
        /// Returns the newest row for the path whose ChangeId is strictly greater than the given
        /// id; passing 0 returns the latest row regardless of age. Null means either no matching
        /// row or a failed query, and the caller cannot tell the two apart.
        /// </summary>
        public static RecentChangeItem GetFileLastChange(string FileName, long ChangeId)
        {
            try
            {
                DbCommand c = null;
                // SQLite matches column names without regard to case, so ChangeID in ORDER BY
                // refers to the ChangeId column.
                c = mDB.CreateDBCmd(@"SELECT * FROM RecentChanges WHERE FileName=@FileName AND ChangeId>@ChangeId ORDER BY ChangeID DESC LIMIT 1");

                using (c)
                {
                    mDB.AddParameter(c, "ChangeId", ChangeId);
                    mDB.AddParameter(c, "FileName", FileName);
                    var dt = mDB.GetData(c);
                    if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    {
                        return null;
                    }
                   
                    // Only the first row matters because the query sorts newest first and stops at
                    // one row. GetItemFromRow may still return null for a row it cannot convert.
                    return GetItemFromRow(dt.Rows[0]);
                }

            }catch(Exception ex)
            {
                GTrace.TraceE("[RecentItems]GetLastChange,exec:" + FileName+","+ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Same filter as GetFileLastChange but returns every matching row, newest first. An empty
        /// list means no match; null means the query threw.
        /// </summary>
        public static List<RecentChangeItem> GetFileRecentChange(string FileName, long ChangeId)
        {
            try
            {
                List<RecentChangeItem> items = new List<RecentChangeItem>();
                DbCommand c = null;
                c = mDB.CreateDBCmd(@"SELECT * FROM RecentChanges WHERE FileName=@FileName AND ChangeId>@ChangeId ORDER BY ChangeID DESC ");

                using (c)
                {
                    mDB.AddParameter(c, "ChangeId", ChangeId);
                    mDB.AddParameter(c, "FileName", FileName);
                    var dt = mDB.GetData(c);
                    if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    {
                        return items;
                    }
                    // Rows that GetItemFromRow cannot convert come back as null and are left out,
                    // so the list can be shorter than the row count.
                    foreach (DataRow dr in dt.Rows)
                    {
                        RecentChangeItem item = GetItemFromRow(dr);
                        if (item != null)
                        {
                            items.Add(item);
                        }
                    }
                    
                    return items;
                }

            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecentItems]GetRecentFiles,exec:" + FileName + "," + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns the ten newest rows across all files as display items. An empty list means the
        /// table had no rows; null means the query threw. Since AddChange keeps one row per path,
        /// the result normally holds ten distinct files.
        /// </summary>
        public static List<RecentChangeItem> GetRecentFiles()
        {
            try
            {
                List<RecentChangeItem> items = new List<RecentChangeItem>();
                DbCommand c = null;
                c = mDB.CreateDBCmd(@"SELECT * FROM RecentChanges ORDER BY ChangeID DESC LIMIT 10");

                using (c)
                {
                    var dt = mDB.GetData(c);
                    if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    {
                        return items;
                    }
                    foreach (DataRow dr in dt.Rows)
                    {
                        RecentChangeItem item = GetItemFromRow(dr);
                        if(item!=null)
                        {
                            items.Add(item);
                        }
                    }
                    return items;
                }
                
            }
            catch (Exception e)
            {
                // Unlike the other methods, this one reports errors through
                // System.Diagnostics.Trace instead of GTrace.
                Trace.WriteLine("[cshell][rcdb]GetRecentFiles,exec:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Deletes rows older than fifteen days, measured in local-time ticks to match the ids
        /// AddChange generates. The cutoff is the current tick count minus 15 × 864,000,000,000 =
        /// 12,960,000,000,000 ticks. Any row below it is removed, including rows added with small
        /// explicit ids.
        /// </summary>
        public static void Purge()
        {

            try
            {
                using (DbCommand c = mDB.CreateDBCmd(@"DELETE FROM RecentChanges WHERE ChangeId<@ChangeId"))
                {
                    c.CommandType = CommandType.Text;
                    mDB.AddParameter(c, "ChangeId", DateTime.Now.AddDays(-15).Ticks);
                    mDB.ExecuteNonQuery(c);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[RecentItems][purge]ex:" + ex.ToString());
            }
        }

        /// <summary>
        /// Builds a display item from a RecentChanges row. The casts to string throw when a column
        /// holds DBNull; that exception is caught, and the method returns null.
        /// </summary>
        private static RecentChangeItem GetItemFromRow(DataRow dr)
        {
            try
            {
                try
                {
                    RecentChangeItem t = new RecentChangeItem()
                    {
                        FullPath = (string)dr["FileName"],
                        Operation = (string)dr["Action"],
                        Operator = (string)dr["User"],
                        ChangeId = DBUtils.SafeConvertToLong(dr["ChangeId"]),
                    };
                    // The short name is the text after the last '/'. For example,
                    // "docs/plans/report.pdf" gives "report.pdf", then GetShortString limits it to
                    // 50. A path with no '/' is used whole.
                    string[] pathParts = t.FullPath.Split('/');
                    t.FileName = CommonUtilsShared.GetShortString(pathParts[pathParts.Length - 1], 50);
                    return t;
                }
                catch (Exception ex)
                {

                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[cshell][stdb]GetItemFromRow,exec:" + e.Message);
            }

            return null;
        }
    }

        /// <summary>
        /// Display model for one recent change. FileType, Note, BtnColor and IconColor are computed
        /// on each read and are not stored.
        /// </summary>
        public class RecentChangeItem
    {
        public string FileType
        {
            get
            {
                // Derived from the shortened FileName, so the icon depends on whatever
                // GetShortString kept of the name.
                return CommonUtilsShared.GetFileIcon(FileName);
            }
        }
        public string FileName
        {
            get;
            set;
        }

        public string FullPath
        {
            get;
            set;
        }
        public string Operation
        {
            get;
            set;
        }
        public string Operator
        {
            get;
            set;
        }
        public long ChangeId
        {
            get;
            set;
        }

        public string Note
        {
            get
            {
                // Joins operation and operator with two spaces. For example, Operation "PUT" and
                // Operator "user1" give "PUT  user1"; a null part becomes empty text.
                return Operation + "  " + Operator;
            }
        }
        public string BtnColor
        {
            get
            {
                // Comes from the client environment on every read, unlike IconColor below, which
                // is a fixed literal.
                return ClientOSEnv.BtnColor;
            }
        }

        public string IconColor
        {
            get
            {
                return "#404040";
            }
        }
        public RecentChangeItem()
        {
        }
        /// <summary>
        /// Parses a semicolon-separated record in which field 1 is the path, field 2 the operation
        /// and field 3 the operator; field 0 is ignored. For example, "x;docs/a.txt;PUT;user1"
        /// gives FullPath "docs/a.txt", FileName "a.txt", Operation "PUT" and Operator "user1".
        /// Fewer than two fields, or a null string, throws out of the constructor.
        /// </summary>
        public RecentChangeItem(string fp)
        {
            string[] parts = fp.Split(';');
            string[] pathParts = parts[1].Split('/');
            this.FileName = CommonUtilsShared.GetShortString(pathParts[pathParts.Length - 1], 50);
            this.FullPath = parts[1];
            // A record with only two or three fields is accepted. The index error is swallowed,
            // Operation and/or Operator stay null, and Operation is kept if field 2 existed.
            try
            {
                this.Operation = parts[2];
                this.Operator = parts[3];
            }
            catch(Exception e)
            {

            }
        }
    }

    /// <summary>
    /// Describes one queued task, with its name, parameters, state and byte progress. It also
    /// provides name-to-icon and name-to-label lookups shared by every instance.
    /// </summary>
    public class SubTask: TaskProcessTrackInterface
    {
        public long Index
        {
            get;
            set;
        }

        public string TaskName
        {
            get;
            set;
        }
        public string Para1
        {
            get;
            set;
        }
        public string Para2
        {
            get;
            set;
        }
        public string Para3
        {
            get;
            set;
        }
        public string Reason
        {
            get;
            set;
        }
        public string TaskId
        {
            get;
            set;
        }
        public int TaskState
        {
            get;
            set;
        }

        public long TotalSize
        {
            get;
            set;
        }

        public long ProgressSize
        {
            get;
            set;
        }
        /// <summary>
        /// Maps task names to icon glyph strings. It is case-insensitive, so "DELETEFILE" and
        /// "deletefile" find the same entry.
        /// </summary>
        static Dictionary<string, string> mTaskIconDict;

        /// <summary>
        /// Maps task names to readable labels, also case-insensitive. It has no entry for some
        /// names that have icons, for example "createdir" and "backupcreatedir".
        /// </summary>
        static Dictionary<string, string> mTaskNameDict;
        static SubTask()
        {
            mTaskIconDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            mTaskNameDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Dictionary.Add throws on a key repeated under the ignore-case comparer. The catch
            // below would then leave every later entry unadded, so each key listed here must stay
            // distinct under that comparer.
            try
            {
                // Values are single glyph strings. WebUtility.HtmlDecode turns each numeric
                // character reference into the one character it names.
                mTaskIconDict.Add("DELETE", "n");
                mTaskIconDict.Add("DELETEFOLDER", "n");
                mTaskIconDict.Add("PURGEFOLDER", "n");
                mTaskIconDict.Add("DROPSYNC", WebUtility.HtmlDecode("&#xC5;"));
                mTaskIconDict.Add("AsyncMove", WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("AsyncRenameLocalFolder", WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("DROPSYNCRENAME", WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("DROPSYNCRENAMEFILE", WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("SETLASTMODIFIED", "J");
                mTaskIconDict.Add("SETFOLDERLASTMODIFIED", "J");
                mTaskIconDict.Add("MARKOFFLINE", "J");
                mTaskIconDict.Add("CREATECUTPASTE", WebUtility.HtmlDecode("&#xC1;"));
                mTaskIconDict.Add("CREATECOPYPASTE", WebUtility.HtmlDecode("&#xC0;"));
                mTaskIconDict.Add("CREATECUTPASTEEX", WebUtility.HtmlDecode("&#xC1;"));
                mTaskIconDict.Add("CREATECOPYPASTEEX", WebUtility.HtmlDecode("&#xC0;"));
                mTaskIconDict.Add("EXPLOREROPENFILEITEM", WebUtility.HtmlDecode("&#xC5;"));
                mTaskIconDict.Add("SYNCFILEITEM", WebUtility.HtmlDecode("&#xC5;"));
                mTaskIconDict.Add("DROPDELFOLDER", "n");
                mTaskIconDict.Add("DROPDELLOCALFILE", "n");
                mTaskIconDict.Add("deletefile", "n");
                mTaskIconDict.Add("DROPCREATEFOLDER", WebUtility.HtmlDecode("&#xC8;"));
                mTaskIconDict.Add("DROPDELLOCALFOLDER", "n");
                mTaskIconDict.Add("DROPSCANCLOUDFOLDER", WebUtility.HtmlDecode("&#xC7;"));
                mTaskIconDict.Add("SYNCFOLDERPERM", WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("ONDELEXCLUDED", WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("DROPDELETE", "n");
                mTaskIconDict.Add("DROPUPLOAD", WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("backupfile", WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("backupupdatedfile", WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("DROPUPLOADFOLDER", WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("UPDATEFOLDERPERMS", WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("DROPDOWNLOAD", WebUtility.HtmlDecode("&#xC5;"));
                mTaskIconDict.Add("GET", WebUtility.HtmlDecode("&#xC5;"));
                mTaskIconDict.Add("MOVE", WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("LMove", WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("MoveFolderFiles", WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("RenameFolder", WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("CloudRenameFolder", WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("CloudRenameFile", WebUtility.HtmlDecode("&#xDC;"));
                mTaskIconDict.Add("CREATEDOWNLOADTASKS", WebUtility.HtmlDecode("&#xC5;"));
                mTaskIconDict.Add("CREATEDELFOLDER", "n");
                mTaskIconDict.Add("CUTPASTE", WebUtility.HtmlDecode("&#xC1;"));
                mTaskIconDict.Add("COPYPASTE", WebUtility.HtmlDecode("&#xC0;"));
                mTaskIconDict.Add("PUT", WebUtility.HtmlDecode("&#xC6;"));
                mTaskIconDict.Add("MKCOL", WebUtility.HtmlDecode("&#xC8;"));
                mTaskIconDict.Add("createdir", WebUtility.HtmlDecode("&#xC8;"));
                mTaskIconDict.Add("backupcreatedir", WebUtility.HtmlDecode("&#xC8;"));
                mTaskIconDict.Add("DIR", WebUtility.HtmlDecode("&#xD6;"));
                mTaskIconDict.Add("CreateDelete", "n");
                mTaskIconDict.Add("CheckPoint", WebUtility.HtmlDecode("&#xDB;"));

                // Labels used by DisplayTaskName and GetTaskDisplayName. A name missing here is
                // shown exactly as given.
                mTaskNameDict.Add("DELETE", "Delete");
                mTaskNameDict.Add("deletefile", "Delete");
                mTaskNameDict.Add("DELETEFOLDER", "Delete Folder");
                mTaskNameDict.Add("PURGEFOLDER", "Purge Folder");
                mTaskNameDict.Add("DROPSYNC", "Sync down file");
                mTaskNameDict.Add("AsyncMove", "Move");
                mTaskNameDict.Add("AsyncRenameLocalFolder", "Rename local folder");
                mTaskNameDict.Add("DROPSYNCRENAME", "Rename local");
                mTaskNameDict.Add("DROPSYNCRENAMEFILE", "Rename local file");
                mTaskNameDict.Add("SETLASTMODIFIED", "Set file time");
                mTaskNameDict.Add("SETFOLDERLASTMODIFIED", "Set folder time");
                mTaskNameDict.Add("MARKOFFLINE", "Initial sync");
                mTaskNameDict.Add("CREATECUTPASTE", "Cut paste");
                mTaskNameDict.Add("CREATECOPYPASTE", "Copypaste");
                mTaskNameDict.Add("CREATECUTPASTEEX", "Cut paste");
                mTaskNameDict.Add("CREATECOPYPASTEEX", "Copy paste");
                mTaskNameDict.Add("EXPLOREROPENFILEITEM", "Backgroud download");
                mTaskNameDict.Add("SYNCFILEITEM", "Sync file content");
                mTaskNameDict.Add("DROPDELFOLDER", "Delete local folder");
                mTaskNameDict.Add("DROPDELLOCALFILE", "Delete local file");
                mTaskNameDict.Add("DROPCREATEFOLDER", "Create local folder");
                mTaskNameDict.Add("DROPDELLOCALFOLDER", "Delete local folder");
                mTaskNameDict.Add("DROPSCANCLOUDFOLDER", "Sync cloud folder");
                mTaskNameDict.Add("SYNCFOLDERPERM", "Sync folder permission");
                mTaskNameDict.Add("ONDELEXCLUDED", "Exclude folder");
                mTaskNameDict.Add("DROPDELETE", "Delete");
                mTaskNameDict.Add("DROPUPLOAD", "Upload local file");
                mTaskNameDict.Add("DROPUPLOADFOLDER", "Upload local folder");
                mTaskNameDict.Add("UPDATEFOLDERPERMS", "Update folder permission");
                mTaskNameDict.Add("DROPDOWNLOAD", "Download local file");
                mTaskNameDict.Add("GET", "Download");
                mTaskNameDict.Add("MOVE", "Move");
                mTaskNameDict.Add("LMove", "Local move");
                mTaskNameDict.Add("MoveFolderFiles", "Move files in folder");
                mTaskNameDict.Add("RenameFolder", "Rename folder");
                mTaskNameDict.Add("CloudRenameFolder", "Rename folder");
                mTaskNameDict.Add("CloudRenameFile", "Rename file");
                mTaskNameDict.Add("CREATEDOWNLOADTASKS", "Download folder");
                mTaskNameDict.Add("CREATEDELFOLDER", "Delete Folder");
                mTaskNameDict.Add("CUTPASTE", "Cut paste");
                mTaskNameDict.Add("COPYPASTE", "Copy paste");
                mTaskNameDict.Add("PUT", "Upload");
                mTaskNameDict.Add("MKCOL", "Create folder");
                mTaskNameDict.Add("DIR", "Sync folder metadata");
                mTaskNameDict.Add("CreateDelete", "Delete folder");
                mTaskNameDict.Add("CheckPoint", "Verify");
                mTaskNameDict.Add("backupupdatedfile", "Backup file");
                mTaskNameDict.Add("backupfile", "Backup file");

            }
            catch (Exception e)
            {
                Trace.WriteLine("[cshell][subtask][init]ex:" + e.ToString());
            }
        }

        public DateTime CreateTime { get; set; }

        public string IconColor
        {
            get
            {
                return ClientOSEnv.IconColor;
            }
        }
        /// <summary>
        /// Falls back to "J" both for an empty name and for a name that has no icon entry, so the
        /// property never returns null.
        /// </summary>
        public string TaskIcon
        {
            get
            {
                if (string.IsNullOrEmpty(TaskName))
                {
                    return "J";
                }
                try
                {
                     if(mTaskIconDict.ContainsKey(TaskName))
                    {
                        return mTaskIconDict[TaskName];
                    }
                }
                catch(Exception ex)
                {

                }
                return "J";
            }
        }
        /// <summary>
        /// Returns "" for an empty name and the raw name when no label exists. For example, "LMOVE"
        /// gives "Local move" through the ignore-case lookup, while "createdir" is shown unchanged.
        /// </summary>
        public string DisplayTaskName
        {
            get
            {
                if (string.IsNullOrEmpty(TaskName))
                {
                    return "";
                }
                try
                {
                    if (mTaskNameDict.ContainsKey(TaskName))
                    {
                        return mTaskNameDict[TaskName];
                    }
                }
                catch (Exception ex)
                {

                }
                return TaskName;
            }
        }

        /// <summary>
        /// Static form of TaskIcon for callers that hold only a task name. It applies the same
        /// empty-name and unknown-name fallbacks.
        /// </summary>
        public static string GetTaskIcon(string TaskName)
        {

            if (string.IsNullOrEmpty(TaskName))
            {
                return "J";
            }
            try
            {
                if (mTaskIconDict.ContainsKey(TaskName))
                {
                    return mTaskIconDict[TaskName];
                }
            }
            catch (Exception ex)
            {

            }
            return "J";
        }

        /// <summary>
        /// Static form of DisplayTaskName with the same fallbacks: "" for an empty name and the
        /// name itself when no label exists.
        /// </summary>
        public static string GetTaskDisplayName(string TaskName)
        {

            if (string.IsNullOrEmpty(TaskName))
            {
                return "";
            }
            try
            {
                if (mTaskNameDict.ContainsKey(TaskName))
                {
                    return mTaskNameDict[TaskName];
                }
            }
            catch (Exception ex)
            {

            }
            return TaskName;
        }

        /// <summary>
        /// The lock on the instance makes concurrent increments add up without losing any update,
        /// as long as they all go through this method.
        /// </summary>
        public void IncreaseProgressSize(long delta)
        {
            lock (this)
            {
                ProgressSize += delta;
            }
        }
        /// <summary>
        /// Takes the same instance lock as IncreaseProgressSize, so setting the total is serialised
        /// with the progress updates.
        /// </summary>
        public void SetTotalSize(long Total)
        {
            lock (this)
            {
                TotalSize = Total;
            }
        }
        
    }
}
