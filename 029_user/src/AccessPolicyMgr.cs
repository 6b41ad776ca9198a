/*
 * Manages IP-based access rules at two levels: per-folder rules (GladTeamFolderAccessPolicy) and
 * client-type rules (GladAccessPolicy), each stored as newline-separated text in cluster settings
 * under a tenant id. Each manager keeps a static per-process cache keyed by tenant, and replaces
 * that cache when the change number read for its PolicyChangeId differs from its stored score. The
 * add, assign, unassign and delete methods call OnPolicyChange after storing and then notify the
 * tenant. To decide what a peer address may do, ResolveAccessPolicyForIp starts from a fully
 * permissive GladIP... object and applies the tenant's rules, then the rules stored under
 * Common.ClusterSettingId; an allow rule turns on, and a deny rule turns off, each flag it names.
 * Migration helpers turn older per-owner settings into rules of the new form and delete the old
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;

namespace user
{

    //Prefix = OnlyLocalMMC, Values: True/False
    //Prefix = OnlyMMCIps, Values: Ip,Ip,...

    //Prefix = teamfolder_ip_whitelist, Values: Ip,Ip,...

    //Prefix = DisableWebClientIP, Values: Ip,Ip,...

    public class GladIPTeamFolderAccessPolicy : GladIPPolicyBase
    {
        /// <summary>
        /// Resolved per-folder permissions for one peer address. Every flag except WebOnly starts
        /// true in both constructors, so an address that no applicable rule touches keeps full
        /// access.
        /// </summary>
        public bool Visible { get; set; }
        public bool CanList { get; set; }
        public bool CanRead { get; set; }
        public bool CanWrite { get; set; }
        public bool CanDelete { get; set; }
        public bool WebOnly { get; set; }

        private byte[] mIpData = null;
        /// <summary>
        /// ResolveAccessPolicyForIp uses this overload when the peer string parses, and hands the
        /// address to the base constructor.
        /// </summary>
        public GladIPTeamFolderAccessPolicy(IPAddress ip)
            : base(ip)
        {
            Visible = true;
            CanList = true;
            CanRead = true;
            CanWrite = true;
            CanDelete = true;
            WebOnly = false;
        }
        /// <summary>
        /// Used by ResolveAccessPolicyForIp when the peer string cannot be parsed, so the result
        /// still carries the permissive defaults.
        /// </summary>
        public GladIPTeamFolderAccessPolicy()
            : base()
        {
            Visible = true;
            CanList = true;
            CanRead = true;
            CanWrite = true;
            CanDelete = true;
            WebOnly = false;
        }
        /// <summary>
        /// Merges one rule. A rule that the base IsPolicyApplicable rejects changes nothing.
        /// Otherwise only the flags the rule sets true are touched: an allow rule (AllowDeny true)
        /// turns them on and a deny rule turns them off. For example, a deny rule with only
        /// PermWrite true sets CanWrite false and leaves CanRead as it was.
        /// </summary>
        public void ApplyPolicy(GladTeamFolderAccessPolicy ap)
        {
            if (!IsPolicyApplicable(ap))
            {
                System.Diagnostics.Trace.WriteLine("[ApplyPolicy][na]" + ap.Name + "," + ap.Network + "," + ap.AllowDeny.ToString());
                return;
            }

            System.Diagnostics.Trace.WriteLine("[ApplyPolicy][a]" + ap.Name + "," + ap.Network + "," + ap.AllowDeny.ToString() + "," + ap.Visible.ToString() + "," + ap.PermList.ToString() + "," + ap.PermRead.ToString() + "," + ap.PermWrite.ToString() + "," + ap.WebOnly.ToString());

            if (ap.AllowDeny)//White
            {
                if (ap.Visible) Visible = true;
                if (ap.PermList) CanList = true;
                if (ap.PermRead) CanRead = true;
                if (ap.PermWrite) CanWrite = true;
                if (ap.PermDelete) CanDelete = true;
                // WebOnly follows the same pattern as the other flags even though it starts false,
                // so an applicable allow rule naming it switches it on.
                if (ap.WebOnly) WebOnly = true;

            }
            else
            {
                if (ap.Visible) Visible = false;
                if (ap.PermList) CanList = false;
                if (ap.PermRead) CanRead = false;
                if (ap.PermWrite) CanWrite = false;
                if (ap.PermDelete) CanDelete = false;
                if (ap.WebOnly) WebOnly = false;

            }
        }
        /// <summary>
        /// Applies all allow rules before all deny rules, so an applicable deny wins over any allow
        /// for the same flag whatever the list order. For example, [deny PermWrite, allow
        /// PermWrite] first sets CanWrite true, then false. Null or empty input leaves the
        /// defaults.
        /// </summary>
        public void ApplyPolicy(List<GladTeamFolderAccessPolicy> aps)
        {
            if (aps == null || aps.Count == 0) return;
            foreach (GladTeamFolderAccessPolicy ap in aps)
            {
                if (ap.AllowDeny) ApplyPolicy(ap);
            }
            foreach (GladTeamFolderAccessPolicy ap in aps)
            {
                if (!ap.AllowDeny) ApplyPolicy(ap);
            }
        }
    }

    /// <summary>
    /// Static manager for per-folder rules, stored per tenant under the "tf_access_policy" tag,
    /// with folder assignments stored per folder id under "tf_assigned_policy".
    /// </summary>
    public class GladTeamFolderAccessPolicyMgr
    {
        //Each tenant ad cluster holds their own change number, start from 0
        public static readonly Guid PolicyChangeId = new Guid("{1025C6A4-EF35-42C7-B6FF-BBA9CE8134B8}");
        /// <summary>
        /// Maps tenant id to parsed rule list. The whole dictionary is replaced rather than cleared
        /// when the change number moves, so readers still holding the old one finish against it.
        /// </summary>
        private static Dictionary<Guid, List<GladTeamFolderAccessPolicy>> mPolicyCache = null;
        /// <summary>
        /// The value the current change number is compared against; a different value forces a
        /// fresh dictionary.
        /// </summary>
        private static long ChangeScore = 0;
        /// <summary>
        /// Guards only the swap of mPolicyCache; lookups and inserts lock the dictionary instance
        /// itself.
        /// </summary>
        private static object mCacheLock = new object();

        /// <summary>
        /// Checked under mMigrateLock by MigrateLegcyPolicy, which returns early when it is true.
        /// </summary>
        private static bool mMigrated = false;
        private static object mMigrateLock = new object();

        public static readonly string WhitePolicyId = "51FDFE2A-FD5F-4F09-BBC3-12F00C40266F";
        public static readonly string SercureDataRoomI = "668E8F31-7639-40AD-BD09-DAA2654A457D";
        public static readonly string SercureDataRoomO = "3BA17270-BBCA-4FC3-9009-BEAC55EA4A03";


        /// <summary>
        /// Stores the rule's ToString text under its Id for the tenant and signals the policy
        /// change number, so the cache rebuilds on its next read, then notifies the tenant. The
        /// notifications run even when the store returns false, and the store's result is what is
        /// returned.
        /// </summary>
        public static bool AddOrUpdateAccessPolicy(Guid TenantId, GladTeamFolderAccessPolicy gap)
        {
            bool ret = ClusterSettings.AddOrUpdateUserSetting(TenantId, gap.Id, gap.ToString(), "tf_access_policy");
            OnPolicyChange();
            //Notify all portal LNs
            GladCloudDomain.OnTeamConfigureChanged(TenantId);
            return ret;
        }
        /// <summary>
        /// Returns the tenant's rule list from the cache, loading it with
        /// RawEnumerateTenantAccessPolicy on a miss. The returned list is the shared cached
        /// instance, so callers that change its items, like EnumerateTFAssignedAccessPolicy, copy
        /// it first. A null load is not cached, so it is retried on every call.
        /// </summary>
        public static List<GladTeamFolderAccessPolicy> EnumerateTenantAccessPolicy(Guid TenantId)
        {
            Dictionary<Guid, List<GladTeamFolderAccessPolicy>> CachedPolicy = null;
            // Reads the current change number and starts an empty dictionary when it differs from
            // ChangeScore or no cache exists yet; only this swap runs under mCacheLock.
            lock (mCacheLock)
            {
                long CurrScore = GladCloudDomain.GetTeamConfigureChangeNo(PolicyChangeId);
                if (mPolicyCache == null || ChangeScore != CurrScore)
                {
                    mPolicyCache = new Dictionary<Guid, List<GladTeamFolderAccessPolicy>>();
                }
                CachedPolicy = mPolicyCache;
            }
            // The lookup locks the dictionary itself so it cannot race the insert below; any
            // exception counts as a miss.
            lock (CachedPolicy)
            {
                try
                {

                    if (CachedPolicy.ContainsKey(TenantId)) return CachedPolicy[TenantId];
                }
                catch (Exception)
                {
                }
            }

            // The storage read runs outside every lock, so two threads can load the same tenant at
            // the same time.
            List<GladTeamFolderAccessPolicy> loadedPolicy = RawEnumerateTenantAccessPolicy(TenantId);
            if (loadedPolicy == null) return null;
            lock (CachedPolicy)
            {
                try
                {
                    // The first insert wins. A thread that lost still returns its own freshly
                    // loaded list, which has the same content but is a different instance.
                    if(!CachedPolicy.ContainsKey(TenantId))
                        CachedPolicy[TenantId] = loadedPolicy;
                }
                catch (Exception)
                {
                }
            }
            return loadedPolicy;
        }

        /// <summary>
        /// Returns copies of all the tenant's rules, with Assigned set on those listed for folder
        /// TFId, so a caller sees every rule along with its checkbox state. A null or empty tenant
        /// list is returned as it is, before any assignment is read.
        /// </summary>
        public static List<GladTeamFolderAccessPolicy> EnumerateTFAssignedAccessPolicy(Guid TenantId, Guid TFId)
        {
            List<GladTeamFolderAccessPolicy> Policies = EnumerateTenantAccessPolicy(TenantId);
            if (Policies == null || Policies.Count==0)
            {
                System.Diagnostics.Trace.WriteLine("[EnumerateTFAssignedAccessPolicy]" + TenantId + "," + TFId + ",none");
                return Policies;
            }
            System.Diagnostics.Trace.WriteLine("[EnumerateTFAssignedAccessPolicy]" + TenantId + "," + TFId + "," + Policies.Count);
            // Round-trips each rule through ToString and the string constructor, so setting
            // Assigned below changes private copies and not the cached objects other callers
            // share; the constructor also resets Assigned to false.
            Policies = Policies.ConvertAll(p => new GladTeamFolderAccessPolicy(p.ToString()));
            Dictionary<string, GladTeamFolderAccessPolicy> lookups = new Dictionary<string, GladTeamFolderAccessPolicy>();
            foreach (GladTeamFolderAccessPolicy gap in Policies)
            {
                System.Diagnostics.Trace.WriteLine("[EnumerateTFAssignedAccessPolicy]" + TenantId + "," + TFId + ", tenant tp:"+gap.Id);
                try
                {
                    // Indexer assignment keeps the last rule for a repeated Id. A null Id throws,
                    // the exception is swallowed, and that rule is left out of the lookup, so it
                    // can never be marked.
                    lookups[gap.Id] = gap;
                }
                catch (Exception)
                {
                }
            }

            // Each assignment is a setting named by the policy id under the folder's id, as
            // AssignTFAccessPolicy writes it.
            List<NamedValue> AssignedPolicy = ClusterSettings.GetUserSettings(TFId, "tf_assigned_policy");
            if (AssignedPolicy != null)
            {
                System.Diagnostics.Trace.WriteLine("[EnumerateTFAssignedAccessPolicy]" + TenantId + "," + TFId + ", assgigned:" + AssignedPolicy.Count);
                foreach (NamedValue nv in AssignedPolicy)
                {
                    System.Diagnostics.Trace.WriteLine("[EnumerateTFAssignedAccessPolicy]" + TenantId + "," + TFId + ", assigned:" + nv.Name);
                    if (lookups.ContainsKey(nv.Name))
                    {
                        try
                        {
                            // This marks this call's copy of the policy object, so every rule in the
                            // tenant list is returned, with Assigned showing which ones belong to
                            // this folder.
                            lookups[nv.Name].Assigned = true;

                        }
                        catch (Exception)
                        {
                        }


                    }
                    else
                    {// tenant policy removed, 
                        // Stale assignments are removed from storage during this read, without a
                        // change signal, by whichever enumerator meets them first.
                        ClusterSettings.DeleteUserSetting(TFId, nv.Name, "tf_assigned_policy", null);
                    }
                }
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("[EnumerateTFAssignedAccessPolicy]" + TenantId + "," + TFId + ", no assigned");

            }
            return Policies;
        }

        /// <summary>
        /// Returns only the copied tenant rules assigned to folder TFId, in the order the
        /// assignments are read, each with Assigned true. An empty list means no assignments, while
        /// a null or empty tenant list is returned as it is.
        /// </summary>
        public static List<GladTeamFolderAccessPolicy> EnumerateTFAssignedAccessPolicyEx(Guid TenantId, Guid TFId)
        {
            List<GladTeamFolderAccessPolicy> Policies = EnumerateTenantAccessPolicy(TenantId);
            if (Policies == null || Policies.Count == 0) return Policies;
            Policies = Policies.ConvertAll(p => new GladTeamFolderAccessPolicy(p.ToString()));
            List<GladTeamFolderAccessPolicy> Aps= new List<GladTeamFolderAccessPolicy>();
            Dictionary<string, GladTeamFolderAccessPolicy> lookups = new Dictionary<string, GladTeamFolderAccessPolicy>();
            foreach (GladTeamFolderAccessPolicy gap in Policies)
            {
                try
                {
                    lookups[gap.Id] = gap;
                }
                catch (Exception)
                {
                }
            }

            List<NamedValue> AssignedPolicy = ClusterSettings.GetUserSettings(TFId, "tf_assigned_policy");
            if (AssignedPolicy != null)
            {
                foreach (NamedValue nv in AssignedPolicy)
                {
                    if (lookups.ContainsKey(nv.Name))
                    {
                        try
                        {
                            // Assigned doubles as a seen-marker, so two assignment entries naming
                            // the same rule add it to Aps only once.
                            if (!lookups[nv.Name].Assigned)
                            {
                                lookups[nv.Name].Assigned = true;
                                Aps.Add(lookups[nv.Name]);
                            }
                        }
                        catch (Exception)
                        {
                        }

                    }
                    else
                    {// tenant policy removed, 
                        ClusterSettings.DeleteUserSetting(TFId, nv.Name, "tf_assigned_policy", null);
                    }
                }
            }
            return Aps;
        }

        /// <summary>
        /// Builds the effective per-folder permissions for a peer address string from every tenant
        /// rule, assigned or not, and then the rules stored under Common.ClusterSettingId. Rules
        /// are applied one at a time in stored order rather than allow-then-deny, so the last
        /// applicable rule wins for a flag; for example, tenant rules [deny PermRead, allow
        /// PermRead] end with CanRead true. Because cluster rules go last, they override tenant
        /// rules for any flag they name.
        /// </summary>
        public static GladIPTeamFolderAccessPolicy ResolveAccessPolicyForIp(Guid TenantId, string ip)
        {
            GladIPTeamFolderAccessPolicy ippolicy = null;
            try
            {
                // IPAddress.Parse throws on a malformed string; the exception is swallowed and the
                // constructor without an address is used instead.
                IPAddress peer_ip = IPAddress.Parse(ip);
                ippolicy = new GladIPTeamFolderAccessPolicy(peer_ip);
            }
            catch (Exception)
            {
            }
            if (ippolicy == null) ippolicy = new GladIPTeamFolderAccessPolicy();


            List<GladTeamFolderAccessPolicy> list = EnumerateTenantAccessPolicy(TenantId);
            if (list != null && list.Count != 0)
            {
                foreach (GladTeamFolderAccessPolicy pl in list)
                    ippolicy.ApplyPolicy(pl);

            }

            // Stops here for the cluster tenant itself, so its rules are not applied twice.
            if (TenantId.Equals(Common.ClusterSettingId)) return ippolicy;
            List<GladTeamFolderAccessPolicy> clusterlist = EnumerateTenantAccessPolicy(Common.ClusterSettingId);
            if (clusterlist != null && clusterlist.Count != 0)
            {
                foreach (GladTeamFolderAccessPolicy pl in clusterlist)
                    ippolicy.ApplyPolicy(pl);

            }
            return ippolicy;
        }

        /// <summary>
        /// Reads every "tf_access_policy" setting of the tenant without the cache and parses each
        /// value, silently skipping entries that fail to parse. Returns null only when the settings
        /// list is null, and an empty list when no entry parses.
        /// </summary>
        public static List<GladTeamFolderAccessPolicy> RawEnumerateTenantAccessPolicy(Guid TenantId)
        {
            List<GladTeamFolderAccessPolicy> ret = null;
            List<NamedValue> list = ClusterSettings.GetUserSettings(TenantId, "tf_access_policy");
            if (list == null) return null;
            ret = new List<GladTeamFolderAccessPolicy>();

            foreach (NamedValue nv in list)
            {
                try
                {
                    GladTeamFolderAccessPolicy gap = new GladTeamFolderAccessPolicy(nv.Value);
                    ret.Add(gap);
                }
                catch (Exception)
                {
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads one rule by id straight from storage, bypassing the cache; a missing, empty or
        /// unparsable value gives null.
        /// </summary>
        public static GladTeamFolderAccessPolicy GetAccessPolicy(Guid TenantId, string id)
        {
            try
            {
                string ns = ClusterSettings.GetSingleUserSetting(TenantId, id, "tf_access_policy");
                if (string.IsNullOrEmpty(ns)) return null;
                return new GladTeamFolderAccessPolicy(ns);
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// Records the rule as assigned to folder TFId with a setting whose name and value are both
        /// PolicyId. The change signal and the tenant notice happen only when the store reports
        /// success. A TFId that is not a valid Guid string makes new Guid throw, and that exception
        /// is not caught here.
        /// </summary>
        public static bool AssignTFAccessPolicy(Guid TenantId, string PolicyId, string TFId)
        {
            if (ClusterSettings.AddOrUpdateUserSetting(new Guid(TFId), PolicyId, PolicyId, "tf_assigned_policy"))
            {
                OnPolicyChange();
                //Notify all portal LNs
                GladCloudDomain.OnTeamConfigureChanged(TenantId);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Reverse of AssignTFAccessPolicy: removes the folder's setting named PolicyId and signals
        /// only when the delete reports success. TFId must likewise parse as a Guid.
        /// </summary>
        public static bool UnassignTFAccessPolicy(Guid TenantId, string PolicyId, string TFId)
        {
            if (ClusterSettings.DeleteUserSetting(new Guid(TFId), PolicyId, "tf_assigned_policy",null))
            {
                OnPolicyChange();
                //Notify all portal LNs
                GladCloudDomain.OnTeamConfigureChanged(TenantId);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Removes every folder's assignment of the rule, found by tag name id across all owners,
        /// before removing the rule itself. A failure between the steps therefore leaves an
        /// unassigned rule, not assignments to a missing rule. Any exception, including one from
        /// the assignment cleanup, gives false.
        /// </summary>
        public static bool DeleteAccessPolicy(Guid TenantId, string id)
        {

            try
            {
                List<NamedValueWithOwner> assignedlist = NamedValueTable.GetAllValuesForTagName(id, "tf_assigned_policy");
                if (assignedlist != null && assignedlist.Count!=0)
                {
                    foreach (NamedValueWithOwner entry in assignedlist)
                    {
                        NamedValueTable.DeleteSetting(entry.UserGuid,entry.Name,"tf_assigned_policy");
                    }
                }

                bool bret = ClusterSettings.DeleteUserSetting(TenantId, id, "tf_access_policy",null);
                OnPolicyChange();
                //Notify all portal LNs
                GladCloudDomain.OnTeamConfigureChanged(TenantId);
                return bret;
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Signals a change under PolicyChangeId, the key whose change number
        /// EnumerateTenantAccessPolicy compares with ChangeScore. Errors are swallowed, so a failed
        /// signal never fails the write that called it.
        /// </summary>
        public static void OnPolicyChange()
        {
            //cache in current LN only
            //if there are multiple domain, each active LN need to ask its domain LN for their no        
            try
            {
                GladCloudDomain.OnTeamConfigureChanged(PolicyChangeId);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Runs the two migrations one after the other under mMigrateLock, and skips both when
        /// mMigrated is true.
        /// </summary>
        private static void MigrateLegcyPolicy()
        {
            lock (mMigrateLock)
            {
                if (mMigrated) return;
                MigrateWhiteIPPolicy();
                MigrateSecureDataRoomPolicy();
            }
        }

        /// <summary>
        /// Turns each owner's non-empty "teamfolder_ip_whitelist" setting into a deny rule for
        /// network "ncustnet" whose CustomIP is the stored value, assigns it to the folder found by
        /// using the setting's name as location, and deletes the old setting. The rule keeps the
        /// default Visible true, so it denies visibility as well as list, read, write and delete.
        /// Empty values are skipped and left in storage.
        /// </summary>
        private static void MigrateWhiteIPPolicy()
        {
            List<NamedValueWithOwner> list0 = NamedValueTable.GetAllValuesForTag("teamfolder_ip_whitelist");
            if (list0 == null || list0.Count == 0) return;

            foreach (NamedValueWithOwner n0 in list0)
            {
                if (string.IsNullOrEmpty(n0.Value))
                {
                    continue;
                }
                GladTeamFolderAccessPolicy accesspolicy = new GladTeamFolderAccessPolicy();
                // Each entry gets a fresh Guid, so every owner's setting becomes a separate rule.
                accesspolicy.Id = Guid.NewGuid().ToString();
                accesspolicy.Network = "ncustnet";
                accesspolicy.Name = "Only allow the access of the share from following IPs";
                accesspolicy.CustomIP = n0.Value;
                accesspolicy.AllowDeny = false;
                accesspolicy.PermList = true;
                accesspolicy.PermRead = true;
                accesspolicy.PermWrite = true;
                accesspolicy.PermDelete = true;
                AddOrUpdateAccessPolicy(n0.UserGuid, accesspolicy);

                Share share = GladTeamFolderMgr.GetShareByLocation(n0.UserGuid.ToString(), n0.Name);
                // If no share is found at that location, the rule is still stored but stays
                // unassigned.
                if (share != null) AssignTFAccessPolicy(n0.UserGuid, accesspolicy.Id, share.ShareUid.ToString());
                NamedValueTable.DeleteSetting(n0.UserGuid, n0.Name, "teamfolder_ip_whitelist");
            }
        }
        /// <summary>
        /// Converts each owner's "teamfolder_webonly" setting. Values other than "true" (compared
        /// case-insensitively) are simply deleted, while "true" yields two allow rules with WebOnly
        /// set, one for network "internet" and one for "intranet", both assigned to the folder at
        /// that location. Because the Visible and permission defaults stay true, these allow rules
        /// also switch those on where they apply. Empty values are skipped and kept.
        /// </summary>
        private static void MigrateSecureDataRoomPolicy()
        {
            List<NamedValueWithOwner> list0 = NamedValueTable.GetAllValuesForTag("teamfolder_webonly");
            if (list0 == null || list0.Count == 0) return;

            foreach (NamedValueWithOwner n0 in list0)
            {
                if (string.IsNullOrEmpty(n0.Value))
                {
                    continue;
                }
                if (string.Compare(n0.Value, "true", true) != 0)
                {
                    NamedValueTable.DeleteSetting(n0.UserGuid, n0.Name, "teamfolder_webonly");
                    continue;
                }
                // The share is looked up once and reused for both assignments.
                Share share = GladTeamFolderMgr.GetShareByLocation(n0.UserGuid.ToString(), n0.Name);

                GladTeamFolderAccessPolicy accesspolicy = new GladTeamFolderAccessPolicy();
                accesspolicy.Id = Guid.NewGuid().ToString();
                accesspolicy.Network = "internet";
                accesspolicy.Name = "Secure data room when access from Internet";
                accesspolicy.AllowDeny = true;
                accesspolicy.WebOnly = true;
                AddOrUpdateAccessPolicy(n0.UserGuid, accesspolicy);
                if (share != null) AssignTFAccessPolicy(n0.UserGuid, accesspolicy.Id, share.ShareUid.ToString());


                accesspolicy = new GladTeamFolderAccessPolicy();
                accesspolicy.Id = Guid.NewGuid().ToString();
                accesspolicy.Network = "intranet";
                accesspolicy.Name = "Secure data room when access from Intranet";
                accesspolicy.AllowDeny = true;
                accesspolicy.WebOnly = true;
                AddOrUpdateAccessPolicy(n0.UserGuid, accesspolicy);
                if (share != null) AssignTFAccessPolicy(n0.UserGuid, accesspolicy.Id, share.ShareUid.ToString());

                NamedValueTable.DeleteSetting(n0.UserGuid, n0.Name, "teamfolder_webonly");
            }


        }
    }

    /// <summary>
    /// Per-folder rule in which AllowDeny true means allow, and each true flag names a permission
    /// the rule grants or removes. Assigned is runtime-only state that ToString does not write.
    /// </summary>
    public class GladTeamFolderAccessPolicy: GladAccessPolicyBase
    {
        
        public bool AllowDeny{get;set;}
        public bool Visible{get;set;}
        public bool PermList{get;set;}
        public bool PermRead{get;set;}
        public bool PermWrite{get;set;}
        public bool PermDelete{get;set;}
        public bool WebOnly{get;set;}
        public bool Assigned { get; set; }
        /// <summary>
        /// Gives "checked" for an assigned rule and an empty string otherwise, ready to be written
        /// as a checkbox attribute.
        /// </summary>
        public string AssignedDisplay
        {
            get
            {
                if (Assigned) return "checked";
                return "";
            }
        }
        /// <summary>
        /// A new rule defaults to an allow rule naming Visible and every permission, with WebOnly
        /// off.
        /// </summary>
        public GladTeamFolderAccessPolicy()
        {
            AllowDeny = true;
            Visible = true;
            PermList = true;
            PermRead = true;
            PermWrite = true;
            PermDelete = true;
            WebOnly = false;
            Assigned = false;
        }
        /// <summary>
        /// Parses the 11-line layout that ToString writes: Name, Id, Network, CustomIP, then
        /// AllowDeny, Visible, PermList, PermRead, PermWrite, PermDelete, WebOnly. Carriage returns
        /// are stripped so "\r\n" and "\n" endings split the same way, and the empty element left
        /// by the trailing newline is ignored. Too few lines throw IndexOutOfRangeException and a
        /// non-boolean line throws FormatException, which the callers catch.
        /// </summary>
        public GladTeamFolderAccessPolicy(string s)
            : base(s)
        {
            string[] ss = s.Replace("\r", "").Split('\n');
            Name = ss[0];
            Id = ss[1];
            Network = ss[2];
            CustomIP = ss[3];

            AllowDeny = bool.Parse(ss[4]);
            Visible = bool.Parse(ss[5]);
            PermList = bool.Parse(ss[6]);
            PermRead = bool.Parse(ss[7]);
            PermWrite = bool.Parse(ss[8]);
            PermDelete = bool.Parse(ss[9]);
            WebOnly = bool.Parse(ss[10]);
            // Assigned is never stored, so every parsed copy starts unassigned.
            Assigned = false;
        }
        /// <summary>
        /// Writes one value per line with AppendLine. Null strings become empty lines, so after a
        /// round trip they read back as empty strings rather than null. bool.ToString gives "True"
        /// or "False", which bool.Parse accepts.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            
            if (Name == null) sb.AppendLine("");
            else sb.AppendLine(Name);
            
            if (Id == null) sb.AppendLine("");
            else sb.AppendLine(Id);

            if (Network == null) sb.AppendLine("");
            else sb.AppendLine(Network);

            if (CustomIP == null) sb.AppendLine("");
            else sb.AppendLine(CustomIP);

            sb.AppendLine(AllowDeny.ToString());
            sb.AppendLine(Visible.ToString());
            sb.AppendLine(PermList.ToString());
            sb.AppendLine(PermRead.ToString());
            sb.AppendLine(PermWrite.ToString());
            sb.AppendLine(PermDelete.ToString());
            sb.AppendLine(WebOnly.ToString());
            return sb.ToString();
        }
    }
    /// <summary>
    /// Client-type rule in which each true flag among WebClient, MMC, WinClient, MacClient and
    /// MobileClient names a client the rule allows or denies; AllowDeny true means allow.
    /// </summary>
    public class GladAccessPolicy:GladAccessPolicyBase
    {
        
        public bool WebClient{get;set;}
        public bool MMC{get;set;}
        public bool WinClient{get;set;}
        public bool MacClient{get;set;}
        public bool MobileClient{get;set;}
        public bool AllowDeny { get; set; }
        /// <summary>
        /// Defaults to an allow rule that names no client, so it changes nothing until a flag is
        /// set.
        /// </summary>
        public GladAccessPolicy()
        {
            WebClient = false;
            MMC = false;
            WinClient = false;
            MacClient = false;
            MobileClient = false;
            AllowDeny = true;
        }
        /// <summary>
        /// Reads the flags from elements 4 to 9 of the layout its ToString writes, with AllowDeny
        /// last at index 9, unlike the folder rule where it sits at index 4. Elements 0 to 3 hold
        /// Name, Id, Network and CustomIP and are not read here.
        /// </summary>
        public GladAccessPolicy(string s)
            : base(s)
        {
            string[] ss = s.Replace("\r", "").Split('\n');
            WebClient =bool.Parse(ss[4]);
            MMC = bool.Parse(ss[5]);
            WinClient =bool.Parse(ss[6]);
            MacClient =bool.Parse(ss[7]);
            MobileClient = bool.Parse(ss[8]);
            AllowDeny = bool.Parse(ss[9]);
        }
        /// <summary>
        /// Writes ten lines: the four strings, the five client flags, then AllowDeny.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if (Name == null) sb.AppendLine("");
            else sb.AppendLine(Name);
            
            if (Id == null) sb.AppendLine("");
            else sb.AppendLine(Id);

            if (Network == null) sb.AppendLine("");
            else sb.AppendLine(Network);

            if (CustomIP == null) sb.AppendLine("");
            else sb.AppendLine(CustomIP);
 
            sb.AppendLine(WebClient.ToString());
            sb.AppendLine(MMC.ToString());
            sb.AppendLine(WinClient.ToString());
            sb.AppendLine(MacClient.ToString());
            sb.AppendLine(MobileClient.ToString());
            sb.AppendLine(AllowDeny.ToString());
            return sb.ToString();
        }
    }
    /// <summary>
    /// Uses the same caching and storage scheme as GladTeamFolderAccessPolicyMgr, for client-type
    /// rules under the "access_policy" tag. It has its own PolicyChangeId, so a change to one kind
    /// of rule does not rebuild the other's cache.
    /// </summary>
    public class GladAccessPolicyMgr
    {
        //Each tenant ad cluster holds their own change number, start from 0
        public static readonly Guid PolicyChangeId = new Guid("{1AA5EAA1-4345-4969-967A-BF859A57B188}");
        private static Dictionary<Guid, List<GladAccessPolicy>> mPolicyCache = null;
        private static long ChangeScore = 0;
        private static object mCacheLock = new object();

        private static bool mMigrated = false;
        private static object mMigrateLock = new object();

        public static readonly string LocalMMCPolicyId = "9D310391-5721-45AD-BD0F-1B7C1BFD1CEC";
        public static readonly string IPMMCPolicyId = "097BF501-4D46-4B6B-A222-6FC588C8B705";
        public static readonly string DisableWebClientPolicyId = "A50ABB8C-4A86-44C6-B7D0-0D917F63E612";

        public static bool AddOrUpdateAccessPolicy(Guid TenantId, GladAccessPolicy gap)
        {
            bool ret = ClusterSettings.AddOrUpdateUserSetting(TenantId, gap.Id, gap.ToString(), "access_policy");
            OnPolicyChange();
            //Notify all portal LNs
            GladCloudDomain.OnTeamConfigureChanged(TenantId);
            return ret;
        }
        public static List<GladAccessPolicy> EnumerateTenantAccessPolicy(Guid TenantId)
        {
            System.Diagnostics.Trace.WriteLine("[GladAccessPolicyMgr][EnumerateTenantAccessPolicy]" + TenantId);

            Dictionary<Guid, List<GladAccessPolicy>> CachedPolicy = null;
            // Same sequence as the folder manager: a moved change number gives a fresh dictionary,
            // the lookup and the first-wins insert lock the dictionary, and the storage load runs
            // unlocked.
            lock (mCacheLock)
            {
                long CurrScore = GladCloudDomain.GetTeamConfigureChangeNo(PolicyChangeId);
                if (mPolicyCache == null || ChangeScore != CurrScore)
                {
                    mPolicyCache = new Dictionary<Guid, List<GladAccessPolicy>>();
                }
                CachedPolicy = mPolicyCache;
            }
            lock (CachedPolicy)
            {
                try
                {

                    if (CachedPolicy.ContainsKey(TenantId)) return CachedPolicy[TenantId];
                }
                catch (Exception)
                {
                }
            }

            List<GladAccessPolicy> loadedPolicy = RawEnumerateTenantAccessPolicy(TenantId);
            if (loadedPolicy == null) return null;
            lock (CachedPolicy)
            {
                try
                {
                    if (!CachedPolicy.ContainsKey(TenantId))
                        CachedPolicy[TenantId] = loadedPolicy;
                }
                catch (Exception)
                {
                }
            }
            return loadedPolicy;
        }
        /// <summary>
        /// Starts with every client allowed and applies the tenant's rules, then the rules under
        /// Common.ClusterSettingId, each list through the allow-then-deny overload. Within one list
        /// a deny wins, but a cluster allow applied after a tenant deny turns the client back on;
        /// for example, tenant deny MMC followed by cluster allow MMC ends with MMC true.
        /// </summary>
        public static GladIPAccessPolicy ResolveAccessPolicyForIp(Guid TenantId, string ip)
        {
            System.Diagnostics.Trace.WriteLine("[ResolveAccessPolicyForIp]" + ip);

            GladIPAccessPolicy ippolicy = null;
            try
            {
                IPAddress peer_ip = IPAddress.Parse(ip);
                ippolicy = new GladIPAccessPolicy(peer_ip);
            }
            catch (Exception)
            {
            }
            if (ippolicy == null)
            {
                ippolicy = new GladIPAccessPolicy();
            }


            List<GladAccessPolicy> list = EnumerateTenantAccessPolicy(TenantId);
            if (list != null && list.Count != 0)
            {
                ippolicy.ApplyPolicy(list);

            }
            else
            {
                System.Diagnostics.Trace.WriteLine("[ResolveAccessPolicyForIp]no tenant level policy" + ip);
            }
            if (TenantId.Equals(Common.ClusterSettingId)) return ippolicy;
            List<GladAccessPolicy> clusterlist = EnumerateTenantAccessPolicy(Common.ClusterSettingId);
            if (clusterlist != null && clusterlist.Count != 0)
            {
                ippolicy.ApplyPolicy(clusterlist);
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("[ResolveAccessPolicyForIp]no cluster policy" + ip);
            }
            return ippolicy;
        }

        /// <summary>
        /// Uncached read of every "access_policy" setting of the tenant; unparsable entries are
        /// dropped, and null comes back only when the settings list is null.
        /// </summary>
        public static List<GladAccessPolicy> RawEnumerateTenantAccessPolicy(Guid TenantId)
        {
            System.Diagnostics.Trace.WriteLine("[GladAccessPolicyMgr][EnumerateTenantAccessPolicy]" + TenantId);

            List<GladAccessPolicy> ret = null;
            List<NamedValue> list = ClusterSettings.GetUserSettings(TenantId, "access_policy");
            if (list == null) return null;
            ret = new List<GladAccessPolicy>();

            foreach (NamedValue nv in list)
            {
                try
                {
                    GladAccessPolicy gap = new GladAccessPolicy(nv.Value);
                    ret.Add(gap);
                }
                catch (Exception)
                {
                }
            }

            return ret;
        }

        /// <summary>
        /// Uncached single read; missing, empty or unparsable text gives null.
        /// </summary>
        public static GladAccessPolicy GetAccessPolicy(Guid TenantId, string id)
        {
            try
            {
                string ns = ClusterSettings.GetSingleUserSetting(TenantId, id, "access_policy");
                if (string.IsNullOrEmpty(ns)) return null;
                return new GladAccessPolicy(ns);
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Deletes the rule, then signals the change and notifies the tenant whatever the delete
        /// returned. Client rules have no per-folder assignments to clean up.
        /// </summary>
        public static bool DeleteAccessPolicy(Guid TenantId, string id)
        {

            try
            {
                bool bret = ClusterSettings.DeleteUserSetting(TenantId, id, "access_policy",null);
                OnPolicyChange();
                //Notify all portal LNs
                GladCloudDomain.OnTeamConfigureChanged(TenantId);
                return bret;
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Signals this manager's own PolicyChangeId, the key its cache check reads; errors are
        /// swallowed.
        /// </summary>
        public static void OnPolicyChange()
        {
            //cache in current LN only
            //if there are multiple domain, each active LN need to ask its domain LN for their no        
            try
            {
                GladCloudDomain.OnTeamConfigureChanged(PolicyChangeId);

            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Runs the three migrations in order under mMigrateLock unless mMigrated is true.
        /// </summary>
        private static void MigrateLegcyPolicy()
        {
            System.Diagnostics.Trace.WriteLine("[GladAccessPolicyMgr][Migrate]");

            lock (mMigrateLock)
            {
                if (mMigrated) return;
                MigrateLocalMMCPolicy();
                MigrateIPMMCPolicy();
                MigrateDisableWebClientIPPolicy();
            }
        }

        /// <summary>
        /// Converts each "OnlyLocalMMC" group_policy setting. A value of "true" (compared
        /// case-insensitively) becomes a deny rule for MMC on network "internet". Any other value,
        /// including empty or null, only leads to the old setting being deleted. string.Compare
        /// orders null before "true", so a null value does not throw.
        /// </summary>
        private static void MigrateLocalMMCPolicy()
        {
            List<NamedValueWithOwner> list0 = NamedValueTable.GetAllValuesForTagName("OnlyLocalMMC", "group_policy");
            if (list0 == null || list0.Count == 0)
            {
                System.Diagnostics.Trace.WriteLine("[GladAccessPolicyMgr][MigrateLocalMMCPolicy]none");
                return;

            }
            foreach (NamedValueWithOwner n0 in list0)
            {
                System.Diagnostics.Trace.WriteLine("[GladAccessPolicyMgr][MigrateLocalMMCPolicy]" + n0.Name + "," + n0.Value);

                if (string.Compare(n0.Value, "true", true) == 0)
                {
                    GladAccessPolicy accesspolicy = new GladAccessPolicy();
                    // The fixed id LocalMMCPolicyId means every owner's rule, and any repeated
                    // run, uses the same id under that owner.
                    accesspolicy.Id = LocalMMCPolicyId;
                    accesspolicy.Network = "internet";
                    accesspolicy.Name = "Accessing management related pages from Intranet Only";
                    accesspolicy.AllowDeny = false;
                    accesspolicy.MMC = true;
                    AddOrUpdateAccessPolicy(n0.UserGuid, accesspolicy);
                }
                NamedValueTable.DeleteSetting(n0.UserGuid, n0.Name, "group_policy");
            }
        }

        /// <summary>
        /// Converts each non-empty "OnlyMMCIps" setting into a deny rule for MMC on network
        /// "ncustnet" whose CustomIP is the stored value, under the fixed IPMMCPolicyId, then
        /// deletes the old setting. Empty values are skipped and kept.
        /// </summary>
        private static void MigrateIPMMCPolicy()
        {
            List<NamedValueWithOwner> list0 = NamedValueTable.GetAllValuesForTagName("OnlyMMCIps", "group_policy");
            if (list0 == null || list0.Count == 0)
            {
                System.Diagnostics.Trace.WriteLine("[GladAccessPolicyMgr][MigrateIPMMCPolicy]none");
                return;
            }
            foreach (NamedValueWithOwner n0 in list0)
            {
                if (string.IsNullOrEmpty(n0.Value))
                {
                    continue;
                }
                System.Diagnostics.Trace.WriteLine("[GladAccessPolicyMgr][MigrateIPMMCPolicy]" + n0.Name + "," + n0.Value);
                GladAccessPolicy accesspolicy = new GladAccessPolicy();
                accesspolicy.Id = IPMMCPolicyId;
                accesspolicy.Network = "ncustnet";
                accesspolicy.Name = "Only allow the access of the management related pages from IPs";
                accesspolicy.CustomIP = n0.Value;
                accesspolicy.MMC = true;
                accesspolicy.AllowDeny = false;
                AddOrUpdateAccessPolicy(n0.UserGuid, accesspolicy);
                NamedValueTable.DeleteSetting(n0.UserGuid, n0.Name, "group_policy");
            }
        }
        /// <summary>
        /// Converts each non-empty "DisableWebClientIP" setting into a deny rule for WebClient on
        /// network "custnet" with the stored value as CustomIP, under DisableWebClientPolicyId,
        /// then deletes the old setting. Empty values are skipped and kept.
        /// </summary>
        private static void MigrateDisableWebClientIPPolicy()
        {
            List<NamedValueWithOwner> list0 = NamedValueTable.GetAllValuesForTagName("DisableWebClientIP", "group_policy");
            if (list0 == null || list0.Count == 0) {
                System.Diagnostics.Trace.WriteLine("[GladAccessPolicyMgr][MigrateDisableWebClientIPPolicy]none");
                return;
            }
            foreach (NamedValueWithOwner n0 in list0)
            {
                if (string.IsNullOrEmpty(n0.Value))
                {
                    continue;
                }
                System.Diagnostics.Trace.WriteLine("[GladAccessPolicyMgr][MigrateDisableWebClientIPPolicy]" + n0.Name + "," + n0.Value);
                GladAccessPolicy accesspolicy = new GladAccessPolicy();
                accesspolicy.Id = DisableWebClientPolicyId;
                accesspolicy.Network = "custnet";
                accesspolicy.Name = "Disable Web Client access from IPs";
                accesspolicy.CustomIP = n0.Value;
                accesspolicy.WebClient = true;
                accesspolicy.AllowDeny = false;
                AddOrUpdateAccessPolicy(n0.UserGuid, accesspolicy);
                NamedValueTable.DeleteSetting(n0.UserGuid, n0.Name, "group_policy");
            }
        }


    }
    /// <summary>
    /// Resolved client permissions for one peer address. Every client flag starts true in both
    /// constructors, so only an applicable deny rule can turn one off.
    /// </summary>
    public class GladIPAccessPolicy : GladIPPolicyBase
    {
        public bool WebClient { get; set; }
        public bool MMC { get; set; }
        public bool WinClient { get; set; }
        public bool MacClient { get; set; }
        public bool MobileClient { get; set; }


        private byte[] mIpData = null;
        public GladIPAccessPolicy(IPAddress ip)
            : base(ip)
        {
            WebClient = true;
            MMC = true;
            WinClient = true;
            MacClient = true;
            MobileClient = true;
        }
        public GladIPAccessPolicy()
            : base()
        {
            WebClient = true;
            MMC = true;
            WinClient = true;
            MacClient = true;
            MobileClient = true;
        }
        /// <summary>
        /// Same merge as the folder variant. The rule is skipped when the base IsPolicyApplicable
        /// rejects it; otherwise each true flag is set true by an allow rule or false by a deny
        /// rule, and false flags are left alone.
        /// </summary>
        public void ApplyPolicy(GladAccessPolicy ap)
        {
            System.Diagnostics.Trace.WriteLine("[ApplyPolicy]" + ap.Name + "," + ap.AllowDeny.ToString() + "," + ap.Network + "," + ap.CustomIP);
            if (!IsPolicyApplicable(ap))
            {
                System.Diagnostics.Trace.WriteLine("[ApplyPolicy]not applicable:" + ap.Name + "," + ap.AllowDeny.ToString() + "," + ap.Network + "," + ap.CustomIP);
                return;
            }

            if (ap.AllowDeny)
            {
                if (ap.WebClient) WebClient = true;
                if (ap.MMC) MMC = true;
                if (ap.WinClient) WinClient = true;
                if (ap.MacClient) MacClient = true;
                if (ap.MobileClient) MobileClient = true;
            }
            else
            {
                if (ap.WebClient) WebClient = false;
                if (ap.MMC) MMC = false;
                if (ap.WinClient) WinClient = false;
                if (ap.MacClient) MacClient = false;
                if (ap.MobileClient) MobileClient = false;

            }
        }
        /// <summary>
        /// Applies allow rules before deny rules, so within one list any applicable deny for a
        /// client wins; for example, [deny WebClient, allow WebClient] ends with WebClient false.
        /// </summary>
        public void ApplyPolicy(List<GladAccessPolicy> aps)
        {
            if (aps == null || aps.Count == 0) return;
            foreach (GladAccessPolicy ap in aps)
            {
                if (ap.AllowDeny) ApplyPolicy(ap);
            }
            foreach (GladAccessPolicy ap in aps)
            {
                if (!ap.AllowDeny) ApplyPolicy(ap);
            }
        }
    }
}
