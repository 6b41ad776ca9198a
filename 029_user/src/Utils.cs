using System;
using System.Configuration;
using System.Diagnostics;

namespace user
{
    public class Utils
    {
        public static string GetTallanorSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }

        public static void log(string msg)
        {
            Trace.WriteLine("[VelteZo]" + msg);
        }
    }
}
