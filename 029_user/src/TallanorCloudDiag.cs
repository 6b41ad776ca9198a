/*
 * Runs a fixed series of health checks over the cluster and gathers them into one SysInfoResult of
 * status nodes. ScanSystem calls each scan in turn, and each scan appends one or more SysInfoNode
 * entries with a name, a good, warning or error status, and a reason. Most scans catch their own
 * failures and report them as nodes, but an exception that escapes a scan stops the rest and marks
 * the whole result unsuccessful. The checks read cluster settings, call the local namespace and
 * storage services over HTTP, inspect devices and tenants, and send a test email. FormatBytes is a
 * shared size formatter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using System.Net;
using System.Net.Sockets;

using MySql.Data.MySqlClient;
using Npgsql;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;


using System.Xml;
using System.Xml.Serialization;


namespace user
{
    public class TallanorCloudDiag
    {
        /// <summary>
        /// Success is true only when every scan returns without throwing. Nodes added before a
        /// failing scan stay in InfoNodes alongside the Reason.
        /// </summary>
        public static SysInfoResult ScanSystem()
        {
            SysInfoResult sir = new SysInfoResult();
            sir.InfoNodes = new List<SysInfoNode>();

            try
            {
                // The order of these calls sets the order of nodes in the result. ScanDatabase
                // runs first, and its settings calls are not wrapped in a try, so any exception
                // they raise ends the run with that message.
                ScanDatabase(sir);
                ScanLicense(sir);
                ScanServerBuild(sir);
                ScanNameSpace(sir);
                ScanUploadDownloadProxy(sir);
                ScanWorkerNodesConfigure(sir);
                ScanEmailSvc(sir);
                ScanServerAgents(sir);
                ScanDevices(sir);
                ScanTenantStorage(sir);

                sir.Success = true;
            }
            catch (Exception ex)
            {
                sir.Success = false;
                sir.Reason = ex.Message;
            }

            return sir;
        }

        /// <summary>
        /// Grades the running assembly's version as an approximate build age. A major version of 7
        /// or lower is always an error.
        /// </summary>
        private static void ScanServerBuild(SysInfoResult sir)
        {
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            SysInfoNode sin = new SysInfoNode();
            sin.Name = SysInfoName.server_ver;

            if (v.Major <= 7)
            {
                sin.Status = SysInfoStatus.error;
                sin.Reason = "Server build is too old, please upgrade.";
                sir.InfoNodes.Add(sin);
                return;
            }

            // The build date is estimated from the version: each major step above 8 adds one year
            // to the base year, the minor number becomes the month, and the day is fixed at 15. A
            // minor of 0 or above 12 makes the DateTime constructor throw, which ends ScanSystem
            // with a failure.
            DateTime dtBuild = new DateTime(2017 + v.Major - 8, v.Minor, 15);
            TimeSpan span = DateTime.Now - dtBuild;

            // Age bands are tested in order: over 100 days is an error, over 30 days a warning,
            // otherwise good. For example, an estimated age of 45 days gives the upgrade warning.
            if (span.TotalDays > 100)
            {
                sin.Status = SysInfoStatus.error;
                sin.Reason = "Server build is too old, please upgrade.";
            }
            else if (span.TotalDays > 30)
            {
                sin.Status = SysInfoStatus.warning;
                sin.Reason = "There is newer server build you can upgrade.";
            }   
            else
            {
                sin.Status = SysInfoStatus.good;
                sin.Reason = "";
            }
            sir.InfoNodes.Add(sin);
            return;
        }

        /// <summary>
        /// Checks the namespace application by fetching its nodeperf report and grading the
        /// returned timings and queue lengths.
        /// </summary>
        private static void ScanNameSpace(SysInfoResult sir)
        {
            SysInfoNode sin = new SysInfoNode();
            sin.Name = SysInfoName.ns_app;

            try
            {
                string ns = LoadBalancer.LocalNamespaceServer + "nodeperf";

                // GetResponse throws on connection failures and on HTTP error statuses, and the
                // catch below turns either into an error node whose reason is the exception
                // message.
                System.Net.HttpWebRequest webReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(ns);
                webReq.Method = "GET";

                NodePerformanceResult r = new NodePerformanceResult();

                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)webReq.GetResponse())
                {
                    using (System.IO.Stream respST = resp.GetResponseStream())
                    {
                        if (respST == null)
                        {
                            sin.Status = SysInfoStatus.error;
                            sin.Reason = "Failed to verify: empty response from namespace application.";
                            sir.InfoNodes.Add(sin);
                            return;
                        }

                        using (XmlReader reader = XmlReader.Create(respST))
                        {
                            // The reader is advanced to the GetNodePerformanceResult element so
                            // the serializer starts at that root. Its name and namespace must
                            // match those passed to DataContractSerializer, or ReadObject throws
                            // and the catch reports an error.
                            while (reader.Read())
                            {
                                if (reader.IsStartElement("GetNodePerformanceResult"))
                                {
                                    break;
                                }
                            }
                            DataContractSerializer serializer = new DataContractSerializer(r.GetType(), "GetNodePerformanceResult", "http://tempuri.org/");
                            r = serializer.ReadObject(reader) as NodePerformanceResult;
                        }
                    }
                }

                // Branches are tested in order and the first match wins; RequestTime is compared
                // in milliseconds, in line with the messages. Example: success, RequestTime 1200
                // and empty queues give the one-second warning, while RequestTime 300 with a poll
                // queue of 8 gives the queued-task warning. A null r from the as cast throws here
                // and lands in the catch.
                if (r.Success == false)
                {
                    sin.Status = SysInfoStatus.error;
                    sin.Reason = "Failed to scan: " + r.Reason;
                }
                else if (r.RequestTime > 5000)
                {
                    sin.Status = SysInfoStatus.error;
                    sin.Reason = "Response takes more than 5 seconds to process.";
                }
                else if (r.RequestTime > 1000)
                {
                    sin.Status = SysInfoStatus.warning;
                    sin.Reason = "Response takes more than 1 second to process.";
                }
                else if (r.PendingHighPriorityDirRequest > 5 || r.PollStatusQueueLength > 5 || r.FireChangesQueueLength > 5)
                {
                    sin.Status = SysInfoStatus.warning;
                    sin.Reason = "Aync task queued up.";
                }
                else if (r.PollStatusQueueLength > 15)
                {
                    sin.Status = SysInfoStatus.warning;
                    sin.Reason = "Too many devices polling change notifications.";
                }
                else if (r.PendingNodeRequests > 15)
                {
                    sin.Status = SysInfoStatus.warning;
                    sin.Reason = "Too many devices proxied commands in queue.";
                }
                else
                {
                    sin.Status = SysInfoStatus.good;
                    sin.Reason = "";
                }
            }
            catch (Exception ex)
            {
                sin.Status = SysInfoStatus.error;
                sin.Reason = "Failed to verify: " + ex.Message;

            }
            sir.InfoNodes.Add(sin);

            return;
        }

        /// <summary>
        /// Checks the storage application the same way as ScanNameSpace, using its proxyperf
        /// report.
        /// </summary>
        private static void ScanUploadDownloadProxy(SysInfoResult sir)
        {
            SysInfoNode sin = new SysInfoNode();
            sin.Name = SysInfoName.storage_app;

            try
            {
                // The storage URL is derived from the namespace server URL by swapping the service
                // segment. If that segment is absent, the request goes to the namespace URL with
                // proxyperf appended.
                string proxy = LoadBalancer.LocalNamespaceServer.Replace("namespace/n.svc/", "storage/u.svc/") + "proxyperf";
                System.Net.HttpWebRequest webReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(proxy);
                webReq.Method = "GET";

                UploadDownloadProxyPerformanceResult r = new UploadDownloadProxyPerformanceResult();

                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)webReq.GetResponse())
                {
                    using (System.IO.Stream respST = resp.GetResponseStream())
                    {
                        if (respST == null)
                        {
                            sin.Status = SysInfoStatus.error;
                            sin.Reason = "Failed to verify: empty response from storage application.";
                            sir.InfoNodes.Add(sin);
                            return;
                        }

                        using (XmlReader reader = XmlReader.Create(respST))
                        {
                            while (reader.Read())
                            {
                                if (reader.IsStartElement("ProxyPerfResult"))
                                {
                                    break;
                                }
                            }
                            DataContractSerializer serializer = new DataContractSerializer(r.GetType(), "ProxyPerfResult", "http://tempuri.org/");
                            r = serializer.ReadObject(reader) as UploadDownloadProxyPerformanceResult;
                        }
                    }
                }

                // A reported failure is an error carrying the service's own reason, and more than
                // 20 pending requests is a warning.
                if (r.Success == false)
                {
                    sin.Status = SysInfoStatus.error;
                    sin.Reason = "Failed to scan: " + r.Reason;
                }
                else if (r.RequestCount > 20)
                {
                    sin.Status = SysInfoStatus.warning;
                    sin.Reason = "Too many pending requests.";
                }
                else
                {
                    sin.Status = SysInfoStatus.good;
                    sin.Reason = "";
                }
            }
            catch (Exception ex)
            {
                sin.Status = SysInfoStatus.error;
                sin.Reason = "Failed to verify: " + ex.Message;

            }
            sir.InfoNodes.Add(sin);

            return;
        }

        /// <summary>
        /// Checks each worker node's external URL and adds one node per worker. With no workers, a
        /// single error node is added instead.
        /// </summary>
        private static void ScanWorkerNodesConfigure(SysInfoResult sir)
        {
            List<LoadbalanceInfo> workerNodes = LoadBalancer.GetWorkerNodes();
            if (workerNodes == null || workerNodes.Count == 0)
            {
                SysInfoNode sin = new SysInfoNode();
                sin.Name = SysInfoName.LoadBalance;
                sin.Status = SysInfoStatus.error;
                sin.Reason = "No worker node was found."; 
                sir.InfoNodes.Add(sin);
                return;
            }

            foreach (LoadbalanceInfo node in workerNodes)
            {
                SysInfoNode sin = new SysInfoNode();
                sin.Name = SysInfoName.LoadBalance;
                sin.InstanceName = node.m_NodeName;

                // A trimmed value that differs from the raw one means leading or trailing
                // whitespace. This check and the other failing checks return from the method, so
                // workers later in the list get no node at all.
                if (string.Compare(node.NodeRootUri.Trim(), node.NodeRootUri) != 0)
                {
                    sin.Status = SysInfoStatus.error;
                    sin.Reason = "External URL contains space.";
                    sir.InfoNodes.Add(sin);
                    return;
                }

                // new Uri throws on a malformed URL; that exception is not caught here and ends
                // ScanSystem.
                Uri addressUri = new Uri(node.NodeRootUri);
                // A DNS host with a dot somewhere in the URL must use https, or it gets a warning.
                // An IP host, or a URL with no dot such as a bare machine name, is an error.
                if (addressUri.HostNameType == UriHostNameType.Dns && node.NodeRootUri.Contains("."))
                { 
                    if (string.Compare(addressUri.Scheme, @"https", true) != 0)
                    {
                        sin.Status = SysInfoStatus.warning;
                        sin.Reason = "External URL is not configured to use SSL.";
                        sir.InfoNodes.Add(sin);
                        return;
                    }
                }
                else
                {
                    sin.Status = SysInfoStatus.error;
                    sin.Reason = "External url is not configured to allow remote access.";
                    sir.InfoNodes.Add(sin);
                    return;
                }

                sin.Status = SysInfoStatus.good;
                sin.Reason = "";
                sir.InfoNodes.Add(sin);
            }

            return;
        }

        /// <summary>
        /// Formats a byte count with the largest unit it reaches, trying GB, MB, KB, then Bytes
        /// with divisors from 1024^3 down to 1. Example: 1536 is below 1024^2 but at least 1024, so
        /// it prints "1.5 KB", and 5 prints "5 Bytes". Zero or a negative count passes no test and
        /// returns "0 Bytes". The ##.## format drops trailing zeros, so 1024 prints "1 KB".
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            string[] Suffix = { "GB", "MB", "KB", "Bytes" };
            long num = (long)Math.Pow(1024, Suffix.Length - 1);
            foreach (string szunit in Suffix)
            {
                if (bytes >= num)
                    return String.Format("{0:##.##} {1}", decimal.Divide(bytes, num), szunit);

                num = num / 1024;
            }
            return "0 Bytes";
        }

        /// <summary>
        /// Checks every tenant's home storage: two tenants pointing at the same storage is an
        /// error, and usage above 90% of quota is a warning. Tenants with no home storage setting,
        /// or whose descriptor fails to parse, are skipped.
        /// </summary>
        private static void ScanTenantStorage(SysInfoResult sir)
        {
            SysInfoNode sin = new SysInfoNode();
            sin.Name = SysInfoName.tenant_storage;
            // bIsOK is set once any problem node has been added; only when it stays false is a
            // single good node added at the end.
            bool bIsOK = false;

            List<GladTeam> teams = GladTeamsManager.GetAllTeams();
            Dictionary<string, GladTeam> stgs = new Dictionary<string, GladTeam>();
            if (teams == null)
            {
                sin.Status = SysInfoStatus.warning;
                sin.Reason = "Failed to scan.";
                sir.InfoNodes.Add(sin);
                return;
            }
            foreach (GladTeam gt in teams)
            {
                try
                {
                    string cfg = ClusterSettings.GetSingleUserSetting(gt.DomainId, Common.HomeStorageServiceString, "service_storage");
                    if(string.IsNullOrEmpty(cfg))
                    {
                        continue;
                    }
                   VelteZoDescriptor gsd = new VelteZoDescriptor();
                   gsd.fromXml(cfg);

                   // The identity key joins the endpoint with each non-empty access point, bucket,
                   // folder, region and access key id, lower-cased and separated by newlines, so
                   // tenants that differ only in letter case still collide. A null Endpoint throws
                   // here, and the catch skips that tenant.
                   String stgCfgKey = gsd.Endpoint.ToLower(); 
                   if (!string.IsNullOrEmpty(gsd.AccessPoint)) stgCfgKey = stgCfgKey + "\n" + gsd.AccessPoint.ToLower();
                   if (!string.IsNullOrEmpty(gsd.Bucket)) stgCfgKey = stgCfgKey + "\n" + gsd.Bucket.ToLower();
                   if (!string.IsNullOrEmpty(gsd.Folder)) stgCfgKey = stgCfgKey + "\n" + gsd.Folder.ToLower();
                   if (!string.IsNullOrEmpty(gsd.StorageRegion)) stgCfgKey = stgCfgKey + "\n" + gsd.StorageRegion.ToLower();
                   if (!string.IsNullOrEmpty(gsd.AccessKeyId)) stgCfgKey = stgCfgKey + "\n" + gsd.AccessKeyId.ToLower();

                   // The first tenant seen with a key owns it, and each later tenant with the same
                   // key gets an error node naming that first tenant.
                   if (stgs.ContainsKey(stgCfgKey))
                   {
                       GladTeam orgTeam = stgs[stgCfgKey];
                       sin = new SysInfoNode();
                       sin.Name = SysInfoName.tenant_storage;
                       sin.InstanceName = gt.Orgnization + " - " + gt.Email;
                       sin.Status = SysInfoStatus.error;
                       sin.Reason = @"Share the same storage with:" + orgTeam.Orgnization + " - " + orgTeam.Email + ". ";
                       sir.InfoNodes.Add(sin);
                       bIsOK = true;
                   }
                   else
                   {
                       stgs[stgCfgKey] = gt;

                       // Quota is in gigabytes, and zero means no check. Example: Quota 10 gives
                       // 10737418240 bytes, with a warning once QuotaUsed exceeds 9663676416.
                       if (gt.Quota != 0)
                       {
                           long bytes = gt.Quota * 1024 * 1024 * 1024;
                           if (gt.QuotaUsed > bytes * 9 / 10)
                           {
                               sin = new SysInfoNode();
                               sin.Name = SysInfoName.tenant_storage;
                               sin.InstanceName = gt.Orgnization + " - " + gt.Email;
                               sin.Status = SysInfoStatus.warning;
                               sin.Reason = @"Reaching quota limit:" + FormatBytes(gt.QuotaUsed) + "/" + gt.Quota + "(GB).";
                               sir.InfoNodes.Add(sin);
                               bIsOK = true;
                           }
                       }
                   }
                }
                catch (Exception)
                {
                }
            }

            if (bIsOK == false)
            {
                sin = new SysInfoNode();
                sin.Status = SysInfoStatus.good;
                sin.Reason = "";
                sin.Name = SysInfoName.tenant_storage;
                sir.InfoNodes.Add(sin);
            }
        }


        /// <summary>
        /// Reports server agent devices that have not reported for over an hour, or whose sync
        /// status is not InSync, with one warning node each.
        /// </summary>
        private static void ScanServerAgents(SysInfoResult sir)
        {
            SysInfoNode sin = new SysInfoNode();
            sin.Name = SysInfoName.server_agent;
            bool bIsOK = false;

            List<GladDBDeviceNode> devices = GladDBDevices.GetDevicesByType("Server Agent");
            if (devices == null)
            {
                sin.Status = SysInfoStatus.warning;
                sin.Reason = "failed to scan";
                sir.InfoNodes.Add(sin);
                return;
            }
            foreach (GladDBDeviceNode device in devices)
            {
                try
                {
                    // LastReport is parsed with the current culture; an unparsable value throws,
                    // and that device is skipped without a node.
                    DateTime dtLastReport = DateTime.Parse(device.LastReport);
                    if ((DateTime.Now - dtLastReport).TotalHours > 1.0)
                    {
                        sin = new SysInfoNode();
                        sin.Name = SysInfoName.server_agent;
                        sin.InstanceName = device.HostName;
                        sin.Status = SysInfoStatus.warning;
                        sin.Reason = @"Disconnected for more than 1 hour.";
                        sir.InfoNodes.Add(sin);
                        bIsOK = true;
                    }
                    else if (device.SyncStatus != (int)SyncSetStatus.InSync)
                    {
                        sin = new SysInfoNode();
                        sin.Name = SysInfoName.server_agent;
                        sin.InstanceName = device.HostName;
                        sin.Status = SysInfoStatus.warning;
                        sin.Reason = @"Syncing issue detected.";
                        sir.InfoNodes.Add(sin);
                        bIsOK = true;
                    }
                }
                catch (Exception ex)
                {
                }
            }

            // With no problems, including an empty device list, the original node is reused as the
            // good node, and its Reason is never set on this path.
            if (bIsOK == false)
            {
                sin.Status = SysInfoStatus.good;
                sir.InfoNodes.Add(sin);
            }
        }

        /// <summary>
        /// Summarises devices from GetBadDeviceList as one node: a warning with their count when
        /// any exist, good when none exist, and a warning when the list could not be read.
        /// </summary>
        private static void ScanDevices(SysInfoResult sir)
        {
            SysInfoNode sin = new SysInfoNode();
            sin.Name = SysInfoName.device;

            List<GladDBDeviceNode> devices = GladDBDevices.GetBadDeviceList();
            if (devices == null)
            {
                sin.Status = SysInfoStatus.warning;
                sin.Reason = "Failed to scan.";
                sir.InfoNodes.Add(sin);
            }
            else if (devices.Count == 0)
            {
                sin.Status = SysInfoStatus.good;
                sin.Reason = "";
                sir.InfoNodes.Add(sin);
            }
            else
            {
                sin.Status = SysInfoStatus.warning;
                sin.Reason = "Sync task on " + devices.Count + " Devices are either failed or paused, file will not be synced until the issue is resolved. ";
                sir.InfoNodes.Add(sin);
            }
        }


        /// <summary>
        /// Verifies a database round trip by writing the current time to a DBVerify setting and
        /// reading it back, with up to three attempts. The node starts as an error and switches to
        /// good only on a case-insensitive match, so three mismatches leave the error.
        /// </summary>
        private static void ScanDatabase(SysInfoResult sir)
        {
            SysInfoNode sin = new SysInfoNode();
            sin.Name = SysInfoName.database;
            sin.Status = SysInfoStatus.error;
            sin.Reason = "Failed to read to/write from database.";

            // The timestamp is formatted once, so every attempt writes and expects the same
            // string.
            string dateNow = DateTime.Now.ToString();
            for (int i = 0; i < 3; i++)
            {
                ClusterSettings.AddOrUpdateSetting("DBVerify", dateNow, "DBVerify");

                string savedDate = ClusterSettings.GetSingleSetting("DBVerify", "DBVerify");
                if (!string.IsNullOrEmpty(savedDate) && string.Compare(savedDate, dateNow, true) == 0)
                {
                    sin.Status = SysInfoStatus.good;
                    sin.Reason = "";
                    break;
                }
            }

            sir.InfoNodes.Add(sin);
        }

        /// <summary>
        /// Grades licensing. A stored license string is decrypted and must split into exactly four
        /// newline-separated lines, with the first equal to a fixed identifier and the third a date
        /// parsed as the expiry. Any other shape falls through to the unlicensed warning, and a
        /// decrypt or parse exception gives the bad-string warning.
        /// </summary>
        private static void ScanLicense(SysInfoResult sir)
        {
            string LicenseStr = ClusterSettings.GetSingleSetting("LicenseString", "cluster_settings");
            SysInfoNode sin = new SysInfoNode();
            sin.Name = SysInfoName.license;

            if (!string.IsNullOrEmpty(LicenseStr))
            {                
                try
                {
                    LicenseStr = AccessTicket.Decrypt(LicenseStr, 1);
                    if (!string.IsNullOrEmpty(LicenseStr))
                    {
                        string[] lines = LicenseStr.Split('\n');
                        if (lines.Length == 4)
                        {
                            if (lines[0] == "66700816-A981-48B1-9E1D-BA70CA4E1861")
                            {
                                DateTime dateExpire = DateTime.Parse(lines[2]);

                                TimeSpan span = dateExpire - DateTime.Now;
                                // More than 30 days left is good. Otherwise a warning shows the
                                // whole days left, truncated toward zero: 12.7 days prints 12, and
                                // an expired license prints zero or a negative number.
                                if (span.TotalDays > 30)
                                {
                                    sin.Status = SysInfoStatus.good;
                                    sir.InfoNodes.Add(sin);
                                }
                                else
                                {
                                    sin.Status = SysInfoStatus.warning;
                                    sin.Reason = "License expiring in " + (int)span.TotalDays + " days.";
                                    sir.InfoNodes.Add(sin);
                                }

                                return;
                            }
                        }
                    }

                    sin.Status = SysInfoStatus.warning;
                    sin.Reason = "Cluster is not currently licensed.";
                    sir.InfoNodes.Add(sin);
                }
                catch (Exception ex)
                {
                    sin.Status = SysInfoStatus.warning;
                    sin.Reason = "Cluster is not currently licensed: bad license string.";
                    sir.InfoNodes.Add(sin);
                }
            }
            else
            {
                // Without a license string, an enterprise endpoint on the local namespace URL
                // means a license string must be entered. Otherwise the enterprise account status
                // decides: licensed is good, trial is a warning, and anything else is an error.
                string endPoint = ClusterSettings.GetSingleSetting("EntEndPoint","clsuster_ent_profile");
                if (!string.IsNullOrEmpty(endPoint) && endPoint.StartsWith("http://localhost/namespace"))
                {
                    sin.Status = SysInfoStatus.warning;
                    sin.Reason = "Cluster is not currently licensed: license string is needed.";
                    sir.InfoNodes.Add(sin);
                    return;
                }

                int trialDays = 0;
                EntAccountStatus ent = GladEntProfile.GetAccountStatus(out trialDays);
                if (ent == EntAccountStatus.licensed)
                {
                    sin.Status = SysInfoStatus.good;
                    sir.InfoNodes.Add(sin);
                }
                else if (ent == EntAccountStatus.intrial)
                {
                    sin.Status = SysInfoStatus.warning;
                    sin.Reason = "Cluster is not currently licensed. It is running in trial mode.";
                    sir.InfoNodes.Add(sin);
                }
                else
                {
                    sin.Status = SysInfoStatus.error;
                    sin.Reason = "Cluster is not currently licensed.";
                    sir.InfoNodes.Add(sin);
                }
            }
        }

        /// <summary>
        /// Sends a test email to the default admin account. When no default admin id is configured,
        /// the method returns without adding any node, and an exception also ends it without a
        /// node, so this check can be absent from the result.
        /// </summary>
        private static void ScanEmailSvc(SysInfoResult sir)
        {
            SysInfoNode sin = new SysInfoNode();
            sin.Name = SysInfoName.emain_svc;

            string adminIdStr = ClusterSettings.GetSingleSetting("default_admin_id", "default_domain_auth");
            if (string.IsNullOrEmpty(adminIdStr)) return;
            try
            {
                SingleUser userObject = FenlaLix.GetUserObject(new Guid(adminIdStr));
                if (userObject == null)
                {
                    sin.Status = SysInfoStatus.error;
                    sin.Reason = "Invalid default admin account.";
                    sir.InfoNodes.Add(sin);
                    return;
                }

                // A return value of 0 is treated as success, and any other value as a failed send.
                int Count = EmailUtils.AsyncSendCustomerEmail(Guid.Empty, userObject.Email,
                    "Test Email", "This is a test email",false,null,null);
                if (Count == 0)
                {
                    sin.Status = SysInfoStatus.good;
                    sir.InfoNodes.Add(sin);
                }
                else
                {
                    sin.Status = SysInfoStatus.error;
                    sin.Reason = "Failed to send email.";
                    sir.InfoNodes.Add(sin);
                }
            }
            catch (Exception ex) { }
        }
    }
}
