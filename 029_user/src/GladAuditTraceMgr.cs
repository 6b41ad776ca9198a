/*
 * Routes audit trail writes and searches between the database-backed store and the proxied store.
 * Each write goes to exactly one of the two, chosen by GladDBAuditTrace.m_Enabled. Searches query
 * the database when it is enabled and, only for an installed app, also the proxied store,
 * appending its entries after the database ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web;

using System.Net.Sockets;

namespace user
{
    // AuditTrace
    public class GladAuditTraceMgr
    {
        public static bool AddAuditTrace(Guid DomainId, string UserId, string UserEmail, string FullName, 
            string Action, string Trace)
        {
            // When database auditing is on, the proxied store never receives the entry.
            if (GladDBAuditTrace.m_Enabled)
            {
                return GladDBAuditTrace.AddAuditTrace(DomainId, UserId, UserEmail, FullName, Action, Trace);
            }

            return GladProxiedAuditTrace.AddAuditTrace(DomainId, UserId, UserEmail, FullName, Action, Trace);
        }

        public static List<GladAuditEntry> Search(Guid DomainId, Guid UserId, string Field, string Filter,
                                        int StartPosition, int PageCount)
        {

            List<GladAuditEntry> ret = null;

            if (GladDBAuditTrace.m_Enabled)
            {
                ret = GladDBAuditTrace.Search(DomainId, UserId, Field,Filter, StartPosition, PageCount);
            }

            // Outside an installed app only the database result is returned, and that is null when
            // database auditing is off.
            if (!TallanorCloud.IsInstalledApp())
                return ret;

            List<GladAuditEntry> ret2 = GladProxiedAuditTrace.Search(DomainId, UserId, Field, Filter, StartPosition, PageCount);

            if (ret == null)
                return ret2;
            if (ret2 == null)
                return ret;

            // Appends into the list the database search returned, keeping the database entries
            // first.
            foreach (GladAuditEntry e in ret2)
                ret.Add(e);

            return ret;

        }

        public static List<GladAuditEntry> Search(Guid DomainId, Guid UserId, string Field, string Filter,
                                        int StartPosition, int PageCount, DateTime OldTime)
        {

            List<GladAuditEntry> ret = null;

            if (GladDBAuditTrace.m_Enabled)
            {
                ret = GladDBAuditTrace.Search(DomainId, UserId, Field, Filter, StartPosition, PageCount, OldTime);
            }

            if (!TallanorCloud.IsInstalledApp())
                return ret;

            // OldTime is passed only to the database search. The proxied search gets the same
            // arguments as in the overload without it.
            List<GladAuditEntry> ret2 = GladProxiedAuditTrace.Search(DomainId, UserId, Field, Filter, StartPosition, PageCount);

            if (ret == null)
                return ret2;
            if (ret2 == null)
                return ret;

            foreach (GladAuditEntry e in ret2)
                ret.Add(e);

            return ret;

        }


    }

}
