/*
 * Reads and writes team-folder records in the xaf_Share table and per-user access entries in
 * xaf_Permission, using parameterized SQL built through helpers inherited from DBTable
 * (CreateDBCmd, AddParameter, ExecuteNonQuery, GetData). Each method is static and creates, fills
 * and disposes its own command, so calls share no state. Reads turn rows into Share, ShareACL or
 * ShareForSys objects through the three DataRow mappers at the end. Rows whose expiration date is
 * 8888-08-08 carry extra per-share flags in that date's minute and second, which EnumTeamFolders
 * and the ShareForSys mapper unpack. Some writers report failure with a bool, while others let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.ServiceModel;
using System.Security.Cryptography;
using System.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using System.Web.Security;
namespace user
{
    /// <summary>
    /// Static data-access methods over xaf_Share and xaf_Permission that rely on DBTable for
    /// command creation and execution.
    /// </summary>
    public class ShareTable : DBTable
    {
        /// <summary>
        /// Reassigns every permission row of OldUserGuid to NewUserGuid in one UPDATE; share rows
        /// and their Publisher column are not touched. Returns true even when no rows matched. On
        /// any exception Reason receives the message and false is returned; otherwise Reason keeps
        /// its incoming value.
        /// </summary>
        public static bool MigrateTeamFolderAcls( Guid OldUserGuid, Guid NewUserGuid, ref string Reason)
        {
            try
            {
                Trace.WriteLine("[ShareTable]:MigrateTeamFolderAcls:" + OldUserGuid + "," + NewUserGuid);
                using (DbCommand cmd = CreateDBCmd("UPDATE xaf_Permission Set UserUid=@NewUserGuid WHERE UserUid=@OldUserGuid "))
                {
                    
                    AddParameter(cmd, "@OldUserGuid", OldUserGuid);
                    AddParameter(cmd, "@NewUserGuid", NewUserGuid);
                    ExecuteNonQuery(cmd);
                    
                }
                return true;
            }
            catch (Exception e)
            {
                Reason = e.Message;
                Trace.WriteLine("[ShareTable]:MigrateTeamFolderAcls:" + OldUserGuid + "," + NewUserGuid + "," + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Inserts a share with a caller-supplied ShareUid and CreateDate and stores Expiration
        /// exactly as given, with none of the 100-year substitution done by the other overload. Any
        /// exception yields false and is discarded, so callers cannot tell why the insert failed.
        /// </summary>
        public static bool AddTeamFolder(string ShareUid,string ShareName, Guid Publisher, string DirLocation, DateTime Expiration, Guid DomainId,DateTime CreateDate)
        {
            DbCommand cmd;
            try
            {

                cmd = CreateDBCmd("INSERT INTO   xaf_Share(ShareUid, Publisher,ShareName, DirLocation, CreateDate,Expiration,DomainId) VALUES (@ShareUid, @Publisher, @ShareName, @DirLocation, @CreateDate, @Expiration, @DomainId)");
                using (cmd)
                {
                    AddParameter(cmd, "@ShareUid", ShareUid);
                    AddParameter(cmd, "@Publisher", Publisher);
                    AddParameter(cmd, "@ShareName", ShareName);
                    AddParameter(cmd, "@DirLocation", DirLocation);
                    AddParameter(cmd, "@CreateDate", CreateDate);
                    AddParameter(cmd, "@Expiration", Expiration);
                    AddParameter(cmd, "@DomainId", DomainId);
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        /// <summary>
        /// Overwrites name, directory and expiration of the row with ShareUid. A ShareUid that
        /// matches nothing still returns true, because the affected row count is not checked.
        /// </summary>
        public static bool UpdateTeamFolder(string ShareUid,string name, string dir, Boolean WillExpire, DateTime ExpireTime)
        {
            try
            {
                // For a share that does not expire, any date outside year 8888 is replaced by a
                // point 100 years from now. A year-8888 date passes through unchanged, so its
                // packed flag bits survive: WillExpire false with an ordinary date becomes now
                // plus 100 years, while WillExpire false with 8888-08-08 13:05:41 is stored as is.
                // When WillExpire is true the given date is always stored unchanged.
                if (WillExpire == false && ExpireTime.Year != 8888)
                {
                    ExpireTime = DateTime.Now.AddYears(100);
                }
                DbCommand cmd = CreateDBCmd("UPDATE xaf_Share SET ShareName=@ShareName, DirLocation=@DirLocation, Expiration=@Expiration WHERE ShareUid=@ShareUid");
                using (cmd)
                {
                    AddParameter(cmd, "@ShareName", name);
                    AddParameter(cmd, "@DirLocation", dir);
                    AddParameter(cmd, "@Expiration", ExpireTime);
                    AddParameter(cmd, "@ShareUid", ShareUid);
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        /// <summary>
        /// Changes only ShareName and leaves the directory and packed expiration untouched. Returns
        /// false on any exception and true otherwise, whether or not a row matched.
        /// </summary>
        public static bool UpdateTeamFolderName(string ShareUid, string name)
        {
            try
            {
                DbCommand cmd = CreateDBCmd("UPDATE xaf_Share SET ShareName=@ShareName WHERE ShareUid=@ShareUid");
                using (cmd)
                {
                  
                    AddParameter(cmd, "@ShareName", name);
                    AddParameter(cmd, "@ShareUid", ShareUid);
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        /// <summary>
        /// Generates the new ShareUid itself and returns it, stamping CreateDate with the local
        /// DateTime.Now. Unlike the string overload it has no try/catch, so database errors
        /// propagate to the caller.
        /// </summary>
        public static Guid AddTeamFolder(string name, Guid publisher, string dir, Boolean WillExpire, DateTime ExpireTime, Guid DomainId)
        {
            Guid Uid = Guid.NewGuid();
            // Same rule as UpdateTeamFolder: a non-expiring share gets now plus 100 years unless
            // the year is 8888, in which case the packed flag date is kept.
            if (WillExpire == false && ExpireTime.Year != 8888)
            {
                ExpireTime = DateTime.Now.AddYears(100);
            }
            DbCommand cmd = CreateDBCmd("INSERT INTO   xaf_Share(ShareUid, Publisher,ShareName, DirLocation, CreateDate,Expiration,DomainId) VALUES (@ShareUid, @Publisher, @ShareName, @DirLocation, @CreateDate, @Expiration, @DomainId)");
            using (cmd)
            {
                AddParameter(cmd, "@ShareUid", Uid);
                AddParameter(cmd, "@Publisher", publisher);
                AddParameter(cmd, "@ShareName", name);
                AddParameter(cmd, "@DirLocation", dir);
                AddParameter(cmd, "@CreateDate", DateTime.Now);
                AddParameter(cmd, "@Expiration", ExpireTime);
                AddParameter(cmd, "@DomainId", DomainId);
                ExecuteNonQuery(cmd);
            }
            return Uid;
        }
        /// <summary>
        /// Same effect as UpdateTeamFolderName, but keyed by a Guid, returning nothing and letting
        /// exceptions propagate.
        /// </summary>
        public static void RenameShare(Guid shareguid, string NewName)
        {
            DbCommand cmd = CreateDBCmd( "Update xaf_Share set ShareName=@ShareName  where ShareUid=@ShareGuid");
            using (cmd)
            {
                AddParameter(cmd, "@ShareGuid", shareguid);
                AddParameter(cmd, "@ShareName", NewName);
                ExecuteNonQuery(cmd);
            }
        }
        /// <summary>
        /// The Publisher condition means only a call carrying the publishing user's Guid removes
        /// the row; a mismatched publisher deletes zero rows without error. Permission rows for the
        /// share are not removed here, because ResetTeamFolderAcls clears them separately.
        /// </summary>
        public static void DeleteTeamFolder(Guid ShareGuid,Guid Publisher)
        {
            DbCommand cmd = CreateDBCmd("delete from xaf_Share where ShareUid=@ShareGuid and Publisher =@Publisher");
            using (cmd)
            {
                AddParameter(cmd, "@ShareGuid", ShareGuid);
                AddParameter(cmd, "@Publisher", Publisher);
                ExecuteNonQuery(cmd);
            }
        }
        /// <summary>
        /// Removes every permission row of the share and leaves the share row itself in place.
        /// </summary>
        public static void ResetTeamFolderAcls(Guid ShareUid)
        {
            DbCommand cmd = CreateDBCmd("delete from xaf_Permission where ShareUid=@ShareUid");
            using (cmd)
            {
                AddParameter(cmd, "@ShareUid", ShareUid);
                ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Removes one user's entry for the share. AddTeamFolderAcl calls it first, so re-adding a
        /// user replaces the earlier entry.
        /// </summary>
        public static void DeleteTeamFolderAcl(Guid UserUid,Guid ShareUid)
        {
            DbCommand cmd = CreateDBCmd("delete from xaf_Permission where ShareUid=@ShareUid and UserUid=@UserUid");
            using (cmd)
            {
                AddParameter(cmd, "@ShareUid", ShareUid);
                AddParameter(cmd, "@UserUid", UserUid);
                ExecuteNonQuery(cmd);
            }
        }
        /// <summary>
        /// Looks up a share by publisher and directory. Returns null both when no row matches and
        /// when more than one does, since only a count of exactly one is accepted.
        /// </summary>
        public static Share GetShareByLocation(Guid Publisher, string DirLocation)
        {
            Trace.WriteLine("[ShareTable]GetShareByLocation:" + Publisher + "," + DirLocation);
            DbCommand cmd = CreateDBCmd("select * from xaf_Share where Publisher=@Publisher AND DirLocation=@DirLocation");
            using (cmd)
            {
                AddParameter(cmd, "Publisher", Publisher);
                AddParameter(cmd, "DirLocation", DirLocation);
                DataTable data = GetData(cmd);
                if (data != null && data.Rows.Count == 1)
                {
                    return GetShareFromDataRow(data.Rows[0]);
                }
                else
                {
                    Trace.WriteLine("[ShareTable]GetShareByLocation, no data:" + Publisher + "," + DirLocation);
                    return null;
                }
            }
        }
        /// <summary>
        /// Returns null only when GetData yields null; zero matching rows give an empty list.
        /// Shares whose expiration is not the 8888-08-08 marker get no flag properties assigned
        /// here, so they keep the values a new Share has.
        /// </summary>
        public static List<Share> EnumTeamFolders(Guid Publisher)
        {
            Trace.WriteLine("[ShareTable]EnumTeamFolders:" + Publisher);
            DbCommand cmd = CreateDBCmd("select * from xaf_Share where Publisher=@Publisher");
            using (cmd)
            {
                AddParameter(cmd, "Publisher", Publisher);
                DataTable data = GetData(cmd);
                if (data == null)
                {
                    Trace.WriteLine("[EnumPublishedFolders]no data:" + Publisher);
                    return null;
                }
                List<Share> EnumedShares=new List<Share>();
                foreach (DataRow dr in data.Rows)
                {
                    Share share = GetShareFromDataRow(dr);
                    if (share.ExpireTime.Year == 8888 && share.ExpireTime.Month == 8 && share.ExpireTime.Day == 8)
                    { //new implementation
                      
                        // Seconds hold the flag bits (0-59, so bits 1, 2, 4, 8, 16 and 32 fit);
                        // for example 13:05:41 gives 41 = 32+8+1, clearing EnableSharing and
                        // setting DisableCache and ImportAllowedUser.
                        long bits = share.ExpireTime.Second;
                        // Bit 1 works the opposite way from the other bits: when it is set,
                        // sharing is off.
                        if ((bits & 1) != 0)
                            share.EnableSharing = false;
                        else
                            share.EnableSharing = true;
                        if ((bits & 4) != 0)
                            share.EnableCifs = true;
                        else
                            share.EnableCifs = false;
                        if ((bits & 8) != 0)
                            share.DisableCache = true;
                        else
                            share.DisableCache = false;
                        if ((bits & 16) != 0)
                            share.SyncPerm = true;
                        else
                            share.SyncPerm = false;
                        if ((bits & 32) != 0)
                            share.ImportAllowedUser = true;
                        else
                            share.ImportAllowedUser = false;
                        // Minute 1 marks the root as not shareable. Any other minute, such as 5 in
                        // 13:05:41, leaves EnableSharingRoot true.
                        if (share.ExpireTime.Minute == 1)
                            share.EnableSharingRoot = false;
                        else
                            share.EnableSharingRoot = true;
                    }
                 
                    
                    EnumedShares.Add(share);
                }
                return EnumedShares;
            }
        }
        /// <summary>
        /// Returns the first row when several share the ShareUid, and null when the query yields
        /// null or no rows.
        /// </summary>
        public static Share GetShare(Guid ShareUid)
        {
       
            Trace.WriteLine("[ShareTable]GetShare:" + ShareUid);
            DbCommand cmd = CreateDBCmd("select * from xaf_Share where ShareUid=@ShareUid");
            using (cmd)
            {
                AddParameter(cmd, "ShareUid", ShareUid);
                DataTable data = GetData(cmd);
                if (data == null || data.Rows == null || data.Rows.Count == 0)
                {
                    Trace.WriteLine("[GetShare]no data:" + ShareUid);
                    return null;
                }
                DataRow dr = data.Rows[0];
                return GetShareFromDataRow(dr);
            }
        }
        /// <summary>
        /// The left join keeps permission rows whose UserUid has no xaf_User match. Their name and
        /// email columns come back as DBNull, which the `as string` casts in GetShareACLFromDataRow
        /// turn into null.
        /// </summary>
        public static List<ShareACL> GetTeamFolderAcls(Guid ShareGuid)
        {
            Trace.WriteLine("[UserTable]GetTeamFolderAcls:" + ShareGuid);
            DbCommand cmd = CreateDBCmd("select xaf_Permission.*, xaf_User.* from xaf_Permission left join xaf_User on xaf_Permission.UserUid = xaf_User.UserGuid where xaf_Permission.ShareUid = @ShareGuid");
            using (cmd)
            {
                AddParameter(cmd, "@ShareGuid", ShareGuid);
                DataTable data = GetData(cmd);
                if (data == null)
                    return null;
                List<ShareACL> acls = new List<ShareACL>();
                foreach (DataRow dr in data.Rows)
                {
                    ShareACL acl = GetShareACLFromDataRow(dr);
                    acls.Add(acl);
                }
                return acls;
            }
        }
        /// <summary>
        /// Deletes any existing entry for this user and share before inserting, so repeated calls
        /// through this path keep one row per pair instead of piling up duplicates. The delete and
        /// the insert run as separate commands.
        /// </summary>
        public static void AddTeamFolderAcl(Guid ShareUid, Guid UserUid, bool AllowDeny,bool CanWrite,bool CanRead, Guid DomainId)
        {
            DeleteTeamFolderAcl(UserUid, ShareUid);
            DbCommand cmd=CreateDBCmd("insert into xaf_Permission (ShareUid, UserUid, AllowDeny, CanWrite, CanRead, DomainId) values (@ShareUid, @UserUid, @AllowDeny, @CanWrite, @CanRead, @DomainId)");
            using (cmd)
            {
                AddParameter(cmd, "@ShareUid", ShareUid);
                AddParameter(cmd, "@UserUid", UserUid);
                AddParameter(cmd, "@AllowDeny", AllowDeny);
                AddParameter(cmd, "@CanWrite",CanWrite);
                AddParameter(cmd, "@CanRead", CanRead);
                AddParameter(cmd, "@DomainId", DomainId);
                ExecuteNonQuery(cmd);
            }
        }
        /// <summary>
        /// Joins each of the user's permission rows to its share. The left join returns the share
        /// columns as DBNull when the share row no longer exists.
        /// </summary>
        public static List<ShareForSys> EnumTeamFolderByUser(Guid UserGuid)
        {
            Trace.WriteLine("[ShareTable]EnumTeamFolderByUser:" + UserGuid);
            DbCommand cmd = CreateDBCmd("SELECT xaf_Permission.* ,xaf_Share.* FROM xaf_Permission LEFT JOIN xaf_Share ON xaf_Permission.ShareUid = xaf_Share.ShareUid WHERE(xaf_Permission.UserUid = @UserGuid)");
            using (cmd)
            {
                AddParameter(cmd, "@UserGuid", UserGuid);
                DataTable data = GetData(cmd);
                if (data == null)
                    return null;
                List<ShareForSys> shares = new List<ShareForSys>();
                foreach (DataRow dr in data.Rows)
                {
                    // The mapper casts DirLocation, the dates and ShareName directly, so a
                    // permission row whose share is missing throws InvalidCastException here. The
                    // catch drops that row and continues, so the list holds only permissions whose
                    // share still exists.
                    try
                    {
                        ShareForSys share = GetShareForSysFromDataRow(dr);
                        shares.Add(share);
                    }
                    catch (Exception e)
                    {
                    }
                }
                return shares;
            }
        }
        /// <summary>
        /// Maps a xaf_Share row. The direct casts throw if ShareName, DirLocation, CreateDate or
        /// Expiration is DBNull, while the Guid columns go through GetGuid. The flag properties are
        /// left unset here; EnumTeamFolders fills them from the packed expiration.
        /// </summary>
        public static Share GetShareFromDataRow(DataRow dr)
        {
            Share share = new Share();
            share.ShareUid = GetGuid(dr["ShareUid"]);
            share.ShareName = (string)dr["ShareName"];
            share.Publisher = GetGuid(dr["Publisher"]);
            share.DirLocation = (string)dr["DirLocation"];
            share.CreateTime = (DateTime)dr["CreateDate"];
            share.ExpireTime = (DateTime)dr["Expiration"];
            share.DomainId = GetGuid(dr["DomainId"]);
            return share;
        }
        /// <summary>
        /// Expects the combined xaf_Permission and xaf_User columns produced by GetTeamFolderAcls,
        /// including pkid, and fills Email from the EmailLowerCase column. The boolean columns and
        /// pkid go through the SafeConvert helpers instead of direct casts.
        /// </summary>
        public static ShareACL GetShareACLFromDataRow(DataRow dr)
        {
            ShareACL acl = new ShareACL();
            acl.PkId = SafeConvertToLong(dr["pkid"]);
            acl.ShareUid = GetGuid(dr["ShareUid"]);
            acl.UserUid = GetGuid(dr["UserUid"]);
            acl.AllowDeny = SafeConvertToBool(dr["AllowDeny"]);
            acl.CanRead = SafeConvertToBool(dr["CanRead"]);
            acl.CanWrite = SafeConvertToBool(dr["CanWrite"]);
            acl.FirstName = dr["FirstName"] as string;
            acl.LastName = dr["LastName"] as string;
            acl.Email = dr["EmailLowerCase"] as string;
            return acl;
        }
        /// <summary>
        /// Maps a joined xaf_Permission and xaf_Share row from EnumTeamFolderByUser. CanShare
        /// starts false and Config is always null, so shares without the 8888-08-08 marker report
        /// no sharing right.
        /// </summary>
        public static ShareForSys GetShareForSysFromDataRow(DataRow dr)
        {
            ShareForSys share = new ShareForSys();
            share.AllowDeny = SafeConvertToBool(dr["AllowDeny"]);
            share.CanRead= SafeConvertToBool(dr["CanRead"]);
            share.CanWrite = SafeConvertToBool(dr["CanWrite"]);
            share.CreateDate = (DateTime)dr["CreateDate"];
            share.Config = null;
            share.Dir = (string)dr["DirLocation"];
            share.DomainId = GetGuid( dr["DomainId"]);
            share.Expiration = (DateTime)dr["Expiration"];
            share.PublisherId = GetGuid(dr["Publisher"]);
            share.ShareName = (string)dr["ShareName"];
            share.ShareUid = GetGuid(dr["ShareUid"]);
            share.CanShare = false;
            if (share.Expiration.Year == 8888 && share.Expiration.Month == 8 && share.Expiration.Day == 8)
            { //new implementation
               
                // Same packed-date scheme as EnumTeamFolders: bit 1 turns sharing off, so when
                // it is set CanShare is false, and when it is clear CanShare is true.
                long bits = share.Expiration.Second;
                if ((bits & 1) != 0)
                    share.CanShare = false;
                else
                    share.CanShare = true;
                
                // Minute 1 clears CanShareRoot. For example, 8888-08-08 00:01:00 gives CanShare
                // true, because second 0 has bit 1 clear, and CanShareRoot false.
                if( share.Expiration.Minute == 1)
                    share.CanShareRoot = false;
                else
                    share.CanShareRoot = true;
            }
            return share;
        }
    }
}
