using System;
using System.Text;

namespace user
{
    /// <summary>
    /// One row of xaf_BackgroundTask: a job for the background task processor. TaskStatus is kept
    /// as the string BackgroudTaskMgr stores ("0" pending, "1" running, "2" paused, "3" completed,
    /// "4" failed). The counters are shared with the worker threads of a migration task.
    /// </summary>
    public class GladBackgroundTask
    {
        public string TaskId { get; set; }
        public string TaskName { get; set; }
        public string TaskDesc { get; set; }
        public string TaskStatus { get; set; }
        public string TaskPara1 { get; set; }
        public string TaskPara2 { get; set; }
        public string TaskPara3 { get; set; }

        public long TotalTaskCount;
        public long ProcessedCount;
        public long FailedTaskCount;
        public long SkippedTaskCount;

        StringBuilder m_Log = null;

        /// <summary>
        /// Starts collecting log entries for this run; EndLogging stores them with the task.
        /// </summary>
        public void StartLogging()
        {
            lock (this)
            {
                m_Log = new StringBuilder();
            }
        }

        /// <summary>
        /// Entries added while no run is logging are dropped.
        /// </summary>
        public void AddLogEntry(string Entry)
        {
            lock (this)
            {
                if (m_Log == null)
                    return;
                m_Log.Append(DateTime.Now.ToUniversalTime().ToString("u"));
                m_Log.Append(" ");
                m_Log.AppendLine(Entry);
            }
        }

        public void EndLogging()
        {
            string log;
            lock (this)
            {
                if (m_Log == null)
                    return;
                log = m_Log.ToString();
                m_Log = null;
            }
            BackgroudTaskMgr.SetTaskLog(TaskId, log);
        }
    }
}
