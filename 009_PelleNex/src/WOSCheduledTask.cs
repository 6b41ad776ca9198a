/*
 * Holds one scheduled task's counters and text fields and derives display values from them, with
 * Progress counting items that are neither pending, failed nor running.
 */
using System;

namespace PelleNex {
	public class WOSCheduledTask
    {
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        public string TaskDesc { get; set; }
        public int TaskState { get; set; }
        public int Total { get; set; }
        public int Pending { get; set; }
        public int Failed { get; set; }
        public int Running { get; set; }
        public string StartTime { get; set; }
        public string LastRunTime { get; set; }
        public string TaskCmdLine { get; set; }
        public int SubState { get; set; }

        /// <summary>
        /// With Total zero or below, the maximum is 100 while Progress is 0. For example, Total 10,
        /// Pending 2, Failed 1 and Running 3 give Progress 4 of 10.
        /// </summary>
        public int TotalProgress { get { if (Total <= 0) return 100; return Total; } }
        public int Progress {
            get 
            {
                if (Total <= 0) return 0;
                var p = Total - Pending - Failed - Running;
                if (p > Total) return Total;
                return p;
            } 
            set 
            { 
            } 
        }
        /// <summary>
        /// Lists the four counters in that order, e.g. "10, 2, 1, 3".
        /// </summary>
        public String TaskStatus { get { return Total.ToString() + ", " + Pending.ToString() + ", " + Failed.ToString() + ", " + Running.ToString(); } }
    }
};
