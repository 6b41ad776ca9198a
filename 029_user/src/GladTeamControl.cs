/*
 * Stores and reads per-domain feature switches as string settings through ClusterSettings, keyed
 * by a domain Guid and a setting name, mostly under the "TenantControl" tag. Boolean setters write
 * bool.ToString(), which gives "True" or "False", and most getters compare the stored value
 * case-insensitively with "true", so the two round-trip. The getters differ mainly in what a
 * missing or empty value means: Can* permissions default to allowed, while Disable, Hide, Force
 * and Show switches default to off. Some getters check an app setting, a TallanorCloud package or
 * install check, or the "group_policy" tag first. Upload and download speeds are kept as integer
 * strings.
 */
using System.Configuration;
using System;

namespace user
{
    public class GladTeamControl
    {
        /// <summary>
        /// Tag passed to ClusterSettings with every setting name, except in OnlyLocalMMC and
        /// DisableSerach, which read under "group_policy" instead.
        /// </summary>
        private static string m_Tag = "TenantControl";

        /// <summary>
        /// Unset or empty means allowed. Any stored value other than a case-insensitive "true"
        /// denies, so "yes" or "1" return false.
        /// </summary>
        public static bool CanAttachExternalStorage(Guid SessionDomainId)
        {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "AttachExternalStorage", m_Tag);
            if (String.IsNullOrEmpty(value))
                return true;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }

        public static void SetAttachExternalStorage(Guid SessionDomainId, bool can)
        {
            // can.ToString() stores "True" or "False", which the getter's case-insensitive
            // comparison with "true" accepts.
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "AttachExternalStorage", can.ToString(), m_Tag);
        }

        /// <summary>
        /// Unlike the Can* getters, an unset value returns false here, so AD stays enabled until
        /// this switch is written as true.
        /// </summary>
        public static bool DisableAD(Guid SessionDomainId)
        {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "DisableAD", m_Tag);
            if (String.IsNullOrEmpty(value))
                return false;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }

        public static void SetDisableAD(Guid SessionDomainId, bool can)
        {
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "DisableAD", can.ToString(), m_Tag);
        }

        public static bool CanEditLDAPSettinge(Guid SessionDomainId)
        {
            // Any non-empty HostedFarmID app setting denies LDAP editing whatever the stored
            // domain value is. The per-domain setting only counts when that key is absent or
            // empty.
            string chromexml = ConfigurationManager.AppSettings["HostedFarmID"];
            if (string.IsNullOrEmpty(chromexml) == false)
                return false;

            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "EditLDAPSetting", m_Tag);
            if (String.IsNullOrEmpty(value))
                return true;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }

        public static void SetEditLDAPSetting(Guid SessionDomainId, bool can)
        {
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "EditLDAPSetting", can.ToString(), m_Tag);
        }

        public static bool CanViewGroupPolicy(Guid SessionDomainId)
        {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "ViewGroupPolicy", m_Tag);
            if (String.IsNullOrEmpty(value))
                return true;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }

        public static void SetViewGroupPolicy(Guid SessionDomainId, bool can)
        {
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "ViewGroupPolicy", can.ToString(), m_Tag);
        }

        public static bool CanEditAdminInfo(Guid SessionDomainId) {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "EditAdminInfo", m_Tag);
            if (String.IsNullOrEmpty(value))
                return true;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }

        public static void SetEditAdminInfo(Guid SessionDomainId, bool can) {
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "EditAdminInfo", can.ToString(), m_Tag);
        }

        /// <summary>
        /// Follows the same allowed-by-default rule as the other Can* getters.
        /// </summary>
        public static bool CanEditBranding(Guid SessionDomainId) {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "EditBranding", m_Tag);
            if (String.IsNullOrEmpty(value))
                return true;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }

        public static void SetEditBranding(Guid SessionDomainId, bool can) {

            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "EditBranding", can.ToString(), m_Tag);

        }

        /// <summary>
        /// Off by default: sharing stays enabled unless "true" has been stored.
        /// </summary>
        public static bool DisableSharing(Guid SessionDomainId) {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "DisableSharing", m_Tag);
            if (String.IsNullOrEmpty(value))
                return false;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }

        public static void SetDisableSharing(Guid SessionDomainId, bool can) {
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "DisableSharing", can.ToString(), m_Tag);
        }


        /// <summary>
        /// Reads the key "ForceVersioning", which SetForceVersioned further down also writes. The
        /// two key strings must stay identical.
        /// </summary>
        public static bool ForceVersioned(Guid SessionDomainId) {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "ForceVersioning", m_Tag);
            if (String.IsNullOrEmpty(value))
                return false;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }



        /// <summary>
        /// Writes the key spelled "ShowDare", which ShowDARE reads. The key is spelled the same in
        /// both places, whatever the method names say.
        /// </summary>
        public static void SetShowDARE(Guid SessionDomainId, bool can) {
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "ShowDare", can.ToString(), m_Tag);
        }


        public static bool ShowDARE(Guid SessionDomainId) {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "ShowDare", m_Tag);
            if (String.IsNullOrEmpty(value))
                return false;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }
        /// <summary>
        /// Key is spelled "AllowAutoUpgarde" here and in the getter. Changing the spelling in only
        /// one place would make the getter read a different key from the one this writes.
        /// </summary>
        public static void SetAllowAutoUpgrade(Guid SessionDomainId, bool can) {
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "AllowAutoUpgarde", can.ToString(), m_Tag);
        }


        public static bool AllowAutoUpgarde(Guid SessionDomainId) {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "AllowAutoUpgarde", m_Tag);
            // With no stored value, the default depends on the package: true when
            // TallanorCloud.IsServiceProviderPackage() is false, and false when it is true. A
            // stored value overrides this in either case.
            if (String.IsNullOrEmpty(value)) {
                if (TallanorCloud.IsServiceProviderPackage() == false)
                        return true;

                return false;
            }
            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }


        public static void SetAllowGuestUser(Guid SessionDomainId, bool can) {
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "AllowGuestUser", can.ToString(), m_Tag);
        }


        public static bool AllowGuestUser(Guid SessionDomainId) {
            // Uses ClusterSettings.GetUserBooleabValue with true as the default, instead of the
            // inline parse the other getters use.
            return ClusterSettings.GetUserBooleabValue(SessionDomainId, "AllowGuestUser", true, m_Tag);
        }

        public static void SetHideMigration(Guid SessionDomainId, bool can)
        {
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "HideMigration", can.ToString(), m_Tag);
        }

        /// <summary>
        /// Off by default. Only a stored case-insensitive "true" hides migration.
        /// </summary>
        public static bool HideMigration(Guid SessionDomainId)
        {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "HideMigration", m_Tag);
            if (String.IsNullOrEmpty(value))
                return false;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }

        public static void SetHideGDPRConsent(Guid SessionDomainId, bool can)
        {
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "HideGDPRConsent", can.ToString(), m_Tag);
        }

        /// <summary>
        /// Off by default, like HideMigration. Only a stored case-insensitive "true" returns true.
        /// </summary>
        public static bool HideGDPRConsent(Guid SessionDomainId)
        {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "HideGDPRConsent", m_Tag);
            if (String.IsNullOrEmpty(value))
                return false;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }




        public static bool OnlyLocalMMC(Guid SessionDomainId)
        {
            // Outside the installed app this returns false without reading any setting. The value
            // is read under the "group_policy" tag rather than m_Tag, and this class has no setter
            // for it.
            if (TallanorCloud.IsInstalledApp() == false)
                return false;

            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "OnlyLocalMMC", "group_policy");
            if (String.IsNullOrEmpty(value))
                return false;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }

        /// <summary>
        /// Same installed-app gate and "group_policy" tag as OnlyLocalMMC. The stored key is
        /// spelled "DisableSearch" even though the method name differs.
        /// </summary>
        public static bool DisableSerach(Guid SessionDomainId) {

            if (TallanorCloud.IsInstalledApp() == false)
                return false;

            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "DisableSearch", "group_policy");
            if (String.IsNullOrEmpty(value))
                return false;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }

        public static void SetForceVersioned(Guid SessionDomainId, bool can) {
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "ForceVersioning", can.ToString(), m_Tag);
        }

        /// <summary>
        /// Returns the stored string unchanged, or "0" when unset. The setters only ever write
        /// integer strings.
        /// </summary>
        public static string GetUploadSpeed(Guid SessionDomainId) {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "UploadSpeed", m_Tag);
            if (String.IsNullOrEmpty(value))
                return "0";

            return value;
        }

        public static string GetDownloadSpeed(Guid SessionDomainId) {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "DownloadSpeed", m_Tag);
            if (String.IsNullOrEmpty(value))
                return "0";

            return value;
        }

        public static void SetUploadSpeed(Guid SessionDomainId, string s) {
            int ssd = 0;
            // The return value of TryParse is ignored. On failure ssd is 0, so null, "", "abc",
            // "1.5" or an out-of-range "99999999999" all store "0", while " 42 " parses and stores
            // "42".
            Int32.TryParse(s, out ssd);
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "UploadSpeed", ssd.ToString(), m_Tag);
        }

        public static void SetDownloadSpeed(Guid SessionDomainId, string s) {
            int ssd = 0;
            // Same parsing as SetUploadSpeed: unparsable input is stored as "0".
            Int32.TryParse(s, out ssd);
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "DownloadSpeed", ssd.ToString(), m_Tag);
        }

        /// <summary>
        /// The caller chooses the unset default. For example, MultiADDomain(id, true) returns true
        /// until SetMultiAdDomain(id, false) stores "False", after which it returns false.
        /// </summary>
        public static bool MultiADDomain(Guid SessionDomainId, bool Default) {
            string value = ClusterSettings.GetSingleUserSetting(SessionDomainId, "MultiDomain", m_Tag);
            if (String.IsNullOrEmpty(value))
                return Default;

            if (String.Compare(value, "true", true) == 0)
                return true;

            return false;
        }

        public static void SetMultiAdDomain(Guid SessionDomainId, bool can){
            ClusterSettings.AddOrUpdateUserSetting(SessionDomainId, "MultiDomain", can.ToString(), m_Tag);
        }
        
    }
}
