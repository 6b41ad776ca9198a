using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace user
{
    /// <summary>
    /// Partners, their customers and users in the xaf_Reseller table of the user database. Role
    /// is the kind of entry ("Partner", "Customer", "User", the channel roles), DomainId the company
    /// an entry belongs to and CreateBy the partner that added it. The table is created on first
    /// use.
    /// </summary>
    public class ResellerTable
    {
        /// <summary>
        /// The user database version the table was last found in; a failed query clears it so the
        /// table is looked for again.
        /// </summary>
        static long m_CheckedVer = -1;

        static void EnsureTable()
        {
            if (!DBTable.IsDBReady() || DBTable.m_DBVer == m_CheckedVer)
                return;
            if (!DBTable.TableExists("xaf_Reseller"))
                new GladDBSchemaMgr(GladDatabaseMgr.GetUserDatabase()).InitializeResellerTable();
            if (DBTable.TableExists("xaf_Reseller"))
                m_CheckedVer = DBTable.m_DBVer;
        }

        static readonly string[] m_Operators = { "=", "<>", "!=", "<", ">", "<=", ">=", "like", "not like" };

        /// <summary>
        /// Field and Operator are put into the SQL, so only a plain column name and a comparison
        /// operator are accepted; the value always goes as a parameter.
        /// </summary>
        static bool IsSafeCondition(string Field, string Operator)
        {
            if (string.IsNullOrEmpty(Field) || string.IsNullOrEmpty(Operator))
                return false;
            foreach (char c in Field)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                    return false;
            }
            return Array.IndexOf(m_Operators, Operator.Trim().ToLower()) != -1;
        }

        public static List<GladReseller> QueryPartners(string Field, string Operator, string filter)
        {
            if (!IsSafeCondition(Field, Operator))
                return null;
            return Query("SELECT * FROM xaf_Reseller WHERE " + Field + " " + Operator + " @Filter", "Filter", filter);
        }

        /// <summary>
        /// Partners whose acct_info setting Field compares to filter, e.g. all members of a group.
        /// </summary>
        public static List<GladReseller> QueryPartnersByNamedValue(string Field, string Operator, string filter)
        {
            if (!IsSafeCondition("Value", Operator))
                return null;
            return Query("SELECT * FROM xaf_Reseller WHERE CompanyId IN (SELECT UserGuid FROM xaf_NamedValue WHERE Tag=@Tag AND Name=@Name AND Value " + Operator + " @Filter)",
                "Tag", "acct_info", "Name", Field, "Filter", filter);
        }

        public static List<GladReseller> GetAllPartners()
        {
            return Query("SELECT * FROM xaf_Reseller");
        }

        /// <summary>
        /// The partner accounts a staff member looks after: the companies in which an entry with
        /// this email is registered.
        /// </summary>
        public static List<GladReseller> GetAssignedAccounts(string Email)
        {
            return Query("SELECT * FROM xaf_Reseller WHERE CompanyId IN (SELECT DomainId FROM xaf_Reseller WHERE EmailLowerCase=@Email)", "Email", Email.ToLower());
        }

        /// <summary>
        /// The companies of one kind that a partner has registered.
        /// </summary>
        public static List<GladReseller> GetMyCompany(Guid CreateBy, string Role)
        {
            return Query("SELECT * FROM xaf_Reseller WHERE CreateBy=@CreateBy AND Role=@Role", "CreateBy", CreateBy, "Role", Role);
        }

        /// <summary>
        /// The entries of one kind that belong to a company.
        /// </summary>
        public static List<GladReseller> GetResellerByType(Guid CompanyId, string Role)
        {
            return Query("SELECT * FROM xaf_Reseller WHERE DomainId=@DomainId AND Role=@Role", "DomainId", CompanyId, "Role", Role);
        }

        public static List<GladReseller> GetMyResellerByType(Guid CompanyId, Guid CreateBy, string Role)
        {
            return Query("SELECT * FROM xaf_Reseller WHERE DomainId=@DomainId AND CreateBy=@CreateBy AND Role=@Role", "DomainId", CompanyId, "CreateBy", CreateBy, "Role", Role);
        }

        /// <summary>
        /// The company of a channel company user.
        /// </summary>
        public static List<GladReseller> GetCompanyByChanCompanyUser(Guid UserId)
        {
            return Query("SELECT * FROM xaf_Reseller WHERE CompanyId IN (SELECT DomainId FROM xaf_Reseller WHERE CompanyId=@CompanyId)", "CompanyId", UserId);
        }

        /// <summary>
        /// The users of a company as a staff member sees them: the company's own users plus the
        /// staff accounts of that role listed in Emails, written as 'a@x','b@y'.
        /// </summary>
        public static List<GladReseller> GetUserByCompanyForTallanorUser(Guid CompanyId, string Role, string Emails)
        {
            List<GladReseller> list = GetResellerByType(CompanyId, Role);
            if (list == null || string.IsNullOrEmpty(Emails))
                return list;

            foreach (string quoted in Emails.Split(','))
            {
                string email = quoted.Trim().Trim('\'').ToLower();
                if (email.Length == 0)
                    continue;
                List<GladReseller> staff = Query("SELECT * FROM xaf_Reseller WHERE EmailLowerCase=@Email AND Role=@Role", "Email", email, "Role", Role);
                if (staff == null)
                    continue;
                foreach (GladReseller r in staff)
                {
                    if (!list.Exists(x => x.CompanyId == r.CompanyId))
                        list.Add(r);
                }
            }
            return list;
        }

        /// <summary>
        /// Gives a staff account the manage right of the partner portal.
        /// </summary>
        public static void UpdateTallanorUserRole(Guid UserId)
        {
            Execute("UPDATE xaf_Reseller SET Rights=@Rights WHERE CompanyId=@CompanyId", "Rights", "[manage]", "CompanyId", UserId);
        }

        public static void AddPartner(Guid CompanyId, string CompanyName, string ContactName,
            string Addr1, string Addr2, string City, string State,
            string Zip, string Country, string Phone, string Fax,
            string Url,
            string Email, string Password,
            int UserLine, int StorageLine,
            string Role,
            string Rights,
            Guid DomainId,
            Guid CreateBy)
        {
            Execute("INSERT INTO xaf_Reseller(CompanyId, CompanyName, ContactName, Addr1, Addr2, City, State, Zip, Country, Phone, Fax, Url, Email, EmailLowerCase, Password, UserLine, StorageLine, UserLineUsed, StorageLineUsed, Role, Rights, DomainId, CreateBy, CreateDate) " +
                "VALUES (@CompanyId, @CompanyName, @ContactName, @Addr1, @Addr2, @City, @State, @Zip, @Country, @Phone, @Fax, @Url, @Email, @EmailLowerCase, @Password, @UserLine, @StorageLine, 0, 0, @Role, @Rights, @DomainId, @CreateBy, @CreateDate)",
                "CompanyId", CompanyId, "CompanyName", CompanyName, "ContactName", ContactName,
                "Addr1", Addr1, "Addr2", Addr2, "City", City, "State", State,
                "Zip", Zip, "Country", Country, "Phone", Phone, "Fax", Fax, "Url", Url,
                "Email", Email, "EmailLowerCase", Email.ToLower(), "Password", Password,
                "UserLine", UserLine, "StorageLine", StorageLine, "Role", Role, "Rights", Rights,
                "DomainId", DomainId, "CreateBy", CreateBy, "CreateDate", DateTime.Now);
        }

        public static void DeletePartner(Guid CompanyId)
        {
            Execute("DELETE FROM xaf_Reseller WHERE CompanyId=@CompanyId", "CompanyId", CompanyId);
        }

        public static void ResetPartnerPassword(string Email, string Password)
        {
            Execute("UPDATE xaf_Reseller SET Password=@Password WHERE EmailLowerCase=@Email", "Password", Password, "Email", Email.ToLower());
        }

        public static void UpdatePartnerLineUsed(Guid CompanyId, int UserLineUsed, int StorageLineUsed)
        {
            Execute("UPDATE xaf_Reseller SET UserLineUsed=@UserLineUsed, StorageLineUsed=@StorageLineUsed WHERE CompanyId=@CompanyId",
                "UserLineUsed", UserLineUsed, "StorageLineUsed", StorageLineUsed, "CompanyId", CompanyId);
        }

        static DbCommand CreateCommand(string Sql, object[] Parameters)
        {
            EnsureTable();
            DbCommand cmd = DBTable.CreateDBCmd(Sql);
            for (int i = 0; i + 1 < Parameters.Length; i += 2)
                DBTable.AddParameter(cmd, (string)Parameters[i], Parameters[i + 1] ?? "");
            return cmd;
        }

        static void Execute(string Sql, params object[] Parameters)
        {
            using (DbCommand cmd = CreateCommand(Sql, Parameters))
            {
                DBTable.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Null when the table cannot be read.
        /// </summary>
        static List<GladReseller> Query(string Sql, params object[] Parameters)
        {
            try
            {
                using (DbCommand cmd = CreateCommand(Sql, Parameters))
                {
                    DataTable dt = DBTable.GetData(cmd);
                    if (dt == null)
                        return null;

                    List<GladReseller> list = new List<GladReseller>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        GladReseller r = new GladReseller();
                        r.CompanyId = DBTable.GetGuid(dr["CompanyId"]);
                        r.CompanyName = dr["CompanyName"] as string;
                        r.ContactName = dr["ContactName"] as string;
                        r.Addr1 = dr["Addr1"] as string;
                        r.Addr2 = dr["Addr2"] as string;
                        r.City = dr["City"] as string;
                        r.State = dr["State"] as string;
                        r.Zip = dr["Zip"] as string;
                        r.Country = dr["Country"] as string;
                        r.Phone = dr["Phone"] as string;
                        r.ParentId = dr["Fax"] as string;
                        r.Url = dr["Url"] as string;
                        r.Email = dr["Email"] as string;
                        r.EmailLowerCase = dr["EmailLowerCase"] as string;
                        r.Password = dr["Password"] as string;
                        r.UserLine = (int)DBTable.SafeConvertToLong(dr["UserLine"]);
                        r.StorageLine = (int)DBTable.SafeConvertToLong(dr["StorageLine"]);
                        r.ResellerRole = dr["Role"] as string;
                        r.Rights = dr["Rights"] as string;
                        r.ResellerDomain = DBTable.GetGuid(dr["DomainId"]);
                        r.CreateBy = DBTable.GetGuid(dr["CreateBy"]);
                        if (dr["CreateDate"] is DateTime)
                            r.CreateDate = (DateTime)dr["CreateDate"];
                        list.Add(r);
                    }
                    return list;
                }
            }
            catch (Exception e)
            {
                m_CheckedVer = -1;
                Trace.WriteLine("[ResellerTable]Query:" + e.Message);
            }
            return null;
        }
    }
}
