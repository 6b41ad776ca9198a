// Stand-in for the product's namespace service (/namespace/n.svc), which is not in this repository. It serves only the
// operations that the project's own callers send (client core 009/010, cmdlets 006 LorneVan, user library 029,
// PerfMonitor 011, ClusterScan 026), in their request and reply forms, and does the work through the user library:
// its users, tenants, settings and lock tables, FileSysWorker storage and identity tickets.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Threading;
using user;

namespace NamespaceService
{
    [ServiceContract(Namespace = "http://tempuri.org/")]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public partial class NSService
    {
        // Served requests: the counters nodeperf reports.
        static long m_TotalRequests = 0;
        static long m_RequestTicks = 0;
        static long m_RequestCount = 0;
        static DateTime m_CountStart = DateTime.Now;

        static string Hdr(string name)
        {
            return WcfRequest.Current.Headers[name];
        }

        static string Token
        {
            get { return Hdr("x-glad-token"); }
        }

        /// <summary>
        /// The signed-in user of the request's token (x-glad-token), or null with Reason set on the given result.
        /// </summary>
        static SingleUser CallerUser(Result ret)
        {
            return UserOfToken(Token, ret);
        }

        static SingleUser UserOfToken(string token, Result ret)
        {
            Count();
            if (string.IsNullOrEmpty(token) || !AccessTokenMgr.IsValidTicketToken(token))
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_TICKET.ToString();
                return null;
            }
            GuidResult gr = AccessTicket.GetUserGuidByIdentityTicket(token);
            LoginResult lr = FenlaLix.GetUserById(gr.Guid);
            if (lr == null || !lr.Success || lr.User == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_TICKET.ToString();
                return null;
            }
            if (!lr.User.IsActivated)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.BLOCKED_BY_ADMIN.ToString();
                return null;
            }
            return lr.User;
        }

        /// <summary>
        /// The caller must be an admin; a cluster admin (or a call with the installation's system token) may act on
        /// any tenant, a tenant admin on its own tenant only.
        /// </summary>
        static SingleUser CallerAdmin(Result ret, Guid DomainId)
        {
            SingleUser su = CallerUser(ret);
            if (su == null)
                return null;
            if (TallanorCloud.IsClusterAdmin(su.UserGuid.ToString()))
                return su;
            if (!su.IsAdmin || (DomainId != Guid.Empty && su.DomainId != DomainId))
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.ACCESS_DENIED.ToString();
                return null;
            }
            return su;
        }

        static void Count()
        {
            Interlocked.Increment(ref m_TotalRequests);
            Interlocked.Increment(ref m_RequestCount);
        }

        static Guid ParseGuid(string s)
        {
            Guid g;
            if (string.IsNullOrEmpty(s) || !Guid.TryParse(s, out g))
                return Guid.Empty;
            return g;
        }

        static T Fail<T>(T ret, string reason) where T : Result
        {
            ret.Success = false;
            ret.Reason = reason;
            return ret;
        }
    }
}
