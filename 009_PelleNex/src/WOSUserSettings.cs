/*
 * Keeps per-user typed settings in a static GSettingsTable and copies legacy database records into
 * CSSettings. Initialize must run first: it creates the table, fills the name-to-tag map and
 * migrates old records, and until then any call that reaches the table fails. Reads go through
 * GetSettingRecord, which prefers a record from ClientOSEnv's registry lookup over the table.
 * Writes and deletes touch only the table, so a registry value shadows anything set here.
 * UnInitailize clears the state so Initialize can run again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

using System.Diagnostics;


namespace PelleNex
{
    //centralized user settings module
    public class WOSUserSettings :CommonDefs
    {
        /// <summary>
        /// Null until Initialize and again after UnInitailize; a non-null value makes Initialize
        /// return early.
        /// </summary>
        static GSettingsTable mSettingsTable=null;

        /// <summary>
        /// Maps certain setting names to the last-session tag. It is filled with Add, so it must be
        /// empty whenever Initialize fills it.
        /// </summary>
        static Dictionary <string, string > mTagMap = new Dictionary <string, string >(); 

        public WOSUserSettings()
        {}

        public static void Initialize(string LegacyBackupSetName)
        {
            GTrace.TraceI("[UserSettings]Initialize");

            // Repeat calls return here, which also keeps the mTagMap.Add calls below from hitting
            // duplicate keys.
            if (mSettingsTable != null)
            {
                GTrace.TraceI("[UserSettings]Initialize, already");
                return;
            }

           
            mSettingsTable = new GSettingsTable(true);

            mTagMap.Add("BackkupServerAddr", CSSettings.TagLastSession);
            mTagMap.Add("PortalServer", CSSettings.TagLastSession);
            mTagMap.Add("GCloudUserId", CSSettings.TagLastSession);
            mTagMap.Add("CurrentUser", CSSettings.TagLastSession);
            mTagMap.Add("CurrentUserFirstName", CSSettings.TagLastSession);
            mTagMap.Add("CurrentUserLastName", CSSettings.TagLastSession);
            mTagMap.Add("LastAccessPoint", CSSettings.TagLastSession);
            mTagMap.Add("NSEndpoint", CSSettings.TagLastSession);
            mTagMap.Add("CurrentChangeId", CSSettings.TagLastSession);
            mTagMap.Add("CachedCap", CSSettings.TagLastSession);

            GTrace.TraceI("[UserSettings]Initialize, migrate:" + LegacyBackupSetName);

            //Setting conversion
            MigrateDBSettings(LegacyBackupSetName);
        }

        public static void UnInitailize()
        {
            if (mSettingsTable != null)
            {
                mSettingsTable.Unitialize();
                mSettingsTable = null;
            }

            // Replacing the map lets the next Initialize add the same names again without a
            // duplicate-key exception.
            mTagMap = new Dictionary<string, string>();
        }

        /// <summary>
        /// Copies every stored record into CSSettings as a user setting, then hands the legacy
        /// backup set, if any, to ClientBackupMgr. LoadAllRecords runs outside the try, so it needs
        /// an initialized table.
        /// </summary>
        public static void MigrateDBSettings(string LegacyBackupSetName)
        {
            List<GSettingRecord> Records = mSettingsTable.LoadAllRecords();

            if (Records == null)
            {
                GTrace.TraceI("[UserSettings]Initialize, no records:" + LegacyBackupSetName);
                return;
            }

            try
            {
                string BackupProfileName = LegacyBackupSetName;
                GSettingRecord backupSet = null;

                foreach (GSettingRecord record in Records)
                {
                    if (mTagMap.ContainsKey(record.Name))
                    {
                        string Tag = mTagMap[record.Name];
                    }

                    Trace.WriteLine("[cshell][BackupMgr][setting]" + record.Name);

                    // The profile name record may come before or after the sources record, because
                    // the rename happens only after the whole list is scanned. Without a profile
                    // record the passed-in legacy name is used.
                    if (record.Name == "CloudBackupSources")
                        backupSet = record;
                    else if (record.Name == "CloudBackupProfileName")
                        BackupProfileName = record.Value;

                    CSSettings.AddOrUpdateUserSetting(record.Name, record.Value, "WOSSettings");
                }

                if (backupSet != null)
                {
                    GTrace.TraceI("[UserSettings]Initialize, migrate now:" + LegacyBackupSetName);

                    backupSet.Name = BackupProfileName;

                    ClientBackupMgr.MigrateLegacySettings(backupSet);
                }


            }
            catch (Exception ex)
            {
                GTrace.TraceException("[migrate]", ex);
            }

        }

        /// <summary>
        /// Repeats the migration scan, including the copy of every record into CSSettings, but
        /// returns the renamed backup-set record instead of passing it on. The default name comes
        /// from LeagcyBackupSetName rather than a parameter. Null comes back when there are no
        /// records, no sources record, or an exception.
        /// </summary>
        public static GSettingRecord GetBackupSettingRecord()
        {
            List<GSettingRecord> Records = mSettingsTable.LoadAllRecords();

            if (Records == null)
            {
                GTrace.TraceI("[UserSettings]Initialize, no records:Default Backup Set");
                return null;
            }

            try
            {
                string BackupProfileName = LeagcyBackupSetName;
                GSettingRecord backupSet = null;

                foreach (GSettingRecord record in Records)
                {
                    if (mTagMap.ContainsKey(record.Name))
                    {
                        string Tag = mTagMap[record.Name];
                    }

                    Trace.WriteLine("[cshell][BackupMgr][setting]" + record.Name);

                    if (record.Name == "CloudBackupSources")
                        backupSet = record;
                    else if (record.Name == "CloudBackupProfileName")
                        BackupProfileName = record.Value;

                    CSSettings.AddOrUpdateUserSetting(record.Name, record.Value, "WOSSettings");
                }

                if (backupSet != null)
                {
                    GTrace.TraceI("[UserSettings]Initialize, migrate now:" + BackupProfileName);

                    backupSet.Name = BackupProfileName;

                }

                //the back up set
                return backupSet;


            }
            catch (Exception ex)
            {
                GTrace.TraceException("[migrate]", ex);
            }

            return null;
        }

        //consolidated client settings
        public static bool GetBoolean(string SettingName, bool Default)
        {
            try
            {
                GSettingRecord record = GetSettingRecord(SettingName);

                if (record == null)
                    return Default;

                if (record.ValueType != GSettingType.WOS_SETTING_BOOLEAN)
                {
                    Trace.WriteLine("[cshell][setting][getboolean]mistach type:" + record.ValueType.ToString());
                    return Default;
                }
                else
                {
                    // Compared case-insensitively with "true", which matches the "True" that
                    // SetBoolean stores through Boolean.ToString. Any other text yields false, not
                    // Default.
                    return (String.Compare(record.Value,"true",true) ==0);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][GetBoolean]excep:" + ex.Message);
            }

            return Default;
        }


        /// <summary>
        /// Returns null for a missing record, a non-string type or any error, so callers cannot
        /// tell these cases apart.
        /// </summary>
        public static string GetString(string SettingName)
        {
            try
            {
                GSettingRecord record = GetSettingRecord(SettingName);

                if (record == null)
                    return null;

                if (record.ValueType != GSettingType.WOS_SETTING_STRING)
                {
                    Trace.WriteLine("[cshell][setting][GetString]mistach type:" + record.ValueType.ToString());
                    return null;
                }
                else
                {
                    return record.Value;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][GetString]excep:" + ex.Message);
            }

            return null;
        }

        public static UInt32    GetDWORD(string SettingName, UInt32 Default)
        {
            try
            {
                GSettingRecord record = GetSettingRecord(SettingName);

                if (record == null)
                    return Default;

                if (record.ValueType != GSettingType.WOS_SETTING_DWORD)
                {
                    Trace.WriteLine("[cshell][setting][GetDWORD]mistach type:" + record.ValueType.ToString());
                    return Default;
                }
                else
                {
                    // A value that UInt32.Parse rejects, such as "-1" or one above 4294967295,
                    // throws and falls through to Default.
                    return UInt32.Parse(record.Value);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][GetDWORD]excep:" + ex.Message);
            }

            return Default;
        }

        /// <summary>
        /// Each setter stores the value as text with its type tag and returns the table's result,
        /// or false if the call throws.
        /// </summary>
        public static Boolean SetBoolean(string SettingName, Boolean value)
        {
            try
            {
               return mSettingsTable.AddOrUpdateRecord(SettingName, GSettingType.WOS_SETTING_BOOLEAN, value.ToString());
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][SetBoolean]excep:" + ex.Message);
            }


            return false;
        }

        public static Boolean SetString(string SettingName, string Value)
        {
            try
            {
                return mSettingsTable.AddOrUpdateRecord(SettingName, GSettingType.WOS_SETTING_STRING, Value);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][SetString]excep:" + ex.Message);
            }


            return false;
        }

        public static Boolean SetDWORD(string SettingName, UInt32 Value)
        {
            try
            {
                return mSettingsTable.AddOrUpdateRecord(SettingName, GSettingType.WOS_SETTING_DWORD, Value.ToString());
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][SetDWORD]excep:" + ex.Message);
            }


            return false;
        }

        /// <summary>
        /// Removes only the table record; a registry record of the same name would still be
        /// returned by the getters.
        /// </summary>
        public static bool Delete(string SettingName)
        {
            try
            {
                return mSettingsTable.DeleteRecord(SettingName);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][Delete]excep:" + ex.Message);
            }


            return false;

        }

        /// <summary>
        /// Registry first, table second: a record from GetSettingRecordFromReg always wins over the
        /// table's.
        /// </summary>
        static GSettingRecord GetSettingRecord(string SettingName)
        {
            GSettingRecord record =ClientOSEnv.GetSettingRecordFromReg(SettingName);
            if (record != null)
                return record;

            return mSettingsTable.GetSettingRecord(SettingName);
        }



    }
}
