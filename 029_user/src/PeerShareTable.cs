/*
 * Stores and reads file-share records and their per-recipient permission entries through the
 * shared DBTable helpers, and turns result rows into PeerShare, PeerShareReceived and PeerShareACL
 * objects. Each public method builds one parameterised SQL command, fills it with AddParameter,
 * then runs it with ExecuteNonQuery or GetData. The Get...FromDataRow mappers convert rows, and
 * the list methods that return permissions also set a human-readable DisplayExpireTime. The two
 * tables are linked by ShareUid: permission rows hang off a share, and the delete paths remove
 * both. Failure handling varies by method: some catch everything and return null, false or
 * Guid.Empty, while others let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace user
{
    /* This is the sharepoint style file sharing */
    public class PeerShareTable : DBTable
    {

        /// <summary>
        /// Returns the new ShareUid, or Guid.Empty if anything in the try throws, so callers must
        /// compare against Guid.Empty to detect failure.
        /// </summary>
        public static Guid AddPeerShare(string name, Guid OwnerUid, string PathLocation, bool IsDir, bool WillExpire, DateTime ExpireTime, string Memo, string Password, long FileSize)
        {
            try
            {
                Guid guidNew = Guid.NewGuid();

                DbCommand cmd = DBTable.CreateDBCmd("insert into xaf_PeerShare(ShareUid, OwnerUid, ShareName, PathLocation, IsDir, CreateDate, Expiration, Memo, Password, FileSize) values(@ShareUid, @OwnerUid, @ShareName, @PathLocation, @IsDir, @CreateDate, @Expiration, @Memo, @Password, @FileSize)");
                using (cmd)
                {
                    // A null password or memo is stored as an empty string, the same rule
                    // AddPeerShareAcl follows.
                    if (Password == null)
                        Password = "";
                    // A share that does not expire is stored with an expiration 100 years ahead,
                    // about 36,500 days. That is well past the 1000-day threshold that the display
                    // code renders as "Never".
                    if (WillExpire == false)
                        ExpireTime = DateTime.Now.AddYears(100);
                    if (Memo == null)
                        Memo = "";

                    DBTable.AddParameter(cmd, "@ShareUid", guidNew);
                    DBTable.AddParameter(cmd, "@OwnerUid", OwnerUid);
                    DBTable.AddParameter(cmd, "@ShareName", name);
                    DBTable.AddParameter(cmd, "@PathLocation", PathLocation);
                    DBTable.AddParameter(cmd, "@IsDir", IsDir);
                    // CreateDate comes from the local clock at insert time, not from the caller.
                    DBTable.AddParameter(cmd, "@CreateDate", DateTime.Now);
                    DBTable.AddParameter(cmd, "@Expiration", ExpireTime);
                    DBTable.AddParameter(cmd, "@Memo", Memo);
                    DBTable.AddParameter(cmd, "@Password", Password);
                    DBTable.AddParameter(cmd, "@FileSize", FileSize);

                    DBTable.ExecuteNonQuery(cmd);

                    return guidNew;
                }
            }
            catch (Exception)
            {
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Returns true whenever the command runs without throwing, even when no row has that
        /// ShareUid. The result does not reflect how many rows were changed.
        /// </summary>
        public static bool UpdatePeerShareLocation(Guid ShareUid, string PathLocation)
        {

            try
            {
                DbCommand cmd = DBTable.CreateDBCmd("UPDATE xaf_PeerShare " +
                                                              " SET PathLocation=@PathLocation" +
                                                              " WHERE  ShareUid=@ShareUid");
                using (cmd)
                {
                    DBTable.AddParameter(cmd, "@ShareUid", ShareUid);
                    DBTable.AddParameter(cmd, "@PathLocation", PathLocation);
                    DBTable.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool UpdatePeerShareName(Guid ShareUid, string ShareName)
        {
            // The trace sits before the try, so the call is logged even when the update fails.
            Trace.WriteLine("[PeerShareTable]UpdatePeerShareName:" + ShareUid.ToString() + ";" + ShareName);
            try
            {
                DbCommand cmd = DBTable.CreateDBCmd("UPDATE xaf_PeerShare " +
                                                              " SET ShareName=@ShareName" +
                                                              " WHERE  ShareUid=@ShareUid");
                using (cmd)
                {
                    DBTable.AddParameter(cmd, "@ShareUid", ShareUid);
                    DBTable.AddParameter(cmd, "@ShareName", ShareName);
                    DBTable.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Unlike most sibling methods, this catch writes the exception text to the trace.
                Trace.WriteLine("[PeerShareTable]UpdatePeerShareName:" + ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Replaces any existing entry for the same share and email by deleting first, then
        /// inserting. Repeated calls therefore leave one row per pair via this path. If the insert
        /// throws after the delete has run, the earlier entry is already gone and Guid.Empty is
        /// returned.
        /// </summary>
        public static Guid AddPeerShareAcl(Guid ShareUid, string UserEmail, bool CanWrite, bool CanRead, bool CanDelete, string Password, DateTime Expiration)
        {
            try
            {
                // DeletePeerShareAcl has no catch of its own, so its exceptions land in this
                // method's catch.
                DeletePeerShareAcl(ShareUid, UserEmail);

                Guid guidNew = Guid.NewGuid();

                DbCommand cmd = DBTable.CreateDBCmd("insert into xaf_PeerPermission(PermissionUid, ShareUid, UserEmail, CanWrite, CanRead, CanDelete, Password, Expiration) values (@PermissionUid, @ShareUid, @UserEmail, @CanWrite, @CanRead, @CanDelete, @Password, @Expiration)");
                using (cmd)
                {
                    if (Password == null)
                        Password = ""; // Empty string means no password. null not allowed.
                    DBTable.AddParameter(cmd, "@PermissionUid", guidNew);
                    DBTable.AddParameter(cmd, "@ShareUid", ShareUid);
                    DBTable.AddParameter(cmd, "@UserEmail", UserEmail);
                    DBTable.AddParameter(cmd, "@CanWrite", CanWrite);
                    DBTable.AddParameter(cmd, "@CanRead", CanRead);
                    DBTable.AddParameter(cmd, "@CanDelete", CanDelete);
                    DBTable.AddParameter(cmd, "@Password", Password);
                    DBTable.AddParameter(cmd, "@Expiration", Expiration);
                    DBTable.ExecuteNonQuery(cmd);
                    return guidNew;
                }
            }
            catch (Exception)
            {
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Returns null when there is no match, more than one match, a null table, or any
        /// exception, including a cast failure in the mapper.
        /// </summary>
        public static PeerShare GetPeerShareById(Guid ShareUid)
        {
            Trace.WriteLine("[PeerShareTable]GetPeerShareById:" + ShareUid);
            try
            {
                DbCommand cmd = DBTable.CreateDBCmd("SELECT * From xaf_PeerShare WHERE ShareUid=@ShareUid");
                using (cmd)
                {
                    DBTable.AddParameter(cmd, "@ShareUid", ShareUid);
                    DataTable dt = DBTable.GetData(cmd);

                    if (dt == null) return null;
                    // Zero rows and duplicate rows are both treated as not found.
                    if (dt.Rows.Count != 1) return null;

                    return GetPeerShareFromDataRow(dt.Rows[0]);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// CreateDBCmd and GetData run outside any try, so database errors propagate. Only per-row
        /// mapping errors are swallowed below.
        /// </summary>
        public static List<PeerShareReceived> EnumReceivedPeerShare(string UserEmail)
        {
            Trace.WriteLine("[PeerShareTable]EnumReceivedPeerShare:" + UserEmail);
            // The share's Expiration and Password are aliased to Expiration2 and Password2 so they
            // do not collide with the permission columns. With the left joins, a permission whose
            // share or owner is missing yields nulls that make the mapper's casts throw.
            DbCommand cmd = DBTable.CreateDBCmd("select xaf_PeerPermission.*, xaf_PeerShare.ShareName, xaf_PeerShare.PathLocation, xaf_PeerShare.IsDir, xaf_PeerShare.CreateDate, xaf_PeerShare.Expiration as Expiration2, xaf_PeerShare.Memo, xaf_PeerShare.Password as Password2, xaf_PeerShare.OwnerUid, xaf_PeerShare.FileSize, xaf_User.FirstName, xaf_User.LastName, xaf_User.Email, xaf_User.EmailLowerCase from xaf_PeerPermission left join xaf_PeerShare on xaf_PeerPermission.ShareUid=xaf_PeerShare.ShareUid left join xaf_User on xaf_PeerShare.OwnerUid=xaf_User.UserGuid where xaf_PeerPermission.UserEmail=@UserEmail order by xaf_PeerShare.IsDir");
            using (cmd)
            {
                DBTable.AddParameter(cmd, "@UserEmail", UserEmail);
                DataTable dt = DBTable.GetData(cmd);

                // A null table returns null rather than an empty list, so callers must handle
                // both.
                if (dt == null) return null;

                List<PeerShareReceived> listShares = new List<PeerShareReceived>();

                foreach (DataRow dr in dt.Rows)
                {
                    // A row that fails to map is dropped silently, and the remaining rows are
                    // still returned.
                    try
                    {
                        PeerShareReceived sh = GetPeerShareReceivedFromDataRow(dr);
                        // The countdown uses the permission's own expiration, not the share's.
                        // Example: 2 days 5 hours 30 minutes left gives "2 Day(s) 5 Hour(s)"; 45
                        // minutes gives "45 Minute(s)"; under one minute gives "0 Minute(s)". A
                        // negative span gives "Expired".
                        TimeSpan ts = sh._expiration.ToUniversalTime() - DateTime.Now.ToUniversalTime();
                        if (ts.TotalMinutes < 0)
                            sh.DisplayExpireTime = "Expired";
                        else if (ts.Days > 1000)
                            sh.DisplayExpireTime = "Never";
                        else if (ts.Days > 0)
                            sh.DisplayExpireTime = ts.Days + " Day(s) " + ts.Hours + " Hour(s)";
                        else if (ts.Hours > 0)
                            sh.DisplayExpireTime = ts.Hours + " Hour(s) " + ts.Minutes + " Min(s)";
                        else
                            sh.DisplayExpireTime = ts.Minutes + " Minute(s)";

                        listShares.Add(sh);
                    }
                    catch (Exception)
                    {

                    }
                }
                return listShares;

            }
        }

        /// <summary>
        /// Directories sort first (IsDir desc), then by name. There is no per-row try, so a single
        /// unmappable row makes the whole call throw.
        /// </summary>
        public static List<PeerShare> EnumOwnPeerShare(Guid OwnerUid)
        {
            Trace.WriteLine("[PeerShareTable]EnumOwnPeerShare:" + OwnerUid);
            DbCommand cmd = DBTable.CreateDBCmd("select * from xaf_PeerShare where OwnerUid=@OwnerUid order by IsDir desc, ShareName");
            using (cmd)
            {
                DBTable.AddParameter(cmd, "@OwnerUid", OwnerUid);
                DataTable dt = DBTable.GetData(cmd);
                if (dt == null) return null;

                List<PeerShare> listShares = new List<PeerShare>();

                foreach (DataRow dr in dt.Rows)
                {
                    PeerShare sh = GetPeerShareFromDataRow(dr);

                    listShares.Add(sh);
                }
                return listShares;

            }
        }

        /// <summary>
        /// Returns every share with no filter or ordering, using the same mapper and error
        /// behaviour as EnumOwnPeerShare.
        /// </summary>
        public static List<PeerShare> EnumAllPeerShare()
        {
            Trace.WriteLine("[PeerShareTable]EnumAllPeerShare");
            DbCommand cmd = DBTable.CreateDBCmd("select * from xaf_PeerShare");
            using (cmd)
            {
                DataTable dt = DBTable.GetData(cmd);
                if (dt == null) return null;

                List<PeerShare> listShares = new List<PeerShare>();

                foreach (DataRow dr in dt.Rows)
                {
                    PeerShare sh = GetPeerShareFromDataRow(dr);
                    listShares.Add(sh);
                }
                return listShares;

            }
        }

        /// <summary>
        /// Applies the same DisplayExpireTime rules as EnumReceivedPeerShare, but a row that fails
        /// to map throws out of the method instead of being skipped.
        /// </summary>
        public static List<PeerShareACL> GetPeerShareAcls(Guid ShareUid)
        {
            Trace.WriteLine("[PeerShareTable]EnumOwnPeerShare:" + ShareUid);
            DbCommand cmd = DBTable.CreateDBCmd("select * from xaf_PeerPermission where ShareUid=@ShareUid");
            using (cmd)
            {
                DBTable.AddParameter(cmd, "@ShareUid", ShareUid);
                DataTable dt = DBTable.GetData(cmd);
                if (dt == null) return null;

                List<PeerShareACL> listShares = new List<PeerShareACL>();

                foreach (DataRow dr in dt.Rows)
                {
                    PeerShareACL sh = GetPeerShareACLFromDataRow(dr);
                    TimeSpan ts = sh._expiration.ToUniversalTime() - DateTime.Now.ToUniversalTime();
                    if (ts.TotalMinutes < 0)
                        sh.DisplayExpireTime = "Expired";
                    else if (ts.Days > 1000)
                        sh.DisplayExpireTime = "Never";
                    else if (ts.Days > 0)
                        sh.DisplayExpireTime = ts.Days + " Day(s) " + ts.Hours + " Hour(s)";
                    else if (ts.Hours > 0)
                        sh.DisplayExpireTime = ts.Hours + " Hour(s) " + ts.Minutes + " Min(s)";
                    else
                        sh.DisplayExpireTime = ts.Minutes + " Minute(s)";

                    listShares.Add(sh);
                }
                return listShares;

            }
        }

        /// <summary>
        /// Filtering on xaf_User.DomainId in WHERE drops shares with no matching owner row, so the
        /// left join behaves like an inner join here.
        /// </summary>
        public static List<PeerShare> GetDomainPeerShare(Guid DomainId)
        {
            List<PeerShare> listShare = new List<PeerShare>();
            Trace.WriteLine("[PeerShareTable]GetDomainPeerShare:" + DomainId);
            DbCommand cmd = DBTable.CreateDBCmd("SELECT   xaf_PeerShare.*, xaf_User.Email as Owner, xaf_User.FirstName as FirstName, xaf_User.LastName as LastName FROM xaf_PeerShare LEFT JOIN xaf_User ON xaf_PeerShare.OwnerUid = xaf_User.UserGuid WHERE xaf_User.DomainId=@DomainId");
            using (cmd)
            {
                DBTable.AddParameter(cmd, "@DomainId", DomainId);
                DataTable dt = DBTable.GetData(cmd);

                if (dt == null) return null;

                foreach (DataRow dr in dt.Rows)
                {
                    // The domain mapper puts the owner's name and email into Memo instead of the
                    // stored memo.
                    PeerShare sh = GetPeerShareFromDataRowDomain(dr);
                    listShare.Add(sh);
                }
            }
            return listShare;
        }

        /// <summary>
        /// Looks up the share by owner and path, then deletes it. Returns false if the lookup gives
        /// zero or several rows or the share delete throws. The permission-delete result is not
        /// checked.
        /// </summary>
        public static bool DeletePeerShare(Guid OwnerUid, string PathLocation)
        {
            PeerShare sh = GetPeerShare(OwnerUid, PathLocation);
            if (sh == null) return false;

            if (DeletePeerShare(sh.ShareUid) == true)
            {
                // Permissions are removed only after the share row delete reported success.
                DeletePeerSharePermission(sh.ShareUid);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true whenever no exception occurs, even if no row matched. This overload leaves
        /// the share's permission rows in place.
        /// </summary>
        public static bool DeletePeerShare(Guid ShareUid)
        {
            try
            {
                DbCommand cmd = DBTable.CreateDBCmd("delete from xaf_PeerShare where ShareUid=@ShareUid");
                using (cmd)
                {
                    DBTable.AddParameter(cmd, "@ShareUid", ShareUid);
                    DBTable.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Returns the raw table: one row with a ShareCount column. It returns null if the command
        /// throws.
        /// </summary>
        public static DataTable GetPeerShareCount()
        {
            Trace.WriteLine("[PeerShareTable]GetPeerShareCount:");
            try
            {
                DbCommand cmd = DBTable.CreateDBCmd("SELECT COUNT(*) AS ShareCount From xaf_PeerShare ");
                using (cmd)
                {
                    return DBTable.GetData(cmd);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Removes every permission row of the share, whoever the recipient is.
        /// </summary>
        public static bool DeletePeerSharePermission(Guid ShareUid)
        {
            try
            {
                DbCommand cmd = DBTable.CreateDBCmd("delete from xaf_PeerPermission where ShareUid=@ShareUid");
                using (cmd)
                {
                    DBTable.AddParameter(cmd, "@ShareUid", ShareUid);
                    DBTable.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// There is no catch here: database errors reach the caller, which in AddPeerShareAcl is
        /// its own catch.
        /// </summary>
        public static void DeletePeerShareAcl(Guid ShareUid, string UserEmail)
        {
            DbCommand cmd = DBTable.CreateDBCmd("delete from xaf_PeerPermission where ShareUid=@ShareUid and UserEmail=@UserEmail");
            using (cmd)
            {
                DBTable.AddParameter(cmd, "@ShareUid", ShareUid);
                DBTable.AddParameter(cmd, "@UserEmail", UserEmail);
                DBTable.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Rewrites every permission row, across all shares, whose UserEmail equals OldEmail.
        /// Errors propagate to the caller.
        /// </summary>
        public static void UpdatePeerShareAclRecipient(String OldEmail, String UserEmail)
        {
            DbCommand cmd = DBTable.CreateDBCmd("update xaf_PeerPermission set UserEmail=@NewEmail where UserEmail=@OldEmail");
            using (cmd)
            {
                DBTable.AddParameter(cmd, "@OldEmail", OldEmail);
                DBTable.AddParameter(cmd, "@NewEmail", UserEmail);
                DBTable.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Follows the same null rules as GetPeerShareById: a missing match, several matches or any
        /// exception yields null.
        /// </summary>
        public static PeerShare GetPeerShare(Guid OwnerUid, string PathLocation)
        {
            Trace.WriteLine("[PeerShareTable]GetPeerShare:" + PathLocation);
            try
            {
                DbCommand cmd = DBTable.CreateDBCmd("SELECT * from xaf_PeerShare where OwnerUid=@OwnerUid and PathLocation=@PathLocation");
                using (cmd)
                {
                    DBTable.AddParameter(cmd, "@OwnerUid", OwnerUid);
                    DBTable.AddParameter(cmd, "@PathLocation", PathLocation);
                    DataTable dt = DBTable.GetData(cmd);

                    if (dt == null) return null;
                    if (dt.Rows.Count != 1) return null;

                    return GetPeerShareFromDataRow(dt.Rows[0]);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Direct casts throw on DBNull or a different column type, so one null column fails the
        /// whole row. FileSize has its own try, so a missing, null or non-long value leaves it
        /// unassigned by this method.
        /// </summary>
        public static PeerShare GetPeerShareFromDataRow(DataRow dr)
        {
            PeerShare sh = new PeerShare();

            sh.ShareUid = DBTable.GetGuid(dr["ShareUid"]);
            sh.ShareName = (string)dr["ShareName"];
            sh.OwnerUid = DBTable.GetGuid(dr["OwnerUid"]);
            sh.PathLocation = (string)dr["PathLocation"];
            sh.IsDir = SafeConvertToBool(dr["IsDir"]);
            sh.CreateTime = (DateTime)dr["CreateDate"];
            sh._expire = (DateTime)dr["Expiration"];
            sh.Memo = (string)dr["Memo"];
            sh.Password = (string)dr["Password"];
            try
            {
                sh.FileSize = (long)dr["FileSize"];
            }
            catch (Exception) { }

            return sh;
        }


        /// <summary>
        /// Expects the joined column set from EnumReceivedPeerShare. Password is read with "as
        /// string", so DBNull becomes null instead of throwing. Password2 is not read.
        /// </summary>
        public static PeerShareReceived GetPeerShareReceivedFromDataRow(DataRow dr)
        {
            PeerShareReceived sh = new PeerShareReceived();

            sh.PkId = DBTable.GetGuid(dr["PermissionUid"]);
            sh.ShareUid = DBTable.GetGuid(dr["ShareUid"]);
            sh.UserEmail = (string)dr["UserEmail"];
            sh.CanRead = SafeConvertToBool(dr["CanRead"]);
            sh.CanWrite = SafeConvertToBool(dr["CanWrite"]);
            sh.CanDelete = SafeConvertToBool(dr["CanDelete"]);
            sh.Password = dr["Password"] as string;
            sh._expiration = (DateTime)dr["Expiration"];
            // A negative tick difference means the permission expiry lies strictly in the past
            // relative to the local clock.
            sh.MineExpired = sh._expiration.Subtract(DateTime.Now).Ticks < 0;

            sh.ShareName = (string)dr["ShareName"];
            sh.PathLocation = (string)dr["PathLocation"];
            sh.IsDir = SafeConvertToBool(dr["IsDir"]);
            sh.CreateTime = (DateTime)dr["CreateDate"];
            sh._expire2 = (DateTime)dr["Expiration2"];
            sh.Memo = (string)dr["Memo"];
            sh.OwnerUid = DBTable.GetGuid(dr["OwnerUid"]);
            // ShareExpired tests the share's own expiration, separately from MineExpired, so
            // either can be true alone.
            sh.ShareExpired = sh._expire2.Subtract(DateTime.Now).Ticks < 0;

            sh.FirstName = (string)dr["FirstName"];
            sh.LastName = (string)dr["LastName"];
            // The owner email is taken from EmailLowerCase, not Email.
            sh.OwnerEmail = (string)dr["EmailLowerCase"];

            try
            {
                sh.FileSize = (long)dr["FileSize"];
            }
            catch (Exception)
            {
                // Unlike GetPeerShareFromDataRow, a failed FileSize read here explicitly sets 0.
                sh.FileSize = 0;
            }

            return sh;
        }

        /// <summary>
        /// Maps only permission columns. DisplayExpireTime is left for the caller to set, as
        /// GetPeerShareAcls does.
        /// </summary>
        public static PeerShareACL GetPeerShareACLFromDataRow(DataRow dr)
        {
            PeerShareACL sh = new PeerShareACL();

            sh.PkId = DBTable.GetGuid(dr["PermissionUid"]);
            sh.ShareUid = DBTable.GetGuid(dr["ShareUid"]);
            sh.UserEmail = (string)dr["UserEmail"];
            sh.CanRead = SafeConvertToBool(dr["CanRead"]);
            sh.CanWrite = SafeConvertToBool(dr["CanWrite"]);
            sh.CanDelete = SafeConvertToBool(dr["CanDelete"]);
            sh.Password = dr["Password"] as string;
            sh._expiration = (DateTime)dr["Expiration"];

            return sh;
        }

        /// <summary>
        /// Expects the Owner, FirstName and LastName aliases from GetDomainPeerShare. FileSize is
        /// not read, and null user columns make the casts throw.
        /// </summary>
        public static PeerShare GetPeerShareFromDataRowDomain(DataRow dr)
        {
            PeerShare sh = new PeerShare();

            sh.ShareUid = DBTable.GetGuid(dr["ShareUid"]);
            sh.ShareName = (string)dr["ShareName"];
            sh.OwnerUid = DBTable.GetGuid(dr["OwnerUid"]);
            sh.PathLocation = (string)dr["PathLocation"];
            sh.IsDir = SafeConvertToBool(dr["IsDir"]);
            sh.CreateTime = (DateTime)dr["CreateDate"];
            sh._expire = (DateTime)dr["Expiration"];
            // Memo becomes first name, a space, last name, then the owner email in parentheses
            // with no space before the opening bracket.
            sh.Memo = (string)dr["FirstName"] + " " + (string)dr["LastName"] + "(" + (string)dr["Owner"] + ")";
            sh.Password = (string)dr["Password"];

            return sh;
        }
    }
}
