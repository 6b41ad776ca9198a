/*
 * Chooses which cluster node serves a domain or user, builds the endpoint set (namespace, portal,
 * relay, local storage and root URIs) handed to clients, and scopes login cookies to a suitable
 * domain. All state is static. The worker and web node lists and this machine's NodeInfo are
 * cached, and they are thrown away whenever the team configuration change number for m_LBDomainId
 * differs from m_LBInfoVer, so readers call LoadWorkerNodesList or GetCurrentNode first, and both
 * take m_LBLock. Node lists come either from numbered LBNode app settings or from the worker_nodes
 * and web_nodes cluster settings. Selection hashes a Guid onto the worker list unless a zone, the
 * local host or an incoming root applies, and the three-argument entry points copy the chosen
 * entry before a branding domain is written into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Net;


namespace user
{
    public class LoadBalancer
    {
        /// <summary>
        /// Worker nodes used for selection. Null means not loaded yet or cleared by a configuration
        /// change, and LoadWorkerNodesList rebuilds it on the next read.
        /// </summary>
        protected static List<LoadbalanceInfo> m_AvaliableLBNodes = null;
        /// <summary>
        /// Guards every cache field. A C# lock is re-entrant on the same thread, so GetCurrentNode
        /// can run inside LoadWorkerNodesList while this lock is already held without blocking.
        /// </summary>
        protected static Object m_LBLock = new Object();
        /// <summary>
        /// This machine's NodeInfo, built lazily by GetCurrentNode and cleared together with the
        /// node list when the change number moves.
        /// </summary>
        protected static NodeInfo m_ThisNode = null;
        /// <summary>
        /// Fixed key whose team configuration change number versions both caches; OnLBInfoChanged
        /// bumps it.
        /// </summary>
        protected static Guid m_LBDomainId = new Guid("558C92CB-8D64-46D3-85FA-B4DF105D6C83");
        /// <summary>
        /// Last change number seen. Any difference from the current number, higher or lower, clears
        /// both caches.
        /// </summary>
        protected static Int64 m_LBInfoVer = 0;

        /// <summary>
        /// When true, LoadBalance hashes the user Guid instead of the domain Guid. It is set from
        /// the LBMode cluster setting "user" on installed apps.
        /// </summary>
        public static bool m_LBPerUser = false;

        /// <summary>
        /// Web nodes, filled from the web_nodes cluster setting; the LBNode app-settings path
        /// leaves it as an empty list.
        /// </summary>
        protected static List<LoadbalanceInfo> m_AvaliableWebNodes = null;
        /// <summary>
        /// When true, LoadBalanceByGuid first looks for the entry named like this machine, and
        /// InternalLoadBalanceEx may answer with the incoming root.
        /// </summary>
        protected static bool m_Disabled = false;
        /// <summary>
        /// Together with DisableDefaultLB, makes InternalLoadBalance skip its "node root is good
        /// enough" test and build endpoints on the incoming root.
        /// </summary>
        protected static bool m_ForceIncomeDNS = false;
        /// <summary>
        /// Clearing this stops AdjustLBInfoForCustomDNS from writing branding domains into results.
        /// </summary>
        protected static bool m_AdjustForCustomDNS = true;
        /// <summary>
        /// Starts true; DetectClientAffinity clears it only when several worker nodes all share one
        /// namespace root.
        /// </summary>
        static bool m_ClientAffinity = true;
        /// <summary>
        /// Static field initializers run before the static constructor body, so InitLb registers
        /// its certificate callback as soon as the type is first touched.
        /// </summary>
        static bool m_Initited = InitLb();
        public static bool m_Licensed = false;
        //subdomain support for platform deployment
        public static bool SupprtSubdomain = false;
        /// <summary>
        /// When true, incoming roots are ignored and the selected node is returned as is. The flag
        /// is read here and again on every affinity detection.
        /// </summary>
        public static bool m_NoIncomeDNS = false;

        /// <summary>
        /// Reads flags from app settings. Each flag flips only when its value is exactly the
        /// opposite word, ignoring case: "True" turns on SupprtSubdomain and ForceIncomeDNS, and
        /// only "False" turns off AdjustForCustomDNS. Any other text keeps the default.
        /// </summary>
        static LoadBalancer()
        {
            String val = System.Configuration.ConfigurationManager.AppSettings["SupprtSubdomain"];
            if ((!String.IsNullOrEmpty(val)) && String.Compare(val, "True", true) == 0)
                SupprtSubdomain = true;


            val = System.Configuration.ConfigurationManager.AppSettings["ForceIncomeDNS"];
            if ((!String.IsNullOrEmpty(val)) && String.Compare(val, "True", true) == 0)
                m_ForceIncomeDNS = true;

            val = System.Configuration.ConfigurationManager.AppSettings["AdjustForCustomDNS"];
            if ((!String.IsNullOrEmpty(val)) && String.Compare(val, "False", true) == 0)
                m_AdjustForCustomDNS = false;

            m_NoIncomeDNS = ClusterSettings.GetBooleanValue("NoIncomeDNS", false, "loadbalance");
        }

        /// <summary>
        /// Unless EnforceSSLCert is "True", adds a callback that accepts a server certificate only
        /// when no policy error is reported. Exceptions are swallowed, and the method always
        /// returns true so the static field gets a value.
        /// </summary>
        public static bool InitLb()
        {
            try
            {
                String at = System.Configuration.ConfigurationManager.AppSettings["EnforceSSLCert"];
                if (String.IsNullOrEmpty(at) || String.Compare(at, "True", true) != 0)
                    ServicePointManager.ServerCertificateValidationCallback +=
                    delegate(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
                    System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                    {
                        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                    };
            }
            catch (Exception)
            {
            }

            return true;
        }

        /// <summary>
        /// The getter reloads the node list first, because the value is recomputed by
        /// DetectClientAffinity during each reload.
        /// </summary>
        public static bool ClientAffinity
        {
            get
            {
                LoadWorkerNodesList();
                return m_ClientAffinity;
            }
            set
            {
                m_ClientAffinity = value;
            }
        }

        public static bool DisableDefaultLB
        {
            get
            {
                return m_Disabled;
            }
            set
            {
                m_Disabled = value;
            }
        }

        //it is stable, Add will change the hashcode
        public static UInt64 GetLBHashCode(Guid DomainId)
        {
            // Multiplies by 33 and adds each of the Guid's 16 bytes, wrapping silently in UInt64.
            // For bytes 1 then 2, h goes 0, then 1, then 35. The same Guid always gives the same
            // hash. Because the index is hash % count, a domain stays on one node until the worker
            // count changes.
            Byte[] bs = DomainId.ToByteArray();
            UInt64 h = 0;
            for (Int32 i = 0; i < bs.Length; i++)
            {
                h = (h << 5) + h + bs[i];
            }

            return h;
        }


        /// <summary>
        /// Decides whether clients must stick to one node. Affinity stays on for non-installed
        /// apps, for fewer than two workers, and when namespace roots differ (compared ignoring
        /// case). It is cleared only when every worker shares one root. With no list or a single
        /// node it also turns DisableDefaultLB on. An exception keeps whatever was set up to that
        /// point.
        /// </summary>
        private static void DetectClientAffinity()
        {
            try
            {
                m_NoIncomeDNS = ClusterSettings.GetBooleanValue("NoIncomeDNS", false, "loadbalance");

                String last = null;
                System.Diagnostics.Trace.WriteLine("[lb]:DetectClientAffinity");
                // Reset first, so every early return below leaves affinity on.
                m_ClientAffinity = true;
                //dynamically detect if this is installed app.
                if (!TallanorCloud.IsInstalledApp())
                {
                    System.Diagnostics.Trace.WriteLine("[lb]:not installed app");
                    return;
                }

                if (m_AvaliableLBNodes == null)
                {
                    DisableDefaultLB = true;
                    System.Diagnostics.Trace.WriteLine("[lb]:no avaliable nodes");
                    return;
                }

                if (m_AvaliableLBNodes.Count <= 1)
                {
                    DisableDefaultLB = true;
                    System.Diagnostics.Trace.WriteLine("[lb]:not multi node env");
                    return;
                }


                //is multiple external url config?
                foreach (LoadbalanceInfo lbi in m_AvaliableLBNodes)
                {
                    // An empty root never becomes the reference, so the next non-empty root takes
                    // its place.
                    if (String.IsNullOrEmpty(last))
                    {
                        last = lbi.m_NameSpaceServerRootUri;
                    }
                    else
                    {
                        if (String.Compare(lbi.m_NameSpaceServerRootUri, last, true) != 0)
                        {
                            System.Diagnostics.Trace.WriteLine("[lb]:different enternal url:" + lbi.m_NameSpaceServerRootUri + "," + last);
                            m_ClientAffinity = true;
                            return;
                        }
                    }
                }

                System.Diagnostics.Trace.WriteLine("[lb]:non affnity set");
                m_ClientAffinity = false;

                if (m_AvaliableLBNodes.Count <= 1)//force to disbale this balancer
                    DisableDefaultLB = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Parses each web_nodes value as semicolon-separated fields: external root, namespace
        /// root, portal root, relay, local storage and an optional internal root. Values with fewer
        /// than five fields are dropped. If the setting read returns null, the previous web list is
        /// kept.
        /// </summary>
        public static void LoadWebNodeListFromDB()
        {
            List<NamedValue> lns = ClusterSettings.GetSettings("web_nodes");
            if (lns == null)
                return;

            m_AvaliableWebNodes = new List<LoadbalanceInfo>();
            foreach (NamedValue s in lns)
            {
                //PortalRootURL;NamespaceRootURL;PlatformRootURL;webserver;internaldns
                String[] ss = s.Value.Split(new char[] { ';' });
                if (ss.Length < 5)
                    continue;

                LoadbalanceInfo s1 = new LoadbalanceInfo();
                s1.NodeRootUri = ss[0];
                s1.m_NameSpaceServerRootUri = ss[1];
                s1.m_PortalServerRootUri = ss[2];
                s1.m_RelayServer = ss[3];
                s1.m_LocalStorageEndPoint = ss[4];
                // This host's own entry, matched ignoring case against the lowercase host name,
                // points local storage at localhost port 8080 instead of the advertised address.
                if (String.Compare(s.Name, GetCurrentNode().m_HostName, true) == 0)
                    s1.m_LocalStorageEndPoint = "http://localhost:8080/localstor/n.svc/";

                s1.m_NodeName = s.Name;


                // With five fields the internal root equals field 0; with six or more it is field
                // 5.
                if (ss.Length < 6)
                    s1.NodeInternalRootUri = ss[0];
                else
                    s1.NodeInternalRootUri = ss[5];


                m_AvaliableWebNodes.Add(s1);
            }
        }

        /// <summary>
        /// Loads web nodes, publishes this assembly's version under the host name in node_ver, then
        /// rebuilds the worker list with the same field layout and recomputes affinity. A null
        /// worker_nodes read returns with the worker list unchanged, so after a cache reset it
        /// stays null and the next LoadWorkerNodesList retries.
        /// </summary>
        public static void LoadWorkerNodeListFromDB()
        {
            LoadWebNodeListFromDB();

            try
            {
                String version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // A failure to record the version is ignored and loading continues.
                ClusterSettings.AddOrUpdateSetting(GetCurrentNode().m_HostName, version, "node_ver");
            }
            catch (Exception)
            {
            }

            List<NamedValue> lns = ClusterSettings.GetSettings("worker_nodes");
            if (lns == null)
                return;

            // A fresh list replaces the field and is filled in place; when called from
            // LoadWorkerNodesList the lock is held for the whole fill.
            m_AvaliableLBNodes = new List<LoadbalanceInfo>();
            foreach (NamedValue s in lns)
            {
                //PortalRootURL;NamespaceRootURL;PlatformRootURL;webserver;internaldns
                String[] ss = s.Value.Split(new char[] { ';' });
                if (ss.Length < 5)
                    continue;

                LoadbalanceInfo s1 = new LoadbalanceInfo();
                s1.NodeRootUri = ss[0];
                s1.m_NameSpaceServerRootUri = ss[1];
                s1.m_PortalServerRootUri = ss[2];
                s1.m_RelayServer = ss[3];
                s1.m_LocalStorageEndPoint = ss[4];
                if (String.Compare(s.Name, GetCurrentNode().m_HostName, true) == 0)
                    s1.m_LocalStorageEndPoint = "http://localhost:8080/localstor/n.svc/";

                s1.m_NodeName = s.Name;

                if (ss.Length < 6)
                    s1.NodeInternalRootUri = ss[0];
                else
                    s1.NodeInternalRootUri = ss[5];


                m_AvaliableLBNodes.Add(s1);
            }

            // Runs only after the list is complete, because it reads the count and every namespace
            // root.
            DetectClientAffinity();
        }



        /// <summary>
        /// Main cache gate, run under m_LBLock. It compares the change number, resets the caches on
        /// a mismatch, and returns early if a list is cached. Otherwise it refreshes the license
        /// flag, DisableDefaultLB and per-user mode, then loads nodes from LBNode app settings or
        /// from cluster settings.
        /// </summary>
        public static void LoadWorkerNodesList()
        {
            lock (m_LBLock)
            {
                Int64 configChange = GladCloudDomain.GetTeamConfigureChangeNo(m_LBDomainId);
                if (configChange != m_LBInfoVer)
                {
                    // Clearing both here forces the rebuild below, and GetCurrentNode rebuilds
                    // NodeInfo on its next call.
                    m_AvaliableLBNodes = null;
                    m_LBInfoVer = configChange;
                    m_ThisNode = null;  //avoid caching
                }

                if (m_AvaliableLBNodes != null)
                    return;

                try
                {
                    int nodecount;
                    //Check License
                    if (TallanorCloud.IsInstalledApp())
                    {
                        // Licensed only when the account status is licensed; an exception keeps
                        // the previous value.
                        EntAccountStatus st = GladEntProfile.GetAccountStatus(out nodecount);
                        if (st == EntAccountStatus.licensed)
                            m_Licensed = true;
                        else
                            m_Licensed = false;
                    }
                    else
                    {
                        m_Licensed = false;
                    }
                }
                catch (Exception)
                { }


                // Recomputed on every reload, overwriting any value left by DetectClientAffinity
                // or the property setter.
                String disable = ClusterSettings.GetSingleSetting("DisableDefaultLB", "loadbalance");
                if (!String.IsNullOrEmpty(disable) && String.Compare(disable, "true", true) == 0)
                {
                    DisableDefaultLB = true;
                }
                else
                {
                    DisableDefaultLB = false;
                }

                if (TallanorCloud.IsInstalledApp())
                {
                    String mode = ClusterSettings.GetSingleSetting("LBMode", "loadbalance");
                    if (!String.IsNullOrEmpty(mode) && String.Compare(mode, "user", true) == 0)
                    {
                        // Nothing in this method sets it back to false if LBMode later changes.
                        m_LBPerUser = true;
                    }
                }

                // An absent LBNodeCount, or text that does not parse to a non-zero number
                // (TryParse leaves 0), makes the node list come from cluster settings.
                String count = System.Configuration.ConfigurationManager.AppSettings["LBNodeCount"];
                if (count == null)
                {
                    //for new install, forever load from database, this may have bad cache issue, need care to handle the configuration change
                    //this has to be per domain based, or still could have inconsistent cache
                    LoadWorkerNodeListFromDB();
                    return;
                }

                Int32 c = 0;
                Int32.TryParse(count, out c);
                if (c == 0)
                {
                    LoadWorkerNodeListFromDB();
                    return;
                }

                // App-settings path. It reads LBNode1 to LBNodeN and skips missing values or
                // values with fewer than four fields. The fields are namespace root, portal root,
                // relay and local storage; field 4 is not read, and field 5 is the optional
                // internal root.
                m_AvaliableWebNodes = new List<LoadbalanceInfo>();
                m_AvaliableLBNodes = new List<LoadbalanceInfo>();
                for (Int32 i = 0; i < c; i++)
                {
                    String lbSetting = System.Configuration.ConfigurationManager.AppSettings["LBNode" + (i + 1)];
                    if (String.IsNullOrEmpty(lbSetting))
                        continue;

                    String[] ss = lbSetting.Split(new char[] { ';' });
                    if (ss.Length < 4)
                        continue;

                    LoadbalanceInfo s1 = new LoadbalanceInfo();
                    s1.m_NameSpaceServerRootUri = ss[0];
                    s1.m_PortalServerRootUri = ss[1];
                    s1.m_RelayServer = ss[2];
                    s1.m_LocalStorageEndPoint = ss[3];

                    Int32 ct = s1.m_PortalServerRootUri.IndexOf("//");
                    if (ct != -1)
                    {
                        s1.m_NodeName = s1.m_PortalServerRootUri.Substring(ct + 2);
                        ct = s1.m_NodeName.IndexOf('/');
                        if (ct != -1)
                            s1.m_NodeName = s1.m_NodeName.Substring(0, ct);
                    }

                    try
                    {
                        String[] root = s1.m_PortalServerRootUri.Split(new char[] { '/' });
                        if (root.Length < 3)
                            s1.m_NodeRootUri = GetCurrentNode().m_ExtDNS; //this approach will only work if all the lb is consis.. not good approach
                        else
                            s1.m_NodeRootUri = root[0] + "//" + root[2];
                    }
                    catch (Exception)
                    {
                    }

                    // Without a sixth field the internal root equals the derived external root.
                    if (ss.Length < 6)
                        s1.NodeInternalRootUri = s1.m_NodeRootUri;
                    else
                        s1.NodeInternalRootUri = ss[5];

                    m_AvaliableLBNodes.Add(s1);
                }

                // Unlike the cluster-settings path, a list left empty by skipped entries still
                // counts as loaded until the change number moves.
                DetectClientAffinity();
            }
        }


        /// <summary>
        /// The caller must hold m_LBLock and supply a non-empty list. With DisableDefaultLB on, the
        /// entry whose name matches this machine's host name, ignoring case, wins. Otherwise, or
        /// when no name matches, the Guid hash picks an index: for example, hash 35 over 3 nodes
        /// gives index 2. The returned object is the cached list entry itself.
        /// </summary>
        static LoadbalanceInfo LoadBalanceByGuid(Guid DomainId)
        {
            LoadbalanceInfo nb = null;

            if (DisableDefaultLB)
            {
                string localhost = System.Net.Dns.GetHostName();

                System.Diagnostics.Trace.WriteLine("[LB]default lb:" + localhost);

                foreach (LoadbalanceInfo lb in m_AvaliableLBNodes)
                {
                    //make sure case is not significant
                    if (String.Compare(lb.m_NodeName, localhost, true) == 0)
                    {
                        System.Diagnostics.Trace.WriteLine("[LB]default lb, found:" + localhost + "," + lb.m_NameSpaceServerRootUri);
                        return lb;
                    }
                }
            }

            UInt64 hash = GetLBHashCode(DomainId);
            Int32 index = (Int32)(hash % (UInt64)m_AvaliableLBNodes.Count);
            System.Diagnostics.Trace.WriteLine("[LB]" + DomainId.ToString() + ", Hash=" + hash + ", Total LB count:" + m_AvaliableLBNodes.Count + ", Index:" + index);

            nb = m_AvaliableLBNodes[index];
            // Reached only when the list holds a null entry at that index.
            if (nb == null)
                return GetDefaultLBNode();

            return nb;
        }


        /// <summary>
        /// Resolves in this order: a zone assigned to the user, then a zone assigned to the domain
        /// (installed apps only); an empty node list gives the default node; otherwise a per-user
        /// hash or a domain hash.
        /// </summary>
        public static LoadbalanceInfo LoadBalance(Guid DomainId, String UserId)
        {
            LoadWorkerNodesList();

            //zone check
            if (TallanorCloud.IsInstalledApp())
            {
                try
                {
                    // An unparsable UserId throws inside new Guid, which skips the whole zone
                    // check, including the domain lookup.
                    String assignedZone = ClusterSettings.GetSingleUserSetting(new Guid(UserId), "AssignedZone", "acct_info");
                    if (String.IsNullOrEmpty(assignedZone))
                        assignedZone = ClusterSettings.GetSingleUserSetting(DomainId, "AssignedZone", "acct_info");

                    if (!String.IsNullOrEmpty(assignedZone))
                    {
                        String zoneRoot = ClusterSettings.GetSingleSetting(assignedZone, "zones");
                        if (!String.IsNullOrEmpty(zoneRoot))
                        {
                            // Zone results are fresh objects built from the zone root. They carry
                            // the "zoned" relay marker that LBLoginResult checks, and no local
                            // storage endpoint.
                            LoadbalanceInfo nbZone = new LoadbalanceInfo();
                            nbZone.m_NameSpaceServerRootUri = zoneRoot + "/namespace/n.svc/";
                            nbZone.m_PortalServerRootUri = zoneRoot + "/portal/";
                            nbZone.RelayServer = "zoned";
                            nbZone.NodeRootUri = zoneRoot;
                            return nbZone;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }


            // The list is read under the lock that its reload holds, so a configuration change on
            // another thread never shows it null or half filled between the check and the pick.
            lock (m_LBLock)
            {
                if (m_AvaliableLBNodes == null || m_AvaliableLBNodes.Count == 0)
                    return GetDefaultLBNode();

                try
                {
                    // In per-user mode, an unparsable UserId falls back to the domain hash below.
                    if (m_LBPerUser)
                        return LoadBalanceByGuid(new Guid(UserId));
                }
                catch (Exception)
                {
                }

                return LoadBalanceByGuid(DomainId);
            }
        }

        public static LoadbalanceInfo LoadBalanceEx(Guid DomainId, String UserId, String InComingRoot)
        {
            // As in LoadBalance with an incoming root, the result is copied before the custom domain
            // is applied, so a cached node entry from LoadBalance is never rewritten with a branded
            // address. The relay server is copied too, as it carries the "zoned" marker.
            LoadbalanceInfo nb = InternalLoadBalanceEx(DomainId, UserId, InComingRoot);
            LoadbalanceInfo nbRes = new LoadbalanceInfo();
            nbRes.m_LocalStorageEndPoint = nb.m_LocalStorageEndPoint;
            nbRes.m_NameSpaceServerRootUri = nb.m_NameSpaceServerRootUri;
            nbRes.m_PortalServerRootUri = nb.m_PortalServerRootUri;
            nbRes.m_NodeRootUri = nb.m_NodeRootUri;
            nbRes.m_NodeInternalRootUri = nb.m_NodeInternalRootUri;
            nbRes.m_RelayServer = nb.m_RelayServer;
            AdjustLBInfoForCustomDNS(DomainId, nbRes);

            return nbRes;
        }


        /// <summary>
        /// Answers with the incoming root only when incoming DNS is allowed, a root was given and
        /// DisableDefaultLB is on. Otherwise it returns the LoadBalance result, which may be a
        /// cached entry that LoadBalanceEx then copies.
        /// </summary>
        public static LoadbalanceInfo InternalLoadBalanceEx(Guid DomainId, String UserId, String InComingRoot)
        {
            if (m_NoIncomeDNS || String.IsNullOrEmpty(InComingRoot) || !DisableDefaultLB)
                return LoadBalance(DomainId, UserId);

            //load balance not support UserId due to Session..  it should be per node

            InComingRoot = InComingRoot.ToLower();
            if (InComingRoot.StartsWith("http:"))
            {
                //may not be thread safe
                String sslforce = ClusterSettings.GetSingleSetting("ForceClientSSL", "group_policy");
                if (!String.IsNullOrEmpty(sslforce) && String.Compare(sslforce, "true", true) == 0)
                {
                    InComingRoot = InComingRoot.Replace("http:", "https:");
                }
            }

            // Local storage always points at localhost port 8080, and the relay is left unset.
            LoadbalanceInfo nbLocal = new LoadbalanceInfo();
            nbLocal.m_LocalStorageEndPoint = "http://localhost:8080/localstor/n.svc/";
            nbLocal.m_NameSpaceServerRootUri = InComingRoot + "/namespace/n.svc/";
            nbLocal.m_PortalServerRootUri = InComingRoot + "/portal/";
            nbLocal.m_NodeRootUri = InComingRoot;
            nbLocal.m_NodeInternalRootUri = InComingRoot;
            return nbLocal;
        }

        public static LoadbalanceInfo LoadBalance(Guid DomainId, String UserId, String InComingRoot)
        {
            LoadbalanceInfo nb = InternalLoadBalance(DomainId, UserId, InComingRoot);
            
            // The result is copied into a new object before the custom domain is applied, so the
            // cached node entry in m_AvaliableLBNodes is never rewritten with a branded address.
            // The relay server is copied too, as it carries the "zoned" marker.
            LoadbalanceInfo nbRes = new LoadbalanceInfo();
            nbRes.m_LocalStorageEndPoint = nb.m_LocalStorageEndPoint;
            nbRes.m_NameSpaceServerRootUri = nb.m_NameSpaceServerRootUri;
            nbRes.m_PortalServerRootUri = nb.m_PortalServerRootUri;
            nbRes.m_NodeRootUri = nb.m_NodeRootUri;
            nbRes.m_NodeInternalRootUri = nb.m_NodeInternalRootUri;
            nbRes.m_RelayServer = nb.m_RelayServer;
            AdjustLBInfoForCustomDNS(DomainId, nbRes);

            return nbRes;
        }

        /// <summary>
        /// Starts from the hashed or zoned node. It keeps that node when incoming DNS is off or
        /// absent, when the node root already looks like a host URL, or when the request came
        /// through a tunnel host. Otherwise it builds endpoints on the incoming root.
        /// </summary>
        public static LoadbalanceInfo InternalLoadBalance(Guid DomainId, String UserId, String InComingRoot)
        {
            LoadbalanceInfo nb = LoadBalance(DomainId, UserId);

            if (m_NoIncomeDNS || String.IsNullOrEmpty(InComingRoot))
            {
                System.Diagnostics.Trace.WriteLine("[LB][LoadBalance]no income dns:" + InComingRoot);
                return nb;
            }

            //if not disable default, no need
            if (DisableDefaultLB && m_ForceIncomeDNS)
            {
            }
            else
            {
                String[] str = nb.m_NodeRootUri.Split(new char[] { '/' });
                if (str.Length == 3 && str[2].Contains("."))
                {
                    System.Diagnostics.Trace.WriteLine("[LB][LoadBalance]good enough" + InComingRoot + "," + DisableDefaultLB.ToString() + "," + m_ForceIncomeDNS.ToString()
                        + "," + str[2]);
                    return nb;
                }
            }



            InComingRoot = InComingRoot.ToLower();

            // Requests arriving through either listed tunnel host keep the selected node
            // unchanged.
            if (InComingRoot.Contains("tunnelhost.example") || InComingRoot.Contains("lannolix.io"))
            {
                System.Diagnostics.Trace.WriteLine("[LB][LoadBalance][tunnel]" + InComingRoot + "," + DisableDefaultLB.ToString() + "," + m_ForceIncomeDNS.ToString());
                return nb;
            }

            // Same HTTPS upgrade as in InternalLoadBalanceEx, applied to the already lowercased
            // root.
            if (InComingRoot.StartsWith("http:"))
            {
                //may not be thread safe
                String sslforce = ClusterSettings.GetSingleSetting("ForceClientSSL", "group_policy");
                if (!String.IsNullOrEmpty(sslforce) && String.Compare(sslforce, "true", true) == 0)
                {
                    InComingRoot = InComingRoot.Replace("http:", "https:");
                }
            }

            LoadbalanceInfo nbLocal = new LoadbalanceInfo();
            nbLocal.m_LocalStorageEndPoint = "http://localhost:8080/localstor/n.svc/";
            nbLocal.m_NameSpaceServerRootUri = InComingRoot + "/namespace/n.svc/";
            nbLocal.m_PortalServerRootUri = InComingRoot + "/portal/";
            nbLocal.m_NodeRootUri = InComingRoot;
            nbLocal.m_NodeInternalRootUri = InComingRoot;
            return nbLocal;
        }

        static void AdjustLBInfoForCustomDNS(Guid DomainId, LoadbalanceInfo nb)
        {
            if (nb == null)
                return;

            if (!m_AdjustForCustomDNS)
                return;

            System.Diagnostics.Trace.WriteLine("[LB][LoadBalance][AdjustLBInfoForCustomDNS]");


            //the point to update as customer dns if available
            try
            {
                String brandingDomain = GladBrandingMgr.GetBrandingDomain(DomainId.ToString());

                if (String.IsNullOrEmpty(brandingDomain))
                {
                    System.Diagnostics.Trace.WriteLine("[LB][LoadBalance][AdjustLBInfoForCustomDNS]no cusom dns");
                    return;
                }

                string rootUri;
                // A null node root throws here, before any field is written, so the catch leaves
                // the object unchanged.
                if (nb.m_NodeRootUri.ToLower().StartsWith("http:"))
                    rootUri = "http://" + brandingDomain;
                else
                    rootUri = "https://" + brandingDomain;

                System.Diagnostics.Trace.WriteLine("[LB][LoadBalance][AdjustLBInfoForCustomDNS]" + rootUri);
                nb.m_NameSpaceServerRootUri = rootUri + "/namespace/n.svc/";
                nb.m_PortalServerRootUri = rootUri + "/portal/";
                nb.m_NodeRootUri = rootUri;
                nb.m_NodeInternalRootUri = rootUri;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[LB][LoadBalance][AdjustLBInfoForCustomDNS][ex]" + ex.ToString());
            }
        }


        /// <summary>
        /// Builds a new object on each call from app settings, falling back to this machine's
        /// NodeInfo: external DNS plus the standard paths, localhost port 8080 for local storage,
        /// and "address:port" for the relay. The node root is derived from the portal URL in the
        /// same way as on the app-settings path.
        /// </summary>
        public static LoadbalanceInfo GetDefaultLBNode()
        {
            LoadbalanceInfo nb = new LoadbalanceInfo();

            String namespaceServer = System.Configuration.ConfigurationManager.AppSettings["NamespaceServer"];
            if (String.IsNullOrEmpty(namespaceServer))
            {
                namespaceServer = GetCurrentNode().m_ExtDNS + "/namespace/n.svc/";
            }

            String localStorageServer = System.Configuration.ConfigurationManager.AppSettings["LocalStorageServer"];
            if (String.IsNullOrEmpty(localStorageServer))
            {
                localStorageServer = "http://localhost:8080/localstor/n.svc/";
            }

            String portalServer = System.Configuration.ConfigurationManager.AppSettings["PortalServer"];
            if (String.IsNullOrEmpty(portalServer))
            {
                portalServer = GetCurrentNode().m_ExtDNS + "/portal/";
            }

            String relayServer = System.Configuration.ConfigurationManager.AppSettings["RelayServer"];
            if (String.IsNullOrEmpty(relayServer))
            {
                relayServer = GetCurrentNode().m_ProxySvrAddr + ":" + GetCurrentNode().m_ProxyPort;
            }

            nb.m_LocalStorageEndPoint = localStorageServer;
            nb.m_NameSpaceServerRootUri = namespaceServer;
            nb.m_RelayServer = relayServer;
            nb.m_PortalServerRootUri = portalServer;
            String[] root = portalServer.Split(new char[] { '/' });
            if (root.Length < 3)
                nb.m_NodeRootUri = GetCurrentNode().m_ExtDNS;
            else
                nb.m_NodeRootUri = root[0] + "//" + root[2];
            return nb;
        }

        /// <summary>
        /// Uses the first web node's root when any web node is known, otherwise this machine's
        /// external DNS.
        /// </summary>
        public static String GetClusterExternalRootUri()
        {
            List<LoadbalanceInfo> lbs = GetWebNodes();
            if (lbs != null && lbs.Count != 0)
            {
                return lbs[0].NodeRootUri;
            }

            NodeInfo curNode = GetCurrentNode();
            if (curNode == null)
                return null;

            return curNode.m_ExtDNS;
        }

        /// <summary>
        /// Returns true only when this host's worker_nodes value has a seventh field that is
        /// exactly "true", case-sensitive, as in "a;b;c;d;e;f;true". A non-installed app, a missing
        /// or short value, or any exception gives false.
        /// </summary>
        public static bool DisableMMC()
        {
            try
            {
                if (!TallanorCloud.IsInstalledApp())
                    return false;

                String currentNodeName = ClusterSettings.GetSingleSetting(Dns.GetHostName().ToLower(), "worker_nodes");
                if (String.IsNullOrEmpty(currentNodeName))
                    return false;

                String[] vals = currentNodeName.Split(new char[] { ';' });
                if (vals.Length < 7)
                    return false;

                if (vals[6] == "true")
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// This node's namespace service: the LocalNamespaceServer setting, else the local web server's. Read
        /// without the node cache, whose change numbers come from that service.
        /// </summary>
        public static string LocalNamespaceServer
        {
            get
            {
                String ns = Utils.GetTallanorSetting("LocalNamespaceServer");
                return String.IsNullOrEmpty(ns) ? "http://localhost/namespace/n.svc/" : ns;
            }
        }

        /// <summary>
        /// Runs the same change-number check as LoadWorkerNodesList under the same lock, so either
        /// call clears both caches. It then builds this machine's NodeInfo lazily.
        /// </summary>
        public static NodeInfo GetCurrentNode()
        {
            lock (m_LBLock)
            {
                Int64 configChange = GladCloudDomain.GetTeamConfigureChangeNo(m_LBDomainId);
                if (configChange != m_LBInfoVer)
                {
                    m_AvaliableLBNodes = null;
                    m_LBInfoVer = configChange;
                    m_ThisNode = null;  //avoid caching
                }

                Boolean notUsingIp = false;

                if (m_ThisNode == null)
                {
                    m_ThisNode = new NodeInfo();
                    m_ThisNode.m_HostName = Dns.GetHostName().ToLower();

                    m_ThisNode.m_ProxySvrAddr = System.Configuration.ConfigurationManager.AppSettings["SvrAddr"];
                    if (String.IsNullOrEmpty(m_ThisNode.m_ProxySvrAddr))
                    {
                        m_ThisNode.m_ProxySvrAddr = m_ThisNode.m_HostName;
                    }

                    // The port defaults to 8888. An SvrPort that fails to parse leaves 0, because
                    // TryParse assigns its out value on failure.
                    m_ThisNode.m_ProxyPort = 8888;
                    String port = System.Configuration.ConfigurationManager.AppSettings["SvrPort"];
                    if (!String.IsNullOrEmpty(port))
                    {
                        Int32.TryParse(port, out m_ThisNode.m_ProxyPort);
                    }

                    // Looked up by lowercase host name in worker_nodes first, then in web_nodes.
                    String currentNodeName = ClusterSettings.GetSingleSetting(m_ThisNode.m_HostName, "worker_nodes");
                    if (String.IsNullOrEmpty(currentNodeName))
                        currentNodeName = ClusterSettings.GetSingleSetting(m_ThisNode.m_HostName, "web_nodes");

                    if (String.IsNullOrEmpty(currentNodeName))
                    {
                        notUsingIp = true;
                        m_ThisNode.m_ExtDNS = "http://" + m_ThisNode.m_HostName;
                    }
                    else
                    {
                        // Field 0 is the external root; field 5, when present, is the internal
                        // root.
                        String[] vals = currentNodeName.Split(new char[] { ';' });

                        m_ThisNode.m_ExtDNS = vals[0];
                        if (vals.Length < 6)
                            m_ThisNode.m_InternalDNS = m_ThisNode.m_ExtDNS;
                        else
                            m_ThisNode.m_InternalDNS = vals[5];
                    }

                    m_ThisNode.m_NameSpaceServer = LocalNamespaceServer;

                    m_ThisNode.m_LocalStorFileProxy = System.Configuration.ConfigurationManager.AppSettings["FileProxyEndPoint"];
                    if (String.IsNullOrEmpty(m_ThisNode.m_LocalStorFileProxy))
                    {
                        m_ThisNode.m_LocalStorFileProxy = m_ThisNode.m_ExtDNS + ":8080/localstor/";
                    }

                    m_ThisNode.m_UserManagementRoot = System.Configuration.ConfigurationManager.AppSettings["UserMgmt"];
                    if (String.IsNullOrEmpty(m_ThisNode.m_UserManagementRoot))
                    {
                        m_ThisNode.m_UserManagementRoot = "http://localhost:8080/rest/";
                    }

                    // An unregistered node is returned but not cached, so every call rebuilds it
                    // and sees the registration as soon as it appears.
                    if (notUsingIp)
                    {
                        NodeInfo retInfo = m_ThisNode;
                        m_ThisNode = null;
                        return retInfo;
                    }
                }
            }

            return m_ThisNode;
        }
        /// <summary>
        /// Returns the cached list itself, not a copy, and it can be null. A later reload assigns a
        /// new list to the field, so a list already returned is not refilled.
        /// </summary>
        public static List<LoadbalanceInfo> GetWorkerNodes()
        {
            LoadWorkerNodesList();

            lock (m_LBLock)
                return m_AvaliableLBNodes;
        }
        /// <summary>
        /// Same as GetWorkerNodes for the web list, which is empty on the app-settings path.
        /// </summary>
        public static List<LoadbalanceInfo> GetWebNodes()
        {
            LoadWorkerNodesList();

            lock (m_LBLock)
                return m_AvaliableWebNodes;
        }

        public static Int32 TotalNodesCount()
        {
            LoadWorkerNodesList();
            // When the node settings could not be read, either list is still null here and counts as none.
            lock (m_LBLock)
                return (m_AvaliableWebNodes == null ? 0 : m_AvaliableWebNodes.Count) + (m_AvaliableLBNodes == null ? 0 : m_AvaliableLBNodes.Count);
        }

        /// <summary>
        /// Notifies first so the change number differs from m_LBInfoVer; the reload then clears and
        /// rebuilds immediately instead of on the next read.
        /// </summary>
        public static void OnLBInfoChanged()
        {
            System.Diagnostics.Trace.WriteLine("[PerfTest]before notify configuration change");
            GladCloudDomain.OnTeamConfigureChanged(m_LBDomainId);
            System.Diagnostics.Trace.WriteLine("[PerfTest]end notify configuration change");

            LoadWorkerNodesList();
            System.Diagnostics.Trace.WriteLine("[PerfTest]new node list loaded");
        }

        public static Int32 GetWorkerNodeCount()
        {
            LoadWorkerNodesList();
            lock (m_LBLock)
            {
                if (m_AvaliableLBNodes == null)
                    return 0;

                return m_AvaliableLBNodes.Count;
            }
        }

        /// <summary>
        /// Sets a persistent cookie scoped for sharing across hosts. On localhost the cookie has no
        /// Domain and stays host-only. HTTPS requests mark it Secure.
        /// </summary>
        public static void SetDomainCookie(String name, String value, System.Web.HttpRequest Request, System.Web.HttpResponse Response, DateTime expiration)
        {
            System.Web.HttpCookie authCookie = new System.Web.HttpCookie(name, value);
            Uri requestUrl = Request.Url;
            String hostName = requestUrl.Host;

            authCookie.Expires = expiration;
            if (String.Compare(hostName, "localhost", true) == 0)
            {
                Response.SetCookie(authCookie);
            }
            else
            {
                // Without subdomain support and with at most one worker node, the cookie is scoped
                // to the exact host.
                Boolean isLb = false;
                if (!SupprtSubdomain)
                {
                    if (GetWorkerNodeCount() <= 1)
                        isLb = true;
                }
 
                // Any host containing this fixed domain shares one cookie across all its
                // subdomains.
                if (hostName.ToLower().IndexOf("tallanor.com") != -1)
                {
                    authCookie.Domain = ".tallanor.com";
                }
                else
                {
                    IPAddress ip;
                    Boolean ispureip = false;
                    try
                    {
                        // IP-address hosts are never widened; they keep the exact host when it
                        // contains a dot.
                        ispureip = IPAddress.TryParse(hostName, out ip);
                        if (ispureip)
                        {
                            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork &&
                                ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                                ispureip = false;
                        }
                    }
                    catch
                    {
                        ispureip = false;
                    }

                    if (ispureip || isLb)
                    {
                        if (hostName.Contains("."))
                            authCookie.Domain = hostName;
                    }
                    else
                    {
                        // A single-label host gets no Domain. Two labels such as "example.com"
                        // give ".example.com". For longer hosts the first label is dropped:
                        // "app.example.com" gives ".example.com", and "a.b.example.com" gives
                        // ".b.example.com".
                        String[] results = hostName.Split(new char[] { '.' });
                        if (results.Length >= 2)
                        {
                            if (results.Length == 2)
                            {
                                authCookie.Domain = "." + results[results.Length - 2] + "." + results[results.Length - 1];
                            }
                            else
                            {
                                //multile page
                                int index = hostName.IndexOf(".");
                                String p = hostName.Substring(index);
                                // A remainder starting with ".com." or ".ddns." keeps the full
                                // host, so "shop.com.au" stays "shop.com.au".
                                if (p.ToLower().StartsWith(".com.") || p.ToLower().StartsWith(".ddns."))
                                    authCookie.Domain = hostName;
                                else
                                    authCookie.Domain = p;
                            }
                        }
                    }
                }

                try
                {
                    if (String.Compare(Request.Url.Scheme, "https", true) == 0)
                    {
                        authCookie.Secure = true;
                    }
                }
                catch (Exception)
                {
                }

                Response.SetCookie(authCookie);
            }
        }
        /// <summary>
        /// Deletes a cookie by sending an empty value that expired a day ago. Browsers drop it only
        /// when the Domain matches the one stored, so the domain is computed with the same
        /// host-shape rules as SetDomainCookie. Here isLb is always false, so no node-count check
        /// applies.
        /// </summary>
        public static void RemoveDomainCookie(String name, System.Web.HttpRequest Request, System.Web.HttpResponse Response)
        {
            System.Web.HttpCookie authCookie = new System.Web.HttpCookie(name, "");
            Uri requestUrl = Request.Url;
            String hostName = requestUrl.Host;

            authCookie.Expires = DateTime.Now.AddDays(-1);
            if (String.Compare(hostName, "localhost", true) == 0)
            {
                Response.SetCookie(authCookie);
            }
            else
            {
                Boolean isLb = false;
               
                if (hostName.ToLower().IndexOf("tallanor.com") != -1)
                {
                    authCookie.Domain = ".tallanor.com";
                }
                else
                {
                    IPAddress ip;
                    Boolean ispureip = false;
                    try
                    {
                        ispureip = IPAddress.TryParse(hostName, out ip);
                        if (ispureip)
                        {
                            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork &&
                                ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                                ispureip = false;
                        }
                    }
                    catch
                    {
                        ispureip = false;
                    }

                    if (ispureip || isLb)
                    {
                        if (hostName.Contains("."))
                            authCookie.Domain = hostName;
                    }
                    else
                    {
                        String[] results = hostName.Split(new char[] { '.' });
                        if (results.Length >= 2)
                        {
                            if (results.Length == 2)
                            {
                                authCookie.Domain = "." + results[results.Length - 2] + "." + results[results.Length - 1];
                            }
                            else
                            {
                                //multile page
                                int index = hostName.IndexOf(".");
                                String p = hostName.Substring(index);
                                if (p.ToLower().StartsWith(".com.") || p.ToLower().StartsWith(".ddns."))
                                    authCookie.Domain = hostName;
                                else
                                    authCookie.Domain = p;
                            }
                        }
                    }
                }

                try
                {
                    if (String.Compare(Request.Url.Scheme, "https", true) == 0)
                    {
                        authCookie.Secure = true;
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    System.Diagnostics.Trace.WriteLine("[LoadBalancer]remove Domain Cookie:" + name + "," + authCookie.Domain);
                }
                catch (Exception)
                {
                }

                Response.SetCookie(authCookie);
            }
        }

        /// <summary>
        /// Same scoping as the removal, with no Expires, so the cookie lasts for the browser
        /// session; the node-count check is not applied.
        /// </summary>
        public static void SetDomainCookie(String name, String value, System.Web.HttpRequest Request, System.Web.HttpResponse Response)
        {
            System.Web.HttpCookie authCookie = new System.Web.HttpCookie(name, value);
            Uri requestUrl = Request.Url;
            String hostName = requestUrl.Host;

            if (String.Compare(hostName, "localhost", true) == 0)
            {
                Response.SetCookie(authCookie);
            }
            else
            {
                Boolean isLb = false;
                
                if (hostName.ToLower().IndexOf("tallanor.com") != -1)
                {
                    authCookie.Domain = ".tallanor.com";
                }
                else
                {
                    IPAddress ip;
                    Boolean ispureip = false;
                    try
                    {
                        ispureip = IPAddress.TryParse(hostName, out ip);
                        if (ispureip)
                        {
                            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork &&
                                ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                                ispureip = false;
                        }
                    }
                    catch
                    {
                        ispureip = false;
                    }

                    if (ispureip || isLb)
                    {
                        if (hostName.Contains("."))
                            authCookie.Domain = hostName;
                    }
                    else
                    {
                        String[] results = hostName.Split(new char[] { '.' });
                        if (results.Length >= 2)
                        {
                            if (results.Length == 2)
                            {
                                authCookie.Domain = "." + results[results.Length - 2] + "." + results[results.Length - 1];
                            }
                            else
                            {
                                //multile page
                                int index = hostName.IndexOf(".");
                                String p = hostName.Substring(index);
                                if (p.ToLower().StartsWith(".com.") || p.ToLower().StartsWith(".ddns."))
                                    authCookie.Domain = hostName;
                                else
                                    authCookie.Domain = p;
                            }
                        }
                    }
                }
                try
                {
                    if (String.Compare(Request.Url.Scheme, "https", true) == 0)
                    {
                        authCookie.Secure = true;
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    System.Diagnostics.Trace.WriteLine("[LoadBalancer]Set Domain Cookie:" + name + "," + authCookie.Domain);
                }
                catch (Exception)
                {
                }
                Response.SetCookie(authCookie);
            }
        }

        public static void SetHostDomainCookie(String host, String name, String value, System.Web.HttpResponse Response)
        {
            System.Web.HttpCookie authCookie = new System.Web.HttpCookie(name, value);
            String[] resu = host.Replace("://", "/").Split(new char[] { '/' });
            authCookie.Domain = resu[1];//do we need remove www?
            try
            {
                if (String.Compare(resu[0], "https", true) == 0)
                {
                    authCookie.Secure = true;
                }
            }
            catch (Exception)
            {
            }
            Response.SetCookie(authCookie);
        }
        /// <summary>
        /// Fills a login result's endpoints. It is skipped for non-installed apps and for results
        /// already marked "zoned". The incoming root is normalized as in InternalLoadBalance before
        /// the three-argument LoadBalance, which returns a copy with any branding applied.
        /// </summary>
        public static void LBLoginResult(LoginResult lr, String InComingRoot)
        {
            if (!TallanorCloud.IsInstalledApp())
            {
                return;
            }

            if (!String.IsNullOrEmpty(lr.RelayServer) && lr.RelayServer == "zoned")
            {
                System.Diagnostics.Trace.WriteLine("[LB][LBLoginResult][zoned]" + lr.RelayServer);
                return;
            }

            if (!String.IsNullOrEmpty(InComingRoot))
            {
                System.Diagnostics.Trace.WriteLine("[LB][LBLoginResult][InComingRoot]" + InComingRoot);
                InComingRoot = InComingRoot.ToLower();
                if (InComingRoot.StartsWith("http:"))
                {
                    String sslforce = ClusterSettings.GetSingleSetting("ForceClientSSL", "group_policy");
                    if (!String.IsNullOrEmpty(sslforce) && String.Compare(sslforce, "true", true) == 0)
                    {
                        InComingRoot = InComingRoot.Replace("http:", "https:");
                    }
                }
            }

            //may not be thread safe
            LoadbalanceInfo nb = null;

            nb = LoadBalance(lr.User.DomainId, lr.User.UserGuid.ToString(), InComingRoot);

            // The local storage endpoint always comes from the default node, not from the selected
            // node.
            String defaultLSEndPoint = GetDefaultLBNode().m_LocalStorageEndPoint;

            lr.LSEndPoint = defaultLSEndPoint;
            lr.NSEndPoint = nb.m_NameSpaceServerRootUri;
            lr.PortalServer = nb.m_PortalServerRootUri;
            // The relay comes from the selected node and carries "zoned" when a zone matched.
            lr.RelayServer = nb.m_RelayServer;
        }
    }
}
