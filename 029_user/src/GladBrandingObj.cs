/*
 * Keeps an in-memory copy of one object's branding settings, read from ClusterSettings under the
 * branding tag, and keeps it in step with a change number from GladCloudDomain. The constructor
 * loads the settings. Each GetSetting first compares the stored change number with the current one
 * and reloads the settings when they differ. Writes and deletes go both to ClusterSettings and to
 * the cached dictionary, which CACHE_LOCK guards.
 */
using System;
using System.Collections.Generic;

namespace user
{
    public class GladBrandingObj
    {
        /// <summary>
        /// Null until a load succeeds; until then, readers hit a NullReferenceException that their
        /// catch blocks turn into null or false.
        /// </summary>
        private Dictionary<string, string> m_Settings = null;
        private object CACHE_LOCK = new object();
        private Guid m_BrandingObjectId = Guid.Empty;
        private long m_ChangeVer = 0;

        public GladBrandingObj(Guid id)
        {
            m_BrandingObjectId = id;
            LoadSetting();
        }

        /// <summary>
        /// Tries up to three times while GetUserSettings returns null; if all three attempts fail,
        /// the previous dictionary and change number stay as they were.
        /// </summary>
        private void LoadSetting()
        {          
            for (int i = 0; i < 3; i++)
            {
                List<NamedValue> rs = ClusterSettings.GetUserSettings(m_BrandingObjectId, ClusterSettings.m_TagBranding);
                if (rs == null)
                    continue;
                   
                lock (CACHE_LOCK)
                {
                    // The cluster-wide setting object tracks its changes under the branding id
                    // rather than under its own id.
                    if (m_BrandingObjectId.Equals(Common.ClusterSettingId))
                        m_ChangeVer = GladCloudDomain.GetTeamConfigureChangeNo(Common.ClusterSettingBrandingId);
                    else
                        m_ChangeVer = GladCloudDomain.GetTeamConfigureChangeNo(m_BrandingObjectId);
                   
                    

                    m_Settings = new Dictionary<string, string>();
                    foreach (NamedValue pair in rs)
                    {
                        // When names repeat, the first value returned wins.
                        if (!m_Settings.ContainsKey(pair.Name))
                            m_Settings[pair.Name] = pair.Value;
                    }
                }
                break;
            }
        }

        private void RefreshSetting()
        {
            
            long ver = m_ChangeVer;

            if (m_BrandingObjectId.Equals(Common.ClusterSettingId))
                ver = GladCloudDomain.GetTeamConfigureChangeNo(Common.ClusterSettingBrandingId);
            else
                ver = GladCloudDomain.GetTeamConfigureChangeNo(m_BrandingObjectId);

            // An unchanged number skips the reload; any difference, up or down, reloads every
            // setting.
            if (m_ChangeVer == ver)
            {
                return;
            }
            LoadSetting();
        }

        public string GetSetting(string settingname)
        {
            try
            {

                RefreshSetting();
             
                // This one setting is reloaded on every read when IsServoEdition is true, even if
                // the change number has not moved.
                if (settingname == "Brand_CopyRight") {
                    if (TallanorCloud.IsServoEdition())
                        LoadSetting();
                }
                lock (CACHE_LOCK)
                {
                    if (m_Settings.ContainsKey(settingname))
                        return m_Settings[settingname];
                }
            }
            catch (Exception)
            {
            }

            // Reached both for a name that is not cached and for any exception.
            return null;

        }

        public bool DeleteBrandingSetting(string name)
        {
            try
            {
  
                try
                {
                    // The cached entry is dropped before the store delete, so if that delete
                    // fails, the value stays hidden from GetSetting until the next reload.
                    lock (CACHE_LOCK)
                    {
                        if (m_Settings.ContainsKey(name))
                            m_Settings.Remove(name);
                    }
                }
                catch (Exception)
                {
                }

                if (!ClusterSettings.DeleteUserSetting(m_BrandingObjectId, name, ClusterSettings.m_TagBranding, null))
                    return false;
                return true;
            }
            catch (Exception)
            {

            }

            return false;

        }

        public bool AddOrUpdateBrandingSetting(string name, string value)
        {
            // The store is written first, and the cache is updated only when that succeeds; a
            // false return at this point means neither one changed.
            if (!ClusterSettings.AddOrUpdateUserSetting(m_BrandingObjectId, name, value, ClusterSettings.m_TagBranding))
                return false;

            try {
                lock (CACHE_LOCK) {
                    if ( m_Settings.ContainsKey(name))
                        m_Settings.Remove(name);
                    m_Settings[name] = value;
                                
                }
                return true;
            }
            catch (Exception) {

            }

            // Also returned when the store write succeeded but updating the cache threw, such as
            // when the dictionary is null.
            return false;
        }
        
    }
}
