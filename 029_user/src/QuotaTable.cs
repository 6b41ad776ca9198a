using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace user
{
    /// <summary>
    /// Quota and usage per user or tenant in xaf_Quota of the user database. Quota is in GB, Used in
    /// bytes. A user without a row has no quota (0) and nothing used; the row is added on the first
    /// write.
    /// </summary>
    public class QuotaTable
    {
        public static QuotaResult GetUserQuota(Guid UserId)
        {
            QuotaResult qr = new QuotaResult();
            try
            {
                using (DbCommand cmd = DBTable.CreateDBCmd("SELECT Quota, Used, TotalFileCount, TotalDirCount FROM xaf_Quota WHERE UserGuid=@UserGuid"))
                {
                    DBTable.AddParameter(cmd, "UserGuid", UserId);
                    DataTable dt = DBTable.GetData(cmd);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        DataRow dr = dt.Rows[0];
                        qr.Quota = DBTable.SafeConvertToLong(dr["Quota"]);
                        qr.Used = DBTable.SafeConvertToLong(dr["Used"]);
                        qr.TotalFile = DBTable.SafeConvertToLong(dr["TotalFileCount"]);
                        qr.TotalDir = DBTable.SafeConvertToLong(dr["TotalDirCount"]);
                    }
                }
                qr.Success = true;
            }
            catch (Exception e)
            {
                qr.Reason = e.Message;
                Trace.WriteLine("[QuotaTable]GetUserQuota:" + UserId + "," + e.Message);
            }
            return qr;
        }

        public static Result SetUserQuota(Guid UserId, long Quota)
        {
            return Update(UserId, "Quota=@Quota", "Quota", Quota);
        }

        public static Result SetUserQuotaUsage(Guid UserId, long Used, long FileCount, long DirCount)
        {
            return Update(UserId, "Used=@Used, TotalFileCount=@TotalFileCount, TotalDirCount=@TotalDirCount",
                "Used", Used, "TotalFileCount", FileCount, "TotalDirCount", DirCount);
        }

        /// <summary>
        /// Adds the deltas to the stored usage and returns the new quota and usage.
        /// </summary>
        public static QuotaResult SetUserQuotaDeltaUsage(Guid UserId, long DeltaUsed, long DeltaFileCount, long DeltaDirCount)
        {
            Result r = Update(UserId, "Used=Used+@DeltaUsed, TotalFileCount=TotalFileCount+@DeltaFileCount, TotalDirCount=TotalDirCount+@DeltaDirCount",
                "DeltaUsed", DeltaUsed, "DeltaFileCount", DeltaFileCount, "DeltaDirCount", DeltaDirCount);
            if (!r.Success)
            {
                QuotaResult qr = new QuotaResult();
                qr.Reason = r.Reason;
                return qr;
            }
            return GetUserQuota(UserId);
        }

        static Result Update(Guid UserId, string SetClause, params object[] Parameters)
        {
            Result ret = new Result();
            try
            {
                using (DbCommand cmd = DBTable.CreateDBCmd("SELECT UserGuid FROM xaf_Quota WHERE UserGuid=@UserGuid"))
                {
                    DBTable.AddParameter(cmd, "UserGuid", UserId);
                    DataTable dt = DBTable.GetData(cmd);
                    if (dt == null || dt.Rows.Count == 0)
                    {
                        using (DbCommand ins = DBTable.CreateDBCmd("INSERT INTO xaf_Quota(UserGuid, Used, Quota, TotalFileCount, TotalDirCount) VALUES (@UserGuid, 0, 0, 0, 0)"))
                        {
                            DBTable.AddParameter(ins, "UserGuid", UserId);
                            DBTable.ExecuteNonQuery(ins);
                        }
                    }
                }

                using (DbCommand cmd = DBTable.CreateDBCmd("UPDATE xaf_Quota SET " + SetClause + " WHERE UserGuid=@UserGuid"))
                {
                    for (int i = 0; i + 1 < Parameters.Length; i += 2)
                        DBTable.AddParameter(cmd, (string)Parameters[i], Parameters[i + 1]);
                    DBTable.AddParameter(cmd, "UserGuid", UserId);
                    DBTable.ExecuteNonQuery(cmd);
                }
                ret.Success = true;
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
                Trace.WriteLine("[QuotaTable]Update:" + UserId + "," + e.Message);
            }
            return ret;
        }
    }
}
