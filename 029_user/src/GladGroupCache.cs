/*
 * Keeps a process-wide cache of directory group entries, indexed by lower-cased distinguished name
 * and by lower-cased GUID string, and uses it to work out which groups a directory entry belongs
 * to. InitLDAPGroupCache queues a background PrefetchTask once per domain id, and that task feeds
 * each group it finds into AddGroup. GetEntryById and GetEntryByDn answer from the cache and fall
 * back to the GladLDAP lookup on a miss, storing the result under both keys.
 * GetGroupsEntryBelongsTo walks memberOf links recursively through GetEntryByDn up to a
 * caller-given depth, and for two primaryGroupID values it also adds the primary group. The static
 * dictionaries are shared by every GladLDAP instance in the process.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections;

namespace user
{
    public class GladGroupCache
    {
        /// <summary>
        /// Both caches hold the same DirectoryEntry objects under different keys. The first entry
        /// stored under a key is kept, and later ones for that key are ignored. Every read and
        /// write of either dictionary happens under mLock.
        /// </summary>
        static Dictionary<String, DirectoryEntry> m_DnCache = new Dictionary<string, DirectoryEntry>();
        static Dictionary<String, DirectoryEntry> m_IdCache = new Dictionary<string, DirectoryEntry>();
        static object mLock = new object();
        /// <summary>
        /// Holds the domain ids, as strings, whose prefetch has been queued. It is guarded by
        /// locking the dictionary itself rather than mLock, so initialisation and cache lookups use
        /// separate locks.
        /// </summary>
        static Dictionary<String, bool> mDomainInited = new Dictionary<string, bool>();

        /// <summary>
        /// Schedules the group prefetch for a domain at most once per process. A configuration
        /// without HasValidConfig returns before the domain is marked, so the domain can still be
        /// initialised later.
        /// </summary>
        public static void InitLDAPGroupCache(GladLDAP ldap)
        {
            if (!ldap.HasValidConfig)
                return;

            try
            {
                lock (mDomainInited)
                {
                    if (mDomainInited.ContainsKey(ldap.m_DomainId.ToString()))
                    {
                        return;
                    }
                    // The domain is marked before the task is queued, so concurrent callers see
                    // the mark and return. If scheduling then throws, the mark stays and later
                    // calls for that domain won't queue the task again.
                    mDomainInited[ldap.m_DomainId.ToString()] = true;
                }
                // The prefetch runs on the async queue, so this returns before any group is
                // cached. Lookups made in the meantime fall back to LDAP.
                AsyncTaskQueue.ScheduleTask(new PrefetchTask(ldap));
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("[GladGroupCache]Exception:" + e.Message);
            }
        }


        /// <summary>
        /// Stores an entry under its lower-cased distinguishedName and its lower-cased GUID. Each
        /// key is inserted in its own try, so a missing DN (null makes ToLower throw) still lets
        /// the GUID key be stored, and the reverse also holds.
        /// </summary>
        public static void AddGroup(DirectoryEntry entry)
        {
            try
            {
                string dn = entry.Properties["distinguishedName"].Value as String;
                Trace.WriteLine("[GladGroupCache]load group:," + dn);
                lock (mLock)
                {
                    try
                    {
                        if (!m_DnCache.ContainsKey(dn.ToLower()))
                        {
                            m_DnCache[dn.ToLower()] = entry;
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                    try
                    {
                        string lguid = entry.Guid.ToString().ToLower();
                        if (!m_IdCache.ContainsKey(lguid))
                        {
                            m_IdCache[lguid] = entry;
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("[GladGroupCache]add group,excep:" + e.Message);
            }
        }
        /// <summary>
        /// Looks up a group by GUID string, matched without regard to case by lower-casing. id must
        /// not be null, because it is lower-cased outside any try. A hit returns the cached entry.
        /// A miss queries LDAP outside the lock, so the directory call doesn't hold up other cache
        /// users, and then caches the result under its DN and under the caller's lower-cased id.
        /// Returns null when LDAP finds nothing or throws.
        /// </summary>
        public static DirectoryEntry GetEntryById(GladLDAP ldap, string id)
        {
            string lid = id.ToLower();
            try
            {
                lock (mLock)
                {
                    if (m_IdCache.ContainsKey(lid))
                    {
                        Trace.WriteLine("[GladGroupCache]found group id in:," + id);
                        return m_IdCache[lid];
                    }
                }
            }
            catch (System.Exception)
            {
            }

            DirectoryEntry entry = null;
            try
            {
                // Two threads that miss on the same id can both reach LDAP. The ContainsKey checks
                // below keep whichever result is stored first.
                entry = ldap.GetDirectoryEntryByGuid(id);
                if (null != entry)
                {
                    lock (mLock)
                    {
                        try
                        {
                            string dn = entry.Properties["distinguishedName"].Value as String;
                            if (!m_DnCache.ContainsKey(dn.ToLower()))
                            {
                                m_DnCache[dn.ToLower()] = entry;
                            }
                        }
                        catch (System.Exception)
                        {
                        }
                        try
                        {
                            if (!m_IdCache.ContainsKey(lid))
                            {
                                m_IdCache[lid] = entry;
                            }
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return entry;
        }
        /// <summary>
        /// Follows the same cache-then-LDAP pattern as GetEntryById, keyed by the lower-cased DN,
        /// so DNs that differ only in letter case share one entry. On a miss the fetched entry is
        /// also indexed by its GUID, which can let a later GetEntryById hit without a directory
        /// call.
        /// </summary>
        public static DirectoryEntry GetEntryByDn(GladLDAP ldap, string dn)
        {
            lock (mLock)
            {
                try
                {
                    if (m_DnCache.ContainsKey(dn.ToLower()))
                    {
                        Trace.WriteLine("[GladGroupCache]found group in:," + dn);
                        return m_DnCache[dn.ToLower()];
                    }
                }
                catch (System.Exception)
                {
                }
            }

            DirectoryEntry entry = null;
            try
            {
                entry = ldap.GetDirectoryEntryByDN(dn);
                if (null != entry)
                {
                    lock (mLock)
                    {
                        try
                        {
                            if (!m_DnCache.ContainsKey(dn.ToLower()))
                            {
                                m_DnCache[dn.ToLower()] = entry;
                            }
                        }
                        catch (System.Exception)
                        {
                        }
                        try
                        {
                            String lguid = entry.Guid.ToString().ToLower();
                            if (!m_IdCache.ContainsKey(lguid))
                            {
                                m_IdCache[lguid] = entry;
                            }
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return entry;
        }

        /// <summary>
        /// Returns the groups the entry belongs to, following memberOf links up to MaxDepth levels.
        /// With MaxDepth 2 the top call runs at level 0 and recurses at level 1, and the call at
        /// level 2 returns at once, so direct groups and their parent groups are collected. A
        /// MaxDepth of 0 or less yields an empty list. The list is flat and not de-duplicated: a
        /// group reached by two paths appears twice.
        /// </summary>
        public static List<DirectoryEntry> GetGroupsEntryBelongsTo(GladLDAP ldap, DirectoryEntry entry, int MaxDepth)
        {
            List<DirectoryEntry> groups = new List<DirectoryEntry>();
            int NestedCount = 0;
            GetGroupsEntryBelongsTo(ldap, entry, groups, MaxDepth, NestedCount);
            return groups;
        }

        /// <summary>
        /// Recursive worker that appends into the shared groups list. NestedCount is passed by
        /// value, so each recursive call receives the caller's level plus one. The decrements
        /// before returning change only the local copy.
        /// </summary>
        private static void GetGroupsEntryBelongsTo(GladLDAP ldap, DirectoryEntry entry, List<DirectoryEntry> groups, int MaxDepth, int NestedCount)
        {
            if (NestedCount >= MaxDepth)
                return;
            NestedCount++;

            try
            {
                // The number of memberOf values picks the path: zero goes through the single-value
                // checks below, and any other count goes through the indexed loop.
                int cnt = entry.Properties["memberOf"].Count;
                if (0 == cnt)
                {
                    Trace.WriteLine("[Auth] GetGroupsEntryBelongsTo, detect single entry");
                    try
                    {
                        // With a zero count, the property's Value is still read and inspected by
                        // runtime type. Null means no groups, an array is walked element by
                        // element, and a string is a single group DN. Any other type adds nothing.
                        object value = entry.Properties["memberOf"].Value;
                        if (null == value)
                        {
                            Trace.WriteLine("[Auth] GetGroupsEntryBelongsTo, no members");
                            NestedCount--;
                            return;
                        }
                        Trace.WriteLine("[Auth] GetGroupsEntryBelongsTo, detect single entry:" + value.GetType());
                        if (value.GetType().IsArray)
                        {
                            Trace.WriteLine("[Auth] GetGroupsEntryBelongsTo, detect single entry: array");

                            IEnumerable<string> err = value as IEnumerable<string>;
                            foreach (string g in err)
                            {
                                try
                                {
                                    Trace.WriteLine("[Auth] GetGroupsEntryBelongsTo, detect single entry:" + g);
                                    DirectoryEntry group = GetEntryByDn(ldap, g);
                                    if (null != group)
                                    {
                                        Trace.WriteLine("[Auth] GetGroupsEntryBelongsTo, detect single entry,group:" + entry.Guid + "," + group.Guid + "," + g);
                                        groups.Add(group);
                                        // Recurses into each resolved group at the current level,
                                        // so that group's own memberOf values are added one level
                                        // deeper.
                                        GetGroupsEntryBelongsTo(ldap, group, groups, MaxDepth, NestedCount);
                                    }
                                    else
                                    {
                                        Trace.WriteLine("[GladGroupCache] failed to add, detect single entry:" + g);
                                    }
                                }
                                catch (System.Exception e)
                                {
                                    Trace.WriteLine("[GladGroupCache] add excep, detect single entry:" + g + "," + e.Message);
                                }
                            }
                        }
                        else if (value.GetType() == typeof(string))
                        {
                            Trace.WriteLine("[Auth] GetGroupsEntryBelongsTo, detect single entry: string");
                            String memberOf = entry.Properties["memberOf"].Value as String;
                            if (String.IsNullOrEmpty(memberOf))
                            {
                                Trace.WriteLine("[Auth] GetGroupsEntryBelongsTo, detect single entry: none");
                                NestedCount--;
                                return;
                            }
                            DirectoryEntry group = GetEntryByDn(ldap, memberOf);
                            if (null != group)
                            {
                                Trace.WriteLine("[Auth] GetGroupsEntryBelongsTo, single entry, group:" + entry.Guid + "," + group.Guid + "," + memberOf);
                                groups.Add(group);
                                GetGroupsEntryBelongsTo(ldap, group, groups, MaxDepth, NestedCount);
                            }
                            else
                            {
                                Trace.WriteLine("[GladGroupCache] failed to add,single entry, :" + memberOf);
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        Trace.WriteLine("[GladGroupCache] detect single" + e.ToString());
                    }
                    // Every exit from the zero-count path returns here or earlier. The
                    // primaryGroupID step at the end therefore runs only for entries with at least
                    // one counted memberOf value.
                    NestedCount--;
                    return;
                }
                for (int i = 0; i < cnt; i++)
                {
                    // Each value is cast to string outside the inner try. A non-string value
                    // throws into the outer catch, which ends the loop and skips the remaining
                    // values.
                    string dn = (string)entry.Properties["memberOf"][i];
                    try
                    {
                        // A failed lookup or an exception for one DN is logged and skipped, so the
                        // remaining DNs are still processed.
                        DirectoryEntry group = GetEntryByDn(ldap, dn);
                        if (null != group)
                        {
                            Trace.WriteLine("[Auth] GetGroupsEntryBelongsTo, group:" + entry.Guid + "," + group.Guid + "," + dn);
                            groups.Add(group);
                            GetGroupsEntryBelongsTo(ldap, group, groups, MaxDepth, NestedCount);
                        }
                        else
                        {
                            Trace.WriteLine("[GladGroupCache] failed to add:" + dn);
                        }
                    }
                    catch (System.Exception e)
                    {
                        Trace.WriteLine("[GladGroupCache] add excep:" + dn + "," + e.Message);
                    }
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("[GladGroupCache] excep:" + e.Message);
            }

            try
            {
                // The primary group is added only when primaryGroupID is 512 or 513. If the
                // attribute is missing, the cast throws and the step is silently skipped.
                int primaryGroupId = (int)entry.Properties["primaryGroupID"].Value;
                if (primaryGroupId == 513 || primaryGroupId == 512)
                {
                    byte[] objSid = entry.Properties["objectSid"].Value as byte[];
                    SecurityIdentifier sid = new SecurityIdentifier(objSid, 0);
                    string sDomainSid = sid.ToString();
                    // The group SID is the entry's own SID with its last sub-authority replaced by
                    // primaryGroupID. For example, S-1-5-21-10-20-30-1105 with value 513 becomes
                    // S-1-5-21-10-20-30-513.
                    int idx = sDomainSid.LastIndexOf('-');
                    if (idx != -1)
                    {
                        sDomainSid = sDomainSid.Substring(0, idx + 1);
                        sDomainSid += primaryGroupId.ToString();
                        DirectoryEntry group = ldap.GetDirectoryEntryBySid(sDomainSid);
                        // The primary group is appended without recursing into its memberOf.
                        groups.Add(group);
                    }
                }
            }
            catch (System.Exception)
            {
            }
            
            NestedCount--;
        }
    }
}
