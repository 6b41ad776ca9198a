// Namespace service stand-in: node performance (011 PerfMonitor, 029 TallanorCloudDiag, cmdlet Get-GceNodePerformance)
// and the system scan (026 ClusterScan).
using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading;
using user;

namespace NamespaceService
{
    public partial class NSService
    {
        /// <summary>
        /// This node's counters: requests served since the last call (RequestCount) and in all (TotalRequestCount),
        /// RequestTime the milliseconds this call took to gather them, the clients polling and the commands queued
        /// for devices, with the database counters of the user library.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "nodeperf", BodyStyle = WebMessageBodyStyle.WrappedResponse)]
        public NodePerformanceResult GetNodePerformance()
        {
            DateTime start = DateTime.Now;
            Count();
            NodePerformanceResult ret = new NodePerformanceResult();
            ret.NodeName = System.Net.Dns.GetHostName().ToLower();
            ret.TotalRequestCount = Interlocked.Read(ref m_TotalRequests);
            ret.RequestCount = Interlocked.Exchange(ref m_RequestCount, 0);
            lock (m_NodeRequests)
            {
                ret.RegisteredClientCount = m_PolledHosts.Count;
                int pending = 0;
                foreach (var q in m_NodeRequests.Values)
                    pending += q.Count;
                ret.PendingNodeRequests = pending;
            }
            ret.DBCounter = DBPerfMon.GetCounters();
            ret.RequestTime = (long)(DateTime.Now - start).TotalMilliseconds;
            ret.Success = true;
            return ret;
        }

        /// <summary>
        /// The user library's system scan (database, licence, build, this namespace, proxies, worker nodes, email,
        /// server agents, devices, tenant storage).
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "sysscan", BodyStyle = WebMessageBodyStyle.WrappedResponse)]
        public SysInfoResult SystemScan()
        {
            Count();
            return ScanSystem();
        }

        internal static SysInfoResult ScanSystem()
        {
            SysInfoResult ret = TallanorCloudDiag.ScanSystem();
            ret.HostName = System.Net.Dns.GetHostName().ToLower();
            return ret;
        }
    }
}
