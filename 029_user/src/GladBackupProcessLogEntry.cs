/*
 * Holds the figures of one backup run for display: file, task and target counts, a byte size, and
 * start and end times kept as strings. Read-only properties turn these into display text, an icon
 * name and a colour. Only Sucess, FileSize, StartTime, EndTime and TargetName feed those computed
 * properties.
 */
using System;

namespace user
{
    public class GladBackupProcessLogEntry
    {
        public bool Sucess { get; set; }
        public String LogName { get; set; }
        public String TargetName { get; set; } 

        public String TargetId { get; set; }//for left bar processing
        public String StartTime { get; set; }
        public String EndTime { get; set; }
        public Int64 FileCount { get; set; }
        public Int64 FileSize { get; set; }
        public Int64 DeleteFileCount { get; set; }

        public Int64 TotalTaskCount { get; set; }
        public Int64 ProcessedCount { get; set; }
        public Int64 FailedCount { get; set; }
        public Int64 SkippedCount { get; set; }

        // determines whether all backup targets successfully uploaded to back end server
        public Int64 SuccessTargetCount { get; set; }

        public Int64 FailedTargetCount { get; set; }

        //To show the running Tasks
        public String TaskProcessId { get; set; }
        public String DisplayFileSize
        {
            get
            {
                return TallanorCloudDiag.FormatBytes(FileSize);
            }
        }
        public String DisplayStartTime
        {
            get
            {
                string ret;
                DateTime dt;
                try
                {
                    // If StartTime can't be parsed, the raw string is shown instead. The sortable
                    // "u" pattern ends in a Z marker, which is removed because the value has just
                    // been converted to local time.
                    dt = DateTime.Parse(StartTime);
                    dt = dt.ToLocalTime();
                    ret = dt.ToString("u").Replace("Z", "");
                }
                catch (Exception)
                {
                    return StartTime;
                }
                return ret;
            }
        }
        /// <summary>
        /// Unlike DisplayStartTime, an unparsable time throws here. The unit is chosen by total
        /// length, but only that unit's component is shown: 90 seconds gives "1 Minute(s) ", and 3
        /// h 20 min gives "3 Hours ".
        /// </summary>
        public String Duration
        {
            get
            {
                if (string.IsNullOrEmpty(StartTime)) return "";
                if (string.IsNullOrEmpty(EndTime)) return "";

                DateTime d1 = DateTime.Parse(StartTime);
                DateTime d2 = DateTime.Parse(EndTime);

                TimeSpan ts = d2 - d1;


                if (ts.TotalMinutes < 1)
                    return "" + ts.Seconds + " Second(s) ";
                else if (ts.TotalMinutes < 60)
                    return "" + ts.Minutes + " Minute(s) ";
                else return "" + ts.Hours + " Hours ";
            }
        }

        public String DipslayIconName
        {
            get
            {
                // Any run not marked successful gets the question icon and, below, the warning
                // colour.
                if (this.Sucess == true) return "check";
                
                //For Alert new | warning | question
                return "question";
            }
        }
        public String DipslayIconColor
        {
            get
            {
                if (this.Sucess == true) return "success";

                //For alert:
                return "warning";

            }
        }

        public String DisplayTargetName
        {
            get 
            { 
                // The device-backup root target gets a fixed label; every other target shows its
                // own name.
                if ( this.TargetName != GladBackupMgr.DevBackupRootName) return this.TargetName;
                return "Device Backup";
            }
        }
    }//GladBackupProcessLogEntry
}
