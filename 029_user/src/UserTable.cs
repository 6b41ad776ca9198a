/*
 * Reads and writes rows of the xaf_User table, sometimes joined with xaf_Quota or xaf_NamedValue.
 * The class inherits its database plumbing from DBTable. Each query method builds SQL text, gets a
 * command from CreateDBCmd inside a using block, binds values with AddParameter, and then runs it
 * with GetData (for reads) or ExecuteNonQuery (for writes). Single-user lookups turn the first
 * result row into a DBUser through GetUserFromDataTable and GetUserFromDataRow, and several
 * helpers are built on those lookups. Error handling differs by method: some catch everything and
 * return null, false or Guid.Empty, while others let database exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace user
{
    /// <summary>
    /// All members are static and hold no state of their own. Each call opens and disposes its own
    /// command, so calls can be made in any order.
    /// </summary>
    public class UserTable : DBTable
    {
        /// <summary>
        /// Inserts one user row. EmailLowerCase is derived here from Email, so Email must not be
        /// null or ToLower throws before any SQL runs. IsDeleted and IsSubDomain are always written
        /// as false.
        /// </summary>
        public static void AddNewUser(string FirstName, 
            string LastName, 
            string Email, 
            string PasswordHash, 
            string Description,
            string AssignedServer,
            bool IsActivated,
            bool IsAdmin,
            Guid UserGuid,
            Guid DomainId,
            bool IsRootAdmin)
        {
            
           // The column list and the VALUES list name the same sixteen items in the same order.
           // The tab characters are only whitespace inside the SQL text.
           string query = "INSERT INTO xaf_User (FirstName,"+
                "\tLastName,"+
				"\tPassword,"+
				"\tEmail,"+
				"\tEmailLowerCase,"+
				"\tLastVisit,"+
				"\tCreated,"+
				"\tDescription,"+
                "AssignedServer,"+
				"\tIsActivated,"+
				"\tIsAdmin,"+
				"\tIsDeleted,"+
				"\tIsSubDomain,"+
				"\tUserGuid,"+
				"\tDomainId,"+
				"\tIsRootAdmin"+
				") Values (" +
				"@FirstName,"+
				"\t@LastName,"+
				"\t@Password,"+
				"\t@Email,"+
				"\t@EmailLowerCase,"+
				"\t@LastVisit,"+
				"\t@Created,"+
				"\t@Description," +
                "\t@AssignedServer," +
				"\t@IsActivated,"+
				"\t@IsAdmin,"+
				"\t@IsDeleted,"+
				"\t@IsSubDomain,"+
				"\t\t@UserGuid,"+
				"\t@DomainId,"+
				"\t@IsRootAdmin"+
				")"; 

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "FirstName", FirstName);
                AddParameter(dbCommand, "LastName", LastName);
                AddParameter(dbCommand, "Password", PasswordHash);
                AddParameter(dbCommand, "Email", Email);
                // The lookups by email (GetUserByEmail, DeleteUser) match against this lowercased
                // copy, so it must stay in step with Email.
                AddParameter(dbCommand, "EmailLowerCase", Email.ToLower());
                // LastVisit and Created come from two separate calls to DateTime.Now in local
                // time, so they can differ by a few ticks.
                AddParameter(dbCommand, "LastVisit", DateTime.Now);
                AddParameter(dbCommand, "Created", DateTime.Now);
                AddParameter(dbCommand, "Description", Description);
                AddParameter(dbCommand, "AssignedServer", AssignedServer);

                AddParameter(dbCommand, "IsActivated", IsActivated);
                AddParameter(dbCommand, "IsAdmin", IsAdmin);
                AddParameter(dbCommand, "IsDeleted", false);
                AddParameter(dbCommand, "IsSubDomain", false);
                AddParameter(dbCommand, "UserGuid", UserGuid);
                AddParameter(dbCommand, "DomainId", DomainId);
                AddParameter(dbCommand, "IsRootAdmin", IsRootAdmin);

                ExecuteNonQuery(dbCommand);
            }
        }


        //current support --> update userentry
        public static bool MigrateUserEntry(Guid OldUserGuid, Guid NewUserGuid, string Desc, ref string Reason)
        {
            try
            {
                Trace.WriteLine("[UserTable]:MigrateUserEntry:" + OldUserGuid.ToString() +  "," + NewUserGuid.ToString());

                string query = "UPDATE xaf_User Set UserGuid=@NewUserGuid, Description=@Desc WHERE UserGuid=@OldUserGuid ";

                using (DbCommand dbCommand = CreateDBCmd(query))
                {
                    AddParameter(dbCommand, "@OldUserGuid", OldUserGuid);
                    AddParameter(dbCommand, "@NewUserGuid", NewUserGuid);
                    AddParameter(dbCommand, "@Desc", Desc);

                    ExecuteNonQuery(dbCommand);
                }
                return true;
            }
            catch (Exception UpdateExcep)
            {
                Reason = UpdateExcep.Message;
                Trace.WriteLine("[UserTable]:MigrateUserEntry:" + OldUserGuid.ToString() + "," + NewUserGuid.ToString() + "," + UpdateExcep.Message);
            }

            return false;
        }



        /// <summary>
        /// Returns every row in the domain whose IsActivated column equals '0'. On any exception it
        /// traces the message and returns null, so callers must handle null as well as an empty
        /// table.
        /// </summary>
        public static System.Data.DataTable GetDisabledUsers(Guid DomainId)
        {
            try
            {
                string query = "SELECT * From xaf_User WHERE DomainId=@DomainId AND IsActivated='0'";


                using (DbCommand dbCommand = CreateDBCmd(query))
                {
                    AddParameter(dbCommand, "DomainId", DomainId);
                    return GetData(dbCommand);
                }
                
            }
            catch (Exception E)
            {
                System.Diagnostics.Trace.WriteLine("GetDisabledUsers, excep:" + E.Message);
            }
            return null;
        }


        /// <summary>
        /// Builds a list of up to topn users across all domains, ordered by storage Used, largest
        /// first. It skips repeated users and users flagged as guests. The query fetches topn + 5
        /// rows so that skipped rows can still leave topn entries: for topn = 10 it fetches 15, and
        /// if 3 guests and 1 duplicate are dropped, 11 candidates remain and the loop stops at 10.
        /// If more than 5 rows are skipped, fewer than topn come back. It returns null when GetData
        /// returns null or anything outside the row loop throws.
        /// </summary>
        public static List<UserStorageInfo> GetTopUsedUser(long topn)
        {
            //The order by is base on Storage Quota only in the Database
            //we also have to eliminate guest user

            long topDouble = topn + 5;


            // Guids already seen. A user can appear more than once when the LEFT JOIN finds
            // several xaf_Quota rows for them; only the first row, which has the highest Used, is
            // kept.
            Dictionary<Guid, int> dict = new Dictionary<Guid, int>();

            try
            {
                // The SQL Server form uses TOP. The next branch swaps in the MySQL form, which
                // puts LIMIT at the end, because the two databases differ in how they cap the row
                // count.
                string query = "SELECT Top " + topDouble + " FirstName,LastName,xaf_User.Email,   xaf_User.UserGuid, Used,Quota,xaf_User.DomainId FROM xaf_User  LEFT JOIN xaf_Quota  ON xaf_User.UserGuid=xaf_Quota.UserGuid  ORDER By Used DESC";

                if (DBTable.DBType == DatabaseType.mysql)
                    query = "SELECT  FirstName,LastName,xaf_User.Email,   xaf_User.UserGuid, Used,Quota,xaf_User.DomainId FROM xaf_User  LEFT JOIN xaf_Quota  ON xaf_User.UserGuid=xaf_Quota.UserGuid  ORDER By Used DESC LIMIT " + topDouble;


                using (DbCommand dbCommand = CreateDBCmd(query))
                {
                    DataTable dt = GetData(dbCommand);
                    if (dt == null)
                    {
                        return null;
                    }

                    
                    List<UserStorageInfo> list = new List<UserStorageInfo>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Any exception while handling one row drops only that row. Under the
                        // language's cast rules, a DBNull in FirstName, LastName, Email, Quota or
                        // Used, such as a user with no xaf_Quota row, makes the explicit cast
                        // throw, so that user is left out.
                        try
                        {
                            string FirstName = (string)dr["FirstName"];
                            string LastName = (string)dr["LastName"];
                            string Email = (string)dr["Email"];
                            Guid UserGuid = DBTable.GetGuid(dr["UserGuid"]);

                            try
                            {
                                if (dict.ContainsKey(UserGuid))
                                    continue;
                                dict[UserGuid] = 1;
                            }
                            catch (Exception)
                            { }


                            try
                            {
                                //eliminate guest user
                                bool IsGuestUser = false;
                                // A user counts as a guest only when the GuestUser setting in
                                // acct_info equals "true", ignoring case. If the lookup throws,
                                // the empty catch keeps the user in the list.
                                string value = ClusterSettings.GetSingleUserSetting(UserGuid, "GuestUser", "acct_info");
                                if (!string.IsNullOrEmpty(value) && string.Compare(value, "true", true) == 0)
                                    IsGuestUser = true;
                                if (IsGuestUser)
                                    continue;
                            }
                            catch (Exception )
                            { }

                            UserStorageInfo UI = new UserStorageInfo();

                            UI.Quota = (long)dr["Quota"];
                            UI.Used = (long)dr["Used"];

                            UI.Name = FirstName + " " + LastName + " (" + Email + ")";
                            UI.UsedStr = TallanorCloudDiag.FormatBytes(UI.Used);

                            // A per-user quota of 0 falls back to the value
                            // QuotaTable.GetUserQuota gives for the row's DomainId. If that fails
                            // or also yields 0, the user is shown as Unlimited. Otherwise the
                            // number is printed with a GB suffix: a Quota of 50 gives "50GB".
                            // Used, in contrast, goes through the byte formatter.
                            if (UI.Quota == 0)
                            {
                                QuotaResult QR = QuotaTable.GetUserQuota(DBTable.GetGuid(dr["DomainId"]));
                                if (QR.Success)
                                {
                                    UI.Quota = QR.Quota;                                  
                                }
                            }

                            if (UI.Quota == 0)
                                UI.QuotaStr = "Unlimited";
                            else
                                UI.QuotaStr = UI.Quota + "GB";
                            
                            
                            list.Add(UI);

                            // Stops once topn entries are collected, so the extra rows fetched for
                            // skipping are not added.
                            if (list.Count >= topn)
                                break; //needed
                        }
                        catch (Exception)
                        { }
                        
                    }



                    return list;
                }
            }
            catch (Exception)
            { }

            return null;
        }


        /// <summary>
        /// Works the same way as GetTopUsedUser but only over users whose DomainId matches. The
        /// quota fallback uses the DomainId argument instead of a column, which is why DomainId is
        /// not selected here.
        /// </summary>
        public static List<UserStorageInfo> GetTopDomainUsedUser(Guid DomainId, long topn)
        {
            //The order by is base on Storage Quota only in the Database
            //we also have to eliminate guest user

            long topDouble = topn + 5;


            Dictionary<Guid, int> dict = new Dictionary<Guid, int>();

            try
            {
                // The extra topn + 5 rows serve the same purpose as in GetTopUsedUser: duplicates
                // and guests are skipped, and the loop below stops at topn.
                string query = "SELECT Top " + topDouble + " FirstName,LastName,xaf_User.Email,   xaf_User.UserGuid, Used,Quota FROM xaf_User  LEFT JOIN xaf_Quota  ON xaf_User.UserGuid=xaf_Quota.UserGuid WHERE xaf_User.DomainId=@DomainId ORDER By Used DESC";

                if (DBTable.DBType == DatabaseType.mysql)
                    query = "SELECT FirstName,LastName,xaf_User.Email,   xaf_User.UserGuid, Used,Quota FROM xaf_User  LEFT JOIN xaf_Quota  ON xaf_User.UserGuid=xaf_Quota.UserGuid WHERE xaf_User.DomainId=@DomainId ORDER By Used DESC LIMIT " + topDouble;


                using (DbCommand dbCommand = CreateDBCmd(query))
                {
                    AddParameter(dbCommand, "DomainId", DomainId);


                    DataTable dt = GetData(dbCommand);
                    if (dt == null)
                    {
                        return null;
                    }


                    List<UserStorageInfo> list = new List<UserStorageInfo>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        // A DBNull in the name, email, Quota or Used columns makes its cast throw,
                        // and this catch then drops just that row.
                        try
                        {
                            string FirstName = (string)dr["FirstName"];
                            string LastName = (string)dr["LastName"];
                            string Email = (string)dr["Email"];
                            Guid UserGuid = DBTable.GetGuid(dr["UserGuid"]);

                            try
                            {
                                if (dict.ContainsKey(UserGuid))
                                    continue;
                                dict[UserGuid] = 1;
                            }
                            catch (Exception)
                            { }


                            try
                            {
                                //eliminate guest user
                                bool IsGuestUser = false;
                                string value = ClusterSettings.GetSingleUserSetting(UserGuid, "GuestUser", "acct_info");
                                if (!string.IsNullOrEmpty(value) && string.Compare(value, "true", true) == 0)
                                    IsGuestUser = true;
                                if (IsGuestUser)
                                    continue;
                            }
                            catch (Exception )
                            { }

                            UserStorageInfo UI = new UserStorageInfo();

                            UI.Quota = (long)dr["Quota"];
                            UI.Used = (long)dr["Used"];

                            UI.Name = FirstName + " " + LastName + " (" + Email + ")";
                            UI.UsedStr = TallanorCloudDiag.FormatBytes(UI.Used);



                            // With no per-user quota, the domain's quota is used. If that is also
                            // 0 or cannot be read, the user is labelled Unlimited.
                            if (UI.Quota == 0)
                            {
                                QuotaResult QR = QuotaTable.GetUserQuota(DomainId);
                                if (QR.Success)
                                {
                                    UI.Quota = QR.Quota;                                  
                                }
                            }

                            if (UI.Quota == 0)
                                UI.QuotaStr = "Unlimited";
                            else
                                UI.QuotaStr = UI.Quota + "GB";


                            list.Add(UI);

                            if (list.Count >= topn)
                                break; //needed
                        }
                        catch (Exception)
                        { }

                    }



                    return list;
                }
            }
            catch (Exception)
            { }

            return null;
        }


        /// <summary>
        /// Returns a one-row table with a UserCount column. There is no try/catch, so database
        /// errors reach the caller.
        /// </summary>
        public static DataTable GetUserCountByDomain(Guid DomainId)
        {
            Trace.WriteLine("[UserTable]GetUserCountByDomain:" + DomainId);

            string query = "SELECT COUNT(*) AS UserCount From xaf_User WHERE DomainId=@DomainId";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "DomainId", DomainId);
                return GetData(dbCommand);
            }
        }

        /// <summary>
        /// Collects the distinct Guids of users in the domain that have any GuestUser named value,
        /// whatever that value is. The dictionary value is the Guid's string form. No rows gives an
        /// empty dictionary, while an exception gives null.
        /// </summary>
        public static Dictionary<Guid, string> GetGuestUserIds(Guid DomainId)
        {
            Dictionary<Guid, string> _temp = new Dictionary<Guid, string>();

            try
            {
                // The WHERE condition on xaf_NamedValue.Name discards the rows where the LEFT JOIN
                // found no match, so only users with a GuestUser entry are returned.
                string query = "SELECT xaf_User.UserGuid as UG  From xaf_User LEFT Join xaf_NamedValue ON xaf_User.UserGuid = xaf_NamedValue.UserGuid WHERE xaf_User.DomainId=@DomainId AND xaf_NamedValue.Name='GuestUser'";

                using (DbCommand dbCommand = CreateDBCmd(query))
                {
                    AddParameter(dbCommand, "DomainId", DomainId);
                    DataTable dt = GetData(dbCommand);
                    if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                    {
                        return _temp;
                    }
                    foreach (DataRow dr in dt.Rows)
                    {
                        Guid _guid = DBTable.GetGuid(dr["UG"]);
                        // A user with several GuestUser rows is added only once.
                        if (!_temp.ContainsKey(_guid))
                            _temp[_guid] = _guid.ToString();
                    }
                }
                return _temp;
            }
            catch (Exception)
            { }

            return null;
        }

        /// <summary>
        /// Counts joined rows, not distinct users, so a user with more than one GuestUser entry is
        /// counted once per entry. Exceptions are not caught.
        /// </summary>
        public static DataTable GetGuestUserCountByDomain(Guid DomainId)
        {
            string query = "SELECT COUNT(*) AS UserCount From xaf_User LEFT Join xaf_NamedValue ON xaf_User.UserGuid = xaf_NamedValue.UserGuid WHERE xaf_User.DomainId=@DomainId AND xaf_NamedValue.Name='GuestUser'";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "DomainId", DomainId);
                return GetData(dbCommand);
            }
        }


        /// <summary>
        /// Filter is passed straight to LIKE against LastName. The caller supplies any % or _
        /// wildcards; none are added here.
        /// </summary>
        public static DataTable GetDomainUserLike(Guid DomainId, string Filter)
        {
            string query = "SELECT * From xaf_User WHERE DomainId=@DomainId AND LastName LIKE @Filter";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "@DomainId", DomainId);
                AddParameter(dbCommand, "@Filter", Filter);
                return GetData(dbCommand);
            }
        }

        /// <summary>
        /// The LEFT JOIN keeps users that have no xaf_Quota row, with null quota columns.
        /// GetUserFromDataRow reads Quota and Used only when those columns exist.
        /// </summary>
        public static DataTable GetDomainUsers(Guid DomainId)
        {
            Trace.WriteLine("[UserTable]GetDomainUsers:" + DomainId);

            string query = "select * from xaf_User left join xaf_Quota on xaf_User.UserGuid=xaf_Quota.UserGuid where xaf_User.DomainId=@DomainId";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "@DomainId", DomainId);
                return GetData(dbCommand);
            }
        }


        public static DataTable GetUserByPattern(string Pattern)
        {
            string query = "select * from xaf_User left join xaf_Quota on xaf_User.UserGuid=xaf_Quota.UserGuid where xaf_User.Email like @Pattern";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "@Pattern", "%" + Pattern);
                return GetData(dbCommand);
            }
        }

        /// <summary>
        /// Returns the admin users whose DomainId equals the UserGuid of a ResellerGuid named value
        /// with the given reseller id. The named value's columns come along in each row.
        /// </summary>
        public static DataTable GetResellerTeams(string resellerid)
        {
            string query = "SELECT xaf_User.* ,xaf_NamedValue.* FROM xaf_NamedValue LEFT JOIN xaf_User on xaf_NamedValue.UserGuid=xaf_User.DomainId WHERE xaf_NamedValue.Name='ResellerGuid' and xaf_NamedValue.Value=@ResellerId and xaf_User.IsAdmin=1";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "@ResellerId", resellerid);
                return GetData(dbCommand);
            }
        }

        /// <summary>
        /// Returns the admins of every domain. The flag is bound as a parameter, not written into
        /// the SQL text.
        /// </summary>
        public static DataTable GetAdminUsers()
        {
            string query = "select * from xaf_User where xaf_User.IsAdmin=@IsAdmin";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "@IsAdmin", true);
                return GetData(dbCommand);
            }
        }

        //user command
        public static DataTable SearchDomainUsers(Guid DomainId, string Filter)
        {
            Filter = Filter.Trim();

            DbCommand dbCommand = null;

            if(TallanorCloud.IsLanviTro() == true)
                dbCommand = CreateDBCmd("SELECT * From xaf_User WHERE DomainId=@DomainId AND (LastName=@Filter OR FirstName=@Filter1 OR EmailLowerCase=@Filter1)");
            else
                dbCommand = CreateDBCmd("SELECT * From xaf_User WHERE DomainId=@DomainId AND (LastName=@Filter OR FirstName=@Filter1 OR EmailLowerCase LIKE @Filter2)");
            
            
            
            
            // The command was created outside the using statement so that either query can be
            // chosen. This block still disposes whichever one was built.
            using (dbCommand)
            {
                AddParameter(dbCommand, "@DomainId", DomainId);
                AddParameter(dbCommand, "@Filter", Filter);
                AddParameter(dbCommand, "@Filter1", Filter);
                
                AddParameter(dbCommand, "@Filter2","%"+ Filter.ToLower());
               
                return GetData(dbCommand);
            }
        }

        /// <summary>
        /// With delete true the row is removed. With delete false it is only marked IsDeleted = 1
        /// and stays in lookups that do not filter on that flag. Email is lowercased to match
        /// EmailLowerCase, so it must not be null.
        /// </summary>
        public static void DeleteUser(string Email, Guid DomainId, bool delete)
        {
            string query = "delete from xaf_User where EmailLowerCase=@Email and DomainId=@DomainId";
            if(!delete)
                query = "update xaf_User set IsDeleted=1 where EmailLowerCase=@Email and DomainId=@DomainId";

            System.Diagnostics.Trace.WriteLine("[DeleteUser][utb]"+Email+","+DomainId + "," + query );

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "@Email", Email.ToLower());
                AddParameter(dbCommand, "@DomainId", DomainId);

                ExecuteNonQuery(dbCommand);
            }
        }

        //user command
        public static void SuspendUser(Guid UserGuid)
        {
            // An empty Guid returns without touching the database. Suspending only clears
            // IsActivated, which ResumeUser sets back.
            if (UserGuid == Guid.Empty)
                return;

            string query = "update xaf_User set IsActivated=@IsActivated where UserGuid=@UserGuid";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "@IsActivated", false);
                AddParameter(dbCommand, "@UserGuid", UserGuid);

                ExecuteNonQuery(dbCommand);
            }
        }


        /// <summary>
        /// Writes both flags in one statement, so a caller changing only IsAdmin must pass the
        /// user's current IsRootAdmin to keep it.
        /// </summary>
        public static void SetUserAdminFlag(Guid UserGuid, bool IsAdmin, bool IsRootAdmin)
        {
            if (UserGuid == Guid.Empty)
                return;

            string query = "update xaf_User set IsAdmin=@IsAdmin,IsRootAdmin=@IsRootAdmin  where UserGuid=@UserGuid";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "IsAdmin", IsAdmin);
                AddParameter(dbCommand, "IsRootAdmin", IsRootAdmin);
                AddParameter(dbCommand, "UserGuid", UserGuid);

                ExecuteNonQuery(dbCommand);
            }
        }

        //user command
        public static void ResumeUser(Guid UserGuid)
        {
            if (UserGuid == Guid.Empty)
                return;

            string query = "update xaf_User set IsActivated=@IsActivated where UserGuid=@UserGuid";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "@IsActivated", true);
                AddParameter(dbCommand, "@UserGuid", UserGuid);

                ExecuteNonQuery(dbCommand);
            }
        }

        //user command
        public static void UpdateUserPwd(Guid UserGuid, string OldPassword, string NewPassword)
        {
            if (UserGuid == Guid.Empty)
                return;

            string query = "update xaf_User set Password=@NewPassword where UserGuid=@UserGuid and Password=@OldPassword";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "@UserGuid", UserGuid);
                AddParameter(dbCommand, "@OldPassword", OldPassword);
                AddParameter(dbCommand, "@NewPassword", NewPassword);

                ExecuteNonQuery(dbCommand);
            }
        }

        //user command
        public static void ResetUserPwd(Guid UserGuid, string NewPassword)
        {
            if (UserGuid == Guid.Empty)
                return;

            string query = "update xaf_User set Password=@NewPassword where UserGuid=@UserGuid";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "@UserGuid", UserGuid);
                AddParameter(dbCommand, "@NewPassword", NewPassword);

                ExecuteNonQuery(dbCommand);
            }
        }

        //user command
        public static void UpdateUserName(Guid UserGuid, string FirstName, string LastName)
        {
            if (UserGuid == Guid.Empty)
                return;

            string query = "update xaf_User set FirstName=@FirstName, LastName=@LastName where UserGuid=@UserGuid";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {

                AddParameter(dbCommand, "@UserGuid", UserGuid);
                AddParameter(dbCommand, "@FirstName", FirstName);
                AddParameter(dbCommand, "@LastName", LastName);

                ExecuteNonQuery(dbCommand);
            }
        }

        //user command
        public static void UpdateUser(Guid UserGuid, string Email, string LowerEmail, string Description)
        {
            if (UserGuid == Guid.Empty)
                return;

            string query = "update xaf_User  set Email=@Email, EmailLowerCase=@LowerEmail, Description=@Description where UserGuid=@UserGuid";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {

                AddParameter(dbCommand, "@UserGuid", UserGuid);
                AddParameter(dbCommand, "@Email", Email);
                AddParameter(dbCommand, "@LowerEmail", LowerEmail);
                AddParameter(dbCommand, "@Description", Description);

                ExecuteNonQuery(dbCommand);
            }
        }

        //user command

        public static void UpdateUserGuid(Guid UserGuid, Guid NewUserGuid)
        {
            if (UserGuid == Guid.Empty)
                return;

            string query = "update xaf_User  set UserGuid=@NewUserGuid  where UserGuid=@UserGuid";

            using (DbCommand dbCommand = CreateDBCmd(query))
            {
                AddParameter(dbCommand, "@NewUserGuid", NewUserGuid);
                AddParameter(dbCommand, "@UserGuid", UserGuid);

                ExecuteNonQuery(dbCommand);
            }
        }

        /// <summary>
        /// Returns Guid.Empty both when no user has that email and when the lookup throws, so the
        /// two cases cannot be told apart.
        /// </summary>
        public static Guid GetUserIdFromEmail(string email)
        {
            try
            {
                DBUser RestoreUser = GetUserByEmail(email);
                if (RestoreUser != null)
                    return RestoreUser.UserGuid;
            }
            catch (Exception)
            { }

            return Guid.Empty;
        }

        /// <summary>
        /// Looks up both addresses, returns false if either is missing, and otherwise compares
        /// their DomainId values. For example, two users in the same domain give true.
        /// </summary>
        public static bool UserInSameTenant(string email1, string email2)
        {
            DBUser User1 = GetUserByEmail(email1);

            if (User1 == null)
                return false;

            DBUser User2 = GetUserByEmail(email2);

            if (User2 == null)
                return false;

            return User1.DomainId.Equals(User2.DomainId);
        }

        /// <summary>
        /// Lowercases the address and matches EmailLowerCase, so the lookup ignores case. A null
        /// email, no matching row or any database error all give null.
        /// </summary>
        public static DBUser GetUserByEmail(string email)
        {
            Trace.WriteLine("[UserTable]GetUserByEmail:" + email);

            try 
            {
                
                string query = "select * from xaf_User where EmailLowerCase=@Username";

                using (DbCommand dbCommand = CreateDBCmd(query))
                {
                    AddParameter(dbCommand, "Username", email.ToLower());

                    DataTable dt = GetData(dbCommand);                    

                    return GetUserFromDataTable(dt);
                }
            }
            catch(Exception )
            { }

            return null;
        }

        /// <summary>
        /// Returns the stored lowercase form of the email, not the original casing, or null when
        /// the user is not found.
        /// </summary>
        public static string GetUserEmailById(Guid UserGuid)
        {
            DBUser RestoreUser = GetUserByUserId(UserGuid);

            if (RestoreUser == null)
                return null;
            return RestoreUser.EmailLowerCase;
        }

        /// <summary>
        /// A missing user counts as not an admin. IsRootAdmin is not consulted.
        /// </summary>
        public static bool IsUserAdmin(Guid UserGuid)
        {
            DBUser RestoreUser = GetUserByUserId(UserGuid);
            if (RestoreUser == null)
                return false;
            return RestoreUser.IsAdmin;
        }


        /// <summary>
        /// Returns null both when no row matches and when the query throws.
        /// </summary>
        public static DBUser GetUserByUserId(Guid UserGuid)
        {
            try
            {
                Trace.WriteLine("[UserTable]GetUserByUserId:" + UserGuid);

                string query = "select * from xaf_User where UserGuid=@UserGuid";

                using (DbCommand dbCommand = CreateDBCmd(query))
                {
                    AddParameter(dbCommand, "UserGuid", UserGuid);

                    DataTable dt = GetData(dbCommand);

                    return GetUserFromDataTable(dt);
                }
            }
            catch (Exception)
            { }

            return null;
        }

       

        /// <summary>
        /// Only the first row is used. Any further rows with the same key are ignored, and an empty
        /// or null table gives null.
        /// </summary>
        public static DBUser GetUserFromDataTable(DataTable dt)
        {
            if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
            {
                return null;
            }
            DataRow dr = dt.Rows[0];

            DBUser dbUser = GetUserFromDataRow(dr);

            return dbUser;
        }

        /// <summary>
        /// Maps a user row to a DBUser. String columns use as String, so a DBNull becomes null.
        /// LastVisit and Created are cast directly, so a DBNull there throws to the caller. Flags
        /// and ids go through the DBTable conversion helpers.
        /// </summary>
        public static DBUser GetUserFromDataRow(DataRow dr)
        {
            DBUser dbUser = new DBUser();
            dbUser.UserId = DBTable.SafeConvertToLong(dr["UserId"]);
            dbUser.FirstName = dr["FirstName"] as String;
            dbUser.LastName = dr["LastName"] as String;
            dbUser.Password = dr["Password"] as String;
            dbUser.EmailLowerCase = dr["EmailLowerCase"] as String;
            dbUser.LastVisit = (DateTime)dr["LastVisit"];
            dbUser.Email = dr["Email"] as String;
            dbUser.Created = (DateTime)dr["Created"];
            dbUser.DomainId = DBTable.GetGuid(dr["DomainId"]);
            dbUser.Description = dr["Description"] as String;
            dbUser.AssignedServer = dr["AssignedServer"] as String;
            dbUser.IsActivated = DBTable.SafeConvertToBool(dr["IsActivated"]);
            dbUser.IsAdmin = DBTable.SafeConvertToBool(dr["IsAdmin"]);
            dbUser.IsDeleted = DBTable.SafeConvertToBool(dr["IsDeleted"]);
            dbUser.IsSubDomain = DBTable.SafeConvertToBool(dr["IsSubDomain"]);
            dbUser.UserGuid = DBTable.GetGuid(dr["UserGuid"]);
            dbUser.IsRootAdmin = DBTable.SafeConvertToBool(dr["IsRootAdmin"]);
            // Quota and Used exist only when the query joined xaf_Quota, as in GetDomainUsers and
            // GetUserByPattern. Otherwise the DBUser keeps its default values for them, and any
            // conversion error is swallowed so the rest of the user is still returned.
            try
            {
                if (dr.Table.Columns.Contains("Quota"))
                {
                    dbUser.Quota = DB.SafeConvertToLong(dr["Quota"]);
                }
                if (dr.Table.Columns.Contains("Used"))
                {
                    dbUser.QuotaUsed = DB.SafeConvertToLong(dr["Used"]);
                }

            }
            catch (Exception)
            { }
            return dbUser;
        }
    }
}
