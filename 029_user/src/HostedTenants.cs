/*
 * Calls a remote namespace service over HTTP to list, create, migrate, change and license hosted
 * tenants, and builds merged tenant lists from several cluster sources. The remote methods write a
 * small XML body whose root element is named after the action. They post it through HttpPost, and
 * GetObjectFromResponse scans the reply for the element named after the action plus "Result" and
 * deserializes it. HttpPost adds an encrypted farm-key header whenever GetFarmId finds a farm id
 * in cluster settings or app settings. The listing methods gather tenants from configured
 * clusters, from clusters registered on the partner's accounts and from the partner's assigned
 * cluster, and stamp each tenant with its access point and cluster name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization;

using System.Runtime.Serialization.Json;

using System.ServiceModel;
using System.ServiceModel.Description;

using System.Security.Cryptography.X509Certificates;

using System.Net.Security;
using System.Configuration;
using System.IO.Compression;

namespace user
{
    /// <summary>
    /// Holds only static members, so it is used without an instance; configuration and cluster
    /// settings are read afresh on each call rather than kept between calls.
    /// </summary>
    public class HostedTenants
    {
        #region Hosted PlanControl
        /// <summary>
        /// These plan values are public, static and writable, so a change made anywhere in the
        /// process is seen by every reader; all are ints except mPerGBPrice, which is a double.
        /// </summary>
        public static int mMinimalUserCount = 3;
        public static int mMimimalStorageGB = 10;
        public static int PerUserStorageGB = 10;
        public static int mMinimalInitialUser = 10;
        public static int mMinimalPurchaseUser = 5;
        public static int mMinimalPurchaseStorage = 50;
        public static double mPerGBPrice = 0.1;

        #endregion

        /// <summary>
        /// Returns an empty list, not null, when the HostedGCEClusters app setting is missing or
        /// empty, so the null checks callers make on this result do not trigger for that case.
        /// </summary>
        public static List<HostedCluster> GetHostedClusters()
        {
            List<HostedCluster> uriList = new List<HostedCluster>();
                        
            string appSettingHosted = ConfigurationManager.AppSettings["HostedGCEClusters"];
            if (string.IsNullOrEmpty(appSettingHosted))
                return uriList;

            // Entries are separated by ';' and each must be "name,accesspoint";
            // "A,host-a;B,host-b;" yields two clusters, because the empty entry after the trailing
            // ';' splits into one part and is skipped below.
            string[] allKeys = appSettingHosted.Split(';');
            
            foreach (string key in allKeys)
            {
                string[] nameUrl = key.Split(',');
                // An entry without a comma, or one whose access point itself contains a comma, has
                // a part count other than two and is dropped without any trace.
                if (nameUrl.Length != 2)
                    continue;

                uriList.Add(new HostedCluster(nameUrl[0], nameUrl[1]));
            }

            return uriList;
        }

        /// <summary>
        /// Builds the cluster list from the partner's GCE account records instead of from
        /// configuration; a null account list gives an empty list.
        /// </summary>
        public static List<HostedCluster> GetRegistedHostedClusters(Guid PartnerId)
        {
            List<HostedCluster> uriList = new List<HostedCluster>();            
                        
            // The partner Guid is passed as its string form, which is how GladGCEAccountMgr is
            // called here.
            List<GladGCEAccount> allAccounts = GladGCEAccountMgr.GetAllPartnerGCEAccounts(PartnerId.ToString());
            if (null != allAccounts)
            {
                foreach (GladGCEAccount elem in allAccounts)
                {
                    // An account counts only when its farm id, external DNS and host name are all
                    // non-empty, although only ClusterName and ExtDNS are copied; ExtDNS becomes
                    // the access point that tenant queries go to.
                    if (string.IsNullOrEmpty(elem.HostedFarmID))
                        continue;
                    if (string.IsNullOrEmpty(elem.ExtDNS))
                        continue;
                    if (string.IsNullOrEmpty(elem.HostName))
                        continue;

                    uriList.Add(new HostedCluster(elem.ClusterName, elem.ExtDNS));
                }
            }
            return uriList;
        }

        /// <summary>
        /// Returns one access point's tenant list, or null on a null reply, an unsuccessful reply
        /// or any exception; each of the three paths writes its own tagged trace line with the
        /// partner and access point so they can be told apart in logs.
        /// </summary>
        public static List<GladTeam> GetHostedTenants(string AccessPoint, Guid PartnerId)
        {
            try
            {
                // 30000 ms is a 30-second request timeout. An access point whose lowercase text
                // contains the fixed substring gets -1, which HttpPost reads as "keep the
                // request's default timeout". A null AccessPoint throws at ToLower and ends in the
                // catch, returning null.
                int timeout = 30000;
                if (AccessPoint.ToLower().Contains("sync4share"))
                    timeout = -1;

                EnumTenantsResult getResult = NameSpaceGetHostedTenants(AccessPoint, PartnerId, timeout);
                // Null covers both a failed post and a reply that was missing or not an
                // EnumTenantsResult, because NameSpaceGetHostedTenants casts the reply with as.
                if (getResult == null)
                {
                    Trace.WriteLine("[GetHostedTenants]null:" + PartnerId + "," + AccessPoint);
                    return null;
                }

                if (!getResult.Success)
                {
                    Trace.WriteLine("[GetHostedTenants]reason:" + PartnerId + "," + AccessPoint + "," + getResult.Reason);
                    return null;
                }

                // The deserialized list itself is returned, so callers that set AccessPoint or
                // ClusterName on its items change these objects directly.
                return getResult.Tenants;
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("[GetHostedTenants]exce:" + PartnerId + "," + AccessPoint + "," + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Like the string overload but calls the Ex endpoint with HttpPost's default timeout,
        /// writes no trace, and does not catch exceptions raised while building or sending the
        /// request, so those reach the caller.
        /// </summary>
        public static List<GladTeam> GetHostedTenantsEx(string AccessPoint, Guid PartnerId)
        {
            EnumTenantsResult getResult = NameSpaceGetHostedTenantsEx(AccessPoint, PartnerId);
            if (getResult == null)
                return null;

            if (!getResult.Success)
                return null;

            return getResult.Tenants;
        }

        /// <summary>
        /// Merges tenants from three sources in order: configured clusters, clusters registered on
        /// the partner's accounts, and the AssignedHostedCluster setting. A cluster whose query
        /// returns null adds nothing and the rest still run. No duplicates are removed, so a tenant
        /// reached through two sources appears twice.
        /// </summary>
        public static List<GladTeam> GetHostedTenantsEx(Guid PartnerId)
        {
            List<GladTeam> Teams = new List<GladTeam>();

            List<HostedCluster> uriList = GetHostedClusters();
            if (uriList != null)
            {
                foreach (HostedCluster elem in uriList)
                {
                    // Configured clusters are queried with the caller's PartnerId, through the
                    // traced, exception-catching overload.
                    List<GladTeam> HostedTeams = GetHostedTenants(elem.m_Accesspoint, PartnerId);
                    if (HostedTeams == null)
                        continue;

                    foreach (GladTeam Gtem in HostedTeams)
                    {
                        // Each tenant is stamped with the cluster it came from. An empty CustDNS
                        // falls back to the access point, so afterwards CustDNS is non-empty
                        // whenever the access point is.
                        Gtem.AccessPoint = elem.m_Accesspoint;
                        Gtem.ClusterName = elem.m_Name;

                        if (string.IsNullOrEmpty(Gtem.CustDNS))
                            Gtem.CustDNS = Gtem.AccessPoint;

                        Teams.Add(Gtem);
                    }
                }
            }

            // Registered clusters come from account records rather than app settings, so a partner
            // without such accounts just skips this loop.
            uriList = GetRegistedHostedClusters(PartnerId);
            if(uriList == null)
                return Teams;

            foreach (HostedCluster elem in uriList)
            {
                // Registered clusters are queried with a fixed Guid in place of PartnerId, unlike
                // the other two sources here and unlike GetHostedTenants(Guid), which passes
                // PartnerId at this step.
                List<GladTeam> HostedTeams = GetHostedTenants(elem.m_Accesspoint, new Guid("519FFC33-0C8A-4BB7-AED9-32010F1D1393"));
                if (HostedTeams == null)
                    continue;

                foreach (GladTeam Gtem in HostedTeams)
                {
                    Gtem.AccessPoint = elem.m_Accesspoint;
                    Gtem.ClusterName = elem.m_Name;

                    if (string.IsNullOrEmpty(Gtem.CustDNS))
                        Gtem.CustDNS = Gtem.AccessPoint;

                    // RegistedHosted is set only for tenants from the second and third sources;
                    // tenants from configured clusters keep whatever value deserialization gave
                    // them.
                    Gtem.RegistedHosted = true;

                    Teams.Add(Gtem);
                }
            }

            // The setting holds a single access point, which is used as both AccessPoint and
            // ClusterName below because no separate name is stored. This lookup is not inside a
            // try here, so an exception from it leaves the method and the tenants gathered so far
            // are lost.
            string strCluster = ClusterSettings.GetSingleUserSetting(PartnerId, "AssignedHostedCluster", "acct_info");
            if (!string.IsNullOrEmpty(strCluster))
            {
                List<GladTeam> HostedTeams = GetHostedTenants(strCluster, PartnerId);
                if (HostedTeams != null)
                {
                    foreach (GladTeam Gtem in HostedTeams)
                    {
                        Gtem.AccessPoint = strCluster;
                        Gtem.ClusterName = strCluster;

                        if (string.IsNullOrEmpty(Gtem.CustDNS))
                            Gtem.CustDNS = Gtem.AccessPoint;

                        Gtem.RegistedHosted = true;

                        Teams.Add(Gtem);
                    }
                }
            }

            return Teams;
        }

        /// <summary>
        /// Same three-source merge as GetHostedTenantsEx(Guid), but with a trace line per
        /// configured cluster, PartnerId passed for registered clusters too, and the
        /// assigned-cluster step inside a try whose exceptions are discarded, so earlier results
        /// are still returned.
        /// </summary>
        public static List<GladTeam> GetHostedTenants(Guid PartnerId)
        {
            List<GladTeam> Teams = new List<GladTeam>();

            List<HostedCluster> uriList = GetHostedClusters();
            if (uriList != null)
            {
                foreach (HostedCluster elem in uriList)
                {
                    Trace.WriteLine("[GetHostedTenants]" + PartnerId + "," + elem.m_Accesspoint);
                    
                    List<GladTeam> HostedTeams = GetHostedTenants(elem.m_Accesspoint, PartnerId);
                    // A null list is traced and skipped, so one unreachable cluster does not stop
                    // the loop over the others.
                    if (HostedTeams == null)
                    {
                        Trace.WriteLine("[GetHostedTenants], null esult," + PartnerId + "," + elem.m_Accesspoint);
                        continue;
                    }

                    foreach (GladTeam Gtem in HostedTeams)
                    {
                        Gtem.AccessPoint = elem.m_Accesspoint;
                        Gtem.ClusterName = elem.m_Name;

                        if (string.IsNullOrEmpty(Gtem.CustDNS))
                            Gtem.CustDNS = Gtem.AccessPoint;

                        Teams.Add(Gtem);
                    }
                }
            }

            uriList = GetRegistedHostedClusters(PartnerId);
            if (uriList == null)
                return Teams;

            foreach (HostedCluster elem in uriList)
            {
                // Here the registered clusters get the caller's own PartnerId, the difference from
                // the Ex variant's fixed Guid.
                List<GladTeam> HostedTeams = GetHostedTenants(elem.m_Accesspoint, PartnerId);
                if (HostedTeams == null)
                    continue;

                foreach (GladTeam Gtem in HostedTeams)
                {
                    Gtem.AccessPoint = elem.m_Accesspoint;
                    Gtem.ClusterName = elem.m_Name;

                    if (string.IsNullOrEmpty(Gtem.CustDNS))
                        Gtem.CustDNS = Gtem.AccessPoint;

                    Gtem.RegistedHosted = true;

                    Teams.Add(Gtem);
                }
            }

            try
            {
                string strCluster = ClusterSettings.GetSingleUserSetting(PartnerId, "AssignedHostedCluster", "acct_info");
                if (!string.IsNullOrEmpty(strCluster))
                {
                    // A failure inside this lookup or query is swallowed by the empty catch below,
                    // and the method still returns Teams.
                    List<GladTeam> HostedTeams = GetHostedTenants(strCluster, PartnerId);
                    if (HostedTeams != null)
                    {
                        foreach (GladTeam Gtem in HostedTeams)
                        {
                            Gtem.AccessPoint = strCluster;
                            Gtem.ClusterName = strCluster;

                            if (string.IsNullOrEmpty(Gtem.CustDNS))
                                Gtem.CustDNS = Gtem.AccessPoint;

                            Gtem.RegistedHosted = true;

                            Teams.Add(Gtem);
                        }
                    }
                }
            }
            catch (System.Exception )
            {
            }

            return Teams;
        }

        /// <summary>
        /// Posts the partner id as an EnumHostedTenants element and returns the EnumTenantsResult
        /// read from the EnumHostedTenantsResult reply element. Null comes back when the post
        /// fails, the element is missing, or HttpPost returns an error message string, since the as
        /// cast turns anything else into null.
        /// </summary>
        public static EnumTenantsResult NameSpaceGetHostedTenants(string AccessPoint, Guid PartnerId, int TimeOut)
        {
            // Only its runtime type is used, as the type to deserialize into; the cast result
            // below replaces it.
            EnumTenantsResult createResult = new EnumTenantsResult();

            // The action path is appended directly to AccessPoint, so AccessPoint is expected to
            // hold scheme and host, which GetFarmId later splits back out.
            string ServiceURI = AccessPoint + "/namespace/n.svc/enumhostedtenants";
            string Action = "EnumHostedTenants";

            // The body is written into memory and then read back as a string, because HttpPost
            // takes text and re-encodes it to UTF-8 bytes itself.
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    // The root element is named after the action and placed in the fixed service
                    // namespace; the reply is looked up by the same action name with "Result"
                    // appended.
                    xtw.WriteStartElement(Action, "http://tempuri.org/");

                    xtw.WriteElementString("PartnerId", PartnerId.ToString());
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    // Flush has to come before the rewind, since the writer buffers and the stream
                    // would otherwise hold a partial or empty document.
                    xtw.Flush();
                    // Rewinding to the start lets the StreamReader read what was just written;
                    // without it ReadToEnd returns an empty string.
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        // The caller's timeout passes through unchanged, so -1 keeps the request's
                        // default.
                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result", TimeOut);
                        createResult = obj as EnumTenantsResult;
                    }
                    xtw.Close();
                }
            }
            
            return createResult;
        }

        /// <summary>
        /// Same as NameSpaceGetHostedTenants against the enumhostedtenantsex path, with no timeout
        /// argument, so HttpPost's default of -1 applies.
        /// </summary>
        public static EnumTenantsResult NameSpaceGetHostedTenantsEx(string AccessPoint, Guid PartnerId)
        {
            EnumTenantsResult createResult = new EnumTenantsResult();

            string ServiceURI = AccessPoint + "/namespace/n.svc/enumhostedtenantsex";
            string Action = "EnumHostedTenantsEx";

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");

                    xtw.WriteElementString("PartnerId", PartnerId.ToString());
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        // The reply element looked for is EnumHostedTenantsExResult, derived from
                        // Action as in every other method.
                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result");
                        createResult = obj as EnumTenantsResult;
                    }

                    xtw.Close();
                }
            }

            return createResult;
        }

        //Remote call from Auth to Namespace
        public static Result CreateHostedTenant(string AccessPoint, Guid PartnerId, string OrgName, string FirtsName,
                string LastName, string Email, string Pwd, string CustomDns,
                string UserPlan, string StoragePlan, string AttachStorage, string GroupPolicy,
            string EditAdmin, string Branding, string GuestUser, string Dare, string AutoUpgrade, string RootPartnerId)
        {
            // Sends all tenant-creation fields in one request with a 120000 ms timeout. The fields
            // from AttachStorage through AutoUpgrade are converted with ToString, so they must be
            // non-null for the body to be built.
            Result createResult = new Result();

            string ServiceURI = AccessPoint + "/namespace/n.svc/createhostedtenant";
            string Action = "CreateHostedTenant";

            // 30 is the trial length kept when no HostTrialDays setting is found. The setting is
            // read for the root partner when RootPartnerId parses as a Guid, otherwise for
            // PartnerId.
            int trialDays = 30;
            try {
                Guid realPartnerId = PartnerId;
                // A RootPartnerId that is not a valid Guid makes the constructor throw; the empty
                // catch ignores it and leaves realPartnerId as PartnerId.
                try {
                    if ( !string.IsNullOrEmpty(RootPartnerId) ) {
                        Guid parsedRootPartnerId = new Guid( RootPartnerId );
                        realPartnerId = parsedRootPartnerId;
                    }
                } catch( Exception ) { }

                // Any exception while reading the setting is swallowed by the outer catch, and the
                // default of 30 stands.
                string trialDaysString = ClusterSettings.GetSingleUserSetting( realPartnerId, "HostTrialDays", "acct_info" );
                if ( !string.IsNullOrEmpty( trialDaysString ) ) {
                    // TryParse sets trialDays to 0 when the text is not an integer, so a
                    // non-numeric setting gives 0 rather than 30; a missing or empty setting skips
                    // this and keeps 30.
                    Int32.TryParse( trialDaysString, out trialDays );
                }
            }
            catch( Exception ) { }

            // The trace records the email and resolved trial length before the request is sent,
            // even if the post later fails.
            Trace.WriteLine( "[CreateHostedTenant]: " + Email + "," + trialDays );

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");

                    // The partner id is sent here in plain text, whereas the ticket, update,
                    // upgrade, branding, license and page-ticket calls send it encrypted as
                    // PartnerToken.
                    xtw.WriteElementString("PartnerId", PartnerId.ToString());
                    xtw.WriteElementString("OrgName", OrgName);
                    xtw.WriteElementString("FirtsName", FirtsName);
                    xtw.WriteElementString("LastName", LastName);
                    xtw.WriteElementString("Email", Email);
                    xtw.WriteElementString("Pwd", Pwd);
                    xtw.WriteElementString("CustomDns", CustomDns);
                    // The trial length travels inside UserPlan after a ';': plan text "basic" with
                    // 30 days is sent as "basic;30", and with a non-numeric setting as "basic;0".
                    xtw.WriteElementString("UserPlan", UserPlan + ";" + trialDays);
                    xtw.WriteElementString("StoragePlan", StoragePlan);
                    xtw.WriteElementString("AttachStorage", AttachStorage.ToString());

                    xtw.WriteElementString("GroupPolicy", GroupPolicy.ToString());
                    xtw.WriteElementString("EditAdmin", EditAdmin.ToString());
                    xtw.WriteElementString("Branding", Branding.ToString());
                    xtw.WriteElementString("GuestUser", GuestUser.ToString());
                    xtw.WriteElementString("Dare", Dare.ToString());
                    xtw.WriteElementString("AutoUpgrade", AutoUpgrade.ToString());

                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        // 120000 ms is two minutes, four times the 30 seconds used for most tenant
                        // listings.
                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result", 120000);
                        createResult = obj as Result;

                        // When GetObjectFromResponse returns an exception message string instead
                        // of a Result, the text is wrapped into a new Result's Reason so the
                        // caller learns why; the other action methods drop such strings and return
                        // null.
                        if (createResult == null && obj != null)
                        {
                            createResult = new Result();
                            createResult.Reason = obj.ToString();
                        }
                    }
                    xtw.Close();
                }
            }
            
            return createResult;
        }

        /// <summary>
        /// Builds the same body and resolves trial days the same way as CreateHostedTenant, then
        /// adds EndPoint and AdminUserName. It posts with timeout -1, so the request's default
        /// applies, and returns null rather than a wrapped message when the reply is not a Result.
        /// </summary>
        public static Result MigrateAnchorTenant(string AccessPoint, Guid PartnerId, string OrgName, 
                                                string FirtsName,
                                                string LastName, string Email, string Pwd, string CustomDns,
                                                string UserPlan, string StoragePlan, string AttachStorage, 
                                                string GroupPolicy,
                                                string EditAdmin, string Branding, string GuestUser, string Dare, 
                                                string AutoUpgrade, string RootPartnerId, string EndPoint, 
                                                string AdminUserName)
        {
            Result createResult = new Result();

            string ServiceURI = AccessPoint + "/namespace/n.svc/migrateanchortenant";
            string Action = "MigrateAnchorTenant";

            // Trial days resolve as in CreateHostedTenant: 30 by default, the HostTrialDays
            // setting of the root partner when RootPartnerId parses, and 0 for non-numeric text.
            int trialDays = 30;
            try
            {
                Guid realPartnerId = PartnerId;
                try
                {
                    if (!string.IsNullOrEmpty(RootPartnerId))
                    {
                        Guid parsedRootPartnerId = new Guid(RootPartnerId);
                        realPartnerId = parsedRootPartnerId;
                    }
                }
                catch (Exception) { }

                string trialDaysString = ClusterSettings.GetSingleUserSetting(realPartnerId, "HostTrialDays", "acct_info");
                if (!string.IsNullOrEmpty(trialDaysString))
                {
                    Int32.TryParse(trialDaysString, out trialDays);
                }
            }
            catch (Exception) { }

            Trace.WriteLine("[MigrateAnchorTenant]: " + Email + "," + trialDays);

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");

                    xtw.WriteElementString("PartnerId", PartnerId.ToString());
                    xtw.WriteElementString("OrgName", OrgName);
                    xtw.WriteElementString("FirtsName", FirtsName);
                    xtw.WriteElementString("LastName", LastName);
                    xtw.WriteElementString("Email", Email);
                    xtw.WriteElementString("Pwd", Pwd);
                    xtw.WriteElementString("CustomDns", CustomDns);
                    xtw.WriteElementString("UserPlan", UserPlan + ";" + trialDays);
                    xtw.WriteElementString("StoragePlan", StoragePlan);
                    xtw.WriteElementString("AttachStorage", AttachStorage.ToString());

                    xtw.WriteElementString("GroupPolicy", GroupPolicy.ToString());
                    xtw.WriteElementString("EditAdmin", EditAdmin.ToString());
                    xtw.WriteElementString("Branding", Branding.ToString());
                    xtw.WriteElementString("GuestUser", GuestUser.ToString());
                    xtw.WriteElementString("Dare", Dare.ToString());
                    xtw.WriteElementString("AutoUpgrade", AutoUpgrade.ToString());

                    // These two fields go last, after the fields shared with CreateHostedTenant,
                    // inside the same root element.
                    xtw.WriteElementString("EndPoint", EndPoint);
                    xtw.WriteElementString("AdminUserName", AdminUserName);

                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result", -1);
                        createResult = obj as Result;
                    }
                    xtw.Close();
                }
            }

            return createResult;

        }

        /// <summary>
        /// Posts the plain partner id and AdminId to deletehostedtenant with the default timeout.
        /// Null means the post failed or the reply had no Result under DeleteHostedTenantResult.
        /// </summary>
        public static Result DeleteHostedTenant(string AccessPoint, Guid PartnerId, string AdminId)
        {
            Result createResult = new Result();

            string ServiceURI = AccessPoint + "/namespace/n.svc/deletehostedtenant";
            string Action = "DeleteHostedTenant";

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");
                    xtw.WriteElementString("PartnerId", PartnerId.ToString());
                    xtw.WriteElementString("AdminId", AdminId); 
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        // No timeout is passed, so the request's default applies, unlike the
                        // create call's two minutes.
                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result"); 
                        createResult = obj as Result;
                    }
                    xtw.Close();
                }
            }

            return createResult;
        }

        /// <summary>
        /// Same request shape as DeleteHostedTenant; only the path and action differ, and the
        /// action also sets the expected reply element DisableHostedTenantResult.
        /// </summary>
        public static Result DisableHostedTenant(string AccessPoint, Guid PartnerId, string AdminId)
        {
            Result createResult = new Result();

            string ServiceURI = AccessPoint + "/namespace/n.svc/disablehostedtenant";
            string Action = "DisableHostedTenant";

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");
                    xtw.WriteElementString("PartnerId", PartnerId.ToString());
                    xtw.WriteElementString("AdminId", AdminId);
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result");
                        createResult = obj as Result;
                    }
                    xtw.Close();
                }
            }

            return createResult;
        }

        /// <summary>
        /// Same shape as DisableHostedTenant with the enablehostedtenant path; the reply is read
        /// from EnableHostedTenantResult.
        /// </summary>
        public static Result EnableHostedTenant(string AccessPoint, Guid PartnerId, string AdminId)
        {
            Result createResult = new Result();

            string ServiceURI = AccessPoint + "/namespace/n.svc/enablehostedtenant";
            string Action = "EnableHostedTenant";

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");
                    xtw.WriteElementString("PartnerId", PartnerId.ToString());
                    xtw.WriteElementString("AdminId", AdminId);
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result");
                        createResult = obj as Result;
                    }
                    xtw.Close();
                }
            }

            return createResult;
        }

        /// <summary>
        /// This path ends in createbackuphostedtenant, which GetFarmId recognises, so the per-host
        /// register_hosted_instances lookup is skipped and only the HostedFarmID app setting feeds
        /// the farm header. The admin is sent as a Guid with a password hash instead of a plain
        /// password.
        /// </summary>
        public static Result CreateBackupHostedTenant(string AccessPoint, Guid PartnerId, 
                string ClusterId, Guid TenantId, Guid AdminId, string AdminEmail,
                string AdminFirstName, string AdminLastName, string PwdHash)
        {
            Result createResult = new Result();

            string ServiceURI = AccessPoint + "/namespace/n.svc/createbackuphostedtenant";
            string Action = "CreateBackupHostedTenant";

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");
                    xtw.WriteElementString("PartnerId", PartnerId.ToString());
                    xtw.WriteElementString("ClusterId", ClusterId);
                    xtw.WriteElementString("TenantId", TenantId.ToString());
                    xtw.WriteElementString("AdminId", AdminId.ToString());
                    xtw.WriteElementString("AdminEmail", AdminEmail);
                    xtw.WriteElementString("AdminFirstName", AdminFirstName);
                    xtw.WriteElementString("AdminLastName", AdminLastName);
                    xtw.WriteElementString("PwdHash", PwdHash);
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result");
                        createResult = obj as Result;
                    }
                    xtw.Close();
                }
            }

            return createResult;
        }

        /// <summary>
        /// Sends the partner id encrypted by AccessTicket.Encrypt as PartnerToken instead of in
        /// plain text, with the AdminId, and returns the deserialized Result.
        /// </summary>
        public static Result GetHostedTenantTicket(string AccessPoint, Guid PartnerId, string AdminId)
        {
            Result createResult = new Result();

            string ServiceURI = AccessPoint + "/namespace/n.svc/gethostedtenantticket";
            string Action = "GetHostedTenantTicket";

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");
                    // Encrypt is called with the same second argument, 1, as every other token and
                    // the farm header in this class.
                    xtw.WriteElementString("PartnerToken", AccessTicket.Encrypt( PartnerId.ToString(), 1));
                    xtw.WriteElementString("AdminId", AdminId);
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result");
                        createResult = obj as Result;
                    }
                    xtw.Close();
                }
            }

            return createResult;
        }

        /// <summary>
        /// The path partnerupdatetenant does not mirror the action name, but the reply is still
        /// found, because the tag PartnerUpdateHostedTenantResult is built from Action rather than
        /// from the path.
        /// </summary>
        public static Result PartnerUpdateHostedTenant(string AccessPoint, Guid PartnerId, string AdminId, 
                            string UserPlan, string StoragePlan, string TrialTime, string Status)
        {
            Result createResult = new Result();

            string ServiceURI = AccessPoint + "/namespace/n.svc/partnerupdatetenant";
            string Action = "PartnerUpdateHostedTenant";

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");
                    xtw.WriteElementString("PartnerToken", AccessTicket.Encrypt(PartnerId.ToString(), 1));
                    xtw.WriteElementString("AdminId", AdminId);
                    xtw.WriteElementString("UserPlan", UserPlan);
                    xtw.WriteElementString("StoragePlan", StoragePlan);
                    // TrialTime and Status go out exactly as given, without the HostTrialDays
                    // lookup that CreateHostedTenant performs.
                    xtw.WriteElementString("TrialTime", TrialTime);
                    xtw.WriteElementString("Status", Status);
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result");
                        createResult = obj as Result;
                    }
                    xtw.Close();
                }
            }

            return createResult;
        }

        /// <summary>
        /// The path upgradehostedtenant differs from the action UpgradeHostedTenantPlan; as
        /// elsewhere, the reply element name is taken from Action.
        /// </summary>
        public static Result UpgradeHostedTenantPlan(string AccessPoint, Guid PartnerId, string AdminId,
                            string UserPlan, string StoragePlan)
        {
            Result createResult = new Result();

            string ServiceURI = AccessPoint + "/namespace/n.svc/upgradehostedtenant";
            string Action = "UpgradeHostedTenantPlan";

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");
                    xtw.WriteElementString("PartnerToken", AccessTicket.Encrypt(PartnerId.ToString(), 1));
                    xtw.WriteElementString("AdminId", AdminId);
                    xtw.WriteElementString("UserPlan", UserPlan);
                    xtw.WriteElementString("StoragePlan", StoragePlan);
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result");
                        createResult = obj as Result;
                    }
                    xtw.Close();
                }
            }

            return createResult;
        }

        
        /// <summary>
        /// Builds the branding payload first. When it is null or empty, the method returns a Result
        /// holding only a Reason and sends nothing; otherwise the base64 payload from
        /// GetPartnerBrandingSetting goes out as BrandingSettings.
        /// </summary>
        public static Result ApplyPartnerBrandingToHostedTenant(string AccessPoint, Guid PartnerId, string AdminId)
        {
            Result createResult = new Result();

            string brandingString = GetPartnerBrandingSetting(PartnerId);
            string ServiceURI = AccessPoint + "/namespace/n.svc/brandinghostedtenan";
            string Action = "ApplyPartnerBrandingToHostedTenant";

            if (string.IsNullOrEmpty(brandingString))
            {
                createResult.Reason = "Failed to get branding setting";
                return createResult;
            }

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");
                    // The partner id appears twice in effect: encrypted in this token and
                    // implicitly in the branding read for it above.
                    xtw.WriteElementString("PartnerToken", AccessTicket.Encrypt(PartnerId.ToString(), 1));
                    xtw.WriteElementString("AdminId", AdminId);
                    xtw.WriteElementString("BrandingSettings", brandingString);
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result");
                        createResult = obj as Result;
                    }
                    xtw.Close();
                }
            }

            return createResult;
        }

        /// <summary>
        /// Same token and AdminId request as the ticket call, sent to licensehostedtenant with the
        /// default timeout.
        /// </summary>
        public static Result LicenseHostedTenant(string AccessPoint, Guid PartnerId, string AdminId)
        {
            Result createResult = new Result();

            string ServiceURI = AccessPoint + "/namespace/n.svc/licensehostedtenant";
            string Action = "LicenseHostedTenant";

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");
                    xtw.WriteElementString("PartnerToken", AccessTicket.Encrypt(PartnerId.ToString(), 1));
                    xtw.WriteElementString("AdminId", AdminId);
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result");
                        createResult = obj as Result;
                    }
                    xtw.Close();
                }
            }

            return createResult;
        }

        /// <summary>
        /// Identifies the caller by an encrypted cluster id instead of a partner id; AcctStatus and
        /// LicCount pass through as the given strings.
        /// </summary>
        public static Result PartnerAssignClusterLicense(string AccessPoint, Guid ClusterId, string AcctStatus, string LicCount)
        {
            Result createResult = new Result();

            string ServiceURI = AccessPoint + "/namespace/n.svc/partnerassignlic";
            string Action = "PartnerAssignClusterLicense";

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");
                    // The cluster Guid is encrypted the same way partner ids are for PartnerToken.
                    xtw.WriteElementString("ClusterToken", AccessTicket.Encrypt(ClusterId.ToString(), 1));
                    xtw.WriteElementString("AcctStatus", AcctStatus);
                    xtw.WriteElementString("LicCount", LicCount);
                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result");
                        createResult = obj as Result;
                    }
                    xtw.Close();
                }
            }

            return createResult;
        }

        /// <summary>
        /// Sends the encrypted partner token with the page URI and user id, and returns the
        /// deserialized Result or null.
        /// </summary>
        public static Result CreatePageAccessTicket(string AccessPoint, Guid PartnerId, string PageUri, string UserId)
        {
            Result createResult = new Result();

            string ServiceURI = AccessPoint + "/namespace/n.svc/createpageaccessticket";
            string Action = "CreatePageAccessTicket";

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xtw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement(Action, "http://tempuri.org/");
                    xtw.WriteElementString("PartnerToken", AccessTicket.Encrypt(PartnerId.ToString(), 1));
                    xtw.WriteElementString("PageUri", PageUri);
                    xtw.WriteElementString("UserId", UserId);

                    xtw.WriteEndElement();
                    xtw.WriteEndDocument();
                    xtw.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postData = reader.ReadToEnd();

                        object obj = HttpPost(ServiceURI, postData, createResult.GetType(), Action + "Result");
                        createResult = obj as Result;
                    }
                    xtw.Close();
                }
            }

            return createResult;
        }


        /// <summary>
        /// Turns the partner's branding settings into an XML document of Setting entries with Name
        /// and Value, and returns the whole document base64-encoded, or null when no settings list
        /// is found. Each Value is base64 of its own UTF-8 text, so any characters in it survive
        /// the hand-built XML, while names are appended as they are.
        /// </summary>
        public static string GetPartnerBrandingSetting(Guid PartnerId)
        {
            List<NamedValue > brandingSetting = ClusterSettings.GetUserSettings(PartnerId, ClusterSettings.m_TagBranding);
            if (brandingSetting == null)
                return null;

            // When set, this server is prefixed to image paths that start with either storage
            // prefix: with server S, "/storage/proxy.dn?x" becomes "S/storage/proxy.dn?x"; other
            // values stay unchanged.
            string PartnerImageServer = ConfigurationManager.AppSettings["PartnerImageServer"];

            StringBuilder brandingBuilder = new StringBuilder();
            brandingBuilder.Append("<?xml version='1.0' encoding='utf-8'?>");
            brandingBuilder.AppendLine("<TallanorCloudClusterBranding>");

            foreach (NamedValue elem in brandingSetting)
            {
                brandingBuilder.AppendLine("<Setting>");
                brandingBuilder.Append("<Name>");
                brandingBuilder.Append(elem.Name);
                brandingBuilder.Append("</Name>");
                brandingBuilder.Append("<Value>");

                //replace path for images on the portal side, if it is static serverd
                if (!string.IsNullOrEmpty(PartnerImageServer) && !string.IsNullOrEmpty(elem.Value) &&
                    elem.Value.StartsWith("/storage/u.svc/download.dn"))
                    elem.Value = PartnerImageServer + elem.Value;
                else if (!string.IsNullOrEmpty(PartnerImageServer) && !string.IsNullOrEmpty(elem.Value) &&
                   elem.Value.StartsWith("/storage/proxy.dn"))
                    elem.Value = PartnerImageServer + elem.Value;


                // elem.Value may have been rewritten in place above, so the NamedValue objects in
                // the list now hold the prefixed paths as well.
                string strBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(elem.Value));
                brandingBuilder.Append(strBase64);
                brandingBuilder.Append("</Value>");
                brandingBuilder.AppendLine("</Setting>");
            }

            brandingBuilder.AppendLine("</TallanorCloudClusterBranding>");

            // The outer base64 lets the whole document travel as the text of one element. An empty
            // settings list still yields the declaration and an empty root element.
            string encodedBranding = Convert.ToBase64String(Encoding.UTF8.GetBytes(brandingBuilder.ToString()));

            return encodedBranding;
        }

        /// <summary>
        /// Chooses the farm id for the request header: first the register_hosted_instances setting
        /// for the request's host, then the HostedFarmID app setting; null means no header is
        /// added.
        /// </summary>
        private static string GetFarmId(string uri)
        {
            string strFarm = null;

            string [] uriElem = uri.Split('/');
            string hostedUri = uriElem[0] + "//" + uriElem[2];

            // The last segment is compared case-insensitively, so the lowercase
            // createbackuphostedtenant path matches and the per-host lookup is skipped only for
            // that action; the lookup key is the lowercased scheme and host.
            if (string.Compare("CreateBackupHostedTenant", uriElem[uriElem.Length - 1], true) != 0)
            {
                strFarm = ClusterSettings.GetSingleSetting(hostedUri.ToLower(), "register_hosted_instances");
            }

            // An empty result, whether from the skipped lookup or a host with no entry, falls back
            // to the HostedFarmID app setting.
            if (string.IsNullOrEmpty(strFarm))
                strFarm = System.Configuration.ConfigurationManager.AppSettings["HostedFarmID"];

            return strFarm;
        }

        /// <summary>
        /// Posts body as UTF-8 XML and returns whatever GetObjectFromResponse makes of the reply:
        /// the object, null, or an error message string. A WebException while sending returns null
        /// at once without reading any reply.
        /// </summary>
        public static object HttpPost(string uri, string body, Type ObjectType, string ObjectTag, int timeOut = -1)
        {
            WebRequest webRequest = WebRequest.Create(uri);
            // -1 is the marker for keeping WebRequest's own default timeout; any other value, in
            // milliseconds, replaces it.
            if (timeOut != -1)
                webRequest.Timeout = timeOut;

            webRequest.ContentType = "application/xml; charset=utf-8";
            webRequest.Method = "POST";

            string strFarm = GetFarmId(uri);
                        
            if (!string.IsNullOrEmpty(strFarm))
            {
                // The header text is the farm id, a newline and the current UTC time in the "u"
                // pattern (yyyy-MM-dd HH:mm:ssZ), then encrypted, so each request carries a
                // time-stamped farm key.
                string farmKeyHeader = strFarm + "\n" + DateTime.Now.ToUniversalTime().ToString("u");
                webRequest.Headers["x-glad-farmkey"] = AccessTicket.Encrypt(farmKeyHeader, 1);
            }

            // The body is encoded to UTF-8 here, matching the charset declared in ContentType.
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            Stream os = null;
            try
            {
                // ContentLength is the UTF-8 byte count, not the string length, so non-ASCII
                // characters in the body are counted correctly.
                webRequest.ContentLength = bytes.Length;
                os = webRequest.GetRequestStream();
                os.Write(bytes, 0, bytes.Length);
                os.Flush();
            }
            catch (WebException ex)
            {
                Trace.WriteLine("failed : " + ex.Message);
                return null;
            }
            catch (Exception )
            {
            }
            finally
            {
                // The request stream is closed in finally whether or not writing succeeded, so the
                // body is complete before the response is requested below.
                if (os != null)
                {
                    os.Close();
                }
            }

            return GetObjectFromResponse(ObjectType, ObjectTag, webRequest);
        }

        /// <summary>
        /// Reads the reply as XML, moves to the first element named ObjectTag and deserializes from
        /// there with that tag and the fixed service namespace as root. Returns null when there is
        /// no response, stream or element, and the exception message string when reading or
        /// deserializing throws.
        /// </summary>
        private static object GetObjectFromResponse(Type ObjectType, string ObjectTag, WebRequest webRequest)
        {
            WebResponse webResponse = null;

            try
            {

                // The using disposes the response, and with it its stream, on every return path,
                // including the early nulls.
                using (webResponse = webRequest.GetResponse())
                {
                    if (webResponse == null)
                    {
                        return null;
                    }
                    // The stream is consumed by the XmlTextReader below and released when the
                    // response is disposed.
                    Stream stream1 = webResponse.GetResponseStream();
                    if (stream1 == null)
                    {
                        return null;
                    }

                    using (XmlTextReader reader = new XmlTextReader(stream1))
                    {
                        // A null XmlResolver stops the reader from fetching external DTDs or
                        // entities that the reply refers to.
                        reader.XmlResolver = null;

                        bool startElementFound = false;
                        while (reader.Read())
                        {
                            // IsStartElement moves past non-content nodes and compares the element
                            // name with ObjectTag, for example EnumHostedTenantsResult; any
                            // wrapper elements before it are simply skipped.
                            if (reader.IsStartElement(ObjectTag))
                            {
                                startElementFound = true;
                                break;
                            }
                        }

                        // Reaching the end without the tag means the reply carried no result
                        // element, which callers see as null.
                        if (!startElementFound)
                        {
                            return null;
                        }

                        // Root name and namespace must match the reply element; otherwise
                        // ReadObject throws and the catch below returns its message instead of an
                        // object.
                        DataContractSerializer dcs =
                            new DataContractSerializer(ObjectType, ObjectTag, "http://tempuri.org/");

                        return dcs.ReadObject(reader);
                    }
                }
            }
            catch (WebException ex)
            {
                Trace.WriteLine("failed " + ex.Message);
                // An HTTP error status raised by GetResponse arrives here as a WebException.
                // Returning its message lets CreateHostedTenant put it in Result.Reason, while
                // callers that cast with as see null.
                return ex.Message;
            }
            catch (Exception ex1)
            {
                // Deserialization and XML errors also come back as their message string rather
                // than as an exception.
                return ex1.Message;
            }
        }
    }
}
