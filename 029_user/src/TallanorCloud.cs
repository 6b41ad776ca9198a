using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace user
{
    /// <summary>
    /// This installation: its settings under HKLM\SOFTWARE\Tallanor\Enterprise (the installer writes
    /// them, the database settings live there too), its edition and package (value "ServiceProviderPackage", written by the installer:
    /// servo, serviceprovider, hp, jalmelio, lanvitro), sign-in and local commands.
    /// </summary>
    public class TallanorCloud
    {
        const string RegKey = @"SOFTWARE\Tallanor\Enterprise";

        /// <summary>
        /// A value of the installation's key, 64-bit view first; null when missing.
        /// </summary>
        public static string GetRegValue(string Name)
        {
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey sub = key.OpenSubKey(RegKey))
                    {
                        if (sub != null && sub.GetValue(Name) != null)
                            return sub.GetValue(Name).ToString();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("[TallanorCloud]GetRegValue:" + Name + "," + e.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Writes a value of the installation's key; "" on success, else the error.
        /// </summary>
        public static string AddRegValue(string Name, string Value)
        {
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey sub = key.CreateSubKey(RegKey))
                {
                    sub.SetValue(Name, Value);
                }
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// True when the product is installed here (the installation's key exists), false for the
        /// hosted service.
        /// </summary>
        public static bool IsInstalledApp()
        {
            try
            {
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey sub = key.OpenSubKey(RegKey))
                {
                    return sub != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        static bool IsPackage(string Name)
        {
            return string.Compare(GetRegValue("ServiceProviderPackage"), Name, true) == 0;
        }

        public static bool IsServoEdition()
        {
            return IsPackage("servo");
        }

        public static bool IsServiceProviderPackage()
        {
            return IsPackage("serviceprovider");
        }

        public static bool IsHPPackage()
        {
            return IsPackage("hp");
        }

        public static bool IsJalmelioPackage()
        {
            return IsPackage("jalmelio");
        }

        public static bool IsLanviTro()
        {
            return IsPackage("lanvitro");
        }

        /// <summary>
        /// Users see the file server view (installation value UserServerView = true).
        /// </summary>
        public static bool UserServerView()
        {
            return string.Compare(GetRegValue("UserServerView"), "true", true) == 0;
        }

        /// <summary>
        /// The cluster admin is the admin of the installation's default tenant.
        /// </summary>
        public static bool IsClusterAdmin(string UserId)
        {
            string admin = ClusterSettings.GetSingleSetting("default_admin_id", "default_domain_auth");
            return !string.IsNullOrEmpty(admin) && string.Compare(admin, UserId, true) == 0;
        }

        /// <summary>
        /// Users the licence still allows: the user plan of a valid licence less the users there
        /// are (guests not counted); negative when there are more users than licences.
        /// </summary>
        public static int GetLeftOverUserPlanEx()
        {
            ServoLicense sl = ServoLicenseMgr.GetServoLicense();
            int plan = (sl != null && sl.State == ServoLicenseState.Valid) ? sl.UserPlan : 0;
            int used = 0;
            foreach (GladTeam team in GladTeamsManager.GetAllTeams() ?? new System.Collections.Generic.List<GladTeam>())
            {
                int users = GladCloudDomain.GetDomainUserCount(team.DomainId);
                int guests = GladCloudDomain.GetDomainGuestUserCount(team.DomainId);
                if (users > 0)
                    used += users - Math.Max(guests, 0);
            }
            return plan - used;
        }

        public static LoginResult LoginToTallanorCloud(string UserName, string Password, string ClientIp, string UserAgent)
        {
            return AuthenticationManager.Login(UserName, Password);
        }

        public static string Encrypt(string s)
        {
            return AccessTicket.Encrypt(s, 1);
        }

        /// <summary>
        /// Runs a program on the file and returns its exit code as text.
        /// </summary>
        public static string RunCmd(string CommandLine, string File)
        {
            ProcessStartInfo psi = new ProcessStartInfo(CommandLine, "\"" + File + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode.ToString();
            }
        }
    }
}
