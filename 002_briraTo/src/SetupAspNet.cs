using System;
using System.Diagnostics;
using System.IO;

namespace briraTo
{
    /// <summary>
    /// Sets up ASP.NET 4 for IIS on this machine (configapp) and keeps the setup log, briraTo.log in
    /// the temp folder, which log() and the Trace lines of the other steps go to.
    /// </summary>
    class SetupAspNet
    {
        static TextWriterTraceListener m_Listener = null;

        public SetupAspNet()
        {
            if (m_Listener == null)
            {
                m_Listener = new TextWriterTraceListener(Path.Combine(Path.GetTempPath(), "briraTo.log"));
                Trace.Listeners.Add(m_Listener);
                Trace.AutoFlush = true;
            }
        }

        /// <summary>
        /// Registers ASP.NET 4 with IIS (aspnet_regiis -iru) and returns the tool's exit code; 88 when
        /// the .NET Framework 4 registration tool is not on this machine.
        /// </summary>
        public static int Setup()
        {
            string framework = Environment.Is64BitOperatingSystem ? "Framework64" : "Framework";
            string regiis = Environment.ExpandEnvironmentVariables("%WINDIR%\\Microsoft.NET\\" + framework + "\\v4.0.30319\\aspnet_regiis.exe");
            if (File.Exists(regiis) == false)
            {
                log("can't find " + regiis);
                return 88;
            }
            log("run " + regiis + " -iru");
            ProcessStartInfo psi = new ProcessStartInfo(regiis, "-iru");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                log("aspnet_regiis exit code " + p.ExitCode);
                return p.ExitCode;
            }
        }

        public static void log(string s)
        {
            Trace.WriteLine("[briraTo]" + s);
        }
    }
}
