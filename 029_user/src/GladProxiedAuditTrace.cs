/*
 * Forwards audit-trail writes and searches to the hosts manager service through a HostsMgrClient
 * that is created and disposed within each call. Any exception is written to Trace with the domain
 * and user ids, then returned as false or null. Search turns the service's text reply into
 * GladAuditEntry objects, one per newline-separated line with tab-separated fields.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace user
{
    public class GladProxiedAuditTrace
    {
        /// <summary>
        /// Returns the service's own result. False means either the service refused the entry or
        /// the call threw.
        /// </summary>
        public static bool AddAuditTrace(Guid DomainId, string UserId, string UserEmail, string FullName, string action, string Trace)
        {
            try
            {
                using (HostsMgrClient hostMgr = new HostsMgrClient())
                {
                    return hostMgr.AddAuditTrace(DomainId, UserId, UserEmail, FullName, action, Trace);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[Indexer]AddAuditTrace,ex:" + DomainId.ToString() + "," + UserId + "," + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// StartPosition and PageCount are passed through unchanged, so paging is done by the
        /// service.
        /// </summary>
        public static List<GladAuditEntry> Search(Guid DomainId, Guid UserId,
            string Field, string Filter,
            int StartPosition, int PageCount)
        {
            try
            {
                using (HostsMgrClient hostMgr = new HostsMgrClient())
                {
                    string result = hostMgr.SearchAudit(DomainId, UserId, Field, Filter, StartPosition, PageCount);
                    // A null reply is passed on as null, the same value callers get after an
                    // exception.
                    if (result == null) return null;

                    List<GladAuditEntry> ret = new List<GladAuditEntry>();

                    string[] list = result.Split(new char[] { '\n' });

                    foreach (string entry in list)
                    {
                        GladAuditEntry e = new GladAuditEntry();

                        string[] items = entry.Split(new char[] { '\t' });
                        // Only lines with exactly six tab fields are used. For example,
                        // "u1\ta@b\tAnn\tlogin\tok\tt0" fills all six members, while an empty
                        // trailing line after the last '\n' is skipped.
                        if (items.Length != 6) continue;

                        e.UserId = items[0];
                        e.UserEmail = items[1];
                        e.FullName = items[2];
                        e.Action = items[3];
                        e.Trace = items[4];
                        e.TraceTime = items[5];

                        ret.Add(e);
                    }

                    return ret;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Indexer]Search,ex:" + DomainId.ToString() + "," + UserId + "," + ex.Message);
            }

            return null;
        }
    }
}
