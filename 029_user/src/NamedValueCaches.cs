/*
 * In-memory caches in front of NamedValueTable's raw queries. NameValueCache keeps one
 * NamedValueUserCache per user GUID, discarded when GladCloudDomain reports a new team
 * configuration change number for that user; each user cache holds one NamedValueTagCache per tag,
 * which loads all rows of the tag in one query and expires after CacheTimeMin minutes. Writes in
 * NamedValueTable call NameValueCache.OnTagSettingChanged to drop the affected tag cache. Cluster
 * settings use the separate TagClusterSettingsCache, keyed by name and cleared whenever the
 * cluster change number moves.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Cryptography;
using userlib;

namespace user
{
    /// <summary>
    /// Process-wide cache of cluster_settings rows for Common.ClusterSettingId, one entry per name.
    /// </summary>
    public class TagClusterSettingsCache
    {
        static Object m_Lock = new Object();
        static Dictionary<string, List<NamedValue>> m_Settings = null;
        /// <summary>
        /// Change number the dictionary was built for; any other number discards every cached name.
        /// </summary>
        static long m_CurrntVer = 0;
        public static List<NamedValue> GetSettings(string Name)
        {
            // The change number is read before taking the lock, so this lookup does not hold up
            // other threads.
            long ver = GladCloudDomain.GetTeamConfigureChangeNo(Common.ClusterSettingId);
            lock( m_Lock )
            {
                if( m_Settings != null )
                {
                    if( ver != m_CurrntVer )
                        m_Settings = null;
                }
                if( m_Settings == null )
                {
                    m_CurrntVer = ver;
                    m_Settings = new Dictionary<string, List<NamedValue>>();
                }

                if( m_Settings.ContainsKey( Name ) )
                {
                    GladTrace.WriteLine("[NamedValueTable][TagClusterSettingsCache]GetSettings, from cache:" + Name );
                    return m_Settings[Name];
                }

                GladTrace.WriteLine("[NamedValueTable][TagClusterSettingsCache]GetSettings, from db:" + Name );
                List<NamedValue> Values = NamedValueTable.RawGetSettings( Common.ClusterSettingId, Name, "cluster_settings" );
                // A null list means the query failed; it is not cached, so the next call retries.
                // An empty list is cached like any other result.
                if(null == Values )
                    return null;
                try
                {
                    m_Settings[Name] = Values;
                }
                catch( System.Exception )
                {
                }
                // Callers get the cached list instance itself, shared with later callers.
                return Values;
            }
        }
    }

    /// <summary>
    /// Cache of every row for one user and tag, expiring on a timer rather than on a change number.
    /// </summary>
    public class NamedValueTagCache
    {
        Guid m_UserGuid = Guid.Empty;
        string m_Tag = "";

        List<NamedValue> m_Values = null;
        Dictionary<string, NamedValue> m_ValueDict = null;

        DateTime m_LoadTime = DateTime.Now;//when the cache is loaded
        /// <summary>
        /// Shared by all instances; the CacheTimeMin app setting overrides it, e.g. "10" gives 10
        /// minutes, and a value that does not parse as an integer falls back to 5.
        /// </summary>
        static int m_CacheTimeMin = 5;
        Object m_Lock = new Object();
        static NamedValueTagCache()
        {
            m_CacheTimeMin = 5;
            string s = System.Configuration.ConfigurationManager.AppSettings["CacheTimeMin"];
            if( !String.IsNullOrEmpty( s ) )
            {
                try
                {
                    m_CacheTimeMin = Int32.Parse( s );
                }
                catch( System.Exception )
                {
                    m_CacheTimeMin = 5;
                }
            }
        }
        public NamedValueTagCache( Guid UserGuid, string Tag )
        {
            m_UserGuid = UserGuid;
            m_Tag = Tag;
        }

        /// <summary>
        /// Must run under m_Lock, as both public callers do. A stale cache is dropped before
        /// reloading, and a failed load leaves both fields null so the next call queries again. If
        /// several rows share a name, the dictionary keeps the last one while m_Values keeps them
        /// all.
        /// </summary>
        void LoadSettings( )
        {
            if( m_Values != null )
            {
                if( IsStaled() )
                {
                    GladTrace.WriteLine("[NamedValueTagCache]Tag Cache Staled:" + m_UserGuid + "," + m_Tag );
                    m_Values = null;
                    m_ValueDict = null;
                }
            }
            if( m_Values == null )
            {
                m_Values = NamedValueTable.RawGetSettingsByTag( m_UserGuid, m_Tag );
                if( m_Values != null )
                {
                    GladTrace.WriteLine("[NamedValueTagCache]Load Tag Cahce:" + m_UserGuid + "," + m_Tag );
                    m_LoadTime = DateTime.Now;
                    m_ValueDict = new Dictionary<string, NamedValue>();
                    foreach(NamedValue Value in m_Values )
                    {
                        try
                        {
                            m_ValueDict[Value.Name] = Value;
                        }
                        catch(System.Exception )
                        {
                        }
                    }
                }
                else
                {
                    GladTrace.WriteLine("[NamedValueTagCache]Load Cahce, failed:" + m_UserGuid + "," + m_Tag );
                }
            }
            else
            {
                GladTrace.WriteLine("[NamedValueTagCache]Hit Cahce:" + m_UserGuid + "," + m_Tag );
            }
        }
        public List<NamedValue> GetSettings( string Name )
        {
            lock( m_Lock )
            {
                try
                {
                    LoadSettings( );
                    if( m_ValueDict != null )
                    {
                        // A new list with zero or one element is built on each call; null means
                        // loading failed or threw.
                        List<NamedValue> Values = new List<NamedValue>();
                        if( m_ValueDict.ContainsKey( Name ) )
                        {
                            Values.Add( m_ValueDict[Name] );
                        }
                        return Values;
                    }
                }
                catch(System.Exception excep )
                {
                    GladTrace.WriteLine("[NamedValueTagCache]GetSettings, excep:" + Name + "," + excep.Message );
                }
            }//lock
            return null;
        }
        public List<NamedValue> GetSettingsByTag( )
        {
            lock( m_Lock )
            {
                try
                {
                    LoadSettings( );
                    // Returns the cached list itself, not a copy.
                    return m_Values;
                }
                catch(System.Exception excep )
                {
                    GladTrace.WriteLine("[NamedValueTagCache]GetSettingsByTag, excep:" + excep.Message );
                }
            }//lock
            return null;
        }

        /// <summary>
        /// Compares fractional minutes strictly: with the default 5, a cache loaded 5.0 minutes ago
        /// is still fresh and one loaded 5.1 minutes ago is stale.
        /// </summary>
        public bool IsStaled()
        {
            if( (DateTime.Now - m_LoadTime).TotalMinutes > m_CacheTimeMin )
                return true;
            return false;
        }
    }

    /// <summary>
    /// Per-user holder of tag caches; NameValueCache replaces the whole object when the user's
    /// change number moves.
    /// </summary>
    public class NamedValueUserCache
    {
        Guid m_UserId = Guid.Empty;
        long m_CurrntVer = 0;
        Dictionary<string, NamedValueTagCache> m_TagCache = new Dictionary<string,NamedValueTagCache>(); 
        public NamedValueUserCache( Guid UserId )
        {
            m_UserId = UserId;
            // Change number recorded at creation; IsStaled compares the current number against it.
            m_CurrntVer = GladCloudDomain.GetTeamConfigureChangeNo(m_UserId);
        }

        public bool IsStaled()
        {
            long ver = GladCloudDomain.GetTeamConfigureChangeNo(m_UserId);
            if( ver != m_CurrntVer )
                return true;
            return false;
        }
        /// <summary>
        /// Creates the tag cache on first request under a lock on the dictionary; an exception,
        /// such as from a null Tag, is swallowed and null is returned.
        /// </summary>
        NamedValueTagCache GetTagCache( string Tag )
        {
            NamedValueTagCache TagCache = null;
            lock(m_TagCache)
            {
                try
                {

                    if( m_TagCache.ContainsKey( Tag ) )
                    {
                        TagCache = m_TagCache[Tag];
                    }
                    if(TagCache == null)
                    {
                        TagCache = new NamedValueTagCache(m_UserId, Tag);
                        m_TagCache[Tag] = TagCache;
                    }
                }
                catch(System.Exception )
                {
                }
            }
            return TagCache;
        }
        public List<NamedValue> GetSettingsByTag( string Tag )
        {
            return GetTagCache(Tag).GetSettingsByTag( );
        }
        public List<NamedValue> GetSettings( string Name, string Tag )
        {
            return GetTagCache(Tag).GetSettings( Name );
        }

        /// <summary>
        /// Removing the entry makes the next request for this tag build a new NamedValueTagCache,
        /// which reloads from the database.
        /// </summary>
        public void OnTagSettingChanged( string Tag )
        {
            lock(m_TagCache)
            {
                try
                {
                    if(m_TagCache.ContainsKey( Tag ) )
                    {
                        m_TagCache.Remove( Tag );
	                }
                }
                catch(System.Exception )
                {
                }
            }
        }
    }

    /// <summary>
    /// Static entry point mapping user GUIDs to their caches.
    /// </summary>
    public class NameValueCache
    {
        static Dictionary<Guid, NamedValueUserCache> m_UserCache = new Dictionary<Guid,NamedValueUserCache>();
        /// <summary>
        /// Only the value false, in any letter case, turns caching off; a missing or other value
        /// leaves it on. Field initializers run before this body, so the value set here replaces
        /// the initializer of m_UseCache.
        /// </summary>
        static NameValueCache()
        {
            string s = System.Configuration.ConfigurationManager.AppSettings["UserNameValueCache"];
            if( !String.IsNullOrEmpty( s ) && String.Compare(s, "false", true ) == 0 )
                m_UseCache = false;
            else
                m_UseCache = true;
        }
        static bool m_UseCache = true;
        public static void OnTagSettingChanged( Guid UserGuid, string Tag )
        {
            NamedValueUserCache UserCache = null;
            // Only users that already have a cache are affected; no cache is created here.
            lock(m_UserCache)
            {
                try
                {
                    if(m_UserCache.ContainsKey( UserGuid ) )
                    {
                        UserCache = m_UserCache[UserGuid];
	                    if(UserCache != null)
                            UserCache.OnTagSettingChanged(Tag);
                    }
                }
                catch(System.Exception )
                {
                }
            }
        }
        /// <summary>
        /// Can return null when an exception is swallowed; callers then read the settings
        /// directly from the table.
        /// </summary>
        static NamedValueUserCache GetUserCache( Guid UserGuid )
        {
            NamedValueUserCache UserCache = null;
            lock(m_UserCache)
            {
                try
                {
                    if( m_UserCache.ContainsKey( UserGuid ) )
                    {
                        UserCache = m_UserCache[UserGuid];
                        // A stale user cache is removed along with all its tag caches, and a fresh
                        // one is built just below.
                        if( UserCache.IsStaled() )
                        {
                            GladTrace.WriteLine("[NamedValueTagCache]User Cache Staled:" + UserGuid );
                            m_UserCache.Remove(UserGuid);
                            UserCache = null;
                        }
                    }
                    if(UserCache == null)
                    {
                        UserCache = new NamedValueUserCache(UserGuid);
                        m_UserCache[UserGuid] = UserCache;
                        GladTrace.WriteLine("[NamedValueTagCache]User Cache created:" + UserGuid );
                    }
                }
                catch(System.Exception )
                {
                }
            }
            return UserCache;
        }

        /// <summary>
        /// With caching off, or when GetUserCache returned null, the query goes straight to
        /// NamedValueTable.RawGetSettings; otherwise it is answered from the user's tag cache.
        /// </summary>
        public static List<NamedValue> GetSettings( Guid UserGuid, string Name, string Tag )
        {
            if (!m_UseCache)
                return NamedValueTable.RawGetSettings(UserGuid, Name, Tag);
            else
            {
                NamedValueUserCache UserCache = GetUserCache(UserGuid);
                if (UserCache == null)
                    return NamedValueTable.RawGetSettings(UserGuid, Name, Tag);
                return UserCache.GetSettings( Name, Tag );
            }
        }

        /// <summary>
        /// Same routing as GetSettings, but returns every row of the tag.
        /// </summary>
        public static List<NamedValue> GetSettingsByTag( Guid UserGuid, string Tag )
        {
            if (!m_UseCache)
                return NamedValueTable.RawGetSettingsByTag(UserGuid, Tag);
            else
            {
                NamedValueUserCache UserCache = GetUserCache(UserGuid);
                if (UserCache == null)
                    return NamedValueTable.RawGetSettingsByTag(UserGuid, Tag);
                return UserCache.GetSettingsByTag( Tag );
            }
        }
    }
}
