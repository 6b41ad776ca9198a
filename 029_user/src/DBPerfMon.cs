/*
 * Collects per-command timing statistics. Each DBPerfMon instance records a start time and command
 * text when constructed. EndOp adds the elapsed milliseconds to a process-wide counter keyed by
 * that text. GetCounters copies the counters into a new list under the same lock. Callers create
 * one instance per operation and call EndOp when it finishes.
 */
using System;
using System.Collections.Generic;

namespace user
{
    public class DBPerfMon
    {
        /// <summary>
        /// Shared by every instance. EndOp and GetCounters both lock on this dictionary itself.
        /// </summary>
        static Dictionary<string, DBPerfCounter> m_Counters = new Dictionary<string,DBPerfCounter>();

        DateTime m_StartTime;
        string m_CommandText;

        public DBPerfMon(string Command)
        {
            m_StartTime = DateTime.Now;
            m_CommandText = Command;
        }

        public void EndOp()
        {
            // Elapsed time is measured from construction, so a second EndOp call on one instance
            // counts the operation again with a longer time.
            TimeSpan t = DateTime.Now - m_StartTime;

            lock (m_Counters)
            {
                DBPerfCounter c = null;
                try
                {
                    if (m_Counters.ContainsKey(m_CommandText))
                    {
                        c = m_Counters[m_CommandText];

                        c.Count++;
                        // The cast truncates to whole milliseconds, e.g. 12.9 ms adds 12 to
                        // TotalTime.
                        c.TotalTime += (long)t.TotalMilliseconds;
                    }
                    else
                    {
                        c = new DBPerfCounter();
                        c.Command = m_CommandText;
                        c.Count = 1;
                        c.TotalTime = (long)t.TotalMilliseconds;

                        m_Counters[m_CommandText]=c;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        static public List<DBPerfCounter> GetCounters()
        {
            List<DBPerfCounter> retVal = new List<DBPerfCounter>();

            lock (m_Counters)
            {
                foreach (DBPerfCounter c in m_Counters.Values)
                    retVal.Add(c);
            }

            return retVal;
        }
    }
}
