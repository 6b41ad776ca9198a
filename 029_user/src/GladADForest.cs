/*
 * Presents a set of directory domains as one searchable forest: every lookup, search and login is
 * tried against each sub-domain connection in turn, and the first success is returned. The
 * sub-domain list is either built directly from configured GladADDomain entries or discovered from
 * a root connection. Discovery in LoadSubDomains first tries a cached list, held in a static
 * dictionary backed by the "forest_config" cluster setting. Otherwise it queries the Active
 * Directory forest and writes the result back through SetForestCache. SelectDomain narrows most
 * operations, and also SetOU and SetFriendlyDomain, to sub-domains whose domain name matches it,
 * so it must be called before the calls it should affect.
 */
using System;

using System.Collections.Generic;
using System.Diagnostics;
using System.Web;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;

namespace user
{
    public class GladADForest
    {
        /// <summary>
        /// Root connection. It supplies the server, credentials and defaults that every discovered
        /// sub-domain copies.
        /// </summary>
        GladLDAP m_RootLDAP = null;
        /// <summary>
        /// Ordered list tried by every lookup. Its order decides which domain wins when several
        /// match.
        /// </summary>
        List<GladLDAP> m_SubDomains = new List<GladLDAP>();

        /// <summary>
        /// Shared by all instances and guarded by locking on the dictionary itself. The key is the
        /// root server, user and password joined with underscores, plus "_NOIPCACHE" when
        /// NoDomainIP is on. The value is a timestamp line followed by one
        /// "server&lt;TAB&gt;domain" line per sub-domain.
        /// </summary>
        static Dictionary<string, string> m_ForestCache = new Dictionary<string, string>();

        /// <summary>
        /// Null or empty means no filter. Otherwise it is compared, ignoring case, with each
        /// sub-domain's m_FDomain.
        /// </summary>
        string m_SelectedDomain = null;

        public GladADForest(GladLDAP RootLDAP)
        {
            m_RootLDAP = RootLDAP;
            // Discovery runs inside the constructor, so creating this object may contact the
            // directory and the cluster settings.
            LoadSubDomains();
        }

        // Root is default, used to access other domains
        public GladADForest(GladLDAP RootLDAP, List<GladADDomain> Domains)
        {
            // Builds one connection per configured domain without touching the directory or the
            // cache. The root connection is stored but not added to the list, so lookups reach
            // only the given domains.
            m_RootLDAP = RootLDAP;

            foreach (GladADDomain b in Domains)
            {
                string DC = "";
                string SCOUText = "";

                // Turns the dotted domain name into a distinguished-name base, for example
                // "corp.example.com" becomes "DC=corp,DC=example,DC=com".
                string[] dds = b.FDomain.Split(new Char[] { '.' });

                for (int i = 0; i < dds.Length; i++)
                {
                    if (!string.IsNullOrEmpty(DC))
                        DC += ",";
                    DC += "DC=" + dds[i];
                }

                // The trimmed value is written back into the caller's GladADDomain object.
                b.ScopeOU = b.ScopeOU.Trim();

                if (!string.IsNullOrEmpty(b.ScopeOU))
                {
                    // Ensures a trailing comma so the OU can sit in front of the DC base, for
                    // example " OU=Sales " becomes "OU=Sales,".
                    if (!b.ScopeOU.EndsWith(","))
                        SCOUText = b.ScopeOU + ",";
                    else
                        SCOUText = b.ScopeOU;
                }

                    
                string ldapPort = "LDAP://";

                // The scope OU goes in the sixth argument, and the empty string fills the OU-text
                // argument after it.
                GladLDAP sub = new GladLDAP(b.LDAPSvr, b.UserName, b.Password, b.FDomain, DC, SCOUText, "", ldapPort);
                // Handle LDAPS

                if (b.LDAPS)
                    sub.m_AuthType = AuthenticationTypes.Encryption;

                m_SubDomains.Add(sub);

            }
        }
        /// <summary>
        /// Stores the discovered sub-domains under the same key that LoadFromCache builds, both in
        /// the static dictionary and in the cluster setting, so later instances can skip discovery.
        /// </summary>
        void SetForestCache(bool NoDomainIp)
        {
            string key = m_RootLDAP.m_LDAPSvr + "_" + m_RootLDAP.m_User + "_" + m_RootLDAP.m_Pwd;
            // The first line of the cached value is the current local time as text. LoadFromCache
            // only requires that it parse back as a date.
            string formattedDate = DateTime.Now.ToString();

            if (NoDomainIp)
                key += "_NOIPCACHE";


            // An empty discovery result is never cached, so the next instance tries discovery
            // again.
            if (m_SubDomains.Count == 0)
                return;
            foreach (GladLDAP l in m_SubDomains)
            {          
                formattedDate += "\n";
                formattedDate += l.m_LDAPSvr + "\t" + l.m_FDomain;
            }

            // Remove followed by set acts as an overwrite. The lock stops concurrent instances
            // from changing the shared dictionary at the same time.
            lock (m_ForestCache)
            {
                if (m_ForestCache.ContainsKey(key))
                {
                    m_ForestCache.Remove(key);
                }
                m_ForestCache[key] = formattedDate;
            }

            // The persisted setting is named by the encrypted key, so reading it back needs the
            // same key encrypted the same way.
            ClusterSettings.AddOrUpdateSetting(AccessTicket.Encrypt(key, 0), formattedDate, "forest_config");
            Trace.WriteLine("[Forest]Process Forest, SetCache:" + m_RootLDAP.m_LDAPSvr + ":\n" + formattedDate);

        }
        // adFormattedDate + "\n" + domaindetailtext
        bool LoadFromCache(bool NoDomainIp)
        {
            // The key must be built exactly as in SetForestCache, or cached entries are never
            // found.
            string key = m_RootLDAP.m_LDAPSvr + "_" + m_RootLDAP.m_User + "_" + m_RootLDAP.m_Pwd;
            string value = "";

            if (NoDomainIp)
                key += "_NOIPCACHE";

            try
            {
                lock (m_ForestCache)
                {
    
                    // On a miss in memory, falls back to the cluster setting and copies it into
                    // the dictionary. If nothing is stored in either place, the result is false
                    // and discovery must run.
                    if (m_ForestCache.ContainsKey(key) == false)
                    {
                        string v = ClusterSettings.GetSingleSetting(AccessTicket.Encrypt(key, 0), "forest_config");
                        if (!string.IsNullOrEmpty(v))
                        {
                            m_ForestCache[key] = v;
                        }
                        else
                        {
                            return false;
                        }
                    }

                     value = m_ForestCache[key];

                    if (string.IsNullOrEmpty(value))
                        return false;

                    string[] alines = value.Split(new Char[] { '\n' });
                    // A value that has only the timestamp line lists no domains, so it is evicted
                    // from memory and treated as a miss.
                    if (alines.Length < 2)
                    {
                        Trace.WriteLine("[Forest]Process Forest, LoadFromCache,bad para:" + m_RootLDAP.m_LDAPSvr + "," + value);
                        m_ForestCache.Remove(key);
                        return false;
                    }

                    // A timestamp that cannot be parsed throws, and the outer catch turns that
                    // into false.
                    DateTime dt = DateTime.Parse(alines[0]);

                    for (int i = 1; i < alines.Length; i++)
                    {
                        string[] dname = alines[i].Split(new Char[] { '\t' });
                        // Each domain line must hold exactly one tab. A line that does not stops
                        // loading and returns false.
                        if (dname.Length != 2)
                        {
                            Trace.WriteLine("[Forest]Process Forest, LoadFromCache,bad format:" + m_RootLDAP.m_LDAPSvr + "," + alines[i]);
                            return false;
                        }

                        GladLDAP sub = null;

                        // With NoDomainIP the stored domain name serves as the server, otherwise
                        // the stored server field does, matching the choice LoadSubDomains made.
                        // All other settings come from the root.
                        if (NoDomainIp)
                        {
                            Trace.WriteLine("[Forest]Process Forest, non default domain, using domain name:" + m_RootLDAP.m_LDAPSvr +
                                                    "," + dname[1]);

                            sub = new GladLDAP(dname[1], m_RootLDAP.m_User, m_RootLDAP.m_Pwd, m_RootLDAP.m_FDomain, m_RootLDAP.m_Domain,
                                m_RootLDAP.m_SCopeOU, m_RootLDAP.m_OUText ,m_RootLDAP.m_LDAPProtocol);
                        }
                        else
                        {
                            Trace.WriteLine("[Forest]Process Forest, non default domain, using ip:" + m_RootLDAP.m_LDAPSvr +
                                                    "," + dname[0]);

                            sub = new GladLDAP(dname[0], m_RootLDAP.m_User, m_RootLDAP.m_Pwd, m_RootLDAP.m_FDomain, m_RootLDAP.m_Domain,
                                m_RootLDAP.m_SCopeOU, m_RootLDAP.m_OUText, m_RootLDAP.m_LDAPProtocol);
                        }

                        Trace.WriteLine("[Forest]Process Forest, non default domain, controllers excep:" + m_RootLDAP.m_LDAPSvr +
                                                    "," + dname[1] + "," + dname[0]);
                        // The second field becomes the friendly domain of every cached entry,
                        // including the root's own domain.
                        sub.SetFriendlyDomain(dname[1]);

                        m_SubDomains.Add(sub);

                    }



                    return true;

                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Forest]Process Forest, LoadFromCache,exce:" + m_RootLDAP.m_LDAPSvr + "," + ex.Message);
            }

            return false;

        }
        /// <summary>
        /// Fills m_SubDomains from the cache or from live discovery. Every failure is logged or
        /// swallowed, so the constructor does not throw from here and may leave the list empty.
        /// </summary>
        void LoadSubDomains()
        {
            try
            {

                // Read before the cache because both the cache key and the choice of server depend
                // on it. The default is false.
                bool NoDomainIp = ClusterSettings.GetUserBooleabValue(m_RootLDAP.m_DomainId, "NoDomainIP", false, "ldap");

                if (LoadFromCache(NoDomainIp))
                    return;


                DirectoryContext ctx = null;
                Forest forest = null;
                // The first attempt treats the root server as a forest name. A failure here is
                // only logged.
                try
                {
                    ctx = new DirectoryContext(DirectoryContextType.Forest, m_RootLDAP.m_LDAPSvr, m_RootLDAP.m_User, m_RootLDAP.m_Pwd);
                    forest = Forest.GetForest(ctx);
                }
                catch (Exception excep)
                {
                    Trace.WriteLine("[Forest]Process Forest, load as forest excep::" + m_RootLDAP.m_LDAPSvr +
                        "," + excep.Message);
                }

                // The fallback binds to the root server as a single directory server. If this also
                // throws, the outer catch logs it and nothing is cached.
                if (forest == null)
                {
                    ctx = new DirectoryContext(DirectoryContextType.DirectoryServer, m_RootLDAP.m_LDAPSvr,
                                m_RootLDAP.m_User, m_RootLDAP.m_Pwd);

                    forest = Forest.GetForest(ctx);
                }

                Trace.WriteLine("[Forest]Process Forest, domains count:" + m_RootLDAP.m_LDAPSvr + "," + forest.Domains.Count);

                foreach (Domain domain in forest.Domains)
                {
                    // A failure for one domain skips only that domain.
                    try
                    {

                        // The root's own domain reuses the root server and settings unchanged,
                        // with no friendly-domain call.
                        if (String.Compare(domain.Name, m_RootLDAP.m_FDomain, true) == 0)
                        {
                            Trace.WriteLine("[Forest]Process Forest, default domain:" + m_RootLDAP.m_LDAPSvr 
                                + "," + domain.Name);

                            GladLDAP sub = new GladLDAP(m_RootLDAP.m_LDAPSvr, m_RootLDAP.m_User, m_RootLDAP.m_Pwd, 
                                m_RootLDAP.m_FDomain, m_RootLDAP.m_Domain,
                                m_RootLDAP.m_SCopeOU, m_RootLDAP.m_OUText, m_RootLDAP.m_LDAPProtocol);


                            m_SubDomains.Add(sub);

                        }
                        else
                        {
                            // Defaults to the domain name, so there is still a server to use when
                            // no controller reports an IP.
                            string DCIp = domain.Name;

                            Trace.WriteLine("[Forest]Process Forest, non default domain:" + m_RootLDAP.m_LDAPSvr +
                                                        "," + domain.Name);

                            try
                            {
                                if (domain.DomainControllers != null)
                                {
                                    Trace.WriteLine("[Forest]Process Forest, non default domain, controllers:" + m_RootLDAP.m_LDAPSvr +
                                                        "," + domain.Name + "," + domain.DomainControllers.Count);

                                    // Takes the first controller that has a non-null IP address
                                    // and stops.
                                    foreach (DomainController dc in domain.DomainControllers)
                                    {
                                        if (dc.IPAddress != null)
                                        {
                                            DCIp = dc.IPAddress;
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (System.Exception dcex)
                            {
                                Trace.WriteLine("[Forest]Process Forest, non default domain, controllers excep:" + m_RootLDAP.m_LDAPSvr +
                                                        "," + domain.Name + "," + dcex.Message);
                            }

                            GladLDAP sub = null;

                            // NoDomainIP makes the connection use the DNS domain name even when an
                            // IP was found.
                            if (NoDomainIp)
                            {
                                Trace.WriteLine("[Forest]Process Forest, non default domain, using domain name:" + m_RootLDAP.m_LDAPSvr +
                                                        "," + domain.Name + "," + DCIp);

                                sub = new GladLDAP(domain.Name, m_RootLDAP.m_User, m_RootLDAP.m_Pwd, m_RootLDAP.m_FDomain, m_RootLDAP.m_Domain,
                                    m_RootLDAP.m_SCopeOU, m_RootLDAP.m_OUText, m_RootLDAP.m_LDAPProtocol);
                            }
                            else
                            {
                                Trace.WriteLine("[Forest]Process Forest, non default domain, using ip:" + m_RootLDAP.m_LDAPSvr +
                                                        "," + domain.Name + "," + DCIp);

                                sub = new GladLDAP(DCIp, m_RootLDAP.m_User, m_RootLDAP.m_Pwd, m_RootLDAP.m_FDomain, m_RootLDAP.m_Domain,
                                    m_RootLDAP.m_SCopeOU, m_RootLDAP.m_OUText, m_RootLDAP.m_LDAPProtocol);
                            }

                            sub.SetFriendlyDomain(domain.Name);

                            m_SubDomains.Add(sub);
                        }

                    } 
                    catch (System.Exception)
                    {
                    
                    }

                }

                // Reached only when discovery did not throw before the loop. It caches whatever
                // was collected.
                SetForestCache(NoDomainIp);

            }
            catch (System.Exception excep)
            {
                Trace.WriteLine("[Forest]Process Forest, excep::" + m_RootLDAP.m_LDAPSvr + "," + excep.Message);
            }
        }



        // Change the OU for the domains to speed up the search
        public void SetOU(string OUText)
        {

            // Empty text changes nothing. Otherwise each sub-domain allowed by the selection
            // filter gets the OU.
            if (String.IsNullOrEmpty(OUText))
                return;

            foreach (GladLDAP l in m_SubDomains)
            {
                // Skips sub-domains whose m_FDomain differs, ignoring case, from the selected
                // domain. With no selection every sub-domain is included. The methods below use
                // the same filter.
                if (!string.IsNullOrEmpty(m_SelectedDomain))
                {
                    if (string.Compare(m_SelectedDomain, l.m_FDomain, true) != 0)
                        continue;
                }

                l.SetOU(OUText);
            }
        }

        /// <summary>
        /// Applies one friendly name to every sub-domain that passes the selection filter,
        /// overwriting the names set during discovery.
        /// </summary>
        public void SetFriendlyDomain(string Domain)
        {

            if (String.IsNullOrEmpty(Domain))
                return;

            foreach (GladLDAP l in m_SubDomains)
            {
                if (!string.IsNullOrEmpty(m_SelectedDomain))
                {
                    if (string.Compare(m_SelectedDomain, l.m_FDomain, true) != 0)
                        continue;
                }

                l.SetFriendlyDomain(Domain);
            }
        }
        
        /// <summary>
        /// Returns the entry from the first sub-domain that binds, or null when none does.
        /// </summary>
        public DirectoryEntry GetDirectoryEntryByGuid(string g)
        {

            foreach (GladLDAP l in m_SubDomains)
            {
                if (!string.IsNullOrEmpty(m_SelectedDomain))
                {
                    if (string.Compare(m_SelectedDomain, l.m_FDomain, true) != 0)
                        continue;
                }

                try
                {
                    DirectoryEntry tmp = l.GetDirectoryEntryByGuid(g);
                    // Reading Guid forces the entry to bind. A missing object or a null result
                    // therefore throws, and the loop tries the next sub-domain.
                    Guid gd = tmp.Guid;
                    return tmp;
                   
                }
                catch (System.Exception)
                {
                }
            }

            return null;
        }
        public DirectoryEntry GetDirectoryEntryBySid(string sid)
        {

            foreach (GladLDAP l in m_SubDomains)
            {
                if (!string.IsNullOrEmpty(m_SelectedDomain))
                {
                    if (string.Compare(m_SelectedDomain, l.m_FDomain, true) != 0)
                        continue;
                }

                try
                {
                    DirectoryEntry tmp = l.GetDirectoryEntryBySid(sid);
                    Guid gd = tmp.Guid;
                    return tmp;
                }
                catch (System.Exception)
                {
                }
            }

            return null;
        }
        /// <summary>
        /// True as soon as any allowed sub-domain says so. Exceptions and false answers both move
        /// on, so false can also mean that every lookup failed.
        /// </summary>
        public bool IsGroup(string sid)
        {
            foreach (GladLDAP l in m_SubDomains)
            {
                if (!string.IsNullOrEmpty(m_SelectedDomain))
                {
                    if (string.Compare(m_SelectedDomain, l.m_FDomain, true) != 0)
                        continue;
                }

                try
                {
                    if (l.IsGroup(sid))
                        return true;
                }
                catch (System.Exception)
                {
                }
            }

            return false;

        }
        public Guid GetGuidFromSid(string sid)
        {

            foreach (GladLDAP l in m_SubDomains)
            {
                if (!string.IsNullOrEmpty(m_SelectedDomain))
                {
                    if (string.Compare(m_SelectedDomain, l.m_FDomain, true) != 0)
                        continue;
                }

                try
                {
                    Guid ret = l.GetGuidFromSid(sid);

                    // Guid.Empty from a sub-domain counts as not found.
                    if (ret != Guid.Empty)
                        return ret;

                }
                catch (System.Exception)
                {
                }
            }

            return Guid.Empty;
        }


        /// <summary>
        /// Unlike the other lookups, this one ignores the selected domain and searches all
        /// sub-domains.
        /// </summary>
        public DirectoryEntry GetDirectoryEntryByEmailExclude(string Email, Guid exGuid)
        {


            foreach (GladLDAP l in m_SubDomains)
            {

                try
                {
                    DirectoryEntry dr = l.GetDirectoryEntryByEmail(Email);
                    // A match on exGuid skips straight to the next sub-domain, so only one
                    // candidate per sub-domain is checked.
                    if (dr.Guid.Equals(exGuid))
                    {
                        continue;
                    }

                    return dr;
                }
                catch (System.Exception)
                {
                }
            }

            return null;
        }

        public DirectoryEntry GetDirectoryEntryByEmail(string Email)
        {


            foreach (GladLDAP l in m_SubDomains)
            {
                if (!string.IsNullOrEmpty(m_SelectedDomain))
                {
                    if (string.Compare(m_SelectedDomain, l.m_FDomain, true) != 0)
                        continue;
                }

                try
                {
                    DirectoryEntry tmp = l.GetDirectoryEntryByEmail(Email);
                    Guid gd = tmp.Guid;
                    return tmp;
                }
                catch (System.Exception)
                {
                }
            }

            return null;
        }
        public DirectoryEntry GetDirectoryEntryByDN(string dn)
        {

            foreach (GladLDAP l in m_SubDomains)
            {
                if (!string.IsNullOrEmpty(m_SelectedDomain))
                {
                    if (string.Compare(m_SelectedDomain, l.m_FDomain, true) != 0)
                        continue;
                }

                try
                {
                    DirectoryEntry tmp = l.GetDirectoryEntryByDN(dn);
                    Guid gd = tmp.Guid;
                    return tmp;
                }
                catch (System.Exception)
                {
                }
            }

            return null;
        }

        public DirectoryEntry GetDirectoryEntryByUPN(string upn)
        {
            foreach (GladLDAP l in m_SubDomains)
            {
                if (!string.IsNullOrEmpty(m_SelectedDomain))
                {
                    if (string.Compare(m_SelectedDomain, l.m_FDomain, true) != 0)
                        continue;
                }

                try
                {
                    DirectoryEntry tmp = l.GetDirectoryEntryByUPN(upn);
                    Guid gd = tmp.Guid;
                    return tmp;
                }
                catch (System.Exception)
                {
                }
            }

            return null;

        }

        public DirectoryEntry GetDirectoryEntryBySAM(string sam)
        {

            foreach (GladLDAP l in m_SubDomains)
            {
                if (!string.IsNullOrEmpty(m_SelectedDomain))
                {
                    if (string.Compare(m_SelectedDomain, l.m_FDomain, true) != 0)
                        continue;
                }

                try
                {
                    DirectoryEntry tmp = l.GetDirectoryEntryBySam(sam);
                    Guid gd = tmp.Guid;
                    return tmp;
                }
                catch (System.Exception)
                {
                }
            }

            return null;
        }
        /// <summary>
        /// Tries the credentials on each allowed sub-domain until one returns an entry. Reason is
        /// passed by reference to every attempt, so after a failure it holds whatever the last
        /// attempt wrote.
        /// </summary>
        public DirectoryEntry UPNAuthUser(string cn, string password, ref string Reason)
        {

            foreach (GladLDAP l in m_SubDomains)
            {
                if (!string.IsNullOrEmpty(m_SelectedDomain))
                {
                    if (string.Compare(m_SelectedDomain, l.m_FDomain, true) != 0)
                        continue;
                }

                try
                {
                    DirectoryEntry dr = l.UPNAuthUser(cn, password, ref Reason);
                    if (dr != null)
                        return dr;
                }
                catch (System.Exception)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Same order and Reason handling as UPNAuthUser, but through each sub-domain's
        /// SamAuthUser.
        /// </summary>
        public DirectoryEntry SamAuthUser(string cn, string password, ref string Reason)
        {
            foreach (GladLDAP l in m_SubDomains)
            {
                if (!string.IsNullOrEmpty(m_SelectedDomain))
                {
                    if (string.Compare(m_SelectedDomain, l.m_FDomain, true) != 0)
                        continue;
                }

                try
                {
                    DirectoryEntry dr = l.SamAuthUser(cn, password, ref Reason);
                    if (dr != null)
                        return dr;
                }
                catch (System.Exception)
                {
                }
            }

            return null;
        }
        /// <summary>
        /// Returns the first non-empty result. If there is none, it returns what the last attempted
        /// sub-domain gave, which may be an empty collection or null.
        /// </summary>
        public SearchResultCollection Search(string Filter, SearchScope scope = SearchScope.Subtree, int SizeLimit = 500)
        {
            SearchResultCollection src = null;

            foreach (GladLDAP l in m_SubDomains)
            {
                if (!string.IsNullOrEmpty(m_SelectedDomain))
                {
                    if (string.Compare(m_SelectedDomain, l.m_FDomain, true) != 0)
                        continue;
                }

                try
                {
                    src = l.Search(Filter, scope, SizeLimit);
                    if (src != null && src.Count != 0)
                        return src;
                }
                catch (System.Exception)
                {
               
                }
            }

            return src;

        }
            
        /// <summary>
        /// Returns the live list, so changes made by callers affect later lookups.
        /// </summary>
        public List<GladLDAP> GetDomains()
        {
            return m_SubDomains;

        }
        /// <summary>
        /// Takes effect for calls made after it. Null or empty clears the filter, and
        /// GetDirectoryEntryByEmailExclude ignores it.
        /// </summary>
        public void SelectDomain(string FDomain)
        {
            m_SelectedDomain = FDomain;

        }

    }


}
