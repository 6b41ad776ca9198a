/*
 * Stores and reads named configuration values for the cluster and for single users, keyed by an
 * owner Guid, a name and a tag, where Common.ClusterSettingId owns the cluster-wide values. Most
 * reads and writes make up to three attempts and swallow exceptions, returning null, false or a
 * caller default when every attempt fails. User reads of the home storage descriptor go through a
 * shared in-memory cache that is checked against a team configure change number. Reads under the
 * group_policy tag merge a user's, tenant's or item's values with the cluster's. Helper classes
 * build compliance flags from these settings and the load balancer's worker nodes, and pass key
 * generation through to GladCtrl.NativeMethods.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Web;
using System.Configuration;


namespace user
{
	/// <summary>
	/// Cache entry for one user's home storage descriptor: Config holds the stored value and VerNo
	/// the team configure change number read when the entry was written; GetSingleUserSetting
	/// returns the entry only while that number still matches.
	/// </summary>
	internal class SettingCacheItem
	{
		public string Config = null;
		public long VerNo = 0;
	}
	public class ClusterSettings
	{
        #region private properties

        /// <summary>
        /// These tag and name strings are passed as the tag or name argument of the setting
        /// functions below; they are public static fields, not const, so any code can reassign them
        /// at run time.
        /// </summary>
        public static string m_TagBranding = "branding";
        public static string m_TagBrandingOrg = "branding_org";
        public static string m_TagWhiteList = "ad_whitelist"; // white list for AD
        public static string m_TagEntAccounts = "ent_accounts"; // A cluster setting: there may be multiple ones!
        public static string m_TagNoCacheList = "nocache_list"; // no cache list
        public static string m_TagImportedGroups = "ad_importedgroups";

        public static string m_NameLastLogon = "lastlogon";
        public static string m_AdminEmail = "adminemail";
        public static string m_TrialTime = "trialtime";

        public static string m_EntAccountId = "entaccountid";
        public static string m_Languages = "languages";


        public static string SecurityUserAcls = "GLADUSERACLS-";
        public static string SecurityObjectAcls = "GLADOBJECTACLS-";

        // Setting tags and names used by the file server, storage and S3 key managers.
        public static string acct_info = Common.AccountInfoTag;
        public static string service_storage = Common.StorageDescriptorTag;
        public static string tf_file_servers = "tf_file_servers";
        public static string s3_key_items = "s3_key_items";
        public static string TFDefaultCred = "TFDefaultCred";

        // Change hard coded root repository container uguid to it is easier to fake it using feature mechanism
        public static string m_RootVersionContainer = CreateVerContainerString();

        #endregion

        #region private functions
        // Add GPO check into cluster settings
        private static bool GetCheckPolicyTime()
        {
            // Only the value "true", compared case-insensitively, turns the policy time check off;
            // a missing key or a value such as "yes" or "1" leaves it on.
            string val = ConfigurationManager.AppSettings["DontCheckPolicyTime"];
            if ( !string.IsNullOrEmpty(val ) && string.Compare(val, "true", true) == 0)
            {

                return false;
            }
            else
                return true;
        }
        /// <summary>
        /// Evaluated once, during static initialization. When true, a same-named cluster or item
        /// policy value with a later LastAccessTime replaces the user or tenant value in the merges
        /// below; when false, the user or tenant value is kept.
        /// </summary>
        private static bool CheckGroupPolicyTime = GetCheckPolicyTime();

        public static bool mIncludeVers = false;

        /// <summary>
        /// Keyed by UserId.ToString(). Every access in this class holds CACHE_LOCK, because the
        /// dictionary is shared by all callers and Dictionary does not support concurrent writes.
        /// </summary>
        private static Dictionary<string, SettingCacheItem> m_HomeStorCfgCache = new Dictionary<string, SettingCacheItem>();
        private static object CACHE_LOCK = new object();

        /// <summary>
        /// Builds the fixed StorageDescriptor XML for the root versioned folder; its Name element
        /// is Common.RootVersionedFolderGuidStr, the same name GetSingleUserSetting matches to
        /// return this string without a database read.
        /// </summary>
        private static string CreateVerContainerString()
        {
            System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();
            strBuilder.Append("<StorageDescriptor>");
            strBuilder.Append("<Name>");
            strBuilder.Append(Common.RootVersionedFolderGuidStr);
            strBuilder.Append("</Name>");
            strBuilder.Append("<Guid>{5F2D946D-EBE5-45ee-8F6E-EC37E9CDFEB5}</Guid>");
            strBuilder.Append("<Endpoint>");
            strBuilder.Append("http://localhost:8080/localstor/n.svc/");
            strBuilder.Append("</Endpoint>");
            strBuilder.Append("<HostId>");
            strBuilder.Append("{8C1737B4-0778-4594-91CD-C6DD0511C6E5}");
            strBuilder.Append("</HostId>");
            strBuilder.Append("<LocalMode>");
            strBuilder.Append("Versioned");
            strBuilder.Append("</LocalMode>");
            strBuilder.Append("<VendorData>");
            strBuilder.Append("{8C1737B4-0778-4594-91CD-C6DD0511C6E5}:Versioned:Web:web:\\TeamFolder"); // Use "web" as the local host name
            strBuilder.Append("</VendorData>");
            strBuilder.Append("<Loc>");
            strBuilder.Append("Web:TeamFolder");
            strBuilder.Append("</Loc>");
            strBuilder.Append("</StorageDescriptor>");
            return strBuilder.ToString();
        }
        #endregion

        #region public add/get cluster settings functions

        // 06-18-2015: I found out that in some cases, I have to call this function more than once to make it stick.
        // Try three time if it is not success.
        public static bool AddOrUpdateSetting(string name, string value, string tag)
        {
            // Up to three attempts: a nonzero return from DB.xaf_put_named_value2 counts as
            // success, while a zero return or an exception moves on to the next attempt, and false
            // comes back after the third failure.
            int i = 0;
            while (i < 3)
            {
                try
                {
                    int retInt = DB.xaf_put_named_value2(Common.ClusterSettingId, name, value, tag);
                    if (retInt != 0)
                        return true;
                }
                catch (Exception) { }
                i ++;
            }
            return false;
        }

        // 06-18-2015: I found out that in some cases, I have to call this function more than once to make it stick.
        // Try three time if it is not success.
        public static string GetSingleSetting(string name, string tag)
        {
            string retVal = null;
            int i = 0;
            while (i < 3)
            {
                try
                {
                    List<NamedValue> metaList = NamedValueTable.GetSettings(Common.ClusterSettingId, name, tag);
                    // Only a null list or an exception leads to another attempt. A non-null list
                    // ends the loop, returning the first entry's Value, or null when the list is
                    // empty, so an empty result is not retried.
                    if (metaList != null && metaList.Count > 0)
                        retVal = metaList[0].Value;
                    if (metaList != null)
                        return retVal;
                }
                catch (Exception) { }
                i ++;
            }
            return retVal;
        }


        public static List<NamedValue> GetSettings(string tag)
        {
            int i = 0;
            while (i < 3)
            {
                try
                {
                    // Only a null result or an exception is retried; an empty list is a valid
                    // answer and is returned as is, while null means all three attempts failed.
                    List<NamedValue> metaList = NamedValueTable.GetSettingsByTag(Common.ClusterSettingId, tag);
                    if (metaList != null)
                        return metaList;
                }
                catch (Exception) {}
                i ++;
            }
            return null;
        }

        // Get multiple attributes of same name but different values
        public static List<string> GetSettingValues(string name, string value, string tag)
        {
            int i = 0;
            while (i < 3)
            {
                try
                {
                    // Any result that does not throw is returned at once, null included; only
                    // exceptions are retried. The query takes no owner id, so it is not limited to
                    // Common.ClusterSettingId.
                    List<string> entList = NamedValueTable.GetValueEntries(name, value, tag);
                    return entList;
                }
                catch (Exception) { }
                i ++;
            }
            return null;
        }

        public static bool DeleteSetting(string name, string tag)
        {
            // Returns false without touching the table when name or tag is "*", or when either is
            // null or empty; only a single exact name and tag pair reaches
            // NamedValueTable.DeleteSetting.
            if (!String.IsNullOrEmpty(name) && String.Compare(name, "*") == 0)
                return false;

            if (!String.IsNullOrEmpty(tag) && String.Compare(tag, "*") == 0)
                return false;

            if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(tag))
                return false;

            try
            {
                // One attempt only: any exception gives false, with no retry, unlike the add and
                // get functions.
                NamedValueTable.DeleteSetting(Common.ClusterSettingId, name, tag);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        #endregion

        #region public add/get user configure functions
        /// <summary>
        /// Writes one setting under UserId with the same three-attempt rule as AddOrUpdateSetting.
        /// After a successful write it runs side effects keyed on name and tag: it refreshes the
        /// home storage cache, flags a storage change and signals a team change.
        /// </summary>
        public static bool AddOrUpdateUserSetting(Guid UserId, string name, string value, string tag)
        {
            int i = 0;
            // If this is Home Storage, remove it from cache
            while (i < 3)
            {
                try
                {
                    int retInt = DB.xaf_put_named_value2(UserId, name, value, tag);
                    if (retInt != 0)
                    {
                        // With the DB scoreboard off, a home storage descriptor is cached as soon
                        // as it is written, so the next GetSingleUserSetting for this user returns
                        // it without a database read. Name and tag are compared case-insensitively
                        // here.
                        if (!GladCloudDomain.m_UseDBScoreBoard && String.Compare(name, Common.HomeStorageServiceString, true) == 0
                            && String.Compare(tag, "service_storage", true) == 0)
                        {
                            lock (CACHE_LOCK)
                            {
                                string userIdStr = UserId.ToString();
                                if (m_HomeStorCfgCache.ContainsKey(userIdStr))
                                    m_HomeStorCfgCache.Remove(userIdStr);
                                SettingCacheItem cInfo = new SettingCacheItem();
                                // The change number is read after the write. If it has changed by
                                // the time of a later read, GetSingleUserSetting drops this entry
                                // and reads the database.
                                cInfo.VerNo = GladCloudDomain.GetTeamConfigureChangeNo(UserId);
                                cInfo.Config = value;
                                m_HomeStorCfgCache[userIdStr] = cInfo;
                            }
                        }

                        if (String.Compare(tag, "service_storage", true) == 0)
                        {
                            // Any service_storage value that contains the file server path
                            // "gladfilesvr/f.svc/" stamps the cluster setting add_remove_storage
                            // under tag cluster_setting_change with the current tick count. A
                            // failure of this extra write is ignored and does not change the
                            // result.
                            if (value.Contains("gladfilesvr/f.svc/"))
                            {
                                try
                                {
                                    // Indicate storage change...
                                    // It will trigger the ClusterRepairService to start immediately
                                    // to repair the local database. Otherwise, it needs to wait 5 minutes
                                    DB.xaf_put_named_value2(Common.ClusterSettingId, "add_remove_storage", DateTime.Now.Ticks.ToString(), "cluster_setting_change");
                                }
                                catch (Exception) {}
                            }
                        }

                        // This is an ordinal, case-sensitive comparison, unlike the checks above:
                        // only exactly "UserPlan" with tag "acct_info" calls
                        // GladTeamsManager.OnTeamChanged.
                        if (name == "UserPlan" && tag == "acct_info")
                            GladTeamsManager.OnTeamChanged();

                        // An exception from any step above, side effects included, is caught below
                        // and starts another attempt, which writes the value again.
                        return true;
                    }
                }
                catch (Exception) { }
                i ++;
            }
            return false;
        }

        // 06-18-2015: I found out that in some cases, I have to call this function more than once to make it stick.
        // Try three time if it is not success.
        public static string GetSingleUserSetting(Guid UserId, string name, string tag)
        {
            // Resolution order: group_policy names other than ClusterImpersonation go to the
            // policy merge, then the home storage cache, then the fixed root versioned folder
            // descriptor, then up to three database reads.
            string retVal = null;

            // ClusterImpersonation under group_policy skips the merge and is read only from the
            // user's own entries, so a cluster value never fills it in.
            if (String.Compare(tag, "group_policy", true) == 0 && String.Compare(name, "ClusterImpersonation", true) != 0)
                return GetSingleUserPolicySetting(UserId, name);
            // Special Home Storage handling
            try
            {
                // A cache hit needs the stored VerNo to equal the user's current team configure
                // change number. On a mismatch the entry is removed and the method goes on to the
                // database. Exceptions here are swallowed, so a cache failure only costs a
                // database read.
                if (!GladCloudDomain.m_UseDBScoreBoard && String.Compare(name, Common.HomeStorageServiceString, true) == 0
                    && String.Compare(tag, "service_storage", true) == 0)
                {
                    lock (CACHE_LOCK)
                    {
                        string userIdStr = UserId.ToString();
                        if (m_HomeStorCfgCache.ContainsKey(userIdStr))
                        {
                            SettingCacheItem cInfo = m_HomeStorCfgCache[userIdStr];
                            if (cInfo.VerNo == GladCloudDomain.GetTeamConfigureChangeNo(UserId))
                            {
                                return cInfo.Config;
                            }
                            else
                                m_HomeStorCfgCache.Remove(userIdStr);
                        }
                    }
                }

            }
            catch (Exception) { }

            // Special the RootFolder
            try
            {
                // Any UserId asking for the root versioned folder name under service_storage gets
                // m_RootVersionContainer; nothing is stored or read.
                if (String.Compare(name, Common.RootVersionedFolderGuidStr, true) == 0
                    && String.Compare(tag, "service_storage", true) == 0)
                {
                    return ClusterSettings.m_RootVersionContainer;
                }
            }
            catch (Exception) { }



            int i = 0;
            while (i < 3)
            {
                try
                {
                    // Same retry rule as GetSingleSetting: a null list or an exception retries,
                    // and a non-null list returns, giving null when the list is empty. A home
                    // storage value found here is cached together with the change number read now.
                    List<NamedValue> metaList = NamedValueTable.GetSettings(UserId, name, tag);
                    if (metaList != null && metaList.Count > 0)
                    {
                        retVal = metaList[0].Value;

                        // Special Home Storage handling: set Home Settings into cache
                        try
                        {
                            if (!GladCloudDomain.m_UseDBScoreBoard && String.Compare(name, Common.HomeStorageServiceString, true) == 0
                                && String.Compare(tag, "service_storage", true) == 0)
                            {
                                lock (CACHE_LOCK)
                                {
                                    string userIdStr = UserId.ToString();
                                    if (m_HomeStorCfgCache.ContainsKey(userIdStr))
                                        m_HomeStorCfgCache.Remove(userIdStr);
                                    SettingCacheItem cInfo = new SettingCacheItem();
                                    cInfo.VerNo = GladCloudDomain.GetTeamConfigureChangeNo(UserId);
                                    cInfo.Config = retVal;
                                    m_HomeStorCfgCache[userIdStr] = cInfo;
                                }
                            }

                        }
                        catch (Exception) { }

                    }
                    if (metaList != null)
                        return retVal;
                }
                catch (Exception) { }
                i ++;
            }

            return retVal;
        }

        public static List<NamedValue> GetUserSettings(Guid UserId, string tag)
        {

            // group_policy is answered with the merged view from GetUserPolicySettings. Other tags
            // read the user's own entries with the three-attempt rule: an empty list is returned
            // as is, and null means every attempt failed.
            if (String.Compare(tag, "group_policy", true) == 0)
                return GetUserPolicySettings(UserId);


            int i = 0;
            while (i < 3)
            {
                try
                {
                    List<NamedValue> metaList = NamedValueTable.GetSettingsByTag(UserId, tag);
                    if (metaList != null)
                        return metaList;
                }
                catch (Exception error)
                {
                    System.Diagnostics.Debug.WriteLine("GetUserSettings:, excep:" + tag + "," + error.Message);
                }
                i ++;
            }

            return null;
        }


        public static bool DeleteUserSetting(Guid UserId, string name, string tag)
        {
            // Forwards to the four-argument overload with a null value.
            return DeleteUserSetting(UserId, name, tag, null);
        }

        public static bool DeleteUserSetting(Guid UserId, string name, string tag, string value)
        {
            // Avoid the deletion of all items
            try
            {
                // Same guards as DeleteSetting: "*" and a null or empty name or tag return false
                // before anything is deleted.
                if (!String.IsNullOrEmpty(name) && String.Compare(name, "*") == 0)
                    return false;

                if (!String.IsNullOrEmpty(tag) && String.Compare(tag, "*") == 0)
                    return false;

                if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(tag))
                    return false;


                NamedValueTable.DeleteSetting(UserId, name, tag);
                // The home storage cache entry is removed whatever m_UseDBScoreBoard is, and
                // without a change number check, so the next read goes to the database.
                if (String.Compare(name, Common.HomeStorageServiceString, true) == 0
                    && String.Compare(tag, "service_storage", true) == 0)
                {
                    lock (CACHE_LOCK)
                    {
                        m_HomeStorCfgCache.Remove(UserId.ToString());
                    }
                }
                // Every service_storage deletion stamps add_remove_storage, while the add path
                // does so only for values containing the file server path. A failure of the stamp
                // is ignored; only a failed delete returns false.
                if (String.Compare(tag, "service_storage", true) == 0)
                {
                    try
                    {
                        // Indicate storage change...
                        // It will trigger the ClusterRepairService to start immediately
                        // to repair the local database. Otherwise, it needs to wait 5 minutes
                        DB.xaf_put_named_value2(Common.ClusterSettingId, "add_remove_storage", DateTime.Now.Ticks.ToString(), "cluster_setting_change");
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        #endregion

        #region bool and int operations

        /// <summary>
        /// Only "true", in any letter case, gives true. A missing or empty value gives DefValue,
        /// and any other text, such as "1" or "yes", gives false. The value is read from the
        /// cluster's own entry with no policy merge, even for the group_policy tag.
        /// </summary>
        public static bool GetBooleanValue(string Name, bool DefValue, string Tag)
        {
            string val = GetSingleSetting(Name, Tag);
            if (String.IsNullOrEmpty(val))
                return DefValue;
            if (String.Compare(val, "true", true) == 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// A missing, empty or unparsable value gives DefValue, for example "12a", or
        /// "99999999999", which overflows int.
        /// </summary>
        public static int GetIntValue(string Name, int DefValue, string Tag)
        {
            string val = GetSingleSetting(Name, Tag);
            if (String.IsNullOrEmpty(val))
                return DefValue;
            try
            {
                return int.Parse(val);
            }
            catch (Exception) { }
            return DefValue;
        }

        #region user fucntion
        // The following ones are used by users

        // Put user database
        public static bool SetUserBooleanValue(Guid UserId, string Name, bool Value, string Tag)
        {
            // bool.ToString writes "True" or "False", and the readers compare case-insensitively,
            // so these values read back correctly.
            return AddOrUpdateUserSetting(UserId, Name, Value.ToString(), Tag);
        }
        /// <summary>
        /// Parses like GetBooleanValue but reads through GetSingleUserSetting, so group_policy tags
        /// get the merged user and cluster value and the home storage cache applies.
        /// </summary>
        public static bool GetUserBooleabValue(Guid UserId, string Name, bool DefValue, string Tag)
        {
            string val = GetSingleUserSetting(UserId, Name, Tag);
            if (String.IsNullOrEmpty(val))
                return DefValue;
            if (String.Compare(val, "true", true) == 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Same DefValue fallbacks as GetIntValue, read through GetSingleUserSetting.
        /// </summary>
        public static int GetUserIntValue(Guid UserId, string Name, int DefValue, string Tag)
        {
            string val = GetSingleUserSetting(UserId, Name, Tag);
            if (String.IsNullOrEmpty(val))
                return DefValue;
            try
            {
                return int.Parse(val);
            }
            catch (Exception) { }
            return DefValue;
        }
        #endregion

        #region Policy settings

        // Cluster settings overwrite Domain settings
        public static string GetSingleUserPolicySetting(Guid UserId, string name)
        {
            // Reads this name under group_policy for UserId and then for the cluster, each with up
            // to three attempts that stop at the first non-null list, and combines the two lists
            // below.
            string tag = "group_policy";

            List<NamedValue> userList = null;
            int i = 0;
            while (i < 3)
            {
                try
                {
                    userList = NamedValueTable.GetSettings(UserId, name, tag);
                    if (userList != null)
                    {
                        break;
                    }
                }
                catch (Exception error)
                {
                    System.Diagnostics.Debug.WriteLine("GetSingleUserPolicySetting:, excep:" + tag + "," + error.Message);
                }
                i ++;
            }

            // For the cluster's own id only its own list counts: null or empty gives null,
            // otherwise its first entry's Value.
            if (UserId.Equals(Common.ClusterSettingId))
            {
                if (userList == null)
                    return null;
                if (userList.Count == 0)
                    return null;
                return userList[0].Value;
            }

            // Get cluster policy
            List<NamedValue> clusterList = null;
            int j = 0;
            while (j < 3)
            {
                try
                {
                     clusterList = NamedValueTable.GetSettings(Common.ClusterSettingId, name, tag);
                    if (clusterList != null)
                    {
                        break;
                    }
                }
                catch (Exception error)
                {
                    System.Diagnostics.Debug.WriteLine("GetSingleUserPolicySetting:, excep:" + tag + "," + error.Message);
                }
                j++;
            }

            // If the cluster has no entry, the user's first Value is returned, or null when the
            // user has none. If only the cluster has entries, the cluster's first Value is
            // returned. If both have entries, they are merged below.
            if (clusterList == null || clusterList.Count == 0)
            {
                if (userList == null)
                    return null;
                if (userList.Count == 0)
                    return null;
                return userList[0].Value;
            }
            else if (userList == null || userList.Count == 0)
            {
                return clusterList[0].Value;
            }
            else
            {

                // Both user and cluster return non-zero policy, choose the latest one
                Dictionary<string, NamedValue> dict = new Dictionary<string, NamedValue>();
                // User entries are indexed by Name. A same-named cluster entry with a later
                // LastAccessTime overwrites the user entry's Value in place when
                // CheckGroupPolicyTime is on, and a cluster entry with a new name is appended. The
                // result is userList[0].Value afterwards: for example, user "30" at time 5 and
                // cluster "60" at time 9 give "60", or "30" with the time check off.
                foreach (NamedValue nv in userList)
                {
                    try
                    {
                        dict[nv.Name] = nv;
                    }
                    catch (Exception) { }
                }
                // Unlike GetUserPolicySettings, this loop does not skip ClusterImpersonation;
                // GetSingleUserSetting routes that name elsewhere before it can get here.
                foreach (NamedValue nv in clusterList)
                {
                    try
                    {
                        if (dict.ContainsKey(nv.Name))
                        {
                            if (ClusterSettings.CheckGroupPolicyTime)
                            {
                                NamedValue val = dict[nv.Name];
                                if (val.LastAccessTime < nv.LastAccessTime)
                                {
                                    System.Diagnostics.Debug.WriteLine("GetUserPolicySettings:, using cluster setting, newer:" + tag + "," + nv.Name);
                                    val.Value = nv.Value;// use cluster setting
                                }
                            }
                            
                        }
                        else
                        {
                            dict[nv.Name] = nv;
                            userList.Add(nv);
                            System.Diagnostics.Debug.WriteLine("GetUserPolicySettings:, using cluster setting:" + tag + "," + nv.Name);
                        }
                    }
                    catch (Exception) { }
                }
                return userList[0].Value;
            }
        }


        // Site settings overwrite Cluster settings
        public static List<NamedValue> GetUserPolicySettings(Guid UserId)
        {
            // Returns the user's group_policy entries merged with the cluster's. Both reads use up
            // to three attempts that stop at the first non-null list.
            string tag = "group_policy";

            List<NamedValue> userList = null;
            int i = 0;
            while (i < 3)
            {
                try
                {
                    userList = NamedValueTable.GetSettingsByTag(UserId, tag);
                    if (userList != null)
                    {
                        break;
                    }
                }
                catch (Exception error)
                {
                    System.Diagnostics.Debug.WriteLine("GetUserPolicySettings:, excep:" + tag + "," + error.Message);
                }
                i ++;
            }


            // For the cluster's own id, its list is returned unmerged, and it may be null after
            // three failed reads.
            if (UserId.Equals(Common.ClusterSettingId))
                return userList;

            // Get cluster policy
            List<NamedValue> clusterList = null;
            int j = 0;
            while (j < 3)
            {
                try
                {
                    clusterList = NamedValueTable.GetSettingsByTag(Common.ClusterSettingId, tag);
                    if (clusterList != null)
                    {
                        break;
                    }
                }
                catch (Exception error)
                {
                    System.Diagnostics.Debug.WriteLine("GetUserPolicySettings-1:, excep:" + tag + "," + error.Message);
                }
                j ++;
            }

            // When either side is null or empty, the other side is returned unmerged. A null
            // return therefore happens only when the user read failed and the cluster has no
            // entries.
            if (clusterList == null || clusterList.Count == 0)
                return userList;
            else if (userList == null || userList.Count == 0)
                return clusterList;
            else
            {
                // Both user and cluster return non-zero policy, choose the latest one
                Dictionary<string, NamedValue> dict = new Dictionary<string, NamedValue>();
                foreach (NamedValue nv in userList)
                {
                    try
                    {
                        dict[nv.Name] = nv;
                    }
                    catch (Exception) { }
                }
                foreach (NamedValue nv in clusterList)
                {
                    try
                    {
                        // Cluster ClusterImpersonation entries are never merged into a user's
                        // list. They are still returned through the branch above when the user has
                        // no policy entries at all.
                        if (String.Compare(nv.Name, "ClusterImpersonation", true) == 0)
                        {
                            continue; // Ignore cluster Impersonation wrong setting
                        }
                        if (dict.ContainsKey(nv.Name))
                        {
                            // A newer cluster value overwrites Value on the user's entry object,
                            // so the returned list shows the cluster value under the user's entry.
                            // Cluster entries with new names are appended to userList itself.
                            if (ClusterSettings.CheckGroupPolicyTime)
                            {
                                NamedValue val = dict[nv.Name];
                                if (val.LastAccessTime < nv.LastAccessTime)
                                {
                                    System.Diagnostics.Debug.WriteLine("GetUserPolicySettings:, using cluster setting, newer:" + tag + "," + nv.Name);
                                    val.Value = nv.Value;// use cluster setting
                                }
                            }
                        }
                        else
                        {
                            dict[nv.Name] = nv;
                            userList.Add(nv);
                            System.Diagnostics.Debug.WriteLine("GetUserPolicySettings:, using cluster setting:" + tag + "," + nv.Name);
                        }
                    }
                    catch (Exception) { }
                }
                return userList;
            }
        }

        // Site settings overwrite Cluster settings
        public static List<NamedValue> GetTenantItemPolicySettings(Guid TenantId, Guid ItemId)
        {
            // Starts from the tenant's merged policy (tenant plus cluster), then lays ItemId's own
            // group_policy entries over it with the same rule that a newer value wins. When ItemId
            // equals TenantId, the tenant list is returned as is.
            string tag = "group_policy";

            List<NamedValue> tenantList = GetUserPolicySettings(TenantId);
            if (ItemId.Equals(TenantId))
                return tenantList;


            // Get item policy
            List<NamedValue> itemList = null;
            int j = 0;
            while (j < 3)
            {
                try
                {
                    itemList = NamedValueTable.GetSettingsByTag(ItemId, tag);
                    if (itemList != null)
                    {
                        break;
                    }
                }
                catch (Exception error)
                {
                    System.Diagnostics.Debug.WriteLine("GetTenantItemPolicySettings-1:, excep:" + tag + "," + error.Message);
                }
                j ++;
            }

            // If either list is null or empty, the other one is returned unmerged.
            if (itemList == null || itemList.Count == 0)
                return tenantList;
            else if (tenantList == null || tenantList.Count == 0)
                return itemList;
            else
            {
                // Both user and cluster return non-zero policy, choose the latest one
                Dictionary<string, NamedValue> dict = new Dictionary<string, NamedValue>();
                // The result is built from dict, so it holds one entry per Name, and for duplicate
                // tenant names the last entry indexed wins. tenantList also gains the new item
                // entries, because they are added to it directly.
                List<NamedValue> totalList = new List<NamedValue>();
                foreach (NamedValue nv in tenantList)
                {
                    try
                    {
                        dict[nv.Name] = nv;
                    }
                    catch (Exception) { }
                }
                foreach (NamedValue nv in itemList)
                {
                    try
                    {
                        // ClusterImpersonation entries on the item are skipped and never reach the
                        // result.
                        if (String.Compare(nv.Name, "ClusterImpersonation", true) == 0)
                        {
                            continue; // Ignore cluster Impersonation wrong setting
                        }
                        if (dict.ContainsKey(nv.Name))
                        {
                            if (ClusterSettings.CheckGroupPolicyTime)
                            {
                                NamedValue val = dict[nv.Name];
                                if (val.LastAccessTime < nv.LastAccessTime)
                                {
                                    System.Diagnostics.Debug.WriteLine("GetUserPolicySettings:, using item setting, newer:" + tag + "," + nv.Name);
                                    val.Value = nv.Value;// use item setting
                                }
                            }
                        }
                        else
                        {
                            dict[nv.Name] = nv;
                            tenantList.Add(nv);
                            System.Diagnostics.Debug.WriteLine("GetTenantItemPolicySettings:, using item setting:" + tag + "," + nv.Name);
                        }
                    }
                    catch (Exception) { }
                }
                // Copies every merged entry into a new list. The order follows Dictionary
                // enumeration, which is not guaranteed to match the input order.
                foreach (KeyValuePair<string, NamedValue> pair in dict)
                {
                    totalList.Add(pair.Value);
                }
                return totalList;
            }
        }


        // HideLoginErrorMsg
        public static void HideLoginErrorMsg(LoginResult lr)
        {
            // A null input is left alone. When the cluster setting HideLoginErrorMsg is "true",
            // the specific failure reason is replaced with "Failed". The cookie is cleared for
            // every non-null input, whether or not the message is hidden.
            if (lr == null)
                return;
            string settingVal = GetSingleSetting("HideLoginErrorMsg", "cluster_settings");
            if (!String.IsNullOrEmpty(settingVal) && String.Compare(settingVal, "true", true) == 0)
                lr.Reason = "Failed";
            lr.Cookie = null;
        }

        // HideLoginErrorMSg for text return
        public static string HideLoginErrorMsgText(string MsgText)
        {
            // Same switch as HideLoginErrorMsg, for callers that only have message text.
            string settingVal = GetSingleSetting("HideLoginErrorMsg", "cluster_settings");
            if (!String.IsNullOrEmpty(settingVal) && String.Compare(settingVal, "true", true) == 0)
                return "Failed";
            return MsgText;
        }

        // GetWebSessionTimeout
        public static int GetWebSessionTimeout(Guid SessionDomainId)
        {
            // Lookup order: the domain's merged group_policy value, which already includes the
            // cluster's group_policy value, then the cluster_settings value, then 120 minutes.
            // Text that int.Parse rejects also gives 120: "45" gives 45, "2h" gives 120.
            string minStr = ClusterSettings.GetSingleUserPolicySetting(SessionDomainId, "WebSessionTimeOut");
            if (String.IsNullOrEmpty(minStr))
                minStr = ClusterSettings.GetSingleSetting("WebSessionTimeOut", "cluster_settings");
            int min;
            if (String.IsNullOrEmpty(minStr))
                min = 120;
            else
            {
                try
                {
                    min = int.Parse(minStr);
                }
                catch (Exception)
                {
                    min = 120;
                }
            }
            return min;
        }


        public static bool SetAllowLanguage(string Name, bool Value)
        {
            // Language flags are stored as cluster-owned user settings under the languages tag,
            // one boolean per language name.
            return ClusterSettings.SetUserBooleanValue(Common.ClusterSettingId, Name, Value, ClusterSettings.m_Languages);
        }
       
        // This function gets language for a cluster user based on language configure setting. 
        public static bool IsLanguageAllowed(string Name)
        {
            // A language with no stored flag is allowed because the default passed in is true;
            // only a stored value other than "true" disallows it.
            return ClusterSettings.GetUserBooleabValue(Common.ClusterSettingId, Name, true, ClusterSettings.m_Languages);
        }
		#endregion
		#endregion
		#region Helper functions
		public static Guid GetUserIdByPwdToken(string pwdtoken)
		{
			// Token records are cluster settings named by the token itself under tag
			// activate_token, whose value is the user id and a UTC time separated by a newline, as
			// AddActivateToken writes them.
			string names = GetSingleSetting (pwdtoken, "activate_token");
			if (String.IsNullOrEmpty (names))
				return Guid.Empty;
			// The record is deleted as soon as it is found, before the format check, so a token is
			// used up by its first lookup even when its value is malformed.
			ClusterSettings.DeleteSetting (pwdtoken, "activate_token");
			string[] names_check = names.Split ('\n');
			// Exactly two parts are required. The universal sortable time format contains no
			// newline, so a value from AddActivateToken splits into the user id and the timestamp.
			// The timestamp is not checked here.
			if (names_check.Length != 2)
				return Guid.Empty;
			return new Guid(names_check[0]);
		}
		public static void AddActivateToken(Guid userid, string Token)
		{
			string Name = Token;
			// The time is converted to UTC and written in the "u" universal sortable pattern,
			// which ends in Z.
			string Value = userid.ToString () + "\n" + (DateTime.Now.ToUniversalTime ()).ToString ("u");
			ClusterSettings.AddOrUpdateSetting (Name, Value, "activate_token");
		}
		#endregion
        public static Dictionary<string, string> GetDictFromNameValueList(List<NamedValue> MetaList)
        {
            Dictionary<string, string> retDict = new Dictionary<string, string>();
            // Sometimes, there are multiple NameValues with the same name. 
            // In this case, the latest one will be included in the dictionary.
            Dictionary<string, NamedValue> dictCheck = new Dictionary<string, NamedValue>();
            // Keeps, for each Name, the entry with the latest LastAccessTime; when times are
            // equal, the first entry seen wins. A null list gives an empty dictionary, and an
            // entry whose Name cannot be used as a key, such as null, is skipped by the catch.
            if (MetaList != null)
            {
                foreach (NamedValue nv in MetaList)
                {
                    try
                    {
                        if (dictCheck.ContainsKey(nv.Name))
                        {
                            NamedValue curNv = dictCheck[nv.Name];
                            if (curNv.LastAccessTime < nv.LastAccessTime)
                            {
                                dictCheck.Remove(nv.Name);
                                dictCheck.Add(nv.Name, nv);
                            }
                            continue;
                        }
                        else
                        {
                            dictCheck.Add(nv.Name, nv);
                        }
                    }
                    catch (Exception) { }
                }
                foreach (NamedValue nv in dictCheck.Values) // Making sure the value returns is the latest
                {
                    try
                    {
                        retDict.Add(nv.Name, nv.Value);
                    }
                    catch (Exception) { }
                }
            }
            return retDict;   
        }
    }

    /// <summary>
    /// Builds a snapshot of compliance flags from cluster settings, cluster-level group_policy
    /// values, load balancer worker nodes and branding. Every check runs again on each call;
    /// nothing is cached.
    /// </summary>
    public class GladComplianceCenter
    {
        // HIPAA compliance checker
        public static ComplainceStatus GetCurrentComplainceStatus()
        {
            // Each m_ flag comes from one private check below, and each check reads its settings
            // directly when called.
            ComplainceStatus ret = new ComplainceStatus();
            ret.m_SSL = IsSSLEnabledAndEnforced();
            ret.m_SplitDB = IsDBSplitted();
            ret.m_AV = IsAntiVirusEnabled();
            ret.m_Intru = IsIntrusionDetectionEnabled();
            ret.m_ChangeRet = IsChangeLogSettingGood();
            ret.m_AuditRet = IsAuditTaceRetentionPolicyGood();
            ret.m_DMZ = IsInDMZ();


            //GDPR
            ret.PersonalTag = ClusterSettings.GetBooleanValue("PersonalTag", false, "cluster_settings");
            // The GDPR flags default to false when unset. ConsentLink falls back to the bundled
            // consent page path when no ConsentFormUrl is stored, and Privacy is true only when a
            // branding privacy link exists.
            ret.GDPRCenter = ClusterSettings.GetBooleanValue("GDPRCenter", false, "cluster_settings");
            ret.UserSelfDel = ClusterSettings.GetBooleanValue("UserSelfDel", false, "cluster_settings");
            ret.Intru = ClusterSettings.GetBooleanValue("IntrusionDetect", false, "cluster_settings");
            ret.ConsentLink = ClusterSettings.GetSingleSetting("ConsentFormUrl", "GDPR");
            ret.AlwaysConsentForm = ClusterSettings.GetBooleanValue("AlwaysEnableConsentForm", false, "GDPR");
            ret.ConsentForm = ClusterSettings.GetBooleanValue("EnableConsentForm", false, "GDPR");
            ret.ConsentLink = ClusterSettings.GetSingleSetting("ConsentFormUrl", "GDPR");
            if (string.IsNullOrEmpty(ret.ConsentLink))
                ret.ConsentLink = "/Portal/Docs/GDPRConsent.html";
            ret.PrivacyLink = GladBrandingMgr.GetBrandingSettingRaw(Guid.Empty, "Brand_PrivacyLink");
            if (!string.IsNullOrEmpty(ret.PrivacyLink))
                ret.Privacy = true;
            else
                ret.Privacy = false;

            return ret;
        }

        // Check lb node IP hostname
        private static bool IsInDMZ()
        {
            // Returns true when no worker nodes are listed, or when every node host is a DNS name
            // none of whose resolved addresses equals an address of this machine. A node given as
            // an IP literal, any address match, or any exception, such as a failed DNS lookup or a
            // malformed NodeRootUri, gives false.
            bool ret = false;
            try
            {
                // Get host IP addresses
                string localHostName = System.Net.Dns.GetHostName();
                System.Net.IPHostEntry localIpAddressPoints = System.Net.Dns.GetHostEntry(localHostName);
                System.Net.IPAddress[] localIps = localIpAddressPoints.AddressList;

                List<LoadbalanceInfo> lbs = LoadBalancer.GetWorkerNodes();
                if (lbs == null || lbs.Count == 0)
                    return true;
                foreach (LoadbalanceInfo lb in lbs)
                {
                    Uri lbUri = new Uri(lb.NodeRootUri);
                    if (lbUri.HostNameType != UriHostNameType.Dns)
                        return false;
                    // Get corresponding IP address
                    System.Net.IPHostEntry hostInfoPoint = System.Net.Dns.GetHostEntry(lbUri.Host);
                    System.Net.IPAddress[] hostInfoAddresses = hostInfoPoint.AddressList;
                    for (int i = 0; i < hostInfoAddresses.Length; i++)
                    {
                        for (int j = 0; j < localIps.Length; j++)
                        {
                            if (String.Compare(localIps[j].ToString(), hostInfoAddresses[i].ToString(), true) == 0)
                            {
                                return false;// One is local IP
                            }
                        }
                    }
                }
                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }
        private static bool IsSSLEnabledAndEnforced()
        {
            // SSL counts as enforced only when every worker node URI uses https, which a missing
            // or empty node list also passes, and both ForceSSL and ForceClientSSL are "true" in
            // the cluster's own group_policy entries.
            bool ret = true;
            List<LoadbalanceInfo> lbs = LoadBalancer.GetWorkerNodes();
            if ( lbs != null && lbs.Count != 0)
            {
                foreach (LoadbalanceInfo lb in lbs)
                {
                    Uri lbUri = new Uri(lb.NodeRootUri);
                    if (String.Compare(lbUri.Scheme, "https", true) != 0)
                    {
                        ret = false;
                        break;
                    }
                }
            }

            if (ret)
            {
                // Now check group policy
                if (!ClusterSettings.GetBooleanValue("ForceSSL", false, "group_policy"))
                    ret = false;
                else if (!ClusterSettings.GetBooleanValue("ForceClientSSL", false, "group_policy"))
                    ret = false;
            }

            return ret;
        }
        private static bool IsDBSplitted()
        {
            // A stored logging connection string means the logging database is split. Without one,
            // SQL Express counts as not split and any other server as split.
            string val = ClusterSettings.GetSingleSetting("LogginDBConnString", "cluster_settings");
            if (!String.IsNullOrEmpty(val))
                return true;
            if (GladLogginDB.IsSQLExpress)
                return false;
            return true;// The connection string is in web.config
        }
        private static bool IsAntiVirusEnabled()
        {
            // Any non-empty AntivirusEngine value counts as enabled; its content is not checked.
            string val = ClusterSettings.GetSingleSetting("AntivirusEngine", "group_policy");
            if (!String.IsNullOrEmpty(val))
                return true;
            else
                return false;
        }

        private static bool IsIntrusionDetectionEnabled()
        {
            // Reads IntrudeDetection from the cluster's group_policy entries; this is a different
            // name from the IntrusionDetect cluster setting read into ret.Intru.
            return ClusterSettings.GetBooleanValue("IntrudeDetection", false, "group_policy");
        }

        private static bool IsChangeLogSettingGood()
        {
            // Only a value strictly above 180 days passes: "181" gives true, while "180", a
            // missing value or non-numeric text gives false.
            string val = ClusterSettings.GetSingleSetting("FileChangeLogDays", "cluster_settings");
            if (!String.IsNullOrEmpty(val))
            {
                try
                {
                    if (int.Parse(val) > 180)
                        return true;
                }
                catch (Exception) { }
            }
            return false;   
        }

        // When DB is split, the audit on one node does not have effects on the rest of nodes. 
        // Hence, it is OK to have audit on all nodes
        private static bool IsAuditTaceRetentionPolicyGood()
        {
            // Gives the same answer as IsDBSplitted, with no separate retention setting read.
            return IsDBSplitted();
        }
    }

    /// <summary>
    /// Static pass-through wrappers over GladCtrl.NativeMethods key generation: each passes the
    /// caller's buffer and length along and returns the call's bool result.
    /// </summary>
    public class AccessKeyMgr32
    {
        // The native GladCtrl32.dll is replaced by the managed stand-in in stubs/GladCtrl.
        public static bool GenerateSecKey(string lpPathName, byte[] lpBuffer, uint bufferlen) { return GladCtrl.NativeMethods.GenerateSecKey(lpPathName, lpBuffer, bufferlen); }

        public static bool GenerateSecKey1(string lpPathName, byte[] lpBuffer, uint bufferlen) { return GladCtrl.NativeMethods.GenerateSecKey1(lpPathName, lpBuffer, bufferlen); }

        public static bool GetSysEncKey(byte[] buffer, uint bufflen)
        {
            // The current local time, formatted by DateTime.ToString under the current culture, is
            // passed as the path name argument. GetSysEncKey1 does the same through
            // GenerateSecKey1.
            return GenerateSecKey(DateTime.Now.ToString(), buffer, bufflen);
        }
        public static bool GetSysEncKey1(byte[] buffer, uint bufflen)
        {
            return GenerateSecKey1(DateTime.Now.ToString(), buffer, bufflen);
        }
    }
}
