/*
 * Turns a login attempt into a LoginResult that carries an identity ticket, a 12-hour lifetime and
 * server endpoints. Four entry points cover SSO token, SAML name, username plus password, and
 * identity ticket. Each one first finds the user, then applies the same gate in the same order:
 * account activated, domain not suspended, then CheckProfileStatus. Only after all three pass does
 * GetLoginResult issue the ticket and pick load-balanced endpoints. The password path goes through
 * m_Authenticators, a chain built once at type load, where each authenticator either answers or
 * passes with NOT_MY_JOB. Most failures come back as a LoginResult with a Reason, and exceptions
 * are caught and turned into the Reason text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using System.Configuration;
using System.Net;
using System.DirectoryServices;


namespace user
{
    public class AuthenticationManager
    {
        /// <summary>
        /// Filled by the static initializer the first time the class is used, so a change to the
        /// NoLDAP setting needs a restart before it takes effect; every password login shares this
        /// array.
        /// </summary>
        static GladAuthenticatorInterface[] m_Authenticators = BuildAutheticatorStack();

        /// <summary>
        /// Asks each team's domain in turn and returns the first user that matches the token, so
        /// one lookup runs per team until a hit; null when the team list is null or no domain knows
        /// the token.
        /// </summary>
        public static SingleUser GetUserbyToken(string token)
        {
            List<GladTeam> ObjList = GladTeamsManager.GetAllTeams();
            if (ObjList == null)
                return null;
            foreach (GladTeam singleTeam in ObjList)
            {
                SingleUser tempUser = GladCloudDomain.GetDomainUserByToken(singleTeam.DomainId, token);
                if (tempUser != null)
                    return tempUser;
            }
            return null;
        }

        /// <summary>
        /// Has no password step: the token lookup alone identifies the user, and the usual
        /// activation, suspension and profile checks then decide.
        /// </summary>
        public static LoginResult SSOLogin(string token)
        {
            LoginResult result = new LoginResult();

            try
            {
                SingleUser suser = GetUserbyToken(token);
                // An unknown token returns the untouched default LoginResult, with no Reason set.
                if (suser == null)
                    return result;

                if (suser.IsActivated == false)
                {
                    result.Success = false;
                    result.Reason = "User is disabled by admin";
                    return result;
                }
                if (GladCloudDomain.IsDomainSuspened(suser.DomainId))
                {
                    result.Success = false;
                    result.Reason = "Tenant is disabled";
                    return result;
                }

                if (CheckProfileStatus(suser.DomainId) == false)
                {
                    // A fresh result is built here so the reason string is the enum name alone;
                    // the "f" format gives the plain name of the FAILED_REASON value.
                    result = new LoginResult();
                    result.Success = false;
                    result.Reason = FAILED_REASON.SERVICE_PROFILE_INACTIVE.ToString("f");
                    return result;
                }

                result = GetLoginResult(suser);
                return result;
            }
            catch (Exception e)
            {
                result = new LoginResult();
                result.Reason = e.Message;
                return result;
            }
        }

        /// <summary>
        /// Takes an already asserted name with no password, resolves it to a database user and
        /// applies the same gate as the other logins; the Trace lines log the milliseconds elapsed
        /// since dateStarted at each stage.
        /// </summary>
        public static LoginResult SAMLLogin(string username)
        {
            DBUser dbUser = null;
            LoginResult result = new LoginResult();

            DateTime dateStarted = DateTime.Now;

            Trace.WriteLine("[SAML2][SAMLLogin]begin:" + (DateTime.Now - dateStarted).TotalMilliseconds);

            try
            {
                

                try
                {
                    // Any lookup failure is swallowed so that the UPN fallback below still gets a
                    // chance.
                    dbUser  = UserTable.GetUserByEmail(username);  //if we failed to get user from email field using upn, we can to to onpremise
                }
                catch (Exception) { }

                Trace.WriteLine("[SAML2][SAMLLogin]get user:" + (DateTime.Now - dateStarted).TotalMilliseconds);


                if (dbUser == null)
                    dbUser = GetDBUserByUPN(username);

                if (dbUser == null)
                {
                    result.Reason = FAILED_REASON.USERNAME_OR_PASSWORD_INVALID.ToString();
                    return result;
                }

                if (dbUser.IsActivated == false)
                {
                    result.Success = false;
                    result.Reason = "User is disabled by admin";
                    return result;
                }
                if (GladCloudDomain.IsDomainSuspened(dbUser.DomainId))
                {
                    result.Success = false;
                    result.Reason = "Tenant is disabled";
                    return result;
                }

                Trace.WriteLine("[SAML2][SAMLLogin]check suspend:" + (DateTime.Now - dateStarted).TotalMilliseconds);

                if (CheckProfileStatus(dbUser.DomainId) == false)
                {
                    result = new LoginResult();
                    result.Success = false;
                    result.Reason = FAILED_REASON.SERVICE_PROFILE_INACTIVE.ToString("f");
                    return result;
                }

                Trace.WriteLine("[SAML2][SAMLLogin]check profile status:" + (DateTime.Now - dateStarted).TotalMilliseconds);

                result = GetLoginResult(dbUser);

                Trace.WriteLine("[SAML2][SAMLLogin]got login result:" + (DateTime.Now - dateStarted).TotalMilliseconds);

                return result;
            }
            catch (Exception e)
            {
                result = new LoginResult();
                result.Reason = e.Message;
                return result;
            }
        }

        //upn==email===@
        private static DBUser GetDBUserByUPN(string upn)
        {
            DBUser dbUser = null;

            //no need for cluster
            if (TallanorCloud.IsServoEdition() == false)
            {
                Trace.WriteLine("[SAMLAuth]GetDBUserByUPN:" + upn + ", not servo but cluster");
                return null;
            }

            //if not default domain, return null;
            string sDefaultDomainId = ClusterSettings.GetSingleSetting("default_domain_id", "default_domain_auth");
            if (string.IsNullOrEmpty(sDefaultDomainId) == true)
            {
                Trace.WriteLine("[SAMLAuth]GetDBUserByUPN:" + upn + ", not default domain");
                return null;
            }

            // A malformed setting throws FormatException here, outside the try, and SAMLLogin then
            // reports that exception's message as the Reason.
            Guid DomainId = new Guid(sDefaultDomainId);

            Trace.WriteLine("[SAMLAuth]GetDBUserByUPN:" + upn + "," + DomainId);

            GladLDAP gladLdap = new GladLDAP(DomainId);

            //no config...
            if (gladLdap.HasValidConfig == false)
            {
                Trace.WriteLine("[SAMLAuth]GetDBUserByUPN, no ldap:" + upn + "," + DomainId);
                return null;
            }

            try
            {
                // Disposing the DirectoryEntry releases the directory connection once its Guid has
                // been read.
                using (DirectoryEntry entry = gladLdap.GetDirectoryEntryByUPN(upn))
                {
                    dbUser = UserTable.GetUserByUserId(entry.Guid);
                    if (dbUser == null)
                        return null;//not exists.
                }
            }
            catch (Exception ee)
            {
                // Directory errors are logged and lead to a null return, which SAMLLogin reports
                // as USERNAME_OR_PASSWORD_INVALID.
                Trace.WriteLine("[SAMLAuth]GetDBUserByUPN, excep:" + upn + "," + DomainId + "," + ee.Message);
            }

            return dbUser;
        }

        /// <summary>
        /// Runs the authenticator chain first, which also resolves dbUser by ref, and only then
        /// checks activation, suspension and profile. A chain success without a resolved user is
        /// reported as "Failed to get user".
        /// </summary>
        public static LoginResult Login(string username, string password)
        {
            DBUser dbUser = null;
            LoginResult result = null;

            try
            {
                result = LoginThroughAuthenticatorStack(username, password, ref dbUser);
                if (result == null)
                {
                    return new LoginResult();
                }

                // Failures from the chain are returned as they are, so their Reason reaches the
                // caller unchanged.
                if (result.Success == false)
                    return result;

                if (dbUser == null)
                {
                    result.Success = false;
                    result.Reason = "Failed to get user";
                    return result;
                }

                if (dbUser.IsActivated == false)
                {
                    result.Success = false;
                    result.Reason = "User is disabled by admin";
                    return result;
                }
                if (GladCloudDomain.IsDomainSuspened(dbUser.DomainId))
                {
                    result.Success = false;
                    result.Reason = "Tenant is disabled";
                    return result;
                }

                if (CheckProfileStatus(dbUser.DomainId) == false)
                {
                    result = new LoginResult();
                    result.Success = false;
                    result.Reason = FAILED_REASON.SERVICE_PROFILE_INACTIVE.ToString("f");
                    return result;
                }

                result = GetLoginResult(dbUser);
                return result;
            }
            catch (Exception e)
            {
                result = new LoginResult();
                result.Reason= e.Message;
                return result;
            }
        }

        /// <summary>
        /// Validates the ticket before the try block, so an exception from these two checks
        /// propagates instead of becoming a Reason.
        /// </summary>
        public static LoginResult Login(string token)
        {
            DBUser dbUser = null;

            LoginResult result = new LoginResult();

            //check token
            if (AccessTokenMgr.IsValidTicketToken(token) == false)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.INVALID_TICKET.ToString();
                return result;
            }

            //check token's userguid
            GuidResult getResult = AccessTicket.GetUserGuidByIdentityTicket(token);
            if (getResult == null || getResult.Success == false)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.INVALID_TICKET.ToString();
                return result;
            }

            try
            {
                result = new LoginResult();

                dbUser = UserTable.GetUserByUserId(getResult.Guid);
                if (dbUser == null)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.USERNAME_OR_PASSWORD_INVALID.ToString();
                    return result;
                }

                if (dbUser.IsActivated == false)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.BLOCKED_BY_ADMIN.ToString();
                    return result;
                }
                if (GladCloudDomain.IsDomainSuspened(dbUser.DomainId))
                {
                    result.Success = false;
                    result.Reason = "Tenant is disabled";
                    return result;
                }

                if (CheckProfileStatus(dbUser.DomainId) == false)
                {
                    result = new LoginResult();
                    result.Success = false;
                    result.Reason = FAILED_REASON.SERVICE_PROFILE_INACTIVE.ToString("f");
                    return result;
                }

                result = GetLoginResult(dbUser);
                return result;
            }
            catch (Exception e)
            {
                result = new LoginResult();
                result.Reason = e.Message;
                return result;
            }
        }

        /// <summary>
        /// dbUser is passed by ref through every authenticator, so any of them can replace it, and
        /// the caller sees the final value. A deactivated account found by email stops here before
        /// any credential is checked.
        /// </summary>
        protected static LoginResult LoginThroughAuthenticatorStack(string username, string password, ref DBUser dbUser)
        {
            LoginResult result = null;

            try
            {
                // A failed email lookup is not fatal: it leaves dbUser null, and later
                // authenticators can still resolve the user.
                dbUser = UserTable.GetUserByEmail(username);  //if we failed to get user from databse, we can go to ldap
            }
            catch(Exception) {}


            if (dbUser != null)
            {
                if (dbUser.IsActivated == false)
                {
                    result = new LoginResult();
                    result.Success = false;
                    result.Reason = "User is disabled by admin";
                    return result;
                }
            }

            if (m_Authenticators == null || m_Authenticators.Length == 0)
            {
                result = new LoginResult();
                result.Reason = "No autheticator is confgured";
                return result;
            }

            // Walks the chain in its built order. A null result or a NOT_MY_JOB reason (compared
            // case-insensitively) moves on to the next authenticator, and the first other answer,
            // success or failure, is final.
            for (int i = 0; i < m_Authenticators.Length; i++)
            {
                result = m_Authenticators[i].Login(username, password, ref dbUser);
                if (result == null)
                    continue;

                if(string.Compare(result.Reason, FAILED_REASON.NOT_MY_JOB.ToString(), true) == 0)
                    continue;

                //when got result from authenticator, break

                break;
            }


            // When nothing resolved a user, any failure reason is replaced with
            // USERNAME_OR_PASSWORD_INVALID. For example, DefaultAuthenticator's "User doesn't
            // exist" reaches the caller as USERNAME_OR_PASSWORD_INVALID.
            if (result.Success == false && dbUser == null)
            {
                result.Reason = FAILED_REASON.USERNAME_OR_PASSWORD_INVALID.ToString();
            }

            return result;
        }

        public static string GetTallanorSetting(string name)
        {
            // Returns null when the key is not present in appSettings.
            return ConfigurationManager.AppSettings[name];
        }

        /// <summary>
        /// Builds the ticket from user id 0 and the user's Guid, since a SingleUser gives no
        /// numeric id here. Unlike the DBUser overload, it runs no license check.
        /// </summary>
        public static LoginResult GetLoginResult(SingleUser suser)
        {
            long userId = 0;
            Guid userGuid = suser.UserGuid;

            LoginResult Result = new LoginResult();

            string ticket = AccessTicket.GetIdentityTicket((int)userId, userGuid);
            Result.Success = true;
            Result.Cookie = ticket;
            Result.Hours = 12;


            LoadbalanceInfo LBNode1 = LoadBalancer.GetDefaultLBNode();
            // The local storage endpoint always comes from the default node, while the other three
            // endpoints come from the per-domain, per-user balance below.
            string lsAddress = LBNode1.m_LocalStorageEndPoint;


            LoadbalanceInfo lbInfo = null;

            {
                lbInfo = LoadBalancer.LoadBalance(suser.DomainId, suser.UserGuid.ToString());
            }

            Result.LSEndPoint = lsAddress;
            Result.NSEndPoint = lbInfo.m_NameSpaceServerRootUri;
            Result.PortalServer = lbInfo.m_PortalServerRootUri;
            Result.RelayServer = lbInfo.m_RelayServer;

            Result.User = suser;

            return Result;

        }

        /// <summary>
        /// Returns true when the domain has no missing licenses. Otherwise it tries to upgrade the
        /// plan by the missing count; for example, a count of 3 requests 3, and only a -1 reply
        /// from the upgrade counts as failure.
        /// </summary>
        public static bool VerifyLicense(SingleUser su)
        {
            //let's verify license
            int missingLicenseCount = GladCloudDomain.GetMissingLicenseCount(su.DomainId);
            Trace.WriteLine("[VerifyLicense]:" + su.Email + ", " + missingLicenseCount);
            if (missingLicenseCount <= 0)
            {
                Trace.WriteLine("[VerifyLicense]:license is good" + su.Email);
                //license is good
                return true;
            }

            if (-1 == GladCloudDomain.AutoUpgradeUserPlan(su.DomainId.ToString(), missingLicenseCount, true))
            {
                Trace.WriteLine("[VerifyLicense]:failed to upgrade" + su.Email);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the database row into a SingleUser, issues the ticket from the numeric id and the
        /// Guid, and assigns endpoints. For admins it then checks the license.
        /// </summary>
        public static LoginResult GetLoginResult(DBUser dbUser)
        {
            long userId = dbUser.UserId;
            Guid userGuid = dbUser.UserGuid;

            LoginResult Result = new LoginResult();


            string ticket = AccessTicket.GetIdentityTicket((int)userId, userGuid);
            Result.Success = true;
            Result.Cookie = ticket;
            Result.Hours = 12;

            LoadbalanceInfo defaultLBNode = LoadBalancer.GetDefaultLBNode();
            string lsAddress = defaultLBNode.m_LocalStorageEndPoint;

            SingleUser Suser = new SingleUser();
            // Copied before load balancing because LoadBalance reads DomainId and UserGuid from
            // Result.User.
            CopyDbUser(dbUser, Suser);
            Result.User = Suser;


            LoadbalanceInfo lbInfo = null;
            
            {
               lbInfo = LoadBalancer.LoadBalance(Result.User .DomainId, Result.User.UserGuid.ToString());
            }

            Result.LSEndPoint = lsAddress;
            Result.NSEndPoint = lbInfo.m_NameSpaceServerRootUri;
            Result.PortalServer = lbInfo.m_PortalServerRootUri;
            Result.RelayServer = lbInfo.m_RelayServer;

            // Only admins trigger the license check, and cluster admins are exempt from its
            // outcome. On a violation only Success and Reason change, so the ticket and endpoints
            // already set stay in the result.
            if (Suser .IsAdmin == true)
            {
                if (VerifyLicense(Suser) == false)
                {
                    if (TallanorCloud.IsClusterAdmin(Suser.UserGuid.ToString()) == false)
                    {
                        Result.Success = false;
                        Result.Reason = "License violation detected";
                    }
                }
            }

            return Result;

        }

        /// <summary>
        /// Fills a SingleUser from the database row. Email takes the lower-cased form, and the
        /// AD-related fields are derived from Description and Password.
        /// </summary>
        private static void CopyDbUser(DBUser dbUser, SingleUser suser)
        {
            suser.AssignedServer = dbUser.AssignedServer;
            suser.Created = dbUser.Created;
            suser.Email = dbUser.EmailLowerCase;
            suser.FirstName = dbUser.FirstName;
            suser.IsActivated = dbUser.IsActivated;
            suser.IsAdmin = dbUser.IsAdmin;
            suser.IsDeleted = dbUser.IsDeleted;
            suser.LastName = dbUser.LastName;
            suser.LastVisit = dbUser.LastVisit;
            suser.UserGuid = dbUser.UserGuid;
            suser.DomainId = dbUser.DomainId;

            suser.IsRootAdmin = dbUser.IsRootAdmin;
            suser.Quota = dbUser.Quota;
            suser.QuotaUsed = dbUser.QuotaUsed;

            try
            {
                if (string.IsNullOrEmpty(dbUser.Description) == false)
                {
                    // Description is split on ';' and needs at least three parts. When the first
                    // part equals one of the fixed type strings, ignoring case, that string
                    // becomes UserType. Part 3 becomes Sid when there are at least four parts, and
                    // for the last type part 4 becomes InstanceId when there are at least five.
                    // For example, "X;a;b;S" with a matching X gives Sid "S" and no InstanceId.
                    string[] tokens = dbUser.Description.Split(new char[]{';'});
                    if (tokens.Length > 2)
                    {
                        if (string.Compare(tokens[0], "569E5E4B-A5A2-4305-BADC-2815ED469D2A", true) == 0)
                        {
                            if (tokens.Length >= 4)
                                suser.Sid = tokens[3];

                            suser.IsADUser = true;
                            suser.UserType = tokens[0];
                        }
                        else if (string.Compare(tokens[0], "18C17928-BD40-4ABC-ADD3-D90BD2D4AF37", true) == 0)
                        {
                            if (tokens.Length >= 4)
                                suser.Sid = tokens[3];

                            suser.IsADUser = true;
                            suser.UserType = tokens[0];
                        }
                        else if (string.Compare(tokens[0], "19DEA6B4-2167-4E35-8A21-703ED3CC196E", true) == 0)
                        {
                            if (tokens.Length >= 4)
                                suser.Sid = tokens[3];

                            suser.IsADUser = true;
                            suser.UserType = tokens[0];
                            if (tokens.Length >= 5)
                                suser.InstanceId = tokens[4];
                        }
                    }
                }


                // Checked after Description, so an "ADS:" marker anywhere in Password overrides
                // any UserType set above.
                if (-1 != dbUser.Password.IndexOf("ADS:"))
                {
                    suser.IsADUser = true;
                    suser.UserType = "EC37CFCB-3D31-46B8-BB17-FF1D54E7CFAB";
                }
            }
            catch (Exception) { }


        }

        /// <summary>
        /// Chooses the chain from two switches. TallanorCloud.IsInstalledApp() leaves out
        /// GAppsAuthenticator, and NoLDAP equal to "true", ignoring case, leaves out
        /// LDAPAuthenticator. Any other NoLDAP value, including a missing one, keeps LDAP first.
        /// DefaultAuthenticator is last in all four layouts, so it gives the final answer when
        /// every earlier one passes.
        /// </summary>
        private static GladAuthenticatorInterface [] BuildAutheticatorStack()
        {
            GladAuthenticatorInterface[] authenticators = null;

            

            if (TallanorCloud.IsInstalledApp())
            {
                string NoLDAP = ConfigurationManager.AppSettings["NoLDAP"];
                bool ok = false;
                if (string.IsNullOrEmpty(NoLDAP) == false)
                {
                    if (string.Compare(NoLDAP, "true", true) == 0)
                    {
                        authenticators = new GladAuthenticatorInterface[3];
                        authenticators[0] = new RemoteADAuthenticator();
                        authenticators[1] = new AzureADAuthenticator();
                        authenticators[2] = new DefaultAuthenticator();
                        ok = true;
                    }
                }

                if (ok == false)
                {

                    authenticators = new GladAuthenticatorInterface[4];
                    authenticators[0] = new LDAPAuthenticator();
                    authenticators[1] = new RemoteADAuthenticator();
                    authenticators[2] = new AzureADAuthenticator();
                    authenticators[3] = new DefaultAuthenticator();
                }
            }
            else
            {
                string NoLDAP = ConfigurationManager.AppSettings["NoLDAP"];
                bool ok = false;
                if (string.IsNullOrEmpty(NoLDAP) == false)
                {
                    if (string.Compare(NoLDAP, "true", true) == 0)
                    {
                        authenticators = new GladAuthenticatorInterface[4];
                        authenticators[0] = new RemoteADAuthenticator();
                        authenticators[1] = new GAppsAuthenticator();
                        authenticators[2] = new AzureADAuthenticator();
                        authenticators[3] = new DefaultAuthenticator();
                        ok = true;
                    }
                }

                if (ok == false)
                {
                    authenticators = new GladAuthenticatorInterface[5];
                    authenticators[0] = new LDAPAuthenticator();
                    authenticators[1] = new RemoteADAuthenticator();
                    authenticators[2] = new GAppsAuthenticator();
                    authenticators[3] = new AzureADAuthenticator();
                    authenticators[4] = new DefaultAuthenticator();
                }
            }

            return authenticators;
        }

        /*1. acct_info/PaypalProfileId_Status
        a) ACTIVE
        b) TimeStamp – do not exceed 24 hrs, meaning we check the status of the paypal only once per day
        2. acct_info/PaypalProfileId
        3. If we can’t find it 1 and 2 we fallback to paypal call to check the status of the profile*/

        private static bool CheckProfileStatus(Guid DomainGuid)
        {
            if (InternalCheckProfileStatus(DomainGuid) == false)
                return false;

            //check hosted partner
            string hostedOwner = ClusterSettings.GetSingleUserSetting(DomainGuid, "HostedOwner", "acct_info");
            if (string.IsNullOrEmpty(hostedOwner) == true)
                return true;

            try
            {
                Result result = GladEntProfile.GetPartnerAccountStatus(hostedOwner);
                if (result != null && result.Success == true)
                {
                    if (string.IsNullOrEmpty(result.Context) == false)
                    {
                        if (string.Compare(result.Context, "disabled", true) == 0)
                            return false;
                    }
                }
            }
            catch (Exception)
            { }

            return true;
        }

        /// <summary>
        /// Installed apps depend only on ResellerExpireDate. Other setups scan the domain's
        /// acct_info settings in list order, so which entry comes first can decide the result.
        /// </summary>
        private static bool InternalCheckProfileStatus(Guid DomainGuid)
        {
            string paypalProfileId_status = "PaypalProfileId_Status";
            if (TallanorCloud.IsInstalledApp())
            {
                string ResellerExpireDate = ClusterSettings.GetSingleUserSetting(DomainGuid, "ResellerExpireDate", "acct_info");
                if (string.IsNullOrEmpty(ResellerExpireDate) == false)
                {
                    DateTime expireDate = DateTime.Now;
                    try
                    {
                        // The en-US parse comes first. Its fallback uses the current culture, and
                        // if that also fails the exception leaves this method.
                        expireDate = Convert.ToDateTime(ResellerExpireDate, new CultureInfo("en-US"));
                    }
                    catch (Exception) { expireDate = DateTime.Parse(ResellerExpireDate); }

                    try
                    {
                        // TimeSpan.Days truncates toward zero, which leaves a grace period. An
                        // expiry 1 day 23 hours ago gives -1 and still passes, while 2 days ago
                        // gives -2 and fails.
                        if (expireDate.Subtract(DateTime.Now).Days < -1)
                        {
                            Debug.WriteLine("[CheckProfileStatus]failed-1:" + DomainGuid);
                            return false;
                        }
                    }
                    catch (Exception ee)
                    {
                        Debug.WriteLine("[CheckProfileStatus]failed-2:" + DomainGuid + "," + ee.Message);
                        //ignore
                        return true;
                    }
                }

                return true;
            }


            //check lastupdatetime of acct_info

            List<NamedValue> NV_list = ClusterSettings.GetUserSettings(DomainGuid, "acct_info");
            // Without any acct_info settings, a non-installed domain is treated as inactive.
            if (NV_list == null || NV_list.Count == 0)
            {
                Debug.WriteLine("[CheckProfileStatus]failed-3:" + DomainGuid);
                return false;
            }

            string TrialEndTime = null;
            foreach (NamedValue NV in NV_list)
            {
                // Only recorded if it appears before the loop breaks or returns, and later only
                // its presence is tested, not its date.
                if (string.Compare(NV.Name, "TrialEndTime", true) == 0)
                {
                    TrialEndTime = NV.Value;
                }
                // A status entry decides only when it is fresh and active. Otherwise the scan
                // stops, and any settings after it, including TrialEndTime or ResellerExpireDate,
                // are never seen.
                if (NV.Name == paypalProfileId_status)
                {
                    TimeSpan timeSpan = DateTime.Now.Subtract(NV.LastAccessTime);
                    if (timeSpan.TotalHours <= 24)
                    {
                        if (NV.Value == "ACTIVE")
                        {
                            return true;
                        }
                    }
                    Debug.WriteLine("[CheckProfileStatus]break-3:" + DomainGuid);
                    break;
                }
                else if(NV.Name == "ResellerExpireDate")
                {
                    try
                    {
                        DateTime expireDate = DateTime.Parse(NV.Value);
                        if (expireDate.Subtract(DateTime.Now).Days < -1)
                        {
                            Debug.WriteLine("[CheckProfileStatus]failed-4:" + DomainGuid + "," + expireDate.ToString());
                            return false;
                        }
                    }
                    catch (Exception ee)
                    {
                        Debug.WriteLine("[CheckProfileStatus]failed-4:" + DomainGuid + "," + ee.Message + "," + NV.Value);
                        return false;
                    }
                    return true;
                }
            }


            string paypalProfileId = null;
            foreach (NamedValue NV in NV_list)
            {
                if (NV.Name == "PaypalProfileId")
                {
                    paypalProfileId = NV.Value;
                    break;
                }
            }

            //not found
            if (paypalProfileId == null)
            {
                if (string.IsNullOrEmpty(TrialEndTime))
                {
                    Debug.WriteLine("[CheckProfileStatus]failed-5:" + DomainGuid);
                    return false;
                }

                return true;
            }
            else
            {
                Debug.WriteLine("[CheckProfileStatus]failed-5:" + DomainGuid + "," + paypalProfileId);
                return GladPayProfileMgr.IsProfileActive(paypalProfileId);
            }
        }

    }
}
