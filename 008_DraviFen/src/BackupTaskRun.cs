/*
 * Represents one run of a backup set's task and stores it as a cloud user setting in up to three
 * places. Its own record goes under "backup_task_run-" plus the set id, keyed by TaskRunId; the
 * set's last-run and current-run records are keyed by the set id. A run starts with a new GUID id
 * and Created status, StartProcess marks it running, and EndProcess records the outcome and saves
 * only its own record. The Display and Status properties format inherited fields for display, and
 * the static getters reload a run and rebind it to its set.
 */
using System;
using PelleNex;
using user;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Bson;

namespace DraviFen
{
    [DataContract(Namespace ="")]
    public class BackupTaskRun :BackupTaskRunBase 
    {
        /// <summary>
        /// FromString assigns this after parsing. Every save and delete dereferences it to build
        /// the set-id key.
        /// </summary>
        public BackupSet mBackupSet;
       

        public BackupTaskRun(BackupSet bs)
        {
            mBackupSet = bs;
            TaskRunId = System.Guid.NewGuid().ToString();
            BackupTaskStatus = GladBackupTaskStatus.Created;
            
        }

        public string DisplayLastStartTime
        {
            get
            {
                return CommonUtilsShared.GetRelativeTimeString(StartTime);
            }
        }

        /// <summary>
        /// For example, an incremental run with no snapshot name yields "Incremental backup - "
        /// followed by the relative start time, while a named full run yields "Full backup - " plus
        /// the name.
        /// </summary>
        public string DisplaySnapshotName
        {
            get
            {
                string prefix = "Full backup - ";
                if (FullBackup == false)
                {
                    prefix = "Incremental backup - ";
                }
                if (string.IsNullOrEmpty(SnapshotName))
                {
                    return prefix + DisplayLastStartTime;
                }
                else
                    return prefix + SnapshotName;
            }
        }

        public string DisplayDuration
        {
            get
            {
                return CommonUtilsShared.GetRelativeTimeDuration(StartTime, EndTime);
            }
        }

        /// <summary>
        /// Decodes an HTML numeric character reference into one glyph for succeeded runs and
        /// another for failed runs; every other status, including running, shows a question mark.
        /// </summary>
        public string StatusIcon
        {
            get
            {
                if (BackupTaskStatus == GladBackupTaskStatus.succeed)
                    return System.Net.WebUtility.HtmlDecode("&#XF9;");
                else if (BackupTaskStatus == GladBackupTaskStatus.failed)
                    return System.Net.WebUtility.HtmlDecode("&#X10F;");
                else
                    return "?";

            }
        }

        /// <summary>
        /// Returns a hex color string: one value for succeeded, one for failed, and a third for
        /// every other status.
        /// </summary>
        public string StatusIconColor
        {
            get
            {
                if (BackupTaskStatus == GladBackupTaskStatus.succeed)
                    return "#00A000";
                else if (BackupTaskStatus == GladBackupTaskStatus.failed)
                    return "#A00000";
                else
                    return "#A0A000";

            }
        }

        

        /// <summary>
        /// Returns true whatever the setting deletion does.
        /// </summary>
        public Boolean Delete()
        {
            CSSettings.DeleteCloudUserSetting(TaskRunId, "backup_task_run-" + mBackupSet.SetId.ToString(), false);
             
            return true;
        }

        public bool Save()
        {
            string s = GetString();
            return CSSettings.AddOrUpdateCloudUserSetting(TaskRunId, s, "backup_task_run-" + mBackupSet.SetId.ToString(), false);

        }

        /// <summary>
        /// The last-run and current-run records each use one fixed category and are keyed by set
        /// id, so each save overwrites the run previously stored there for that set.
        /// </summary>
        public bool SaveAsLastRun()
        {
            string s = GetString();
            return CSSettings.AddOrUpdateCloudUserSetting(mBackupSet.SetId.ToString(), s, "backup_task_run_last", false);

        }

        public bool SaveAsCurrentRun()
        {
            string s = GetString();
            return CSSettings.AddOrUpdateCloudUserSetting(mBackupSet.SetId.ToString(), s, "backup_task_run_current", false);

        }
        

        public static BackupTaskRun FromString(BackupSet bs,string s)
        {
            // The set is attached only when parsing produced an object; a null result is passed
            // through.
            BackupTaskRun t = FromString<BackupTaskRun>(s);
            if (t != null)
                t.mBackupSet = bs;
            return t;
        }

        /// <summary>
        /// Returns null when nothing is stored, when parsing yields null, or when reading or
        /// parsing throws, because the exception is swallowed.
        /// </summary>
        public static BackupTaskRun GetLastTaskRun(BackupSet bs)
        {
            try
            {
                String s = CSSettings.GetSingleUserSetting(bs.SetId.ToString(), "backup_task_run_last");
                if (string.IsNullOrEmpty(s))
                {
                    return null;
                }
                else
                {
                    return FromString(bs, s);
                }
            }
            catch (Exception)
            {

            }

            return null;
        }


        /// <summary>
        /// Mirrors GetLastTaskRun, but reads the current-run record instead of the last-run record.
        /// </summary>
        public static BackupTaskRun GetCurrentTaskRun(BackupSet bs)
        {
            try
            {
                string s = CSSettings.GetSingleUserSetting(bs.SetId.ToString(), "backup_task_run_current");
                if (string.IsNullOrEmpty(s))
                {
                    return null;
                }
                else
                {
                    return FromString(bs, s);
                }
            }
            catch (Exception)
            {

            }

            return null;
        }

        /// <summary>
        /// StartTime is local time, as is EndTime in EndProcess, so DisplayDuration compares two
        /// local timestamps.
        /// </summary>
        public void StartProcess()
        {
            BackupTaskStatus = GladBackupTaskStatus.running;
            StartTime = DateTime.Now;
            
        }

        /// <summary>
        /// A null result counts as a failure with status text "Failed". An unsuccessful result
        /// appends its reason, so reason "timeout" gives "Failed:timeout". Success sets succeed and
        /// leaves CurrentStatus unchanged.
        /// </summary>
        public void EndProcess(Result r)
        {
            EndTime = DateTime.Now;
            if (r == null)
            {
                BackupTaskStatus = GladBackupTaskStatus.failed;
                CurrentStatus = "Failed";
               

            }
            else
            {
                if ( r.Success == false)
                {
                    BackupTaskStatus = GladBackupTaskStatus.failed;
                    CurrentStatus = "Failed:" + r.Reason;
                }
                else
                {
                    
                    BackupTaskStatus = GladBackupTaskStatus.succeed;
                    
                    
                }
            }
            // Writes only the per-run record; the last-run and current-run records are not updated
            // here.
            Save();
        }
    }
}
