/*
 * Fetches the device policy from the server as name/value pairs and mirrors them locally. Every
 * pair goes into CSSettings under the "WOSSettings" group. LoadClientPolicySettings and
 * SetDevicePolicySetting also write a typed copy into WOSSettings when the name ends in '@' plus a
 * type code. LoadPolicySettings stores only the raw copies, then uses the merged values to set the
 * drive label and to purge old audit trace entries. All server calls go through NamespaceAPIBase.
 * ClientOSEnv supplies the current access point, session token and instance id wherever the caller
 * does not pass them.
 */
using System;


namespace PelleNex
{
    public class ClientPolicySettings
    {

        /// <summary>
        /// Queries policy for an explicitly given access point, session and instance, while
        /// GetDevicePolicySettings fills these from ClientOSEnv; both use the same server call.
        /// </summary>
        public static user.MetaResult GetServerAgentPolicySettings(string AccessPoint, string SessionToken, string InstanceId)
        {
            return NamespaceAPIBase.XAGetDevicePolicySettings(AccessPoint, SessionToken, InstanceId);
        }


        public static user.MetaResult GetDevicePolicySettings()
        {
            return NamespaceAPIBase.XAGetDevicePolicySettings(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, ClientOSEnv.InstanceId);

        }

        public static void LoadClientPolicySettings()
        {
            user.MetaResult Result = GetDevicePolicySettings();

            // Null, failed and empty results each log and return before anything is written, so
            // the local stores keep whatever they held before.
            if (Result == null)
            {
                GTrace.TraceE("[policy][Load]null result");
                return;
            }

            if (Result.Success == false)
            {
                GTrace.TraceE("[policy][Load]failed:" + Result.Reason);
                return;
            }

            if (Result.MetaList == null || Result.MetaList.Count == 0)
            {
                GTrace.TraceW("[policy][Load]empty");
                return;
            }

            foreach (user.NamedValue nvp in Result.MetaList)
            {
                // The try covers one item at a time. A value that fails to parse, such as "abc"
                // for a name ending in "@1", is logged as a warning and the loop moves on, and the
                // raw copy stored just before the parse stays in place.
                try
                {
                    //by defaut, register all the settings comes from the server
                    CSSettings.AddOrUpdateSetting(nvp.Name, nvp.Value, "WOSSettings");
                    
                    //typed settings
                    string[] segs = nvp.Name.Split('@');

                    // Only names with exactly one '@' get a typed copy: the suffix picks the type
                    // and the part before '@' becomes the key. For example, "X@1" with "500"
                    // stores DWORD 500 under "X". A name like "a@b@4" splits into three parts and
                    // gets only the raw copy, as does any suffix other than 4, 1 or 2.
                    if (segs.Length == 2)
                    {
                        GTrace.TraceI("[policy][add]" + nvp.Name + "," + nvp.Value);

                        if (segs[1] == "4")
                            WOSSettings.SetBoolean(segs[0], Boolean.Parse(nvp.Value));
                        else if (segs[1] == "1")
                            WOSSettings.SetDWORD(segs[0], UInt32.Parse(nvp.Value));
                        else if (segs[1] == "2")
                            WOSSettings.SetString(segs[0], nvp.Value);

                    }

                }
                catch (Exception ex)
                {
                    GTrace.TraceW("[policy][add]"+nvp.Name+","+nvp.Value+","+ex.ToString());
                }

            }

        }

        /// <summary>
        /// Writes one setting to the server for the given host, then repeats the raw and typed
        /// local mirroring of LoadClientPolicySettings. A null or failed result is returned
        /// untouched and nothing local changes. Errors in the local mirror are swallowed, so a
        /// server success is still returned even when, say, Boolean.Parse rejects the value.
        /// </summary>
        public static user.Result SetDevicePolicySetting(string ap, string HostId, string SettingName, string SettingValue)
        {
            user.Result Result = NamespaceAPIBase.XASetDevicePolicySetting(ap, ClientOSEnv.SessionToken, HostId, SettingName, SettingValue);

            if (Result == null || Result.Success == false)
                return Result;

            //update local settings

            try
            {
                //by defaut, register all the settings comes from the server
                CSSettings.AddOrUpdateSetting(SettingName, SettingValue, "WOSSettings");

                //typed settings
                string[] segs = SettingName.Split('@');

                if (segs.Length == 2)
                {
                    if (segs[1] == "4")
                        WOSSettings.SetBoolean(segs[0], Boolean.Parse(SettingValue));
                    else if (segs[1] == "1")
                        WOSSettings.SetDWORD(segs[0], UInt32.Parse(SettingValue));
                    else if (segs[1] == "2")
                        WOSSettings.SetString(segs[0], SettingValue);

                }

            }
            catch (Exception ex)
            { 
            
            }

            return Result;

        }
        /// <summary>
        /// Targets the current device by passing its instance id as the host id.
        /// </summary>
        public static user.Result SetPolicySetting(string SettingName, string SettingValue)
        {
            return SetDevicePolicySetting(ClientOSEnv.AccessPoint, ClientOSEnv.InstanceId, SettingName, SettingValue);
        }

        /// <summary>
        /// Stores only raw copies, with no typed WOSSettings writes, and also derives the drive
        /// label and the audit-trace retention from the merged settings.
        /// </summary>
        public static void LoadPolicySettings()
        {

            //deal with the device icon as well
            string tv = CSSettings.GetSingleSetting("MyTallanorDrive@2", "WOSSettings");
            // The label is set from the cached value first, so it is in place even if the server
            // call below fails and returns early.
            if (string.IsNullOrEmpty(tv) == false)
            {
                BrandingMgrBase.DriveLabel = tv;
            }
            else
            {
                BrandingMgrBase.DriveLabel = BrandingMgrBase.ProductName + " Drive";
            }


            user.MetaResult Result = GetDevicePolicySettings();

            if (Result == null)
            {
                GTrace.TraceE("[LoadPolicy]failed");
                return;
            }

            // This check also covers a null MetaList, while an empty list passes and stores
            // nothing. Either failure return skips the second label pass and the purge below.
            if (Result.Success == false ||Result.MetaList==null)
            {
                GTrace.TraceE("[LoadPolicy]failed:" + Result.Reason);
                return;
            }

            foreach (user.NamedValue nvp in Result.MetaList)
            {
                GTrace.TraceI("[LoadPolicy]"+nvp.Name + "," + nvp.Value);

                CSSettings.AddOrUpdateSetting(nvp.Name, nvp.Value, "WOSSettings");
            }

            //try the icon from the local settings
            tv = CSSettings.GetSingleSetting("MyTallanorDrive@2", "WOSSettings");
            // The value is read again after merging, so one just received from the server
            // overrides the cached one. An empty value falls back to the product name plus "
            // Drive".
            if (string.IsNullOrEmpty(tv) == false)
            {
                BrandingMgrBase.DriveLabel = tv;
            }
            else
            {
                BrandingMgrBase.DriveLabel = BrandingMgrBase.ProductName + " Drive";
            }

            tv = CSSettings.GetSingleSetting("AuditTraceDays@2", "WOSSettings");

            // On mac the mac-specific day count wins, falling back to the general one when it is
            // missing or empty.
            if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
            {
                tv = CSSettings.GetSingleSetting("MacClientLogDays@2", "WOSSettings");

                if (string.IsNullOrEmpty(tv))
                    tv = CSSettings.GetSingleSetting("AuditTraceDays@2", "WOSSettings");
            }

            if (string.IsNullOrEmpty(tv) == false)
            {
                try
                {
                    int keeplogdays = Int32.Parse(tv);

                    // Only a positive count purges. "7" removes entries older than now minus 7
                    // days, while "0" or a negative number keeps everything. A non-numeric value
                    // throws and is logged below.
                    if (keeplogdays>0)
                        GTrace.purgeAuditTrace(DateTime.Now.AddDays(-keeplogdays));
                }
                catch (Exception ex)
                {
                    GTrace.TraceW("[LoadPolicy]failed: Keep Audit Trace, " + ex.ToString());
                }
            }
        }

    }

}
