/*
 * Holds one audit trace entry: a numeric type, the trace text and its date-time kept as a string.
 */
using System;

namespace PelleNex
{
    public class AuditTrace
    {
        public AuditTrace(int type, string trace, string dt)
        {
            Type = type;
            Trace = trace;
            Dt = dt;
        }

        public int Type { get; set; }
        public string Trace { get; set; }
        public string Dt { get; set; }
    }


}
