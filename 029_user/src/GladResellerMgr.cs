/*
 * Loads partner records from ResellerTable and fills each one with per-company values read from
 * ClusterSettings under "acct_info", such as license lines, hosted lines, support plan, group and
 * PayPal profile id. License usage totals add up three sources: licensed GCE accounts from
 * GladGCEAccountMgr, the lines of child reseller agents, and the lines of customers. The agent
 * list comes from a "ResellerList" setting that is built from the table and stored the first time
 * it is missing. Cost helpers load a reseller through GetReseller, can shift counts to the group's
 * current total, price the old and new counts with the reseller's own cost and support methods,
 * and return the rounded difference. Many methods catch every exception and return null, false,
 * -1, -1.0 or the exception message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;


namespace user
{
    /// <summary>
    /// Holds no fields; all persistent state lives in ResellerTable and ClusterSettings, so each
    /// call reads fresh values.
    /// </summary>
    public class GladResellerMgr
    {
        /// <summary>
        /// Keeps only the rows whose "Partner" setting is "true", and adds license and PayPal
        /// values to each kept row. A null table result gives an empty list, but an exception gives
        /// null, so callers see two different "nothing" results.
        /// </summary>
        public static List<GladReseller> GetAssignedAccounts(string Email)
        {
            try
            {
                List<GladReseller> list = new List<GladReseller>();
                List<GladReseller> rs = ResellerTable.GetAssignedAccounts(Email);

                if (rs == null)
                    return list;

                foreach (GladReseller r in rs)
                {
                    string Val = ClusterSettings.GetSingleUserSetting(r.CompanyId, "Partner", "acct_info");
                    // The compare ignores case, so "TRUE" passes. A missing setting or any other
                    // value drops the row.
                    if (!String.IsNullOrEmpty(Val) && String.Compare(Val, "true", true) == 0)
                    {
                        string line = ClusterSettings.GetSingleUserSetting(r.CompanyId, "LicenseLine", "acct_info");
                        // UserLine is zeroed, and the parsed LicenseLine goes into GCEUserLine.
                        // TryParse leaves 0 when the setting is missing or not numeric, so "abc"
                        // becomes 0.
                        r.UserLine = 0;
                        int UserLine = 0;
                        int.TryParse(line, out UserLine);
                        r.GCEUserLine = UserLine;
                        r.PaypalProfileId = ClusterSettings.GetSingleUserSetting(r.CompanyId, "PaypalProfileId", "acct_info");
                        // A missing PaypalProfileId becomes an empty string, so kept rows never
                        // carry null here.
                        if (r.PaypalProfileId == null)
                            r.PaypalProfileId = "";
                        list.Add(r);
                    }
                }

                return list;
            }
            catch (Exception ex)
            {

            }

            return null;
        }
        /// <summary>
        /// Same Partner filter and fill as GetAssignedAccounts, but the source rows come from the
        /// named-value query with the given field, operator and filter.
        /// </summary>
        public static List<GladReseller> QueryPartnersByNamedValue(string Field, string Operator, string filter)
        {
            try
            {
                List<GladReseller> list = new List<GladReseller>();
                List<GladReseller> rs = ResellerTable.QueryPartnersByNamedValue(Field, Operator, filter);

                if (rs == null)
                    return list;

                foreach (GladReseller r in rs)
                {
                    string Val = ClusterSettings.GetSingleUserSetting(r.CompanyId, "Partner", "acct_info");
                    if (!String.IsNullOrEmpty(Val) && String.Compare(Val, "true", true) == 0)
                    {
                        string line = ClusterSettings.GetSingleUserSetting(r.CompanyId, "LicenseLine", "acct_info");
                        r.UserLine = 0;
                        int UserLine = 0;
                        int.TryParse(line, out UserLine);
                        r.GCEUserLine = UserLine;
                        r.PaypalProfileId = ClusterSettings.GetSingleUserSetting(r.CompanyId, "PaypalProfileId", "acct_info");
                        if (r.PaypalProfileId == null)
                            r.PaypalProfileId = "";
                        list.Add(r);
                    }
                }
                return list;
            }
            catch (Exception e)
            {
            }

            return null;
        }
        /// <summary>
        /// Same filter and fill over ResellerTable.QueryPartners. GetReseller and
        /// GetAllResellerAgents call the table method directly, so they skip this Partner filter.
        /// </summary>
        public static List<GladReseller> QueryPartners(string Field, string Operator, string filter)
        {
            try
            {
                List<GladReseller> list = new List<GladReseller>();
                List<GladReseller> rs = ResellerTable.QueryPartners(Field, Operator, filter);

                if (rs == null)
                    return list;

                foreach (GladReseller r in rs)
                {
                    string Val = ClusterSettings.GetSingleUserSetting(r.CompanyId, "Partner", "acct_info");
                    if (!String.IsNullOrEmpty(Val) && String.Compare(Val, "true", true) == 0)
                    {
                        string line = ClusterSettings.GetSingleUserSetting(r.CompanyId, "LicenseLine", "acct_info");
                        r.UserLine = 0;
                        int UserLine = 0;
                        int.TryParse(line, out UserLine);
                        r.GCEUserLine = UserLine;
                        r.PaypalProfileId = ClusterSettings.GetSingleUserSetting(r.CompanyId, "PaypalProfileId", "acct_info");
                        if (r.PaypalProfileId == null)
                            r.PaypalProfileId = "";
                        list.Add(r);
                    }
                }
                return list;
            }
            catch (Exception e)
            {
            }

            return null;
        }
        
        /// <summary>
        /// Also fills hosted user line, hosted storage line and support plan. There is no null
        /// check on rs, so a null table result throws inside the try and the method returns null.
        /// </summary>
        public static List<GladReseller> GetAllPartners()
        {
            try
            {
                List<GladReseller> list = new List<GladReseller>();

                List<GladReseller> rs = ResellerTable.GetAllPartners();

                foreach (GladReseller r in rs)
                {
                    string Val = ClusterSettings.GetSingleUserSetting(r.CompanyId, "Partner", "acct_info");
                    if (!String.IsNullOrEmpty(Val) && String.Compare(Val, "true", true) == 0)
                    {
                        string line = ClusterSettings.GetSingleUserSetting(r.CompanyId, "LicenseLine", "acct_info");
                        r.UserLine = 0;
                        int UserLine = 0;
                        int.TryParse(line, out UserLine);
                        r.GCEUserLine = UserLine;
                        // The same local is reset to 0 before each parse, so one bad setting never
                        // carries over a value from the previous one.
                        line = ClusterSettings.GetSingleUserSetting(r.CompanyId, "HostedUserLicenseLine", "acct_info");
                        UserLine = 0;
                        int.TryParse(line, out UserLine);
                        r.HostedUserLine = UserLine;
                        line = ClusterSettings.GetSingleUserSetting(r.CompanyId, "HostedStorageLine", "acct_info");
                        UserLine = 0;
                        int.TryParse(line, out UserLine);
                        r.HostedStorageLine = UserLine;
                        r.PaypalProfileId = ClusterSettings.GetSingleUserSetting(r.CompanyId, "PaypalProfileId", "acct_info");
                        if (r.PaypalProfileId == null)
                            r.PaypalProfileId = "";
                        line = ClusterSettings.GetSingleUserSetting(r.CompanyId, "SupportPlan", "acct_info");
                        // An empty SupportPlan leaves the row's existing value alone. A
                        // non-numeric value makes int.Parse throw and sets 0, so "2" gives 2 and
                        // "x" gives 0.
                        if (!string.IsNullOrEmpty(line))
                        {
                            try
                            {
                                r.SupportPlan = int.Parse(line);
                            }
                            catch (Exception)
                            {
                                r.SupportPlan = 0;
                            }
                        }
                        list.Add(r);
                    }
                }

                return list;
            }
            catch (Exception ex)
            {

            }

            return null;
        }
        public static int GetUsedLicenseCountEx(string CompanyId, out int HostedLic, out int UsedQuotaGB)
        {
            HostedLic = 0;
            UsedQuotaGB = 0;
            int UsedCnt = 0;

            List<GladGCEAccount> list = GladGCEAccountMgr.GetAllPartnerGCEAccounts(CompanyId);

            if (list != null)
            {
                foreach (GladGCEAccount r in list)
                {
                    int UserPlan = 0;
                    // Accounts whose status is not "licensed" (ignoring case) are skipped. A
                    // suspended account with plan 20 adds nothing.
                    if (string.Compare(r.AccountStatus, EntAccountStatus.licensed.ToString(), true) != 0)
                        continue;

                    // A UserPlan that will not parse counts as 0.
                    int.TryParse(r.UserPlan, out UserPlan);

                    UsedCnt += UserPlan;
                }
            }

            List<GladReseller> rs = GetAllResellerAgents(CompanyId);
            if (rs != null)
            {
               
                foreach (GladReseller r in rs)
                {
                    UsedCnt += r.GCEUserLine;
                    int HostedLicCnt = 0;
                    int HostedStorage = 0;
                    try
                    {
                        // int.Parse throws on a null or non-numeric setting. The empty catch keeps
                        // 0, so such an agent adds nothing to the hosted totals.
                        HostedLicCnt = int.Parse(ClusterSettings.GetSingleUserSetting(r.CompanyId, "HostedUserLicenseLine", "acct_info"));
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        HostedStorage = int.Parse(ClusterSettings.GetSingleUserSetting(r.CompanyId, "HostedStorageLine", "acct_info"));
                    }
                    catch (Exception)
                    {
                    }
                    HostedLic += HostedLicCnt;
                    UsedQuotaGB += HostedStorage;
                }
            }
     
            // new Guid throws here for a CompanyId that is not a GUID, and nothing in this method
            // catches it.
            rs = GetResellersByType(new Guid(CompanyId), "Customer");
            // Without a customer list, the totals from accounts and agents are returned as they
            // are.
            if (rs == null)
            {
                return UsedCnt;
            }
            foreach (GladReseller r in rs)
            {
                UsedCnt += r.GCEUserLine;
                int HostedLicCnt = 0;
                int HostedStorage = 0;
                try
                {
                    HostedLicCnt = int.Parse(ClusterSettings.GetSingleUserSetting(r.CompanyId, "HostedUserLicenseLine", "acct_info"));
                }
                catch (Exception)
                {
                }
                try
                {
                    HostedStorage = int.Parse(ClusterSettings.GetSingleUserSetting(r.CompanyId, "HostedStorageLine", "acct_info"));
                }
                catch (Exception)
                {
                }
                HostedLic += HostedLicCnt;
                UsedQuotaGB += HostedStorage;
            }

            return UsedCnt;
        }
        
    
        /// <summary>
        /// Counts licensed GCE account plans plus the agents' GCEUserLine. Unlike
        /// GetUsedLicenseCountEx, it leaves out customers and hosted totals.
        /// </summary>
        public static int GetUsedLicenseCount(string CompanyId)
        {
            List<GladGCEAccount> list = GladGCEAccountMgr.GetAllPartnerGCEAccounts(CompanyId);
            int UsedCnt = 0;

            if (list != null)
            {
                foreach (GladGCEAccount r in list)
                {
                    int UserPlan = 0;
                    if (string.Compare(r.AccountStatus, EntAccountStatus.licensed.ToString(), true) != 0)
                        continue;

                    int.TryParse(r.UserPlan, out UserPlan);

                    UsedCnt += UserPlan;
                }
            }

            List<GladReseller> rs = GetAllResellerAgents(CompanyId);
            if (rs == null)
            {
                return UsedCnt;
            }

            foreach (GladReseller r in rs)
            {
                UsedCnt += r.GCEUserLine;
            }

            return UsedCnt;
        }
        
        /// <summary>
        /// Reads the semicolon-separated "ResellerList" setting for ParentId, where "none" stands
        /// for a stored empty list. When the setting is missing, the method rebuilds it from the
        /// table and writes it back. Later calls then read the stored list, and this method never
        /// clears it.
        /// </summary>
        public static List<GladReseller> GetAllResellerAgents(string ParentId)
        {
            try
            {
                List<GladReseller> reseller = new List<GladReseller>();
                string resellerList = null;

                try
                {
                    // A failure here, such as a ParentId that is not a GUID, leaves resellerList
                    // null and falls through to the rebuild path.
                    resellerList = ClusterSettings.GetSingleUserSetting(new Guid(ParentId), "ResellerList", "acct_info");
                }
                catch (Exception ex)
                {
                }
                if (!string.IsNullOrEmpty(resellerList))
                {
                    // This compare is case-sensitive, so only the exact lowercase "none" counts as
                    // the stored empty list.
                    if (string.Compare(resellerList, "none") == 0)
                        return reseller;

                    // Each id is resolved through GetReseller. Pieces that are not GUIDs, such as
                    // the empty tail of "a;b;", throw and are skipped, and ids with no record are
                    // dropped.
                    string[] Ids = resellerList.Split(new char[] { ';' });
                    foreach (string s in Ids)
                    {
                        try
                        {
                            Guid cg = new Guid(s);
                            GladReseller r1 = GetReseller(cg);
                            if (r1 != null)
                                reseller.Add(r1);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    return reseller;
                }
             
                // Rows are fetched by their "Fax" value, then checked again against ParentId. Rows
                // added on this path come straight from the table without the settings that
                // GetReseller reads.
                List<GladReseller> rs = ResellerTable.QueryPartners("Fax",  "=",  ParentId);
                
                if (rs != null)
                {
                    foreach (GladReseller r in rs)
                    {
                        if (string.IsNullOrEmpty(r.ParentId))
                            continue;
                        // The ParentId match ignores case. Rows with an empty or different parent
                        // are skipped.
                        if (string.Compare(r.ParentId, ParentId, true) != 0)
                            continue;
                        // The list is still empty for the first match, so no leading semicolon is
                        // written. Two matches X and Y give "X;Y".
                        if (!string.IsNullOrEmpty(resellerList))
                            resellerList += ";";
                        resellerList += r.CompanyId;
                        reseller.Add(r);
                    }
                }
                // Storing "none" for an empty result means the next call returns an empty list
                // without querying the table.
                if (string.IsNullOrEmpty(resellerList))
                    resellerList = "none";
                ClusterSettings.AddOrUpdateUserSetting(new Guid(ParentId), "ResellerList", resellerList, "acct_info");

                return reseller;
            }
            catch (Exception ex)
            {
            }

            return null;
        }
        /// <summary>
        /// Returns the first matching row, or null when there is none or the lookup throws.
        /// </summary>
        public static GladReseller GetCompanyByChanCompanyUser(Guid rid)
        {
            try
            {
                List<GladReseller> rl = ResellerTable.GetCompanyByChanCompanyUser(rid);
                if (rl == null || rl.Count == 0)
                    return null;

                return rl[0];
            }
            catch (Exception ex)
            {
            }

            return null;
        }
        /// <summary>
        /// Passes straight to the table; null means an exception occurred.
        /// </summary>
        public static List<GladReseller> GetMyResellerByType(Guid CompanyId, Guid CreateBy, string Role)
        {
            try
            {
                return ResellerTable.GetMyResellerByType(CompanyId, CreateBy, Role);
            }
            catch (Exception ex)
            {
            }

            return null;
        }
        /// <summary>
        /// Passes straight to the table; GetUsedLicenseCountEx calls it with "Customer".
        /// </summary>
        public static List<GladReseller> GetResellersByType(Guid CompanyId, string Role)
        {
            try
            {
                return ResellerTable.GetResellerByType(CompanyId, Role);
            }
            catch (Exception ex)
            {
            }

            return null;
        }

        /// <summary>
        /// Looks up by CompanyId and takes the first row, then adds license line, support plan,
        /// hosted lines, Unified and GroupId from settings. Every cost helper depends on this
        /// method, and -1.0 from them means this returned null.
        /// </summary>
        public static GladReseller GetReseller(Guid rid)
        {
            try
            {
                List<GladReseller> rl = ResellerTable.QueryPartners("CompanyId", "=", rid.ToString());
                if (rl == null || rl.Count == 0)
                    return null;

                GladReseller r = rl[0];
                string UserLine = ClusterSettings.GetSingleUserSetting(r.CompanyId, "LicenseLine", "acct_info");

                r.UserLine = 0;
                int Line = 0;
                int.TryParse(UserLine, out Line);
                r.GCEUserLine = Line;
                // The support plan follows the same rule as in GetAllPartners: empty keeps the
                // row's value, and non-numeric gives 0.
                UserLine = ClusterSettings.GetSingleUserSetting(r.CompanyId, "SupportPlan", "acct_info");
                if (!string.IsNullOrEmpty(UserLine)) 
                {
                    try{
                        r.SupportPlan = int.Parse(UserLine);
                        
                    }catch (Exception)
                    {
                            r.SupportPlan = 0;
                    }
                }
                // The hosted values default to 0 when the setting is missing or non-numeric,
                // because int.Parse throws and the catch is empty.
                int HostedUserLine = 0;
                int HostedStorageLine = 0;
                try
                {
                    HostedUserLine = int.Parse(ClusterSettings.GetSingleUserSetting(r.CompanyId, "HostedUserLicenseLine", "acct_info"));
                }
                catch (Exception)
                {
                }
                try
                {
                    HostedStorageLine = int.Parse(ClusterSettings.GetSingleUserSetting(r.CompanyId, "HostedStorageLine", "acct_info"));
                }
                catch (Exception)
                {
                }
                r.HostedUserLine = HostedUserLine;
                r.HostedStorageLine = HostedStorageLine;
                // Unified is false when the setting is absent, since false is passed as the
                // default.
                r.Unified = ClusterSettings.GetUserBooleabValue(r.CompanyId, "PartnerUnified", false, "acct_info");
                r.GroupId = ClusterSettings.GetSingleUserSetting(r.CompanyId, "GroupId", "acct_info");
                
                return r;
            }
            catch (Exception ex)
            {
            }

            return null;
        }
        /// <summary>
        /// Errors from the delete are swallowed, so the caller never learns whether it worked.
        /// </summary>
        public static void DeleteParter(Guid pid)
        {
            try
            {
                ResellerTable.DeletePartner(pid);
            }
            catch (Exception ex)
            {
            }
        }
        public static bool ApproveReseller(Guid rid)
        {
            try
            {
                
                return true;
            }
            catch (Exception ex)
            {
            }

            return false;
        }
        /// <summary>
        /// Returns true whenever ResetPartnerPassword does not throw.
        /// </summary>
        public static bool ResetPassword(string Email, string Pwd)
        {
            try
            {
                ResellerTable.ResetPartnerPassword(Email, Pwd);
                return true;
            }
            catch (Exception ex)
            {
            }

            return false;
        }
        public static bool UpdateResellerCreditLineUsed(Guid rid, int UserUse, int StorageUsed)
        {
            try
            {
                ResellerTable.UpdatePartnerLineUsed(rid, UserUse, StorageUsed);
            }
            catch (Exception ex)
            {
            }

            return false;
        }
        /// <summary>
        /// Returns the partner only when the email matches, the hash matches and no verification
        /// code is pending. Every other case gives null, and only the debug output tells the cases
        /// apart.
        /// </summary>
        public static GladReseller Login(string Email, string Pwd)
        {
            try
            {
                System.Diagnostics.Debug.WriteLine("[GladReseller]Login:" + Email);
                // The password is hashed with MD5 through HashPasswordForStoringInConfigFile and
                // compared with the stored Password. The lookup uses the lowercased email,
                // matching the EmailLowerCase field.
                string HashPass = AccessTicket.HashPasswordForStoringInConfigFile(Pwd, "MD5");
                List<GladReseller> rl = ResellerTable.QueryPartners("EmailLowerCase", "=", Email.ToLower());
                if (rl == null || rl.Count == 0)
                {
                    System.Diagnostics.Debug.WriteLine("[GladReseller]Login:not found:" + Email);
                    return null;
                }
                // A compare without ignoreCase is case-sensitive, so the stored hash must have the
                // same letter case as the one just computed. Only the first matching row is
                // checked.
                if (string.Compare(HashPass, rl[0].Password) != 0)
                {
                    System.Diagnostics.Debug.WriteLine("[GladReseller]Login:password not match:" + Email + "," + rl.Count);
                    return null;
                }
                string VerifyCode = ClusterSettings.GetSingleUserSetting(rl[0].CompanyId, "PartnerVerifyCode", "acct_info");
                // A non-empty PartnerVerifyCode blocks login even when the password is correct.
                if (!string.IsNullOrEmpty(VerifyCode))
                {
                    System.Diagnostics.Debug.WriteLine("[GladReseller]Login: verification code still exist PartnerVerifyCode:" + Email);
                    return null;
                }
                rl[0].Unified = ClusterSettings.GetUserBooleabValue(rl[0].CompanyId, "PartnerUnified", false, "acct_info");

                
                return rl[0];
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[GladReseller]Login:excep:" + Email + "," + ex.Message);
            }

            return null;
        }
        /// <summary>
        /// Returns true if any row has the lowercased email. A null Email throws inside the try and
        /// gives false.
        /// </summary>
        public static bool EmailExist(string Email)
        {
            try
            {
                Email = Email.ToLower();
                List<GladReseller> rl = ResellerTable.QueryPartners("EmailLowerCase", "=", Email.ToLower());

                if (rl == null || rl.Count == 0)
                    return false;

                return true;
            }
            catch (Exception ex)
            {
            }

            return false;
        }


        /// <summary>
        /// Returns the first row for the lowercased email, or null when there is none or the lookup
        /// fails.
        /// </summary>
        public static GladReseller GetResellerByEmail(string Email)
        {
            try
            {
                Email = Email.ToLower();
                List<GladReseller> rl = ResellerTable.QueryPartners("EmailLowerCase", "=", Email.ToLower());

                if (rl == null || rl.Count == 0)
                    return null;

                return rl[0];
            }
            catch (Exception ex)
            {
            }

            return null;
        }

        /// <summary>
        /// Adds a "User" partner with empty address fields, a Guid.Empty creator and an MD5-hashed
        /// password. It returns null on success and the exception message on failure.
        /// </summary>
        public static string AddUser(Guid DomainId, Guid CompanyGuid, string FullName, string Email, string Role, string Pwd)
        {
            try
            {
                ResellerTable.AddPartner(CompanyGuid, "staff",
                    FullName,
                    "", "", "", "",
                    "", "", "", "",
                    "",
                    Email, AccessTicket.HashPasswordForStoringInConfigFile(Pwd, "MD5"),
                    0, 0,
                    "User",
                    Role,
                    DomainId,
                    Guid.Empty
                     );
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Adds a "Customer" partner with its address, phone and URL, and records CreateBy as
        /// creator. As with AddUser, a null result means success.
        /// </summary>
        public static string AddCustomer(Guid DomainId, Guid CompanyGuid, Guid CreateBy, string FullName, string Email, string Role,
    string Pwd,
        string City, string Company, string State, string Zip, string Country, string Phone, string Url, string Addr1, string Addr2)
        {
            try
            {
                ResellerTable.AddPartner(CompanyGuid, "staff",
                    FullName,
                    Addr1, Addr2, City, State,
                    Zip, Country, Phone, "",
                    Url,
                    Email, AccessTicket.HashPasswordForStoringInConfigFile(Pwd, "MD5"),
                    0, 0,
                    "Customer",
                    Role,
                    DomainId,
                    CreateBy
                     );
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Returns the cost of NewLicCount minus the cost of OldLicCount, each multiplied by its
        /// support percentage, rounded to 2 places. It returns -1.0 when the reseller is missing.
        /// </summary>
        public static double GetLicCost(Guid CompanyGuid, int NewLicCount, int OldLicCount)
        {
            GladReseller g = GetReseller(CompanyGuid);
            if (g == null)
                return -1.0;
            int OriSupPlan = g.SupportPlan;
            int NewSupPlan = g.SupportPlan;
            // The counts are shifted to the group total first, so a grouped reseller is priced on
            // the whole group's licenses.
            AdjustLicCountByGroup(g, ref NewLicCount, ref OldLicCount);
            double oldCost = g.GetLicCost(OldLicCount) * g.GetSupportPerc(OriSupPlan);
            // When the old cost is under 359.0 and the plan is 0, SupportPlan "1" is saved and
            // OnTeamConfigureChanged is called. The old cost keeps plan 0, but the new cost uses
            // plan 1.
            if (oldCost < 359.0 && OriSupPlan == 0)
            {
                NewSupPlan = 1;
                ClusterSettings.AddOrUpdateUserSetting(g.CompanyId, "SupportPlan", "1", "acct_info");
                GladCloudDomain.OnTeamConfigureChanged(g.CompanyId);
            }
            double newcost =  g.GetLicCost(NewLicCount) * g.GetSupportPerc(NewSupPlan);
            // Example: an old cost of 300 and a new cost of 412.457 give 112.46.
            return Math.Round(newcost - oldCost, 2);
        }

        /// <summary>
        /// Group path of GetLicCostChange. The hosted cost is added to both sides, so it cancels
        /// out. The license difference is multiplied by the new plan's percentage, and the change
        /// in base support cost is added. Unlike the ungrouped path, it does not apply the 359.0
        /// rule.
        /// </summary>
        public static double GetLicGroupedCostChange(GladReseller gr, Guid CompanyGuid, int NewLicCount, int OldLicCount, int OldSupportPlan, int NewSupportPlan)
        {
            AdjustLicCountByGroup(gr, ref NewLicCount, ref OldLicCount);
            double oldCost = gr.GetLicCost(OldLicCount) + gr.GetOrigHostedLicCost(); ;
            double newcost = gr.GetLicCost(NewLicCount) + gr.GetOrigHostedLicCost(); ;
            // Example: a difference of 100, a new percentage of 1.2 and base costs of 50 (new) and
            // 0 (old) give 170.
            double ret = (newcost - oldCost) * gr.GetSupportPerc(NewSupportPlan) + (gr.GetSupportCostBase(NewSupportPlan) - gr.GetSupportCostBase(OldSupportPlan));
            try
            {
                string paypalid = ClusterSettings.GetSingleUserSetting(CompanyGuid, "PaypalProfileId", "acct_info");
                if (!string.IsNullOrEmpty(paypalid))
                {
                    // When a PayPal profile reports a next payment, AMT times the rise in support
                    // percentage is added, but only if it is positive. Continuing the example, AMT
                    // 200 and a rise of 0.2 add 40, for 210.
                    RecurringParameter r = GladPayProfileMgr.QueryRecurringPayDay(paypalid);
                    if (r != null && !String.IsNullOrEmpty(r.NEXTPAYMENT))
                    {
                        // A bad AMT, or any failure in the lookup, is caught and leaves ret
                        // without the surcharge.
                        double ToPay = double.Parse(r.AMT) * (gr.GetSupportPerc(NewSupportPlan) - gr.GetSupportPerc(OldSupportPlan));
                        if (ToPay > 0)
                            ret += ToPay;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return Math.Round(ret, 2);
        }

        /// <summary>
        /// Hands grouped resellers to GetLicGroupedCostChange, which never changes NewSupportPlan.
        /// Otherwise both sides include the hosted cost, and each side is priced with its own
        /// plan's percentage and base.
        /// </summary>
        public static double GetLicCostChange(Guid CompanyGuid, int NewLicCount, int OldLicCount, int OldSupportPlan, ref int NewSupportPlan)
        {
            GladReseller g = GetReseller(CompanyGuid);
            if (g == null)
                return -1.0;
            
            if (!string.IsNullOrEmpty(g.GroupId))
            {
                return GetLicGroupedCostChange(g, CompanyGuid, NewLicCount, OldLicCount, OldSupportPlan, NewSupportPlan);
            }
           
            double oldCost = g.GetLicCost(OldLicCount) + g.GetOrigHostedLicCost(); ;

            // The raw old cost, before support is applied, is tested. An old raw cost of 300 with
            // NewSupportPlan 0 raises the plan to 1, saves it and notifies, and the caller sees 1
            // through the ref.
            if (oldCost < 359.0 && NewSupportPlan == 0)
            {
                NewSupportPlan = 1;
                ClusterSettings.AddOrUpdateUserSetting(CompanyGuid, "SupportPlan", "1", "acct_info");
                GladCloudDomain.OnTeamConfigureChanged(g.CompanyId);
            }

            // The old side uses OldSupportPlan and the new side uses the possibly raised
            // NewSupportPlan, so forcing plan 1 adds to the difference.
            oldCost = oldCost * g.GetSupportPerc(OldSupportPlan) + g.GetSupportCostBase(OldSupportPlan);
           double newcost = (g.GetLicCost(NewLicCount) + g.GetOrigHostedLicCost() ) * g.GetSupportPerc(NewSupportPlan) + g.GetSupportCostBase(NewSupportPlan);
           return Math.Round(newcost - oldCost, 2);
        }

        /// <summary>
        /// Makes the old count the group's current total, but never less than OldLicCount, and
        /// keeps the requested change. Example: a group total of 40 with old 10 and new 15 gives
        /// old 40 and new 45. A group total of 5 keeps old 10 and new 15.
        /// </summary>
        private static void AdjustLicCountByGroup(GladReseller gr, ref int NewLicCount, ref int OldLicCount)
        {
            if (gr == null)
                return;
             if (string.IsNullOrEmpty(gr.GroupId))
                return;
             // A -1 error result from the group count is below any count of 0 or more, so the
             // counts stay as they were.
             int CurGrpCnt = GetCurrentGroupLicCount(gr.GroupId);
             if (CurGrpCnt < OldLicCount)
                CurGrpCnt = OldLicCount;
             NewLicCount = NewLicCount - OldLicCount + CurGrpCnt;
             OldLicCount = CurGrpCnt;
        }

        /// <summary>
        /// Adds up LicenseLine for the rows whose own GroupId setting matches GroupId, ignoring
        /// case. Table rows with a missing or different setting are skipped. A null table result
        /// throws inside the try and gives -1.
        /// </summary>
        public static int GetCurrentGroupLicCount(string GroupId)
        {
            int TotalLicCount = 0;
            try
            {
                List<GladReseller> rl = ResellerTable.QueryPartnersByNamedValue("GroupId", "=", GroupId);
                foreach (GladReseller r in rl)
                {
                    string GrpId = ClusterSettings.GetSingleUserSetting(r.CompanyId, "GroupId", "acct_info");
                    if (string.IsNullOrEmpty(GrpId))
                        continue;
                        
                    if (string.Compare(GrpId, GroupId, true) != 0)
                        continue;
                    string UserLine = ClusterSettings.GetSingleUserSetting(r.CompanyId, "LicenseLine", "acct_info");
                    int Line = 0;
                    int.TryParse(UserLine, out Line);
                    TotalLicCount += Line;
                }
                return TotalLicCount;
            }
            catch (Exception e)
            {
            }

            return -1;
        }


        /// <summary>
        /// The difference in hosted cost between the new and old counts, after the group shift,
        /// times SupportCostPercent and rounded. It returns -1.0 when the reseller is missing and
        /// has no 359.0 rule.
        /// </summary>
        public static double GetHostedLicCost(Guid CompanyGuid, int NewLicCount, int OldLicCount)
        {
            GladReseller g = GetReseller(CompanyGuid);
            if (g == null)
                return -1.0;
            AdjustHostedLicCountByGroup(g, ref NewLicCount, ref OldLicCount);
            double oldCost = g.GetHostedLicCost(OldLicCount);
            double newcost = g.GetHostedLicCost(NewLicCount);
            
            return Math.Round((newcost - oldCost) * g.SupportCostPercent, 2);
        }


        /// <summary>
        /// The hosted version of GetLicGroupedCostChange. The license cost is the fixed part that
        /// cancels, and the same positive PayPal surcharge for a higher support percentage is
        /// added.
        /// </summary>
        public static double GetGroupedHostedLicCostChange(GladReseller gr, Guid CompanyGuid, int NewLicCount, int OldLicCount, int OldSupportPlan, int NewSupportPlan)
        {
            AdjustHostedLicCountByGroup(gr, ref NewLicCount, ref OldLicCount);
            double oldCost = gr.GetHostedLicCost(OldLicCount) + gr.GetOrigLicCost();

            double newcost = gr.GetHostedLicCost(NewLicCount) + gr.GetOrigLicCost();

            double ret = (newcost - oldCost) * gr.GetSupportPerc(NewSupportPlan) + (gr.GetSupportCostBase(NewSupportPlan) - gr.GetSupportCostBase(OldSupportPlan));

            try
            {
                string paypalid = ClusterSettings.GetSingleUserSetting(CompanyGuid, "PaypalProfileId", "acct_info");

                if (!string.IsNullOrEmpty(paypalid))
                {

                    RecurringParameter r = GladPayProfileMgr.QueryRecurringPayDay(paypalid);
                    if (r != null && !String.IsNullOrEmpty(r.NEXTPAYMENT))
                    {
                        double ToPay = double.Parse(r.AMT) * (gr.GetSupportPerc(NewSupportPlan) - gr.GetSupportPerc(OldSupportPlan));
                        if (ToPay > 0)
                            ret += ToPay;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return Math.Round(ret, 2);
        }

        /// <summary>
        /// The hosted version of GetLicCostChange. Grouped resellers are handed off, and the rest
        /// use the hosted cost plus the license cost on each side.
        /// </summary>
        public static double GetHostedLicCostChange(Guid CompanyGuid, int NewLicCount, int OldLicCount, int OldSupportPlan, ref int NewSupportPlan)
        {
            GladReseller g = GetReseller(CompanyGuid);
            if (g == null)
                return -1.0;
            if (!string.IsNullOrEmpty(g.GroupId))
            {
                return GetGroupedHostedLicCostChange(g, CompanyGuid, NewLicCount, OldLicCount, OldSupportPlan, NewSupportPlan);
            }

            double oldCost = g.GetHostedLicCost(OldLicCount) + g.GetOrigLicCost();

            // The same 359.0 rule as the license path: it can raise NewSupportPlan to 1 through
            // the ref, save the setting and notify.
            if (oldCost < 359.0 && NewSupportPlan == 0)
            {
                NewSupportPlan = 1;
                ClusterSettings.AddOrUpdateUserSetting(CompanyGuid, "SupportPlan", "1", "acct_info");
                GladCloudDomain.OnTeamConfigureChanged(g.CompanyId);
            }
           

            oldCost = oldCost * g.GetSupportPerc(OldSupportPlan)  + g.GetSupportCostBase(OldSupportPlan);
            double newcost = (g.GetHostedLicCost(NewLicCount) + g.GetOrigLicCost()) * g.GetSupportPerc(NewSupportPlan) + g.GetSupportCostBase(NewSupportPlan) ;
            return Math.Round(newcost - oldCost, 2);
        }
        /// <summary>
        /// The same shift as AdjustLicCountByGroup, but it uses the group's hosted license total.
        /// </summary>
        private static void AdjustHostedLicCountByGroup(GladReseller gr, ref int NewLicCount, ref int OldLicCount)
        {
            if (gr == null)
                return;
            if (string.IsNullOrEmpty(gr.GroupId))
                return;
            int CurGrpCnt = GetCurrentGroupHostedLicCount(gr.GroupId);
            if (CurGrpCnt < OldLicCount)
                CurGrpCnt = OldLicCount;
            NewLicCount = NewLicCount - OldLicCount + CurGrpCnt;
            OldLicCount = CurGrpCnt;
        }

        /// <summary>
        /// Adds up HostedUserLicenseLine over the rows whose GroupId setting matches, using the
        /// same filtering as GetCurrentGroupLicCount. It returns -1 on any exception.
        /// </summary>
        public static int GetCurrentGroupHostedLicCount(string GroupId)
        {
            int TotalLicCount = 0;
            try
            {
                List<GladReseller> rl = ResellerTable.QueryPartnersByNamedValue("GroupId", "=", GroupId);
                foreach (GladReseller r in rl)
                {
                    string GrpId = ClusterSettings.GetSingleUserSetting(r.CompanyId, "GroupId", "acct_info");
                    if (string.IsNullOrEmpty(GrpId))
                        continue;

                    if (string.Compare(GrpId, GroupId, true) != 0)
                        continue;
                    string UserLine = ClusterSettings.GetSingleUserSetting(r.CompanyId, "HostedUserLicenseLine", "acct_info");
                    int Line = 0;
                    int.TryParse(UserLine, out Line);
                    TotalLicCount += Line;
                }
                return TotalLicCount;
            }
            catch (Exception e)
            {
            }

            return -1;
        }
    }
}
