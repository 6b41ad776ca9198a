using System;
using System.Globalization;

namespace user
{
    /// <summary>
    /// Picks one worker node of the cluster as master for the jobs that must run once. A node
    /// named in the "MasterNode" monitor setting is always master; otherwise the master holds a
    /// lease ("host;time" in the cloud_mon setting "MasterLease") that it renews on every check and
    /// that another node may take over once it is LeaseMinutes old.
    /// </summary>
    public class MasterMonitor
    {
        public const int LeaseMinutes = 3;

        public static bool IsMaster()
        {
            string me = System.Net.Dns.GetHostName().ToLower();

            string fixedMaster = ClusterSettings.GetSingleSetting("MasterNode", "CloudMonitorSetting");
            if (!string.IsNullOrEmpty(fixedMaster))
                return string.Compare(fixedMaster, me, true) == 0;

            string lease = ClusterSettings.GetSingleSetting("MasterLease", "cloud_mon");
            if (!string.IsNullOrEmpty(lease))
            {
                string[] parts = lease.Split(';');
                DateTime renewed;
                if (parts.Length == 2 && string.Compare(parts[0], me, true) != 0
                    && DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out renewed)
                    && (DateTime.UtcNow - renewed).TotalMinutes < LeaseMinutes)
                    return false;
            }

            return ClusterSettings.AddOrUpdateSetting("MasterLease", me + ";" + DateTime.UtcNow.ToString("u"), "cloud_mon");
        }
    }
}
