/*
 * Static gate for trace output. A static constructor reads app settings once into flags, and each
 * write method checks its flag before passing the text to System.Diagnostics.Trace with a level
 * tag and a component name. Setting changes made after the class is first used have no effect,
 * because the flags are read only in the static constructor.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Security;

using System.Management;


namespace userlib
{
    public class GladTrace
    {
        /// <summary>
        /// Public and writable, so code can switch the tagged methods on or off at run time, unlike
        /// the two private flags.
        /// </summary>
        public static bool mCanTrace = false;

        private static bool m_outTrace = false;
        private static bool m_perfTrace = false;
	

        static GladTrace()
        {
            mCanTrace = false;

            m_outTrace = false;
            m_perfTrace = false;
            // If reading the configuration throws, the exception is swallowed and every flag stays
            // false.
            try
            {
                var t = ConfigurationManager.AppSettings["CanTrace"];
                if (!string.IsNullOrEmpty(t))
                {
                    // This comparison is case-sensitive, so only "true" enables the tagged
                    // methods. The check below reads the same setting but ignores case, so "True"
                    // enables WriteLine but not TraceV.
                    if (string.Compare(t, "true") == 0)
                    {
                        mCanTrace = true;
                    }
                }

                var st = ConfigurationManager.AppSettings["CanTrace"];
                if (!string.IsNullOrEmpty(st) && string.Compare(st, "true", true) == 0)
                    m_outTrace = true;
                else
                    m_outTrace = false;

                //EnablePerfTrace
                st = ConfigurationManager.AppSettings["EnablePerfTrace"];
                if (!string.IsNullOrEmpty(st) && string.Compare(st, "true", true) == 0)
                    m_perfTrace = true;
                else
                    m_perfTrace = false;



            }
            catch (Exception)
            {
            }
        }

        public static void WriteLine(string s)
        {
            if (m_outTrace)
                Trace.WriteLine(s);
        }

        public static void WritePerfLine(string s)
        {
            if (m_perfTrace)
                Trace.WriteLine(s);
        }

        public static void TraceV(TraceComponents tc, string t)
        {
            if (!mCanTrace) return;
            Trace.WriteLine(string.Format("[V][{0}]{1}", tc, t));
        }


        public static void TraceI(TraceComponents tc, string t)
        {
            if (!mCanTrace) return;
            Trace.WriteLine(string.Format("[I][{0}]{1}", tc, t));
        }

        public static void TraceException(TraceComponents tc, string t, Exception e)
        {
            if (!mCanTrace) return;
            Trace.WriteLine(string.Format("[EX][{0}]{1}", tc, t));
            // Prefixes every line of the exception text with the same tag, so a multi-line stack
            // trace stays grouped. For example, a line "   at X" becomes "[EX][name]   at X".
            Trace.WriteLine(string.Format("[EX][{0}]{1}", tc, e.ToString().Replace("\n", "\n[EX][" + tc + "]")));
        }

        public static void TraceW(TraceComponents tc, string t)
        {
            if (!mCanTrace) return;
            Trace.WriteLine(string.Format("[W][{0}]{1}", tc, t));
        }

        /// <summary>
        /// This is the only method with no flag check, so errors are written even when tracing is
        /// off.
        /// </summary>
        public static void TraceE(TraceComponents tc, string t)
        {
            Trace.WriteLine(string.Format("[E][{0}]{1}", tc, t));
        }

        public static void AuditI(TraceComponents tc, string t)
        {
            if (!mCanTrace) return;
            Trace.WriteLine(string.Format("[AI][{0}]{1}", tc, t));
        }

        public static void AuditW(TraceComponents tc, string t)
        {
            if (!mCanTrace) return;
            Trace.WriteLine(string.Format("[AW][{0}]{1}", tc, t));
        }

        public static void AuditE(TraceComponents tc, string t)
        {
            if (!mCanTrace) return;
            Trace.WriteLine(string.Format("[AE][{0}]{1}", tc, t));
        }

    }
}
