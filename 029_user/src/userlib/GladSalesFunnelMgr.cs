/*
 * Reads sales-funnel and audit rows from views and tables in the logging schema and maps them into
 * GladSalesFunnel and GladSalesAudit lists. Each query method builds a command through the
 * GladLogginDB helpers, binds any parameter, fetches a DataTable and passes it to one of two
 * mapping methods. A failed query is logged and returns null, while a query with no rows returns
 * an empty list, so callers need to tell these two cases apart. Both mappers skip a row whose
 * required fields cannot be read. The funnel mapper fills missing or unreadable optional fields
 * with an empty string or -1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;

using System.Data.Common;

namespace userlib
{
    public class GladSalesFunnelMgr : user.GladLogginDB
    {
        public static List<GladSalesFunnel> GetFunnelByEmailName(string email)
        {
            try
            {
                using (System.Data.Common.DbCommand cmd = user.GladLogginDB.CreateDBCmd(@"SELECT * FROM logging.view_salesfunnel where UserEmail like @Pattern limit 100"))
                {
                    // An empty or null email gives the pattern "%%", which matches every non-null
                    // UserEmail up to the limit.
                    user.GladLogginDB.AddParameter(cmd, "Pattern", "%"+email+"%");
                    DataTable dt = user.GladLogginDB.GetData(cmd);
                    return GetSalesFunnelFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                // Errors from building or running the command end up here. The exception message
                // is logged and the method falls through to return null.
                Trace.WriteLine("TableExists, except:" + ex.Message);
            }

            return null;
        }
        public static List<GladSalesFunnel> GetFunnelGceReady()
        {
            try
            {
                // Without an ORDER BY, which 100 rows come back is up to the database. The same
                // applies to the other view queries capped at 100.
                using (System.Data.Common.DbCommand cmd = user.GladLogginDB.CreateDBCmd(@"SELECT * FROM logging.view_funnel_gceready limit 100"))
                {
                    DataTable dt = user.GladLogginDB.GetData(cmd);
                    return GetSalesFunnelFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("TableExists, except:" + ex.Message);
            }

            return null;
        }
        public static List<GladSalesFunnel> GetFunnelFailedInstallConfig()
        {
            try
            {
                // Same shape as GetFunnelGceReady, differing only in the view that is read.
                using (System.Data.Common.DbCommand cmd = user.GladLogginDB.CreateDBCmd(@"SELECT * FROM logging.view_funnel_failed_install_or_config limit 100"))
                {
                    DataTable dt = user.GladLogginDB.GetData(cmd);
                    return GetSalesFunnelFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("TableExists, except:" + ex.Message);
            }

            return null;
        }
        public static List<GladSalesFunnel> GetFunnelFailedInstall()
        {
            try
            {
                // Same shape as GetFunnelGceReady, differing only in the view that is read.
                using (System.Data.Common.DbCommand cmd = user.GladLogginDB.CreateDBCmd(@"SELECT * FROM logging.view_funnel_failed_install limit 100"))
                {
                    DataTable dt = user.GladLogginDB.GetData(cmd);
                    return GetSalesFunnelFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("TableExists, except:" + ex.Message);
            }

            return null;
        }
        public static List<GladSalesFunnel> GetFunnelFailedConfig()
        {
            try
            {
                // Same shape as GetFunnelGceReady, differing only in the view that is read.
                using (System.Data.Common.DbCommand cmd = user.GladLogginDB.CreateDBCmd(@"SELECT * FROM logging.view_funnel_failed_config limit 100"))
                {
                    DataTable dt = user.GladLogginDB.GetData(cmd);
                    return GetSalesFunnelFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("TableExists, except:" + ex.Message);
            }

            return null;
        }
        public static List<GladSalesFunnel> GetTop100SalesFunnel()
        {
            try
            {
                // The whole sales-funnel view with no filter, capped at 100 rows.
                using (System.Data.Common.DbCommand cmd = user.GladLogginDB.CreateDBCmd(@"SELECT * FROM logging.view_salesfunnel limit 100"))
                {
                    DataTable dt = user.GladLogginDB.GetData(cmd);
                    return GetSalesFunnelFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("TableExists, except:" + ex.Message);
            }

            return null;
        }
        public static List<GladSalesFunnel> GetLastNDaysSalesFunnel(int n)
        {
            try
            {
                // Unlike the other funnel queries, this one has no row limit, so a large n can
                // return the whole view.
                using (System.Data.Common.DbCommand cmd = user.GladLogginDB.CreateDBCmd(@"SELECT * FROM logging.view_salesfunnel where timestamp > @time"))
                {
                    // n whole days back from local time now. For example, n = 7 at noon on a given
                    // day keeps rows later than noon seven days earlier. n = 0 sets the cutoff at
                    // now, and a negative n puts the cutoff in the future.
                    TimeSpan ts = new TimeSpan(n, 0, 0, 0);
                    user.GladLogginDB.AddParameter(cmd, "time",DateTime.Now.Subtract(ts));
                    DataTable dt = user.GladLogginDB.GetData(cmd);
                    return GetSalesFunnelFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("TableExists, except:" + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns null only for a null table. Otherwise it returns a list that may be shorter than
        /// the table, because rows that fail on a required field are dropped without notice.
        /// </summary>
        public static List<GladSalesFunnel> GetSalesFunnelFromDataTable(DataTable dt)
        {
            if (dt == null) return null;

            List<GladSalesFunnel> its = new List<GladSalesFunnel>();

            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    GladSalesFunnel item = new GladSalesFunnel();

                    // UserId must be a string holding a valid Guid. Otherwise the cast or the Guid
                    // constructor throws, and the outer catch drops the whole row.
                    string s = (string)dr["UserId"];
                    item.UserId = new Guid(s);
                    try
                    {
                        // The optional string fields become "" when they hold DBNull, when the
                        // column is missing, or when the value cannot be cast to string.
                        if (dr["UserEmail"] == System.DBNull.Value)
                        {
                            item.UserEmail = "";
                        }
                        else
                        {
                            item.UserEmail = (string)dr["UserEmail"];
                        }
                    }
                    catch (Exception ex2)
                    {
                        item.UserEmail = "";
                    }

                    try
                    {
                        if (dr["Trace"] == System.DBNull.Value)
                        {
                            item.Trace = "";
                        }
                        else
                        {
                            item.Trace = (string)dr["Trace"];
                        }
                    }
                    catch (Exception ex2)
                    {
                        item.Trace = "";
                    }
                    
                    
                    // timestamp is required like UserId. It sits outside any inner try, so a
                    // DBNull or non-DateTime value drops the row.
                    item.timestamp = (DateTime)dr["timestamp"];

                    try
                    {
                        if (dr["PortalScore"] == System.DBNull.Value)
                        {
                            item.PortalScore = -1;
                        }
                        else
                        {
                            // Unboxing needs an exact Int64. A column of another numeric type
                            // throws, is caught, and gives -1, the same value as a null score.
                            item.PortalScore = (Int64)dr["PortalScore"];
                        }
                    }
                    catch (Exception ex2)
                    {
                        item.PortalScore = -1;
                    }

                    
                // From here on, -1 marks a count or score that is absent or unreadable, which
                // keeps it distinct from a real 0.
                try
                {
                    if (dr["DownloadPage"] == System.DBNull.Value)
                    {
                        item.DownloadPage = -1;
                    }
                    else
                    {
                        item.DownloadPage= (Int64)dr["DownloadPage"];
                    }
                }
                catch (Exception ex2)
                {
                    item.DownloadPage= -1;
                }

                try
                {
                    if (dr["DownloadScore"] == System.DBNull.Value)
                    {
                        item.DownloadScore = -1;
                    }
                    else
                    {
                        item.DownloadScore = (Int64)dr["DownloadScore"];
                    }
                }
                catch (Exception ex2)
                {
                    item.DownloadScore = -1;
                }

                try
                {
                    if (dr["InstallScore"] == System.DBNull.Value)
                    {
                        item.InstallScore = -1;
                    }
                    else
                    {
                        item.InstallScore = (Int64)dr["InstallScore"];
                    }
                }
                catch (Exception ex2)
                {
                    item.InstallScore = -1;
                }

                try
                {
                    if (dr["ConfigScore"] == System.DBNull.Value)
                    {
                        item.ConfigScore = -1;
                    }
                    else
                    {
                        item.ConfigScore = (Int64)dr["ConfigScore"];
                    }
                }
                catch (Exception ex2)
                {
                    item.ConfigScore = -1;
                }

                try
                {
                    if (dr["GceReady"] == System.DBNull.Value)
                    {
                        item.GceReady = "";
                    }
                    else
                    {
                        item.GceReady = (String)dr["GceReady"];
                    }
                }
                catch (Exception ex2)
                {
                    item.GceReady = "";
                }

                try
                {
                    if (dr["HoursOfWork"] == System.DBNull.Value)
                    {
                        item.HoursOfWork = -1;
                    }
                    else
                    {
                        item.HoursOfWork = (Int64)dr["HoursOfWork"];
                    }
                }
                catch (Exception ex2)
                {
                    item.HoursOfWork = -1;
                }


                    // The item is added only after every field is set, so a failed row never
                    // leaves a partly filled entry in the list.
                    its.Add(item);
                }
                catch (Exception ex)
                {
                }
            }

            return its;
        }
        public static List<GladSalesAudit> GetAuditTraceByEmail(string email)
        {
            try
            {
                // Unlike GetFunnelByEmailName, this is an exact match on UserEmail, and it has no
                // row limit.
                using (System.Data.Common.DbCommand cmd = user.GladLogginDB.CreateDBCmd(@"SELECT * FROM logging.xaf_audit where UserEmail = @email"))
                {
                    user.GladLogginDB.AddParameter(cmd, "email", email);
                    DataTable dt = user.GladLogginDB.GetData(cmd);
                    return GetAuditItemsFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("TableExists, except:" + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Stricter than the funnel mapper: there is no per-field try. A missing or wrongly typed
        /// column makes the shared catch drop the row, while DBNull text fields still become "".
        /// </summary>
        public static List<GladSalesAudit> GetAuditItemsFromDataTable(DataTable dt)
        {
            if (dt == null) return null;

            List<GladSalesAudit> its = new List<GladSalesAudit>();

            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    GladSalesAudit item = new GladSalesAudit();

                    string s = (string)dr["DomainId"];
                    // Both DomainId and UserId must be strings holding valid Guids, or the row is
                    // skipped.
                    item.DomainId = new Guid(s);

                    s = (string)dr["UserId"];
                    item.UserId = new Guid(s);

                    if (dr["UserEmail"] == System.DBNull.Value)
                    {
                        item.UserEmail = "";
                    }
                    else
                    {
                        item.UserEmail = (string)dr["UserEmail"];
                    }

                    if (dr["FullName"] == System.DBNull.Value)
                    {
                        item.FullName = "";
                    }
                    else
                    {
                        item.FullName = (string)dr["FullName"];
                    }

                    if (dr["Action"] == System.DBNull.Value)
                    {
                        item.Action = "";
                    }
                    else
                    {
                        item.Action = (string)dr["Action"];
                    }

                    if (dr["Trace"] == System.DBNull.Value)
                    {
                        item.Trace = "";
                    }
                    else
                    {
                        item.Trace = (string)dr["Trace"];
                    }

                    
                    // TimeStamp is required. DBNull or a non-DateTime value throws, and the row is
                    // skipped before it is added.
                    item.TimeStamp = (DateTime)dr["TimeStamp"];


                    its.Add(item);
                }
                catch (Exception ex)
                {
                }
            }

            return its;
        }
    }
}
