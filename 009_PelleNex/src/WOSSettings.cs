/*
 * Gives static typed access to named settings kept through GSettingsTable in the general settings
 * database. Initialize must run first: it creates the table object, fills mTagMap and copies the
 * stored records into CSSettings. Each getter checks the registry through ClientOSEnv before the
 * table, so a registry value shadows the stored one. A getter returns its default when the record
 * is missing, has another type or cannot be read. Setters store values as text with a type code
 * and return false on any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PelleNex
{
	public class WOSSettings : CommonDefs
	{
		private static GSettingsTable mSettingsTable = null;
        static Dictionary<String, String> mTagMap = new Dictionary<string, string>();

		public static void Initialize()
		{
			mSettingsTable = new GSettingsTable(false);
            // Dictionary.Add throws when the key is already present, so a second call to
            // Initialize fails here.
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
            MigrateDBSettings();
        }

		public static void MigrateDBSettings()
		{
			var gs = mSettingsTable.LoadAllRecords();
            if (gs == null)
            {
                GTrace.TraceE("[MigrateDBSettings] no records");
                return;
            }
            foreach (var c in gs)
            {
                // Names starting with FC_ are not copied. The rest go to CSSettings, tagged with
                // WOSSettings as their source.
                if (c.Name.StartsWith("FC_")) continue;
                CSSettings.AddOrUpdateSetting(c.Name, c.Value, "WOSSettings");
            }
		}

		public static bool GetBoolean(string SettingName, bool Default)
		{
			try
			{
				GSettingRecord r = GetSettingRecord(SettingName);
				if (r == null)
				{
                    GTrace.TraceI("[setting][getboolean]" + SettingName + ", no record");
                    return Default;
				}
				if (r.ValueType != GSettingType.WOS_SETTING_BOOLEAN)
				{
                    GTrace.TraceI("[setting][getboolean]mistach type:" + SettingName + "," + r.ValueType.ToString());
					return Default;
				}
                GTrace.TraceI("[setting][getboolean]" + SettingName + "," + r.Value);
				// SetBoolean stores "True" or "False", and the case-blind compare reads both back
				// correctly.
				return (String.Compare(r.Value,"true",true)==0);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine ("[cshell][GetBoolean]excep:"+ex.Message);
			}
			return Default;
		}
		public static string GetString(string SettingName)
		{
			try
			{
				GSettingRecord r = GetSettingRecord(SettingName);
				if (r == null)
				{
                    GTrace.TraceE("[setting][GetString]not exist:" + SettingName);
                    return null;
				}
				if (r.ValueType != GSettingType.WOS_SETTING_STRING)
				{
                    GTrace.TraceE("[setting][GetString]mistach type:" + SettingName + "," + r.ValueType.ToString());
					return null;
				}
				// A null result stands equally for a missing record, a wrong type or an error.
				return r.Value;
			}
			catch (Exception ex)
			{
                GTrace.TraceE("[GetString]excep:"+SettingName+","+ex.ToString());
			}
			return null;
		}

		public static UInt32 GetDWORD(string SettingName, UInt32 Default)
		{
			try
			{
				GSettingRecord r = GetSettingRecord(SettingName);
				if (r == null)
				{
					return Default;
				}
				if (r.ValueType != GSettingType.WOS_SETTING_DWORD)
				{
					System.Diagnostics.Trace.WriteLine("[cshell][setting][GetDWORD]mistach type:" + r.ValueType.ToString());
					return Default;
				}
				// A value that is not an unsigned 32-bit number, such as "-1", throws here, and
				// the catch returns Default.
				return UInt32.Parse(r.Value);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine ("[cshell][GetDWORD]excep:"+ex.Message);
			}
			return Default;
		}

		/// <summary>
		/// Before Initialize, mSettingsTable is null. The resulting NullReferenceException is
		/// caught and false is returned.
		/// </summary>
		public static bool SetBoolean(string SettingName, bool value)
		{
			try
			{
				return mSettingsTable.AddOrUpdateRecord(SettingName, GSettingType.WOS_SETTING_BOOLEAN, value.ToString());
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine ("[cshell][SetBoolean]excep:"+ex.Message);
			}
			return false;
		}
		public static bool SetString(string SettingName, string Value)
		{
			try
			{
				return mSettingsTable.AddOrUpdateRecord(SettingName, GSettingType.WOS_SETTING_STRING, Value);
			}
			catch (Exception ex)
			{
                GTrace.TraceE("[SetString]excep:" + ex.Message);
            }
			return false;
		}

		public static bool SetDWORD(string SettingName, UInt32 Value)
		{
			try
			{
				return mSettingsTable.AddOrUpdateRecord(SettingName, GSettingType.WOS_SETTING_DWORD, Value.ToString());
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine ("[cshell][SetDWORD]excep:"+ex.Message);
			}
			return false;
		}

		public static bool Delete(string SettingName)
		{
			try
			{
				return mSettingsTable.DeleteRecord(SettingName);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine ("[cshell][Delete]excep:"+ex.Message);
			}
			return false;
		}

		private static GSettingRecord GetSettingRecord(string SettingName)
		{
			// The registry copy wins. The table is asked only when the registry has no record for
			// the name.
			GSettingRecord r = ClientOSEnv.GetSettingRecordFromReg(SettingName);
			if (r != null)
			{
				return r;
			}
			return mSettingsTable.GetSettingRecord(SettingName);
		}
    }
}
