/*
 * Builds handles to the SQLite databases the client uses, each tied to a fixed file under a
 * profile root supplied by ClientOSEnv. Every getter follows the same steps: it sets the file
 * path, allows the file to be created on first open, creates the parent folder and wraps the
 * connection string in a new DBSQLite. No connection is opened here; DBSQLite opens one per
 * command or per caller-held DBSQLiteConn. Shared data lives under ProfilePathRoot and per-user
 * data under ProfileUserPathRoot.
 */
using PelleNex;
using System;
using System.IO;
using SQLiteConnectionStringBuilder = Mono.Data.Sqlite.SqliteConnectionStringBuilder;
using System.Data.Common;

namespace macclientshell
{
    public class DBManager
    {
        static DBManager()
        {
            
        }
        public static String UserDBName
        {
            get {
                char[] username = ClientCtrl.SessionUserName.ToCharArray();
                for (int i = 0; i < username.Length; i++)
                {
                    if (!Char.IsLetterOrDigit(username[i]))
                    {
                        username[i] = '_';
                    }
                }
                return new String(username);
            }
        }
        /// <summary>
        /// FailIfMissing false lets SQLite create gsettings.db on first open. EnsureFolderExist
        /// runs first because SQLite creates only the file, not missing folders.
        /// </summary>
        public static CSDatabaseInterface GetSettingsDB()
        {
            SQLiteConnectionStringBuilder connStrBuilder = new SQLiteConnectionStringBuilder();
            connStrBuilder.DataSource = ClientOSEnv.ProfilePathRoot + "/gsettings.db";
            connStrBuilder.FailIfMissing = false;
            EnsureFolderExist(connStrBuilder.DataSource);
            return new DBSQLite(connStrBuilder.ToString());
        }
        public static CSDatabaseInterface GetAuditTraceDB()
        {
            SQLiteConnectionStringBuilder connStrBuilder = new SQLiteConnectionStringBuilder();
            connStrBuilder.DataSource = ClientOSEnv.ProfilePathRoot + "/logging/v10_audittrace.db";
            connStrBuilder.FailIfMissing = false;
            EnsureFolderExist(connStrBuilder.DataSource);
            return new DBSQLite(connStrBuilder.ToString());
        }
        /// <summary>
        /// Uses the same file name as GetSettingsDB but under the per-user root, so the two are
        /// separate databases.
        /// </summary>
        public static CSDatabaseInterface GetUserSettingsDB()
        {
            SQLiteConnectionStringBuilder connStrBuilder = new SQLiteConnectionStringBuilder();
            connStrBuilder.DataSource = ClientOSEnv.ProfileUserPathRoot + "/gsettings.db";
            connStrBuilder.FailIfMissing = false;
            EnsureFolderExist(connStrBuilder.DataSource);
            return new DBSQLite(connStrBuilder.ToString());
        }
        public static CSDatabaseInterface GetNamedValueDB()
        {
            SQLiteConnectionStringBuilder connStrBuilder = new SQLiteConnectionStringBuilder();
            connStrBuilder.DataSource = ClientOSEnv.ProfilePathRoot + "/nvs.db";
            connStrBuilder.FailIfMissing = false;
            EnsureFolderExist(connStrBuilder.DataSource);
            return new DBSQLite(connStrBuilder.ToString());
        }
        public static CSDatabaseInterface GetFileLockDB()
        {
            SQLiteConnectionStringBuilder connStrBuilder = new SQLiteConnectionStringBuilder();
            connStrBuilder.DataSource = ClientOSEnv.ProfileUserPathRoot + "/filesys/locks.db";
            connStrBuilder.FailIfMissing = false;
            EnsureFolderExist(connStrBuilder.DataSource);
            return new DBSQLite(connStrBuilder.ToString());
        }
        /// <summary>
        /// Each partition is its own file named by PartNo, e.g. PartNo 3 gives
        /// ".../FileSysDB/v1_filesys.db_3". The resulting path is traced.
        /// </summary>
        public static CSDatabaseInterface GetFileSysDB(int PartNo)
        {
            SQLiteConnectionStringBuilder connStrBuilder = new SQLiteConnectionStringBuilder();
            connStrBuilder.DataSource = ClientOSEnv.ProfileUserPathRoot + "/FileSysDB/v1_filesys.db_" + PartNo;
            connStrBuilder.FailIfMissing = false;
            EnsureFolderExist(connStrBuilder.DataSource);
            GTrace.TraceI("[DBMgr][GetFileSysDB]"+connStrBuilder.DataSource);
            return new DBSQLite(connStrBuilder.ToString());
        }
        public static CSDatabaseInterface GetSchedulerDB()
        {
            SQLiteConnectionStringBuilder connStrBuilder = new SQLiteConnectionStringBuilder();
            connStrBuilder.DataSource = ClientOSEnv.ProfileUserPathRoot + "/scheduler/v10_schduler.db";
            connStrBuilder.FailIfMissing = false;
            EnsureFolderExist(connStrBuilder.DataSource);
            return new DBSQLite(connStrBuilder.ToString());
        }
        /// <summary>
        /// TaskId goes into the file name exactly as given, so it has to be a valid file name.
        /// </summary>
        public static CSDatabaseInterface GetTaskProcessAuditDB(string TaskId)
        {
            SQLiteConnectionStringBuilder connStrBuilder = new SQLiteConnectionStringBuilder();
            connStrBuilder.DataSource = ClientOSEnv.ProfileUserPathRoot + "/tasklogging/" + TaskId + ".db";
            connStrBuilder.FailIfMissing = false;
            EnsureFolderExist(connStrBuilder.DataSource);
            return new DBSQLite(connStrBuilder.ToString());
        }
        /// <summary>
        /// Shares the scheduler folder with GetSchedulerDB and keeps one file per task id.
        /// </summary>
        public static CSDatabaseInterface GetSubTaskDB(string TaskId)
        {
            SQLiteConnectionStringBuilder connStrBuilder = new SQLiteConnectionStringBuilder();
            connStrBuilder.DataSource = ClientOSEnv.ProfileUserPathRoot + "/scheduler/" + TaskId + ".db";
            connStrBuilder.FailIfMissing = false;
            EnsureFolderExist(connStrBuilder.DataSource);
            return new DBSQLite(connStrBuilder.ToString());
        }
        public static CSDatabaseInterface GetBackupSyncSubTaskDB(string TaskId)
        {
            SQLiteConnectionStringBuilder connStrBuilder = new SQLiteConnectionStringBuilder();
            connStrBuilder.DataSource = ClientOSEnv.ProfileUserPathRoot + "/BackupSyncTask/" + TaskId + ".db";
            connStrBuilder.FailIfMissing = false;
            EnsureFolderExist(connStrBuilder.DataSource);
            return new DBSQLite(connStrBuilder.ToString());
        }
        public static CSDatabaseInterface GetRecentFilesDB()
        {
            SQLiteConnectionStringBuilder connStrBuilder = new SQLiteConnectionStringBuilder();
            connStrBuilder.DataSource = ClientOSEnv.ProfileUserPathRoot + "/FileSysDB/v1_LastChanges.db";
            connStrBuilder.FailIfMissing = false;
            EnsureFolderExist(connStrBuilder.DataSource);
            return new DBSQLite(connStrBuilder.ToString());
        }
        /// <summary>
        /// Any error creating the folder is ignored. A folder that is still missing surfaces later
        /// as a failure when SQLite opens the file.
        /// </summary>
        static private void EnsureFolderExist(string path)
        {
            string folderName = Path.GetDirectoryName(path);
            try
            {
                if (!Directory.Exists(folderName))
                {
                    Directory.CreateDirectory(folderName);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
