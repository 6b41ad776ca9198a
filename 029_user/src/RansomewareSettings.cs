/*
 * Holds a tenant's ransomware-protection policy and moves it between this object and the tenant's
 * group_policy settings. Each stored name carries a suffix (@1, @2, @4) matching the number in the
 * trailing comment of the property it fills. GetSettings serves a per-tenant cache whose entries
 * are reused only while the team-configure change number for RansomewareSettingId equals the one
 * captured when the entry was built. SaveSettings, EnableRamsomeWareProtection and
 * DisableRamsomeWareProtection write their settings and then call OnTeamConfigureChanged with that
 * same id. The Parts arrays are never saved; they are rebuilt by splitting the stored lists on ';'
 * each time the settings are read.
 */
using System;
using System.Collections.Generic;

namespace user
{
    public class RansomewareSettings
    {
        public bool Enabled { get; set; }
        public bool DisableClientWarning { get; set; }

        public String WhiteListProcess { get; set; }    //2
        public String DisabledProcess { get; set; } //2
        public String DisablePutList { get; set; }  //2
        public String DisablePutListPre { get; set; }  //2
        public String DisablePutListEnd { get; set; }  //2
        public String SkipProcess { get; set; }    //2


        public long UpdateThreshold { get; set; } //1
        public long DownloadAlertThreshold { get; set; } //1
        public long UpdateAlertThreshold { get; set; } //1

        public long SettingChangeId { get; set; }   //4

        /// <summary>
        /// Filled only by GetRawSettings, from the matching string property; setting that string
        /// directly leaves these arrays null.
        /// </summary>
        public String[] DisablePutListParts { get; set; }
        public String[] DisablePutListPreParts { get; set; }
        public String[] DisablePutListEndParts { get; set; }


        public RansomewareSettings()
        {
            // In the Servo edition, protection starts off until a RansomeWareProtection@4 setting
            // turns it on. Elsewhere it starts on, though RansomeWareProtector ignores the
            // settings outside Servo.
            Enabled = !TallanorCloud.IsServoEdition();

            WhiteListProcess = null;    //2
            DisabledProcess = null; //2
            DisablePutList = null;  //2
            DisablePutListPre = null;  //2
            DisablePutListEnd = null;  //2

            SkipProcess = null; //2

            UpdateThreshold = 0;
            UpdateAlertThreshold = 0;

            DownloadAlertThreshold = 0;

            DisableClientWarning = false;

            // Captured at construction. GetSettings compares it with the current number to decide
            // whether a cached object is stale.
            SettingChangeId = GladCloudDomain.GetTeamConfigureChangeNo(RansomewareSettingId);

        }



        private static RansomewareSettings GetRawSettings(Guid TenantId)
        {
            // Starts from the constructor defaults. Names missing from the stored list keep those
            // defaults, and unknown names are ignored.
            RansomewareSettings rs = new RansomewareSettings();

            List<NamedValue> n_l = ClusterSettings.GetUserSettings(TenantId, "group_policy");
            if (n_l != null)
            {
                foreach (NamedValue nv in n_l)
                {
                    // Names are compared case-insensitively, so "whitelistprocess@2" also matches.
                    if (String.Compare(nv.Name, "WhiteListProcess@2", true) == 0)
                    {
                        //allow MS word.exe string MSExcel.exe; wangwang.exe; acobate.exe
                        rs.WhiteListProcess = nv.Value;
                    }
                    else if (String.Compare(nv.Name, "UpdateThreshold@1", true) == 0)
                    {
                        // long.Parse throws on a non-numeric value, and nothing here catches it,
                        // so the exception propagates out of GetRawSettings and GetSettings.
                        rs.UpdateThreshold = long.Parse(nv.Value);
                    }
                    else if (String.Compare(nv.Name, "UpdateAlertThreshold@1", true) == 0)
                    {
                        rs.UpdateAlertThreshold = long.Parse(nv.Value);
                    }
                    else if (String.Compare(nv.Name, "DownloadAlertThreshold@1", true) == 0)
                    {
                        rs.DownloadAlertThreshold = long.Parse(nv.Value);
                    }
                    else if (String.Compare(nv.Name, "DisabledProcess@2", true) == 0)
                    {
                        //The list of watched process
                        rs.DisabledProcess = nv.Value;
                    }
                    else if (String.Compare(nv.Name, "DisablePutList@2", true) == 0)
                    {
                        //The list of file name block rule
                        rs.DisablePutList = nv.Value;
                        // Example: "tmp;;.exe" gives ["tmp", "", ".exe"], and CanUploadFile skips
                        // the empty part.
                        rs.DisablePutListParts = nv.Value.Split(new char[] { ';' });
                    }
                    else if (String.Compare(nv.Name, "DisablePutListPre@2", true) == 0)
                    {
                        rs.DisablePutListPre = nv.Value;
                        rs.DisablePutListPreParts = nv.Value.Split(new char[] { ';' });

                    }
                    else if (String.Compare(nv.Name, "DisablePutListEnd@2", true) == 0)
                    {
                        rs.DisablePutListEnd = nv.Value;
                        rs.DisablePutListEndParts = nv.Value.Split(new char[] { ';' });
                        
                    }
                    else if (String.Compare(nv.Name, "SkipProcess@2", true) == 0)
                    {
                        rs.SkipProcess = nv.Value;
                    }

                    else if (String.Compare(nv.Name, "RansomeWareProtection@4", true) == 0)
                    {
                        // Any value other than a case-insensitive "true" disables. Both the "True"
                        // written by SaveSettings and the "true" written by
                        // EnableRamsomeWareProtection therefore enable.
                        if (String.Compare(nv.Value, "true", true) == 0)
                        {
                            rs.Enabled = true;
                        }
                        else
                        {
                            rs.Enabled = false;
                        }
                    }
                    else if (String.Compare(nv.Name, "DisableClientWarning@4", true) == 0)
                    {
                        if (String.Compare(nv.Value, "true", true) == 0)
                        {
                            rs.DisableClientWarning = true;
                        }
                        else
                        {
                            rs.DisableClientWarning = false;
                        }
                    }



                }
            }

            return rs;
        }

        static public readonly Guid RansomewareSettingId = new Guid("{DD045AC4-4100-42A0-8ED3-50375AB9F8A8}");

        /// <summary>
        /// A per-tenant cache shared by all callers; every access locks on the dictionary itself.
        /// </summary>
        static Dictionary<Guid, RansomewareSettings> mSettingsCache = new Dictionary<Guid, RansomewareSettings>();

        public static RansomewareSettings GetSettings(Guid TenantId)
        {
            RansomewareSettings rs = null;
            
            lock (mSettingsCache)
            {
                try
                {
                    // Any exception here, including one from the change-number lookup, is
                    // swallowed and leads to a fresh load.
                    if (mSettingsCache.ContainsKey(TenantId))
                    {
                        rs = mSettingsCache[TenantId];

                        if (rs != null)
                        {
                            if (rs.SettingChangeId == GladCloudDomain.GetTeamConfigureChangeNo(RansomewareSettingId)) return rs;

                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // The load runs outside the lock, so two callers can both load at once, and the later
            // store wins.
            rs = GetRawSettings(TenantId);

            lock (mSettingsCache)
            {
                try
                {
                    if (mSettingsCache.ContainsKey(TenantId)) mSettingsCache.Remove(TenantId);
                    mSettingsCache[TenantId] = rs;
                }
                catch (Exception)
                {
                }

            }

            return rs;

        }

        /// <summary>
        /// Removes the thresholds and all lists and writes "false" for RansomeWareProtection@4.
        /// DisableClientWarning@4 is left as stored.
        /// </summary>
        public static void DisableRamsomeWareProtection(Guid TenantId)
        {
            ClusterSettings.DeleteUserSetting(TenantId, "UpdateThreshold@1", "group_policy", null);
            ClusterSettings.DeleteUserSetting(TenantId, "UpdateAlertThreshold@1", "group_policy", null);
            ClusterSettings.DeleteUserSetting(TenantId, "DownloadAlertThreshold@1", "group_policy", null);
            ClusterSettings.DeleteUserSetting(TenantId, "WhiteListProcess@2", "group_policy", null);
            ClusterSettings.DeleteUserSetting(TenantId, "DisabledProcess@2", "group_policy", null);
            ClusterSettings.DeleteUserSetting(TenantId, "DisablePutList@2", "group_policy", null);
            ClusterSettings.DeleteUserSetting(TenantId, "DisablePutListPre@2", "group_policy", null);
            ClusterSettings.DeleteUserSetting(TenantId, "DisablePutListEnd@2", "group_policy", null);
            ClusterSettings.DeleteUserSetting(TenantId, "SkipProcess@2", "group_policy", null);
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "RansomeWareProtection@4", false.ToString().ToLower(), "group_policy");

            //to enable the global setting we need to do global query
            GladCloudDomain.OnTeamConfigureChanged(RansomewareSettingId);

        }

        public static void SaveSettings(Guid TenantId, RansomewareSettings rs)
        {
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "UpdateThreshold@1", rs.UpdateThreshold.ToString(), "group_policy");
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "UpdateAlertThreshold@1", rs.UpdateAlertThreshold.ToString(), "group_policy");
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "DownloadAlertThreshold@1", rs.DownloadAlertThreshold.ToString(), "group_policy");
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "WhiteListProcess@2", rs.WhiteListProcess, "group_policy");
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "DisabledProcess@2", rs.DisabledProcess, "group_policy");
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "DisablePutList@2", rs.DisablePutList, "group_policy");
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "DisablePutListPre@2", rs.DisablePutListPre, "group_policy");
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "DisablePutListEnd@2", rs.DisablePutListEnd, "group_policy");
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "SkipProcess@2", rs.SkipProcess, "group_policy");
            // Booleans are written as "True" or "False", which GetRawSettings reads
            // case-insensitively.
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "RansomeWareProtection@4", rs.Enabled.ToString(), "group_policy");
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "DisableClientWarning@4", rs.DisableClientWarning.ToString(), "group_policy");

            //to enable the global setting we need to do global query
            GladCloudDomain.OnTeamConfigureChanged(RansomewareSettingId);
        }




        public static void EnableRamsomeWareProtection(Guid TenantId)
        {
            // Turns protection on with an update threshold of 50, an update alert of 100 and a
            // download alert of 1000. The process and file-name lists are left as they are.
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "UpdateThreshold@1", "50", "group_policy");
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "UpdateAlertThreshold@1", "100", "group_policy");
            ClusterSettings.AddOrUpdateUserSetting(TenantId, "RansomeWareProtection@4", true.ToString().ToLower(), "group_policy");

            ClusterSettings.AddOrUpdateUserSetting(TenantId, "DownloadAlertThreshold@1", "1000", "group_policy");

            GladCloudDomain.OnTeamConfigureChanged(RansomewareSettingId);

        }

    }
}
