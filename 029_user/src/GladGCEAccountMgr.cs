/*
 * Builds GladGCEAccount objects from two ClusterSettings stores. The list under m_TagEntAccounts
 * maps an account id to a host name, and each account's "acct_info" user settings supply every
 * other field by key. GetAllGCEAccounts and OldGetAllPartnerGCEAccounts scan the whole account
 * list, and the latter keeps only accounts whose stored PartnerId matches.
 * GetAllPartnerGCEAccounts instead starts from a partner's cached "RegisteredGCEList" and rebuilds
 * that cache when it is absent. GetGCEAccount loads one account, and DeleteGCEAccount removes its
 * list entry and then its "acct_info" settings.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace user
{
    public class GladGCEAccountMgr
    {
        /// <summary>
        /// Returns every account in the m_TagEntAccounts list, or null when that list is null or
        /// anything throws. One bad account, such as a name that is not a Guid, makes the whole
        /// call return null rather than a partial list. It fills ServoEdition but not Memo,
        /// PartnerId, HostedFarmID, HostedAdminId, ExtDNS, ClusterName or UnlimitedGuest.
        /// </summary>
        public static List<GladGCEAccount> GetAllGCEAccounts()
        {
            List<GladGCEAccount> lst = new List<GladGCEAccount>();
            try
            {

                List<NamedValue> acctlst = ClusterSettings.GetSettings(ClusterSettings.m_TagEntAccounts);
                if (acctlst == null)
                {
                    return null;
                }
                
                foreach (NamedValue one in acctlst)
                {
                    GladGCEAccount cmt = new GladGCEAccount();

                    // Each entry's Name is the account id and its Value is the host name.
                    cmt.AccountId = one.Name;
                    cmt.HostName = one.Value;
                    //
                    //  get status, trial, start ..
                    //
                    List<NamedValue> acctsetting = ClusterSettings.GetUserSettings(new Guid(cmt.AccountId), "acct_info");
                    if (acctsetting != null)
                    {
                        // Each key below is tested with ContainsKey first, so a missing setting
                        // leaves the property at its empty default instead of throwing
                        // KeyNotFoundException.
                        Dictionary<string, string> kv = ClusterSettings.GetDictFromNameValueList(acctsetting);

                        if (kv.ContainsKey(ClusterSettings.m_AdminEmail))
                        {
                            cmt.AdminEmail = kv[ClusterSettings.m_AdminEmail];
                        }

                        if (kv.ContainsKey(ClusterSettings.m_TrialTime))
                        {
                            cmt.TrialTime = kv[ClusterSettings.m_TrialTime];
                        }

                        if (kv.ContainsKey("cluster_info"))
                        {
                            cmt.StartTrialTime = kv["cluster_info"];
                        }

                        if (kv.ContainsKey("UserPlan"))
                        {
                            cmt.UserPlan = kv["UserPlan"];
                        }

                        if (kv.ContainsKey("EntUserPrice"))
                        {
                            cmt.UserPrice = kv["EntUserPrice"];
                        }
                        if (kv.ContainsKey("SPUserPrice"))
                        {
                            cmt.SPUserPrice = kv["SPUserPrice"];
                        }

                        if (kv.ContainsKey("RecurringPriceMode"))
                        {
                            cmt.RecurringMode = kv["RecurringPriceMode"];
                        }
                        if (kv.ContainsKey("ServoEdition"))
                        {
                            cmt.SServoEdition = kv["ServoEdition"];
                        }

                        if (kv.ContainsKey("AccountStatus"))
                        {
                            cmt.AccountStatus = kv["AccountStatus"];
                        }

                        if (kv.ContainsKey("ent_profileid"))
                        {
                            // The stored profile id goes through AccessTicket.Decrypt with
                            // argument 1. If that throws, PayProfileId stays empty and the account
                            // is still added to the list.
                            try
                            {

                                string prof = kv["ent_profileid"];
                                cmt.PayProfileId = AccessTicket.Decrypt(prof, 1);
                            }
                            catch (Exception)
                            {
                            }
                            ;
                        }
                    }

                    lst.Add(cmt);
                }
                return lst;
            }
            catch (Exception)
            {
               
            }
            return null;
        }
        /// <summary>
        /// Returns a list, not null; an empty list covers a cached "none", a failed id query and no
        /// matches. The partner's "RegisteredGCEList" acct_info setting caches candidate account
        /// ids as a ';'-separated string, so a cache hit avoids the settings query by PartnerId.
        /// </summary>
        public static List<GladGCEAccount> GetAllPartnerGCEAccounts(string PartnerId)
        {
            List<GladGCEAccount> lst = new List<GladGCEAccount>();
            List<string> cmt_ids = null;
            string   UpdatedRegisteredGCEList = "";
            bool     updateneeded = false;
            string registeredGCEList = null;
            //
            //  read cache records
            //
            try
            {
                // PartnerId must be a Guid string. Any failure here, including a bad format, is
                // swallowed and handled as a missing cache.
                registeredGCEList = ClusterSettings.GetSingleUserSetting(new Guid(PartnerId), "RegisteredGCEList", "acct_info");
            }
            catch (Exception)
            {
                
            }
            
            if (!string.IsNullOrEmpty(registeredGCEList))
            {
                // The exact string "none" is the cached marker for a partner with no accounts, so
                // the method returns at once without touching any account.
                if (string.Compare(registeredGCEList, "none") == 0) return lst;

                // Each ';'-separated part is parsed as a Guid and re-emitted in Guid.ToString()
                // form, which normalizes ids to lowercase hyphenated text. Parts that fail to
                // parse are dropped, including the empty part after a trailing ';'. For example,
                // "A;;<valid guid>" yields one id.
                string[] subs = registeredGCEList.Split(new char[] { ';' });
                cmt_ids = new List<string>();

                foreach (string one in subs)
                {
                    try
                    {
                        Guid gg = new Guid(one);
                        cmt_ids.Add(gg.ToString());
                    }
                    catch (Exception)
                    {
                    	
                    }

                }
            }
            else
            {
                // On a cache miss, marks the cache for rewriting and asks ClusterSettings for the
                // ids whose acct_info PartnerId equals this partner.
                updateneeded = true;
                cmt_ids = ClusterSettings.GetSettingValues("PartnerId", PartnerId, "acct_info");
            }

            // A null id list returns before the cache write at the end, so nothing is stored in
            // this case.
            if (cmt_ids == null) return lst;
            
            foreach (string cmt_id in cmt_ids)
            {
                // An id whose m_TagEntAccounts entry is gone or empty is skipped and also left out
                // of the rebuilt cache string.
                string cmt_name = ClusterSettings.GetSingleSetting(cmt_id, ClusterSettings.m_TagEntAccounts);
                if (string.IsNullOrEmpty(cmt_name))
                {
                    continue;
                }
                // The ';' goes in only between ids, so ids a and b become "a;b". Ids are recorded
                // here, before the PartnerId check below, so the rebuilt cache also keeps listed
                // accounts whose stored PartnerId does not match.
                if (!string.IsNullOrEmpty(UpdatedRegisteredGCEList))
                    UpdatedRegisteredGCEList += ";";
                UpdatedRegisteredGCEList += cmt_id;

                GladGCEAccount cmt = new GladGCEAccount();

                cmt.AccountId = cmt_id;
                cmt.HostName = cmt_name;

                List<NamedValue> acctsetting = ClusterSettings.GetUserSettings(new Guid(cmt.AccountId), "acct_info");
                if (acctsetting != null)
                {
                    Dictionary<string, string> kv = ClusterSettings.GetDictFromNameValueList(acctsetting);

                    if (kv.ContainsKey(ClusterSettings.m_AdminEmail))
                    {
                        cmt.AdminEmail = kv[ClusterSettings.m_AdminEmail];
                    }

                    if (kv.ContainsKey(ClusterSettings.m_TrialTime))
                    {
                        cmt.TrialTime = kv[ClusterSettings.m_TrialTime];
                    }

                    if (kv.ContainsKey("cluster_info"))
                    {
                        cmt.StartTrialTime = kv["cluster_info"];
                    }

                    if (kv.ContainsKey("UserPlan"))
                    {
                        cmt.UserPlan = kv["UserPlan"];
                    }

                    if (kv.ContainsKey("EntUserPrice"))
                    {
                        cmt.UserPrice = kv["EntUserPrice"];
                    }
                    if (kv.ContainsKey("SPUserPrice"))
                    {
                        cmt.SPUserPrice = kv["SPUserPrice"];
                    }
                    if (kv.ContainsKey("RecurringPriceMode"))
                    {
                        cmt.RecurringMode = kv["RecurringPriceMode"];
                    }

                    if (kv.ContainsKey("AccountStatus"))
                    {
                        cmt.AccountStatus = kv["AccountStatus"];
                    }
                    if (kv.ContainsKey("UnlimiteGuestLicense"))
                    {
                        // bool.ToString gives "True", so only that exact text sets the flag;
                        // "true" or "1" leave it false.
                        cmt.UnlimitedGuest =  (kv["UnlimiteGuestLicense"] == true.ToString());
                    }
                    if (kv.ContainsKey("Memo"))
                    {
                        cmt.Memo = kv["Memo"];
                    }

                    if (kv.ContainsKey("PartnerId"))
                    {
                        cmt.PartnerId = kv["PartnerId"];
                    }
                    if (kv.ContainsKey("HostedFarmID"))
                    {
                        cmt.HostedFarmID = kv["HostedFarmID"];
                    }
                    if (kv.ContainsKey("HostedAdminId"))
                    {
                        cmt.HostedAdminId = kv["HostedAdminId"];
                    }
                    
                    if (kv.ContainsKey("ExtDNS"))
                    {
                        cmt.ExtDNS = kv["ExtDNS"];
                    }
                    if (kv.ContainsKey("ClusterName"))
                    {
                        cmt.ClusterName = kv["ClusterName"];
                    }
                    if (kv.ContainsKey("ent_profileid"))
                    {
                        try
                        {

                            string prof = kv["ent_profileid"];
                            cmt.PayProfileId = AccessTicket.Decrypt(prof, 1);
                        }
                        catch (Exception)
                        {
                        }
                        ;
                    }
                }

                // Matches the requested partner case-insensitively. An account with no stored
                // PartnerId is not returned, even if its id came from the cache.
                if (!string.IsNullOrEmpty(cmt.PartnerId) && string.Compare(cmt.PartnerId, PartnerId, true) == 0)
                {
                    lst.Add(cmt);
                }
            }

	        // Only a cache miss writes back; a cache hit is not rewritten here, even when some of
	        // its ids were skipped.
	        if (updateneeded)
			{
				// An empty rebuild is stored as "none", so the next call returns early at the
				// marker check instead of querying again.
				if (string.IsNullOrEmpty(UpdatedRegisteredGCEList))
                    UpdatedRegisteredGCEList = "none";
                ClusterSettings.AddOrUpdateUserSetting(new Guid(PartnerId), "RegisteredGCEList", UpdatedRegisteredGCEList, "acct_info");
			}

           
            return lst;
        }
        /// <summary>
        /// Scans every account in m_TagEntAccounts and keeps those whose stored PartnerId matches
        /// case-insensitively, without reading or writing the "RegisteredGCEList" cache. An empty
        /// PartnerId gives an empty list. A null account list or any exception gives null, so one
        /// account id that is not a Guid fails the whole call.
        /// </summary>
        public static List<GladGCEAccount> OldGetAllPartnerGCEAccounts(string PartnerId)
        {
            List<GladGCEAccount> lst = new List<GladGCEAccount>();
            if (string.IsNullOrEmpty(PartnerId)) return lst;
            try
            {
                List<NamedValue> acctlst = ClusterSettings.GetSettings(ClusterSettings.m_TagEntAccounts);
                if (acctlst == null)
                {
                    return null;
                }

                foreach (NamedValue one in acctlst)
                {
                    GladGCEAccount cmt = new GladGCEAccount();

                    cmt.AccountId = one.Name;
                    cmt.HostName = one.Value;

                    //
                    //  get status, trial, start ..
                    //
                    List<NamedValue> acctsetting = ClusterSettings.GetUserSettings(new Guid(cmt.AccountId), "acct_info");
                    if (acctsetting != null)
                    {
                        Dictionary<string, string> kv = ClusterSettings.GetDictFromNameValueList(acctsetting);

                        if (kv.ContainsKey(ClusterSettings.m_AdminEmail))
                        {
                            cmt.AdminEmail = kv[ClusterSettings.m_AdminEmail];
                        }

                        if (kv.ContainsKey(ClusterSettings.m_TrialTime))
                        {
                            cmt.TrialTime = kv[ClusterSettings.m_TrialTime];
                        }

                        if (kv.ContainsKey("cluster_info"))
                        {
                            cmt.StartTrialTime = kv["cluster_info"];
                        }

                        if (kv.ContainsKey("UserPlan"))
                        {
                            cmt.UserPlan = kv["UserPlan"];
                        }

                        if (kv.ContainsKey("EntUserPrice"))
                        {
                            cmt.UserPrice = kv["EntUserPrice"];
                        }
                        if (kv.ContainsKey("SPUserPrice"))
                        {
                            cmt.SPUserPrice = kv["SPUserPrice"];
                        }
                        if (kv.ContainsKey("RecurringPriceMode"))
                        {
                            cmt.RecurringMode = kv["RecurringPriceMode"];
                        }

                        if (kv.ContainsKey("AccountStatus"))
                        {
                            cmt.AccountStatus = kv["AccountStatus"];
                        }
                        if (kv.ContainsKey("PartnerId"))
                        {
                            cmt.PartnerId = kv["PartnerId"];
                        }
                        if (kv.ContainsKey("ent_profileid"))
                        {
                            try
                            {

                                string prof = kv["ent_profileid"];
                                // Decryption failures are swallowed, leaving PayProfileId empty
                                // while the account still goes on to the PartnerId check.
                                cmt.PayProfileId = AccessTicket.Decrypt(prof, 1);
                            }
                            catch (Exception)
                            {
                            }
                            ;
                        }
                    }
                    // Accounts with no acct_info settings keep an empty PartnerId and so are
                    // always skipped.
                    if (string.IsNullOrEmpty(cmt.PartnerId) || string.Compare(cmt.PartnerId, PartnerId, true) != 0)
                    {
                        continue;
                    }
                    lst.Add(cmt);
                }

                return lst;
            }
            catch (Exception)
            {
                
            }
            return null;
        }
        /// <summary>
        /// Returns null when AccountId is not a Guid string or any settings call throws. Otherwise
        /// it returns an account even when no "acct_info" settings exist, with only AccountId and
        /// HostName filled. It does not read PartnerId, UnlimitedGuest or ServoEdition.
        /// </summary>
        public static GladGCEAccount GetGCEAccount(string AccountId)
        {
            GladGCEAccount cmt = new GladGCEAccount();

            cmt.AccountId = AccountId;
            //
            //  get status, trial, start ..
            //
            try
            {
                List<NamedValue> acctsetting = ClusterSettings.GetUserSettings(new Guid(cmt.AccountId), "acct_info");
                if (acctsetting != null)
                {
                    Dictionary<string, string> kv = ClusterSettings.GetDictFromNameValueList(acctsetting);

                    if (kv.ContainsKey(ClusterSettings.m_AdminEmail))
                    {
                        cmt.AdminEmail = kv[ClusterSettings.m_AdminEmail];
                    }

                    if (kv.ContainsKey(ClusterSettings.m_TrialTime))
                    {
                        cmt.TrialTime = kv[ClusterSettings.m_TrialTime];
                    }

                    if (kv.ContainsKey("cluster_info"))
                    {
                        cmt.StartTrialTime = kv["cluster_info"];
                    }

                    if (kv.ContainsKey("UserPlan"))
                    {
                        cmt.UserPlan = kv["UserPlan"];
                    }

                    if (kv.ContainsKey("EntUserPrice"))
                    {
                        cmt.UserPrice = kv["EntUserPrice"];
                    }
                    if (kv.ContainsKey("SPUserPrice"))
                    {
                        cmt.SPUserPrice = kv["SPUserPrice"];
                    }

                    if (kv.ContainsKey("RecurringPriceMode"))
                    {
                        cmt.RecurringMode = kv["RecurringPriceMode"];
                    }
                    if (kv.ContainsKey("Memo"))
                    {
                        cmt.Memo = kv["Memo"];
                  }

                    if (kv.ContainsKey("RecurringPriceMode"))
                    {
                        cmt.RecurringMode = kv["RecurringPriceMode"];
                    }

                    if (kv.ContainsKey("AccountStatus"))
                    {
                        cmt.AccountStatus = kv["AccountStatus"];
                    }
                    if (kv.ContainsKey("HostedFarmID"))
                    {
                        cmt.HostedFarmID = kv["HostedFarmID"];
                    }
                    if (kv.ContainsKey("HostedAdminId"))
                    {
                        cmt.HostedAdminId = kv["HostedAdminId"];
                    }

                    if (kv.ContainsKey("ExtDNS"))
                    {
                        cmt.ExtDNS = kv["ExtDNS"];
                    }
                    if (kv.ContainsKey("ClusterName"))
                    {
                        cmt.ClusterName = kv["ClusterName"];
                    }

                    if (kv.ContainsKey("ent_profileid"))
                    {
                        try
                        {

                            string prof = kv["ent_profileid"];
                            // A failed decrypt leaves PayProfileId empty without failing the
                            // lookup.
                            cmt.PayProfileId = AccessTicket.Decrypt(prof, 1);
                        }
                        catch (Exception)
                        {
                        }
                        ;
                    }
                }
                // Looked up after the acct_info fields, and even when they are absent. HostName
                // takes whatever GetSingleSetting returns for an id missing from the account list.
                cmt.HostName = ClusterSettings.GetSingleSetting(cmt.AccountId, ClusterSettings.m_TagEntAccounts);


                return cmt;
            }
            catch (Exception)
            {

            }
            return null;
        }
        /// <summary>
        /// Removes the m_TagEntAccounts entry first and returns false if that fails, leaving the
        /// "acct_info" settings in place. The second call passes null as the setting name. new Guid
        /// here is outside any try, so an id that is not a Guid string throws to the caller after
        /// the list entry is already deleted.
        /// </summary>
        public static bool DeleteGCEAccount(string AccountId)
        {
            if (!ClusterSettings.DeleteSetting(AccountId, ClusterSettings.m_TagEntAccounts)) return false;
            return ClusterSettings.DeleteUserSetting(new Guid(AccountId), null, "acct_info", null);
        }
    }
}
