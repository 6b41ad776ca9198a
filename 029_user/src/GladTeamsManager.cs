/*
 * Builds GladTeam records for tenant admins by joining admin-user rows with each domain's
 * acct_info settings and quota results. It serves a cached list of all teams, filters teams by
 * partner, cluster or reseller, and tears a tenant down. GetAllTeams keeps one shared list under
 * mLock and reloads it through InternalGetAllTeams whenever the change number that GladCloudDomain
 * keeps under TeamCacheId moves. OnTeamChanged drops the list and bumps that number, and the
 * update and delete paths call it. Single lookups go from tenant id to admin id to
 * GetGladTeamByAdminId. The list loaders share one shape but read different subsets of settings,
 * so a field filled by one may stay unset in another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Security;
using System.Web;

namespace user
{
    /// <summary>
    /// All members are static. The only shared state is the cached team list and its version, and
    /// mLock guards both.
    /// </summary>
    public class GladTeamsManager
    {
        /// <summary>
        /// Guards mTeamList and mTeamVer. GetAllTeams holds it across the whole database load, so
        /// concurrent callers wait for that load instead of starting their own.
        /// </summary>
        static object mLock = new object();
        /// <summary>
        /// Change number read from GladCloudDomain just before the cached list was loaded. A
        /// different current number marks the cached list as stale.
        /// </summary>
        static long mTeamVer = 0;
        /// <summary>
        /// Null means there is no valid cache. A null or empty load result is never stored here, so
        /// such a result is fetched again on every call.
        /// </summary>
        static List<GladTeam> mTeamList = null;
        //Used for cluster info notification 
        public readonly static Guid TeamCacheId = new Guid("{FFF5F273-9EC2-4A98-92E3-C7F73758365E}");

        /// <summary>
        /// Drops the local cache and, through OnTeamConfigureChanged, moves the change number for
        /// TeamCacheId. Any later GetAllTeams that compares against that number then sees a
        /// mismatch and reloads.
        /// </summary>
        public static void OnTeamChanged()
        {
            lock (mLock)
            {
                mTeamList = null;
                GladCloudDomain.OnTeamConfigureChanged(TeamCacheId);
            }
        }

        /// <summary>
        /// Returns the cached list while the stored change number still matches the current one,
        /// and reloads otherwise. Example: the list is cached at version 7 and an invalidation
        /// moves the number to 8. The next call sees 8 != 7, clears the list and loads it afresh.
        /// The returned list is the cached instance itself, so a caller that modifies it changes
        /// what later callers get.
        /// </summary>
        public static List<GladTeam> GetAllTeams()
        {
            lock (mLock)
            {
                if (mTeamList != null)
                {
                    long teamverNow = GladCloudDomain.GetTeamConfigureChangeNo(TeamCacheId);
                    if (teamverNow == mTeamVer)
                        return mTeamList;
                    else
                        mTeamList = null;
                }
                // The version is taken before loading. A change that lands during the load
                // therefore leaves an older number stored, and the next call reloads again instead
                // of keeping stale data.
                mTeamVer = GladCloudDomain.GetTeamConfigureChangeNo(TeamCacheId);

                List<GladTeam> teamList = InternalGetAllTeams();
                // A null or empty result is returned without caching, so mTeamList stays null.
                if (teamList == null || teamList.Count < 1)
                    return teamList;
                mTeamList = teamList;
                return teamList;
            }
        }

        //Get just the teams that in a specific Partner
        public static List<GladTeam> GetHostedTenants(string PartnerId)
        {
            // Reads the tenant ids stored under the HostedOwner name with the value PartnerId in
            // acct_info settings and resolves each one into a full team. Returns an empty list,
            // never null, when no ids are found.
            List<GladTeam> HostedTeams = new List<GladTeam>();

            List<string> teams = NamedValueTable.GetValueEntries("HostedOwner", PartnerId, "acct_info");
            if (teams == null || teams.Count == 0)
                return HostedTeams;

            foreach (string teamStr in teams)
            {
                try
                {
                    // An entry that is not a valid Guid makes the constructor throw, and the catch
                    // below skips it. A null from GetGladTeam, for a tenant without an admin, is
                    // skipped as well.
                    GladTeam gt = GladTeamsManager.GetGladTeam(new Guid(teamStr));
                    if (gt != null)
                        HostedTeams.Add(gt);
                }
                catch (Exception)
                {
                }
            }
            return HostedTeams;
        }

        /// <summary>
        /// Same pattern as GetHostedTenants, but the ids come from the FromCluster setting whose
        /// value is ClusterId.
        /// </summary>
        public static List<GladTeam> GetClusterBackupTenants(string ClusterId)
        {
            List<GladTeam> HostedTeams = new List<GladTeam>();
            List<string> teams = NamedValueTable.GetValueEntries("FromCluster", ClusterId, "acct_info");
            if (teams == null || teams.Count == 0)
                return HostedTeams;

            foreach (string teamStr in teams)
            {
                try
                {
                    GladTeam gt = GladTeamsManager.GetGladTeam(new Guid(teamStr));
                    if (gt != null)
                        HostedTeams.Add(gt);
                }
                catch (Exception)
                {
                }
            }
            return HostedTeams;
        }

		/// <summary>
		/// Loads every admin row like InternalGetAllTeams, but keeps only teams whose HostedOwner
		/// setting matches PartnerId, and it also reads TrialTimeDays and CustDNS. Returns null
		/// when the admin table cannot be read or when anything outside the per-row handling
		/// throws.
		/// </summary>
		public static List<GladTeam> GetHostedTenantsEx(string PartnerId)
		{
			// Per-call cache from reseller id text to company name, so a reseller shared by many
			// teams can be fetched once per call instead of once per team.
			Dictionary<string, string> mapIdtoResellerNamec = new Dictionary<string, string>();
			try
			{
				DataTable dt = UserTable.GetAdminUsers();
				if (dt == null || dt.Rows == null)
					return null;

				List<GladTeam> teamList = new List<GladTeam>();
				foreach (DataRow dr in dt.Rows)
				{
					try
					{
						GladTeam team = new GladTeam();
						team.FirstName = dr["FirstName"] as string;
						team.LastName = dr["LastName"] as string;
						team.Email = dr["EmailLowerCase"] as string;

						// The Description column is read on its own so that a missing column
						// leaves the organization empty instead of dropping the row. The other
						// column reads are unguarded, and a failure in any of them skips the whole
						// row through the row-level catch.
						try
						{
							team.Orgnization = dr["Description"] as string;
						}
						catch (Exception)
						{
						}
						if(team.Orgnization == null)
							team.Orgnization = "";

                        team.DomainId = DBTable.GetGuid(dr["DomainId"]);
                        team.IsActivated = DBTable.SafeConvertToBool(dr["IsActivated"]);
                        team.IsDeleted = DBTable.SafeConvertToBool(dr["IsDeleted"]);
                        team.AdminId = DBTable.GetGuid(dr["UserGuid"]);

						List<NamedValue> lv = ClusterSettings.GetUserSettings(team.DomainId, "acct_info");

						Dictionary<string, string> dict = ClusterSettings.GetDictFromNameValueList(lv);
						// When PartnerId equals this fixed id, compared without case, the owner
						// filter is skipped and every admin row is kept. For any other value, rows
						// with no HostedOwner or a different one are skipped. Example: PartnerId
						// "abc" and HostedOwner "ABC" match, so the team is kept.
						if (String.Compare(PartnerId, "519FFC33-0C8A-4BB7-AED9-32010F1D1393", true) != 0)
						{
							if (dict.ContainsKey("HostedOwner"))
							{
								team.HostedOwner = dict["HostedOwner"];
								if (String.Compare(team.HostedOwner, PartnerId, true) != 0)
								{
									continue; //PartnerId != need only hosted things
								}
							}
							else //PartnerId specified but no owner
							{
								continue; //This is not a hosted account
							}
						}

						if (dict.ContainsKey("CustDNS"))
						{
							team.CustDNS = dict["CustDNS"];
						}

						// The team joins the list here, before the remaining settings and the
						// quota are read. An exception later in the row therefore still leaves a
						// partly filled team in the result.
						teamList.Add(team);

						if (dict.ContainsKey("AccountStartDate"))
						{
							team.CreatedTime = dict["AccountStartDate"];                            
						}
						if (dict.ContainsKey("HostedStatus"))
						{
							team.HostedStatus = dict["HostedStatus"];
						}

						if (dict.ContainsKey("TrialTimeDays"))
						{
							// int.TryParse writes 0 to Days whenever the text is not a valid
							// integer, so "45" gives 45 and "abc" gives 0. The starting value 30
							// never survives the call.
							int Days = 30;
							int.TryParse(dict["TrialTimeDays"], out Days);
							team.TrialTimeDays = Days;
						}
						if (dict.ContainsKey("PaypalProfileId"))
						{
							team.PaypalProfileId = dict["PaypalProfileId"];
						}
						QuotaResult qresult = null;
						if (dict.ContainsKey("UserPlan"))
						{
							try
							{
								team.UserPlan = dict["UserPlan"];
							}
							catch (Exception)
							{
							}
						}
						if (dict.ContainsKey("ResellerGuid"))
						{
							team.ResellerId = dict["ResellerGuid"];
							// On a cache miss the name first falls back to the id text. A
							// successful lookup stores the name under CompanyId.ToString(), which
							// is lowercase with hyphens, so a later row hits the cache only when
							// its ResellerGuid text has that same form.
							if (!mapIdtoResellerNamec.ContainsKey(team.ResellerId))
							{
								team.ResellerName = team.ResellerId;

								try
								{
									GladReseller r = GladResellerMgr.GetReseller(new Guid(team.ResellerId));
									if (r != null)
									{
										team.ResellerName = r.CompanyName;
										mapIdtoResellerNamec[r.CompanyId.ToString()] = r.CompanyName;
									}
								}
								catch (Exception)
								{
								}
							}
							else
								team.ResellerName = mapIdtoResellerNamec[team.ResellerId];
						}
						qresult = null;						
						// A quota result without Success leaves Quota and QuotaUsed at their
						// defaults. A null result would throw here and leave the team holding only
						// the fields set so far.
						qresult = FenlaLix.GetUserQuota(team.DomainId);

						if (qresult.Success)
						{
							team.QuotaUsed = qresult.Used;
							team.Quota = qresult.Quota;
						}
						if (dict.ContainsKey("StorageProviderId"))
						{
							team.StorageProviderId = dict["StorageProviderId"];
						}

						// AccountProdType is copied as stored, except that "prof" with HasStorage
						// "true" (both compared without case) becomes "prem", and a missing
						// AccountProdType gives "team". Example: "Prof" with HasStorage "TRUE"
						// gives "prem", while "prof" without HasStorage stays "prof".
						if (dict.ContainsKey("AccountProdType"))
						{
							team.Edition = dict["AccountProdType"];
							if (String.Compare(team.Edition, "prof", true) == 0)
							{
								if (dict.ContainsKey("HasStorage"))
								{
									if (String.Compare(dict["HasStorage"], "true", true) == 0)
										team.Edition = "prem";
								}
							}
						}
						else
						{
							team.Edition = "team";
						}
					

						if (dict.ContainsKey("ResellerExpireDate"))
						{
							team.Expire = dict["ResellerExpireDate"];
						}

						if (dict.ContainsKey("Promo"))
						{
							team.PromoCode = dict["Promo"];
						}
						// An AccountProdType that is present but empty reaches this point as ""
						// and is turned into "team" here.
						if (string.IsNullOrEmpty(team.Edition)) //This is for none specified
							team.Edition = "team";

						if (dict.ContainsKey("TeamStatus"))
						{
							team.TeamStatus = dict["TeamStatus"];
						}
						if (dict.ContainsKey("LastProfileCheckTime"))
						{
							team.LastCheck = dict["LastProfileCheckTime"];
						}
						if (dict.ContainsKey("LastQuotaScan"))
						{
							team.LastQuotaScan = dict["LastQuotaScan"];
						}

						if (dict.ContainsKey("AccountBi"))
						{
							team.AccountBi = dict["AccountBi"];
						}
                        // BizAccount and PersonalAccount count as flags by their presence alone;
                        // their stored values are not read.
                        if (dict.ContainsKey("BizAccount"))
                        {
                            team.IsBiz = true;
                        }
                        if (dict.ContainsKey("PersonalAccount"))
                        {
                            team.IsPersonal = true;
                        }
                    }
					catch (Exception)
					{
					}
				}
				// Rows that threw are either missing from the list or only partly filled. On this
				// path the list may be empty but is never null.
				return teamList;
			}
			catch (Exception)
			{
			}
			return null;
		}

        /// <summary>
        /// Builds the full team list for GetAllTeams from every admin row, skipping the default
        /// backup tenant. It reads the HostedOwner setting but applies no partner filter. Returns
        /// null when the admin table is unavailable or an outer step throws.
        /// </summary>
        public static List<GladTeam> InternalGetAllTeams()
        {
            Dictionary<string, string> mapIdtoResellerNamec = new Dictionary<string, string>();
            try
            {
                DataTable dt = UserTable.GetAdminUsers();
                if (dt == null || dt.Rows == null)
                    return null;

                List<GladTeam> teamList = new List<GladTeam>();
                foreach (DataRow dr in dt.Rows)
                {
                    try
                    {
                        GladTeam team = new GladTeam();
                        team.FirstName = dr["FirstName"] as string;
                        team.LastName = dr["LastName"] as string;
                        team.Email = dr["EmailLowerCase"] as string;

                        try
                        {
                            team.Orgnization = dr["Description"] as string;
                        }
                        catch (Exception)
                        {
                        }

                        //Skip the default backup tenant
                        if (string.Compare(team.Email, GladBackupMgr.DevBackupDefaultTenantEmail, true) == 0)
                        {
                            // The email comparison ignores case. The skip happens before DomainId
                            // is read, so this tenant never costs a settings lookup or a quota
                            // lookup.
                            continue;
                        }

                        if(team.Orgnization == null)
                            team.Orgnization = "";
                        team.DomainId = DBTable.GetGuid(dr["DomainId"]);
                        team.IsActivated = DBTable.SafeConvertToBool(dr["IsActivated"]);
                        team.IsDeleted = DBTable.SafeConvertToBool(dr["IsDeleted"]);
                        team.AdminId = DBTable.GetGuid(dr["UserGuid"]);

                        // Added before the settings are read, so a later exception leaves the team
                        // in the list with only its row fields set.
                        teamList.Add(team);

                        List<NamedValue> lv = ClusterSettings.GetUserSettings(team.DomainId, "acct_info");

                        Dictionary<string, string> dict = ClusterSettings.GetDictFromNameValueList(lv);
                        if (dict.ContainsKey("HostedOwner"))
                        {
                            team.HostedOwner = dict["HostedOwner"];
                        }
                        if (dict.ContainsKey("AccountStartDate"))
                        {
                            team.CreatedTime = dict["AccountStartDate"];
                        }
                        if (dict.ContainsKey("HostedStatus"))
                        {
                            team.HostedStatus = dict["HostedStatus"];
                        }
                        if (dict.ContainsKey("PaypalProfileId"))
                        {
                            team.PaypalProfileId = dict["PaypalProfileId"];
                        }
                        QuotaResult qresult = null;
                        if (dict.ContainsKey("UserPlan"))
                        {
                            try
                            {
                                team.UserPlan = dict["UserPlan"];
                            }
                            catch (Exception)
                            {
                            }
                        }
                        if (dict.ContainsKey("ResellerGuid"))
                        {
                            team.ResellerId = dict["ResellerGuid"];
                            // Same per-call reseller name cache as in GetHostedTenantsEx. A failed
                            // or throwing lookup leaves ResellerName equal to the id text.
                            if (!mapIdtoResellerNamec.ContainsKey(team.ResellerId))
                            {
                                team.ResellerName = team.ResellerId;

                                try
                                {
                                    GladReseller r = GladResellerMgr.GetReseller(new Guid(team.ResellerId));
                                    if (r != null)
                                    {
                                        team.ResellerName = r.CompanyName;
                                        mapIdtoResellerNamec[r.CompanyId.ToString()] = r.CompanyName;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else
                                team.ResellerName = mapIdtoResellerNamec[team.ResellerId];
                        }

                        qresult = null;

                        // Quota is queried per team, so one load makes one settings read and one
                        // quota call for each admin row that is kept.
                        qresult = FenlaLix.GetUserQuota(team.DomainId);

                        if (qresult.Success)
                        {
                            team.QuotaUsed = qresult.Used;
                            team.Quota = qresult.Quota;
                        }

                        if (dict.ContainsKey("StorageProviderId"))
                        {
                            team.StorageProviderId = dict["StorageProviderId"];
                        }

                        // Same edition rules as in GetHostedTenantsEx: "prof" is upgraded to
                        // "prem" by HasStorage, and a missing or empty type becomes "team".
                        if (dict.ContainsKey("AccountProdType"))
                        {
                            team.Edition = dict["AccountProdType"];
                            if (String.Compare(team.Edition, "prof", true) == 0)
                            {
                                if (dict.ContainsKey("HasStorage"))
                                {
                                    if (String.Compare(dict["HasStorage"], "true", true) == 0)
                                        team.Edition = "prem";
                                }
                            }
                        }
                        else
                        {
                            team.Edition = "team";
                        }


                        if (dict.ContainsKey("ResellerExpireDate"))
                        {
                            team.Expire = dict["ResellerExpireDate"];
                        }
                        if (dict.ContainsKey("Promo"))
                        {
                            team.PromoCode = dict["Promo"];
                        }
                        if (string.IsNullOrEmpty(team.Edition)) //This is for none specified
                            team.Edition = "team";

                        if (dict.ContainsKey("TeamStatus"))
                        {
                            team.TeamStatus = dict["TeamStatus"];
                        }
                        if (dict.ContainsKey("LastProfileCheckTime"))
                        {
                            team.LastCheck = dict["LastProfileCheckTime"];
                        }
                        if (dict.ContainsKey("LastQuotaScan"))
                        {
                            team.LastQuotaScan = dict["LastQuotaScan"];
                        }

                        if (dict.ContainsKey("AccountBi"))
                        {
                            team.AccountBi = dict["AccountBi"];
                        }
                        if (dict.ContainsKey("BizAccount"))
                        {
                            team.IsBiz = true;
                        }
                        if (dict.ContainsKey("PersonalAccount"))
                        {
                            team.IsPersonal = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return teamList;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Loads one reseller's teams from UserTable.GetResellerTeams and reads a smaller set of
        /// fields. It reads no Description, HostedOwner, AccountStartDate, HostedStatus,
        /// TrialTimeDays, BizAccount or PersonalAccount, and it does not skip the default backup
        /// tenant. Returns null when the table is missing or an outer step fails.
        /// </summary>
        public static List<GladTeam> GetAllResellerTeams(string ResellerId)
        {
            Dictionary<string, string> mapIdtoResellerNamec = new Dictionary<string, string>();
            try
            {
                DataTable dt = UserTable.GetResellerTeams(ResellerId);
                if (dt == null || dt.Rows == null)
                    return null;

                List<GladTeam> teamList = new List<GladTeam>();
                foreach (DataRow dr in dt.Rows)
                {
                    try
                    {
                        GladTeam team = new GladTeam();
                        team.FirstName = dr["FirstName"] as string;
                        team.LastName = dr["LastName"] as string;
                        team.Email = dr["EmailLowerCase"] as string;
                        team.DomainId = DBTable.GetGuid(dr["DomainId"]);
                        team.IsActivated = DBTable.SafeConvertToBool(dr["IsActivated"]);
                        team.IsDeleted = DBTable.SafeConvertToBool(dr["IsDeleted"]);
                        team.AdminId = DBTable.GetGuid(dr["UserGuid"]);

                        // Added to the list before the settings are read, as in the other loaders,
                        // so a later failure leaves a partial team.
                        teamList.Add(team);

                        List<NamedValue> lv = ClusterSettings.GetUserSettings(team.DomainId, "acct_info");

                        Dictionary<string, string> dict = ClusterSettings.GetDictFromNameValueList(lv);
                        if (dict.ContainsKey("PaypalProfileId"))
                        {
                            team.PaypalProfileId = dict["PaypalProfileId"];
                        }
                        QuotaResult qresult = null;
                        if (dict.ContainsKey("UserPlan"))
                        {
                            try
                            {
                                team.UserPlan = dict["UserPlan"];
                            }
                            catch (Exception)
                            {
                            }
                        }
                        if (dict.ContainsKey("ResellerGuid"))
                        {
                            team.ResellerId = dict["ResellerGuid"];
                            if (!mapIdtoResellerNamec.ContainsKey(team.ResellerId))
                            {
                                team.ResellerName = team.ResellerId;

                                try
                                {
                                    GladReseller r = GladResellerMgr.GetReseller(new Guid(team.ResellerId));
                                    if (r != null)
                                    {
                                        team.ResellerName = r.CompanyName;
                                        mapIdtoResellerNamec[r.CompanyId.ToString()] = r.CompanyName;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else
                                team.ResellerName = mapIdtoResellerNamec[team.ResellerId];
                        }

                        qresult = null;

                        qresult = FenlaLix.GetUserQuota(team.DomainId);

                        if (qresult.Success)
                        {
                            team.QuotaUsed = qresult.Used;
                            team.Quota = qresult.Quota;
                        }

                        if (dict.ContainsKey("StorageProviderId"))
                        {
                            team.StorageProviderId = dict["StorageProviderId"];
                        }

                        if (dict.ContainsKey("AccountProdType"))
                        {
                            team.Edition = dict["AccountProdType"];
                            if (String.Compare(team.Edition, "prof", true) == 0)
                            {
                                if (dict.ContainsKey("HasStorage"))
                                {
                                    if (String.Compare(dict["HasStorage"], "true", true) == 0)
                                        team.Edition = "prem";
                                }
                            }
                        }
                        else
                        {
                            team.Edition = "team";
                        }


                        if (dict.ContainsKey("ResellerExpireDate"))
                        {
                            team.Expire = dict["ResellerExpireDate"];
                        }
                        if (dict.ContainsKey("Promo"))
                        {
                            team.PromoCode = dict["Promo"];
                        }
                        if (string.IsNullOrEmpty(team.Edition)) //This is for none specified
                            team.Edition = "team";

                        if (dict.ContainsKey("TeamStatus"))
                        {
                            team.TeamStatus = dict["TeamStatus"];
                        }
                        if (dict.ContainsKey("LastProfileCheckTime"))
                        {
                            team.LastCheck = dict["LastProfileCheckTime"];
                        }
                        if (dict.ContainsKey("LastQuotaScan"))
                        {
                            team.LastQuotaScan = dict["LastQuotaScan"];
                        }

                        if (dict.ContainsKey("AccountBi"))
                        {
                            team.AccountBi = dict["AccountBi"];
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return teamList;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Writes the new organization text through UserTable.UpdateUser, passing the email twice
        /// with the second copy lowercased, then invalidates the team cache. Any exception,
        /// including a null Email on ToLower, returns false and leaves the cache untouched.
        /// </summary>
        public static bool UpdateTeamOrgnization(GladTeam gt, string NewOrg)
        {
            try
            {
                UserTable.UpdateUser(gt.AdminId, gt.Email, gt.Email.ToLower(), NewOrg);
                OnTeamChanged();
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Resolves a tenant id to its domain admin id and builds the team from that admin. Returns
        /// null when no admin id is recorded, when the id is not a valid Guid, or when building the
        /// team throws.
        /// </summary>
        public static GladTeam GetGladTeam(Guid TenantId)
        {
            string AdminIdStr = GladCloudDomain.GetDomainAdminId(TenantId.ToString());
            if (String.IsNullOrEmpty(AdminIdStr))
                return null;

            try
            {
                return GetGladTeamByAdminId(new Guid(AdminIdStr));
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Builds one team from the user object instead of a table row. Unlike the list loaders, it
        /// leaves Edition exactly as stored, with no "team" default and no "prem" upgrade, and it
        /// does not set ResellerName. Returns null when the user is missing or any later step
        /// throws.
        /// </summary>
        public static GladTeam GetGladTeamByAdminId(Guid AdminId)
        {
            GladTeam team = null;
            // This call sits outside the try, so an exception from it reaches the caller;
            // GetGladTeam wraps it in its own catch.
            SingleUser user = FenlaLix.GetUserObject(AdminId);
            if (user == null)
                return null;

            try
            {
                team = new GladTeam();

                team.FirstName = user.FirstName;
                team.LastName = user.LastName;
                team.Email = user.Email;
                team.DomainId = user.DomainId;
                team.IsActivated = user.IsActivated;
                team.IsDeleted = user.IsDeleted;
                team.AdminId = AdminId;
                team.Orgnization = user.Description;

                List<NamedValue> lv = ClusterSettings.GetUserSettings(team.DomainId, "acct_info");

                Dictionary<string, string> dict = ClusterSettings.GetDictFromNameValueList(lv);

                if (dict.ContainsKey("PaypalProfileId"))
                {
                    team.PaypalProfileId = dict["PaypalProfileId"];
                }
                if (dict.ContainsKey("UserPlan"))
                {
                    try
                    {
                        team.UserPlan = dict["UserPlan"];
                    }
                    catch (Exception)
                    {
                    }
                }
                if (dict.ContainsKey("ResellerGuid"))
                {
                    team.ResellerId = dict["ResellerGuid"];
                }
                if (dict.ContainsKey("HostedOwner"))
                {
                    team.HostedOwner = dict["HostedOwner"];
                }
                if (dict.ContainsKey("AccountStartDate"))
                {
                    team.CreatedTime = dict["AccountStartDate"];
                }
                if (dict.ContainsKey("HostedStatus"))
                {
                    team.HostedStatus = dict["HostedStatus"];
                }

                if (dict.ContainsKey("TrialTimeDays"))
                {
                    // As in GetHostedTenantsEx, TryParse overwrites Days with 0 for non-numeric
                    // text, so the 30 never remains.
                    int Days = 30;
                    int.TryParse(dict["TrialTimeDays"], out Days);
                    team.TrialTimeDays = Days;
                }

                QuotaResult qresult = null;

                qresult = FenlaLix.GetUserQuota(team.DomainId);

                if (qresult.Success)
                {
                    team.QuotaUsed = qresult.Used;
                    team.Quota = qresult.Quota;
                }

                if (dict.ContainsKey("StorageProviderId"))
                {
                    team.StorageProviderId = dict["StorageProviderId"];
                }

                if (dict.ContainsKey("AccountProdType"))
                {
                    team.Edition = dict["AccountProdType"];
                }

                if (dict.ContainsKey("ResellerExpireDate"))
                {
                    team.Expire = dict["ResellerExpireDate"];
                }
                return team;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Removes a tenant and its data, returning null on success or a message on failure. gt
        /// receives the team as it was loaded at the start, so the caller can still use it after
        /// the settings are gone. The order of the steps matters: the team, the BYOC flag and the
        /// storage XML are all read before DeleteAllUserSettings erases them.
        /// </summary>
        public static string DeleteTeamByAdminId(Guid AdminId, out GladTeam gt)
        {
            gt = null;

            try
            {
                // Loaded first because DomainId, Email and PaypalProfileId drive every later step.
                gt = GetGladTeamByAdminId(AdminId);
                if (gt == null)
                {
                    return "Invalid parameter";
                }

                //Delete backups
                GladBackupMgr.DeleteTeamBackups(gt);

                //std managed settings may have branding info that needs to go away
                try
                {
                    List<NamedValue> listbr = ClusterSettings.GetSettings(ClusterSettings.m_TagBrandingOrg);
                    if (listbr != null && listbr.Count > 0)
                    {
                        // Branding entries are matched by value against the domain id, ignoring
                        // case, and each match is deleted by its name.
                        foreach (NamedValue nv in listbr)
                        {
                            if (String.Compare(nv.Value, gt.DomainId.ToString(), true) == 0)
                            {
                                ClusterSettings.DeleteSetting(nv.Name, ClusterSettings.m_TagBrandingOrg);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                List<SingleUser> userlist = GladCloudDomain.GetDomainUsers(gt.DomainId);

                // Returning here leaves users, settings, devices and the payment profile
                // untouched, but the backups and branding entries are already gone.
                if (userlist == null)
                {
                    return "Failed to get users belongs to the tenant";
                }

                //Delete public links for this tenant
                try
                {
                    // Settings tagged public_link_url_locid for this domain give the names of the
                    // public_url entries to delete.
                    List<NamedValue> allsettings = NamedValueTable.RawGetSettingsByTag(gt.DomainId, "public_link_url_locid");
                    if (allsettings != null)
                    {
                        foreach (NamedValue nv in allsettings)
                        {
                            ClusterSettings.DeleteSetting(nv.Name, "public_url");
                        }
                    }
                }
                catch (Exception)
                {
                }

                foreach (SingleUser us in userlist)
                {
                    try
                    {
                        // Each user is deleted inside its own try, so one failure does not stop
                        // the rest. The change notification is keyed by that user's guid.
                        FenlaLix.DeleteUser(us.UserGuid.ToString(), us.Email, us.DomainId, true, Guid.NewGuid(), null, null);

                        GladCloudDomain.OnTeamConfigureChanged(us.UserGuid);
                    }
                    catch (Exception)
                    {
                    }
                }

                userlist = GladCloudDomain.GetDomainGuestUsers(gt.DomainId);
                if (userlist != null)
                {
                    foreach (SingleUser us in userlist)
                    {
                        // Guest deletions have no per-user try. An exception here ends the method
                        // through the outer catch, which returns its message, and the remaining
                        // steps do not run.
                        FenlaLix.DeleteUser(us.UserGuid.ToString(), us.Email, us.DomainId, true, Guid.NewGuid(), null, null);
                    }
                }

                //This is for the admin. The Delete should handle the invalidation of the team
                OnTeamChanged();

                // Anything other than "true" (compared without case), including a missing value,
                // takes the storage cleanup branch.
                string BYOC = ClusterSettings.GetSingleUserSetting(gt.DomainId, "BYOC", "acct_info");
                if (string.IsNullOrEmpty(BYOC) || string.Compare(BYOC, "true", true) != 0) //not BYOC, maybe HMAC
                {
                    string storagexml = ClusterSettings.GetSingleUserSetting(gt.DomainId, Common.HomeStorageServiceString, "service_storage");
                    if (!String.IsNullOrEmpty(storagexml))
                    {
                        // DeleteInfo holds an encrypted record of the email, domain id and storage
                        // XML, joined by newlines, which stays on gt for the caller after the
                        // settings are deleted.
                        gt.DeleteInfo = AccessTicket.Encrypt(gt.Email + "\n" + gt.DomainId + "\n" + storagexml, 1);
                        VelteZoDescriptor gsd = new VelteZoDescriptor();
                        gsd.fromXml(storagexml);
                        // Only these four AccessKeyId markers, together with a non-empty Folder,
                        // queue the storage for later deletion. The entry goes into
                        // pending_delete_storage under the key AdminId;Email.
                        if (gsd.AccessKeyId == "*gcs"
                        || gsd.AccessKeyId == "*hpcloud"
                        || gsd.AccessKeyId == "*2"
                        || gsd.AccessKeyId == "*")
                        {
                            //Clean data for public PaaS storage
                            if (!String.IsNullOrEmpty(gsd.Folder))
                            {
                                ClusterSettings.AddOrUpdateSetting(AdminId.ToString() + ";"+gt.Email, storagexml, "pending_delete_storage");
                            }
                        }
                    }
                }

                NamedValueTable.DeleteAllUserSettings(gt.DomainId);

                GladDBDevices.DeleteTenantDevices(gt.DomainId);

                // If deactivation returns a message and the profile status is still not
                // deactivated, the method returns that message. In that case the task cleanup, tag
                // cleanup and final cache invalidation are skipped, except for profile ids that
                // start with "RT", which carry on.
                if (!String.IsNullOrEmpty(gt.PaypalProfileId))
                {
                    string DeactiveResult = GladPayProfileMgr.DeactiveProfile(gt.PaypalProfileId);
                    if (!String.IsNullOrEmpty(DeactiveResult))
                    {
                        TeamStatus ts = GladPayProfileMgr.GetProfileStatus(gt.PaypalProfileId);
                        if (ts != TeamStatus.deactivated)
                        {
                            if(!gt.PaypalProfileId.StartsWith("RT")) //On Trial account 
                                return DeactiveResult;
                        }
                    }
                }

                try
                {
                    DeleteTeamTasks(gt.DomainId.ToString());
                }
                catch (Exception)
                {
                }

                try
                {
                    GladDBFileTags.DeleteDomainTags(gt.DomainId);
                }
                catch (Exception)
                {
                }

                // Invalidates the cache again after the later deletions, so the next GetAllTeams
                // reloads from the final state.
                OnTeamChanged();

                return null;
            }
            catch (Exception ex)
            {
                // Null-coalesced so that a failure always yields a non-null string, which keeps
                // null reserved for success.
                return ex.Message ?? "";
            }
        }

        /// <summary>
        /// Calls DeleteBackgroundTask for each task whose TaskPara3 equals the domain id text,
        /// ignoring case. Tasks with an empty TaskPara3 are never touched, and nothing happens when
        /// the task list cannot be loaded.
        /// </summary>
        public static void DeleteTeamTasks(string DomainId)
        {
            List<GladBackgroundTask> gbts = BackgroudTaskMgr.LoadBackgroundTasks();

            if (gbts == null)
                return;

            List<GladBackgroundTask> RemoveList = new List<GladBackgroundTask>();

            foreach(GladBackgroundTask gtb in gbts)
            {
                if (String.IsNullOrEmpty(gtb.TaskPara3))
                    continue;

                if (String.Compare(gtb.TaskPara3, DomainId, true) != 0)
                    continue;

                BackgroudTaskMgr.DeleteBackgroundTask(gtb.TaskId);
            }
        }
    }
}
