/*
 * Creates, looks up, imports, migrates, changes and deletes user accounts, turning stored user
 * rows (DBUser) into SingleUser objects and directory (LDAP/AD) entries into local accounts.
 * Creation runs through the GUID-based CreateUserEx, which writes the row. Callers then add
 * account-info settings, quota and a home store through CreateHomeStorage. Directory imports go
 * CreateUserFromADUser → CreateUserEx(DirectoryEntry, …) → CreateUserEx → CreateHomeStorage, and
 * when a later step fails they call DeleteUser to remove the half-made account. The one piece of
 * in-memory state is the config-id cache, guarded by CACHE_LOCK; everything else is persisted
 * through ClusterSettings, DB and the table classes. Most methods catch exceptions and report
 * failure as null, false or a Result whose Reason carries the message, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Security.Principal;
using System.Web;
using VelteZo;

namespace user
{
    /// <summary>
    /// Stateless apart from the two static cache fields below; every member is static, so callers
    /// use the class directly and never create an instance.
    /// </summary>
    public class FenlaLix
    {
        /// <summary>
        /// Returns null both when QuotaTable has no record and when the lookup throws, so a null
        /// result does not say which of the two happened.
        /// </summary>
        public static QuotaResult GetUserQuota(Guid UserId)
        {
            QuotaResult quotaResult = null;
            try
            {
                quotaResult = QuotaTable.GetUserQuota(UserId);
            }
            catch (Exception)
            {
                quotaResult = null;
            }
            return quotaResult;
        }
        /// <summary>
        /// Copies the row's fields into a new SingleUser, then adds derived values: directory-user
        /// flags and SID from the semicolon-separated Description, a directory flag from the stored
        /// password text, the guest flag from account settings and the domain's trial end time.
        /// Returns null when no row exists or when anything outside the inner best-effort blocks
        /// throws; that case is traced with the user id.
        /// </summary>
        public static SingleUser GetUserObject(Guid UserId)
        {
            SingleUser suser = null;
            try
            {
                // The lookup is by primary id; a missing row leaves suser null, so the method
                // returns null without logging.
                DBUser dbUser = UserTable.GetUserByUserId(UserId);
                if (null != dbUser)
                {
                    suser = new SingleUser();
                    suser.AssignedServer = dbUser.AssignedServer;
                    suser.Created = dbUser.Created;
                    // Email comes from the lower-cased column, so callers always see the
                    // lower-cased address, not the form it was registered with.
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
                    suser.Description = dbUser.Description;
                    // Cleared first so that an empty stored password or a failing hash call leaves
                    // it null instead of a stale value.
                    suser.PwdHashHash = null;

                    try
                    {
                        // Hashes the stored password value again with the "ll" option; any
                        // exception from the hash call is swallowed so the lookup itself still
                        // succeeds.
                        if (!string.IsNullOrEmpty(dbUser.Password))
                            suser.PwdHashHash = AccessTicket.HashPasswordForStoringInConfigFile(dbUser.Password, "ll");
                    }
                    catch (Exception)
                    {
                    }

                    if (!string.IsNullOrEmpty(dbUser.Description))
                    {
                        // Description holds semicolon-separated fields with a type marker in field
                        // 0. The proxied-AD path writes "marker;DomainId;email;sid;InstanceId" and
                        // the directory import path writes
                        // "marker;DomainId;username;sid;objectGUID;sAMAccountName", so field 3 is
                        // the SID in both layouts.
                        string[] items = dbUser.Description.Split(new char[] { ';' });
                        // Needs at least three fields before any marker is trusted. A record with
                        // a known marker but only three fields still marks the user as a directory
                        // user, with no SID.
                        if (items.Length > 2)
                        {
                            // Case-insensitive comparison (third argument true). Each of the three
                            // recognised markers sets IsADUser and copies the marker itself into
                            // UserType; unknown markers leave both untouched.
                            if (0 == string.Compare(items[0], "569E5E4B-A5A2-4305-BADC-2815ED469D2A", true))
                            {
                                // Guards the index, so a three-field record does not throw here;
                                // the other GetUserObject* methods below read items[3] without
                                // this check.
                                if (items.Length >= 4)
                                    suser.Sid = items[3];
                                suser.IsADUser = true;
                                suser.UserType = items[0];
                            }
                            else if (0 == string.Compare(items[0], "18C17928-BD40-4ABC-ADD3-D90BD2D4AF37", true))
                            {
                                if (items.Length >= 4)
                                    suser.Sid = items[3];
                                suser.IsADUser = true;
                                suser.UserType = items[0];
                            }
                            else if (0 == string.Compare(items[0], "19DEA6B4-2167-4E35-8A21-703ED3CC196E", true))
                            {
                                if (items.Length >= 4)
                                    suser.Sid = items[3];
                                suser.IsADUser = true;
                                suser.UserType = items[0];

                                // Only the third marker reads an instance id. It matches the
                                // five-field record CreateProxiedADUser writes, where field 4 is
                                // the InstanceId it was given.
                                if (items.Length >= 5)
                                    suser.InstanceId = items[4];
                            }
                        }
                    }
                    
                    // Runs after the Description parsing, so a stored password containing "ADS:"
                    // anywhere overrides UserType with its own fixed marker even when a
                    // Description marker was already found.
                    if (-1 != dbUser.Password.IndexOf("ADS:"))
                    {
                        suser.IsADUser = true;
                        suser.UserType = "EC37CFCB-3D31-46B8-BB17-FF1D54E7CFAB";
                    }

                    // Admins skip the guest lookup, so IsGuest keeps its default for them. For
                    // others the "GuestUser" setting in "acct_info" counts only when it equals
                    // "true" ignoring case, so "TRUE" marks a guest and "yes" does not.
                    if (false == suser.IsAdmin)
                    {
                        try
                        {
                            string guest = ClusterSettings.GetSingleUserSetting(suser.UserGuid, "GuestUser", "acct_info");
                            if (false == string.IsNullOrEmpty(guest))
                            {
                                if (0 == String.Compare(guest, "true", true))
                                {
                                    suser.IsGuest = true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // The trial end time is keyed on the user's domain, so every user in a domain
                    // gets the same value; see GetTrialEndTime for when it is null.
                    suser.TrialEndTime = GetTrialEndTime(suser.DomainId);
                }
            }
            catch (Exception ex)
            {
                // The trace line carries the user id and the message only; the stack trace is
                // dropped.
                System.Diagnostics.Trace.WriteLine("[GetUserExcep]:" + UserId + "," + ex.Message);
                suser = null;
            }
            return suser;
        }

        /// <summary>
        /// Finds the directory entry for an email and uses its object GUID as the local user id.
        /// Local accounts created from directory entries reuse that GUID, so no email match against
        /// the user table is needed. Returns null when the domain has no valid LDAP configuration,
        /// when no local row has that GUID, or on any exception.
        /// </summary>
        public static DBUser GetDBUserByEmailFromLDAP(Guid DomainId, string Email)
        {
            DBUser dbUser = null;
            GladLDAP ldap = new GladLDAP(DomainId);
            if (false == ldap.HasValidConfig)
                return null;

            try
            {
                // A using block over a null reference is legal in C#; if the lookup returns null,
                // reading de.Guid throws and the catch below turns it into a null result.
                using (DirectoryEntry de = ldap.GetDirectoryEntryByEmail(Email))
                {
                    dbUser = UserTable.GetUserByUserId(de.Guid);
                }
            }
            catch (Exception)
            {
            }
            return dbUser;
        }


        /// <summary>
        /// Makes no directory query. It reads the "email_alias" cluster setting keyed by the
        /// lower-cased email, expects a GUID string there and loads that user. A null Email, a
        /// value that is not a GUID, or any lookup failure all end in null.
        /// </summary>
        public static user.DBUser GetDBUserFromLDAP(string Email)
        {
            try
            {
                string guid = ClusterSettings.GetSingleSetting(Email.ToLower(), "email_alias");
                if (false == string.IsNullOrEmpty(guid))
                {
                    // new Guid throws FormatException for a malformed stored value; the catch
                    // turns that into the null result below.
                    return user.UserTable.GetUserByUserId(new System.Guid(guid));
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Like GetUserObjectByEmail, with an extra fallback: when no row matches the email, the
        /// alias lookup in GetDBUserFromLDAP is tried. It does not compute PwdHashHash or read an
        /// instance id, and it swallows exceptions without tracing them.
        /// </summary>
        public static SingleUser GetUserObjectByEmailEx(string Email)
        {
            SingleUser suser = null;
            try
            {
                DBUser dbUser = UserTable.GetUserByEmail(Email);
                // Only reached when the direct email lookup finds nothing, so an alias never hides
                // a real account with the same address.
                if(null == dbUser)
                    dbUser = user.FenlaLix.GetDBUserFromLDAP(Email);

                if (null != dbUser)
                {
                    suser = new SingleUser();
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
                    suser.Description = dbUser.Description;

                    // Same marker handling as GetUserObject, but items[3] is read whenever a
                    // recognised marker appears in a record of three or more fields.
                    if (!string.IsNullOrEmpty(dbUser.Description))
                    {
                        string[] items = dbUser.Description.Split(new char[] { ';' });
                        if (items.Length > 2)
                        {
                            if (0 == string.Compare(items[0], "569E5E4B-A5A2-4305-BADC-2815ED469D2A", true))
                            {
                                suser.Sid = items[3];
                                suser.IsADUser = true;
                                suser.UserType = items[0];
                            }
                            else if (0 == string.Compare(items[0], "18C17928-BD40-4ABC-ADD3-D90BD2D4AF37", true))
                            {
                                suser.Sid = items[3];
                                suser.IsADUser = true;
                                suser.UserType = items[0];
                            }
                            else if (0 == string.Compare(items[0], "19DEA6B4-2167-4E35-8A21-703ED3CC196E", true))
                            {
                                suser.Sid = items[3];
                                suser.IsADUser = true;
                                suser.UserType = items[0];
                            }
                        }
                    }

                    // As in GetUserObject, this check runs after the Description markers and takes
                    // precedence over them.
                    if (-1 != dbUser.Password.IndexOf("ADS:"))
                    {
                        suser.IsADUser = true;
                        suser.UserType = "EC37CFCB-3D31-46B8-BB17-FF1D54E7CFAB";
                    }

                    if (false == suser.IsAdmin)
                    {
                        try
                        {
                            string guest = ClusterSettings.GetSingleUserSetting(suser.UserGuid, "GuestUser", "acct_info");
                            if (false == string.IsNullOrEmpty(guest))
                            {
                                if (0 == String.Compare(guest, "true", true))
                                {
                                    suser.IsGuest = true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    suser.TrialEndTime = GetTrialEndTime(suser.DomainId);
                }
            }
            catch (Exception)
            {
                // Any exception, including one from the field copy or marker parsing, ends in a
                // null result without a trace line.
                suser = null;
            }
            return suser;
        }

        /// <summary>
        /// Exact-email lookup with no alias fallback, used by the create paths to inspect an
        /// account that already holds an address. Adds PwdHashHash like GetUserObject but no
        /// instance id; any exception returns null.
        /// </summary>
        public static SingleUser GetUserObjectByEmail(string Email)
        {
            SingleUser suser = null;
            try
            {
                DBUser dbUser = UserTable.GetUserByEmail(Email);
                if (null != dbUser)
                {
                    suser = new SingleUser();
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
                    suser.Description = dbUser.Description;
                    // A failing or skipped hash leaves PwdHashHash at whatever the new SingleUser
                    // starts with.
                    try
                    {
                        if (!string.IsNullOrEmpty(dbUser.Password))
                            suser.PwdHashHash = AccessTicket.HashPasswordForStoringInConfigFile(dbUser.Password, "ll");
                    }
                    catch (Exception)
                    {
                    }

                    if (!string.IsNullOrEmpty(dbUser.Description))
                    {
                        string[] items = dbUser.Description.Split(new char[] { ';' });
                        if (items.Length > 2)
                        {
                            if (0 == string.Compare(items[0], "569E5E4B-A5A2-4305-BADC-2815ED469D2A", true))
                            {
                                suser.Sid = items[3];
                                suser.IsADUser = true;
                                suser.UserType = items[0];
                            }
                            else if (0 == string.Compare(items[0], "18C17928-BD40-4ABC-ADD3-D90BD2D4AF37", true))
                            {
                                suser.Sid = items[3];
                                suser.IsADUser = true;
                                suser.UserType = items[0];
                            }
                            else if (0 == string.Compare(items[0], "19DEA6B4-2167-4E35-8A21-703ED3CC196E", true))
                            {
                                suser.Sid = items[3];
                                suser.IsADUser = true;
                                suser.UserType = items[0];
                            }
                        }
                    }

                    if (-1 != dbUser.Password.IndexOf("ADS:"))
                    {
                        suser.IsADUser = true;
                        suser.UserType = "EC37CFCB-3D31-46B8-BB17-FF1D54E7CFAB";
                    }

                    if (false == suser.IsAdmin)
                    {
                        try
                        {
                            string guest = ClusterSettings.GetSingleUserSetting(suser.UserGuid, "GuestUser", "acct_info");
                            if (false == string.IsNullOrEmpty(guest))
                            {
                                if (0 == String.Compare(guest, "true", true))
                                {
                                    suser.IsGuest = true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    suser.TrialEndTime = GetTrialEndTime(suser.DomainId);
                }
            }
            catch (Exception)
            {
                suser = null;
            }
            return suser;
        }

        /// <summary>
        /// Maps the user id string exactly as passed to the id whose configuration the user reads.
        /// Different spellings of the same GUID (for example upper-case hex) are separate keys.
        /// Nothing in this class removes entries, so a cached value lasts for the life of the
        /// process.
        /// </summary>
        static Dictionary<string, Guid> m_ConfigUserIdCache = new Dictionary<string, Guid>();
        /// <summary>
        /// Guards every read and write of m_ConfigUserIdCache; Dictionary is not safe for
        /// concurrent writers.
        /// </summary>
        static Object CACHE_LOCK = new Object();

        /// <summary>
        /// Returns the domain id for admins and the user's own id otherwise, so admins share their
        /// domain's configuration. UserId must be a GUID string; on a cache miss new Guid throws
        /// FormatException straight to the caller.
        /// </summary>
        public static Guid GetUserConfigId(string UserId)
        {

            //in a perfect world we should clear this cached with configure change or if way points are reseted
            lock (CACHE_LOCK)
            {
                // Only the check and read happen under the lock; the slow user lookup below runs
                // unlocked so other callers are not blocked behind it.
                if (m_ConfigUserIdCache.ContainsKey(UserId))
                {
                    return m_ConfigUserIdCache[UserId];
                }
            }
            
            // Two threads that miss at the same time may both load the user; the second locked
            // block makes sure only the first result is stored.
            SingleUser suser = GetUserObject(new Guid(UserId));
            if (null == suser)
            {
                System.Diagnostics.Trace.WriteLine("[localstore]read configid can not get user : " + UserId);
                // Failures return Guid.Empty and are not cached, so a later call retries the
                // lookup.
                return Guid.Empty;
            }


            lock (CACHE_LOCK)
            {
                // Re-checks under the lock because another thread may have filled the entry while
                // this one was loading the user.
                if (false == m_ConfigUserIdCache.ContainsKey(UserId))
                {
                    if (suser.IsAdmin)
                        m_ConfigUserIdCache[UserId] = suser.DomainId;
                    else
                        m_ConfigUserIdCache[UserId] = suser.UserGuid;
                }
            }
            // Returns the value computed from this lookup instead of re-reading the cache; both
            // come from the same user row.
            if (suser.IsAdmin)
                return suser.DomainId;
            else
                return suser.UserGuid;

        }


        /// <summary>
        /// Builds a transient SingleUser from the directory entry with the given GUID string,
        /// without touching the user table. Group entries get placeholder fields so a group and a
        /// user can sit in one list. Any failure, including a missing attribute that makes a string
        /// call throw, returns null.
        /// </summary>
        public static SingleUser GetLDAPUser(Guid DomainId, string UserId)
        {
            try
            {
                GladLDAP ldap = new GladLDAP(DomainId);


                // The entry is disposed when the using block ends, including on the early return
                // inside it.
                using (DirectoryEntry findEntry = ldap.GetDirectoryEntryByGuid(UserId))
                {
                    SingleUser suser = new SingleUser();

                    string email = findEntry.Properties["mail"].Value as string;
                    string FullName = findEntry.Properties["name"].Value as string;
                    string givenName = findEntry.Properties["givenName"].Value as string;
                    string lastName = findEntry.Properties["SN"].Value as string;
                    string objectCategory = findEntry.Properties["objectCategory"].Value as string;
                    // objectCategory is a distinguished name, and only its first RDN is compared.
                    // For "CN=Person,CN=Schema,…" cats[0] is "CN=Person", so the entry is treated
                    // as a user.
                    string[] cats = objectCategory.Split(new char[] { ',' });
                    // Case-insensitive, so "cn=group" is also recognised as a group.
                    if (0 != string.Compare(cats[0], "CN=Group", true))
                    {
                        if (string.IsNullOrEmpty(email))
                        {
                            // Falls back to the user principal name when mail is empty. A UPN
                            // without '@' gets "@" plus the LDAP object's m_FDomain appended, so
                            // the result always looks like an address.
                            email = findEntry.Properties["userPrincipalName"].Value as string;
                            if (-1 == email.IndexOf('@'))
                                email = email + "@" + ldap.m_FDomain;
                        }

                        // givenName falls back to the full "name" attribute, and a missing surname
                        // becomes an empty string instead of null.
                        if (string.IsNullOrEmpty(givenName))
                            givenName = FullName;

                        if (string.IsNullOrEmpty(lastName))
                            lastName = "";

                        suser.FirstName = givenName;
                        suser.LastName = lastName;
                        suser.Email = email;
                        suser.UserGuid = findEntry.Guid;
                    }
                    else
                    {
                        // Groups get FirstName "[Group]", the group name as LastName and "N/A" as
                        // email; the directory GUID is kept so the group can still be identified.
                        suser.FirstName = "[Group]";
                        suser.LastName = FullName;
                        suser.Email = "N/A";
                        suser.UserGuid = findEntry.Guid;
                    }

                    return suser;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up a directory entry by SID and builds a SingleUser from it. With CreateIfNotExist
        /// it also makes sure a local account exists. Every stage is traced with the SID, and any
        /// exception returns null.
        /// </summary>
        public static SingleUser GetLDAPUserBySid(Guid DomainId, string sid, bool CreateIfNotExist)
        {
            System.Diagnostics.Trace.WriteLine("[GetLDAPUserBySid]:" + sid + "," + CreateIfNotExist.ToString());
            try
            {
                GladLDAP ldap = new GladLDAP(DomainId);


                // The SID string is passed through unchanged; how it is matched depends on
                // GladLDAP.
                using (DirectoryEntry findEntry = ldap.GetDirectoryEntryBySid(sid))
                {
                    SingleUser suser = new SingleUser();

                    string email = findEntry.Properties["mail"].Value as string;
                    string FullName = findEntry.Properties["name"].Value as string;
                    string givenName = findEntry.Properties["givenName"].Value as string;
                    string lastName = findEntry.Properties["SN"].Value as string;
                    string objectCategory = findEntry.Properties["objectCategory"].Value as string;
                    string[] cats = objectCategory.Split(new char[] { ',' });

                    System.Diagnostics.Trace.WriteLine("[GetLDAPUserBySid]get user content:" + sid + "," + objectCategory);
                    if (0 != string.Compare(cats[0], "CN=Group", true))
                    {
                        System.Diagnostics.Trace.WriteLine("[GetLDAPUserBySid]user:" + sid + "," + cats[0]);
                        if (string.IsNullOrEmpty(email))
                        {
                            email = findEntry.Properties["userPrincipalName"].Value as string;
                            // A third email fallback is added here: when both mail and UPN are
                            // empty, the full name plus "@" and the friendly domain is used.
                            if (string.IsNullOrEmpty(email))
                            {
                                // Example: name "jdoe" with no mail or UPN gives "jdoe@" followed
                                // by the friendly domain held in m_FDomain.
                                email = FullName + "@" + ldap.m_FDomain;
                            }
                            else
                            {
                                if (-1 == email.IndexOf('@'))
                                    email = email + "@" + ldap.m_FDomain;
                            }
                        }

                        if (string.IsNullOrEmpty(givenName))
                            givenName = FullName;

                        if (string.IsNullOrEmpty(lastName))
                            lastName = "";

                        suser.FirstName = givenName;
                        suser.LastName = lastName;
                        suser.Email = email;
                        suser.UserGuid = findEntry.Guid;
                        // Creation only applies to user entries; groups always come back as the
                        // placeholder built below.
                        if (CreateIfNotExist)
                        {
                            string Reason = "";

                            // When a local row already has the directory GUID, the fully populated
                            // local object is returned instead of the directory-built one.
                            SingleUser existUser = GetUserObject(suser.UserGuid);
                            if (null != existUser)
                            {
                                return existUser;
                            }

                            // The initial password is Environment.TickCount as a decimal string.
                            // The home directory is created and default folders are allowed. On
                            // success the directory-built suser below is returned, not a re-read
                            // of the new row.
                            DBUser DBNewUser = CreateUserFromADUser(findEntry, DomainId.ToString(), email, System.Environment.TickCount + "", ldap.m_FDomain, ref Reason, true, true);
                            if (DBNewUser == null)
                            {
                                System.Diagnostics.Trace.WriteLine("[GetLDAPUserBySid]failed to create user:" + sid + "," + email);
                                return null;
                            }
                        }
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("[GetLDAPUserBySid]group:" + sid + "," + cats[0]);
                        suser.FirstName = "[Group]";
                        suser.LastName = FullName;
                        suser.Email = "N/A";
                        suser.UserGuid = findEntry.Guid;
                    }

                    // For users without CreateIfNotExist, and for groups, this object exists only
                    // in memory.
                    return suser;
                }

            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[GetLDAPUserBySid]excep:" + sid + "," + ex.Message);
                return null;
            }
        }


        public static List<string> GetLDAPGroupSidsByUserSid(Guid DomainId, String sid)
        {
            return null;
        }
        /// <summary>
        /// Resolves a user id into a LoginResult, first from the user table and then from
        /// LDAPAuthenticator when no row is found. A table exception records its message in Reason,
        /// leaves dbUser null and falls through to the directory lookup instead of returning.
        /// </summary>
        public static LoginResult GetUserById(Guid UserId)
        {
            LoginResult rl = new LoginResult();
            DBUser dbUser = null;
            try
            {
                // An exception here sets Success false and Reason, but the method continues and
                // may still succeed through the directory path.
                dbUser = UserTable.GetUserByUserId(UserId);
            }
            catch (Exception ex)
            {
                rl.Success = false;
                rl.Reason = ex.Message;
            }

            // If both sources come up empty, rl is returned with Success never set true and Reason
            // carrying any earlier exception message.
            if (null == dbUser)
            {
                SingleUser ldapUser = LDAPAuthenticator.GetUserFromLDAP(UserId.ToString());
                if (null == ldapUser)
                    return rl;

                rl.Success = true;
                rl.User = ldapUser;
                return rl;
            }

            rl.Success = true;
            SingleUser suser = new SingleUser();
            // CopyDbUser does not derive the directory, guest or trial fields that GetUserObject
            // adds, so callers of this method do not get them.
            CopyDbUser(dbUser, suser);
            rl.User = suser;

            return rl;
        }

        /// <summary>
        /// Same guest rule as GetUserObject, without the admin exemption: true only when
        /// "GuestUser" in "acct_info" equals "true" ignoring case. Lookup failures count as not a
        /// guest.
        /// </summary>
        public static bool IsGuestUser(Guid UserId)
        {
            try
            {
                string guest = ClusterSettings.GetSingleUserSetting(UserId, "GuestUser", "acct_info");
                if (false == string.IsNullOrEmpty(guest))
                {
                    if (0 == String.Compare(guest, "true", true))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }


        /// <summary>
        /// Linear scan over all domain users, comparing SIDs case-insensitively. The first match
        /// wins, and users with no SID are skipped. A null user list or no match returns null.
        /// </summary>
        public static SingleUser GetUserBySid(Guid DomainId, string sid)
        {
            List<SingleUser> users = user.GladCloudDomain.GetDomainUsers(DomainId);
            if (null == users)
                return null;

            foreach (SingleUser su in users)
            {
                if (string.IsNullOrEmpty(su.Sid))
                    continue;

                // Sid is only filled by GetUserObject-style parsing of the Description, so the
                // match depends on GetDomainUsers returning objects built that way.
                if (0 == string.Compare(su.Sid, sid, true))
                    return su;
            }

            return null;
        }

        /// <summary>
        /// Returns the domain's "TrialEndTime" account setting as stored, or null. A non-empty
        /// "PaypalProfileId" setting on the domain suppresses it, and any exception also gives
        /// null.
        /// </summary>
        public static string GetTrialEndTime(Guid DomainId)
        {
            try
            {
                // Any non-empty value short-circuits to null; the value's content is not checked.
                string v = ClusterSettings.GetSingleUserSetting(DomainId, "PaypalProfileId", "acct_info");
                if (false == string.IsNullOrEmpty(v))
                    return null;

                // Returned as the raw stored string with no date parsing, and null when the
                // setting is absent.
                return ClusterSettings.GetSingleUserSetting(DomainId, "TrialEndTime", "acct_info");
            }
            catch (Exception)
            {
            }
            return null;

        }



        /// <summary>
        /// Creates a fresh GUID-named folder under a fixed container folder in HomeDir. It then
        /// registers a storage descriptor for that folder as a user setting in "service_storage",
        /// keyed by the same GUID, so each call adds a new entry instead of updating an old one.
        /// </summary>
        public static bool MkLinkedVersionedDir(Guid UserGuid, string Name, WcfClientLibStorage client, string HomeDir)
        {
            string id = System.Guid.NewGuid().ToString();
            // Outside an HTTP request HttpContext.Current is null and the header step is skipped.
            if (System.Web.HttpContext.Current != null)
                System.Web.HttpContext.Current.Request.Headers["x-glad-altpath"] = "";
            // The container folder is created on every call; the return value is ignored, so a
            // folder that already exists does not stop the method.
            client.Storage_MkDir(HomeDir + "/EC598600-9C74-4D65-887B-6ECB75A80A17");
            client.Storage_MkDir(HomeDir + "/EC598600-9C74-4D65-887B-6ECB75A80A17/" + id);

            // Runs after the two folder calls, so an empty Name still leaves the new folder in
            // place while returning false.
            if (string.IsNullOrEmpty(Name))
                return false;

            // Builds the minimal descriptor XML, which fromXml parses below; Name is inserted as
            // given without XML escaping.
            string xml7 = "<StorageDescriptor>";
            xml7 += "<Guid>";
            xml7 += "EC598600-9C74-4D65-887B-6ECB75A80A17";
            xml7 += "</Guid>";
            xml7 += "<Name>";
            xml7 += Name;
            xml7 += "</Name>";
            xml7 += "<Endpoint>";
            xml7 += "http://localhost:8080/gladalias/i.svc/";
            xml7 += "</Endpoint>";

            xml7 += "<InplaceVersioned>";
            xml7 += "true";
            xml7 += "</InplaceVersioned>";

            xml7 += "</StorageDescriptor>";

            VelteZoDescriptor theStoreDescriptor7 = new VelteZoDescriptor();
            theStoreDescriptor7.fromXml(xml7);
            // Properties set after fromXml replace or add to what the XML supplied, so they appear
            // in the toXml output whatever the source text held.
            theStoreDescriptor7.ServiceType = 101;
            theStoreDescriptor7.Folder = "EC598600-9C74-4D65-887B-6ECB75A80A17/" + id;
            theStoreDescriptor7.HostId = "{8C1737B4-0778-4594-91CD-C6DD0511C6E5}";
            theStoreDescriptor7.Loc = "Web:TeamFolder";
            xml7 = theStoreDescriptor7.toXml();

            // The setting key is the new folder's GUID, matching the Folder path assigned above.
            return ClusterSettings.AddOrUpdateUserSetting(UserGuid, id, xml7, "service_storage");

        }
        /// <summary>
        /// Registers a versioned storage descriptor named Name for the user. With the
        /// "UseLinkToAttach" cluster flag (default true) it delegates to MkLinkedVersionedDir,
        /// which also creates a folder. Otherwise it only writes a descriptor keyed by Name, and
        /// calling it again with the same Name replaces the earlier entry.
        /// </summary>
        public static bool MkVersionedDir(Guid UserGuid, string Name, WcfClientLibStorage client, string HomeDir)
        {
            Result nr = new Result();

            if (string.IsNullOrEmpty(Name))
                return false;

            // A missing setting counts as true, so the linked path is the default.
            if (ClusterSettings.GetBooleanValue("UseLinkToAttach", true, "cluster_settings"))
                return MkLinkedVersionedDir(UserGuid, Name, client, HomeDir);

            StringBuilder sb = new StringBuilder();


            sb.Append("<StorageDescriptor>");
            sb.Append("<Name>");
            // Escapes &, <, >, quotes and apostrophes so names such as "R&D" still produce
            // well-formed XML.
            sb.Append(System.Security.SecurityElement.Escape(Name));
            sb.Append("</Name>");

            sb.Append("<Guid>{5F2D946D-EBE5-45ee-8F6E-EC37E9CDFEB5}</Guid>");

            sb.Append("<Endpoint>");
            // The endpoint comes from the default load-balancer node at call time.
            sb.Append(LoadBalancer.GetDefaultLBNode().m_LocalStorageEndPoint);
            sb.Append("</Endpoint>");

            sb.Append("<HostId>");
            sb.Append("{8C1737B4-0778-4594-91CD-C6DD0511C6E5}");
            sb.Append("</HostId>");

            sb.Append("<LocalMode>");
            sb.Append("Versioned");
            sb.Append("</LocalMode>");

            sb.Append("<VendorData>");
            sb.Append("{8C1737B4-0778-4594-91CD-C6DD0511C6E5}:Versioned:Web:web:\\TeamFolder");
            sb.Append("</VendorData>");

            sb.Append("<Loc>");
            sb.Append("Web:TeamFolder");
            sb.Append("</Loc>");

            sb.Append("</StorageDescriptor>");


            // Returns false only when the settings write reports failure; no folder is created in
            // this branch.
            if (false == ClusterSettings.AddOrUpdateUserSetting(UserGuid, Name, sb.ToString(), "service_storage"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates an account with a new GUID and then applies account info and, optionally, a home
        /// store. If the email is already taken by a guest, the guest is deleted and creation
        /// retried once. A home-store failure deletes the new account again. The first null among
        /// first name, last name, email and password is reported, in that order; empty strings pass
        /// these checks.
        /// </summary>
        public static Result CreateUser(Guid DomainId, Guid AdminId, string FirstName, string LastName, string Email, string Password, bool IsAdmin, bool CreateHomeDir, List<NamedValue> AcctInfo, bool CreateDefaultDir, bool VisibleHomeStore, bool NoPhysicalFolder)
        {
            Result nr = new Result();

            System.Diagnostics.Trace.WriteLine("[createuser]" + Email);
            // Reasons use the enum member name ("f" format), which is the same text as ToString(),
            // so the case-insensitive comparison against nr.Reason below matches.
            if (null == FirstName)
            {
                nr.Reason = FAILED_REASON.FIRSTNAME_REQUIRED.ToString("f");
                return nr;
            }
            else if (null == LastName)
            {
                nr.Reason = FAILED_REASON.LASTNAME_REQUIRED.ToString("f");
                return nr;
            }
            else if (null == Email)
            {
                nr.Reason = FAILED_REASON.EMAIL_REQUIRED.ToString("f");
                return nr;
            }

            else if (null == Password)
            {
                nr.Reason = FAILED_REASON.PASSWORD_REQUIRED.ToString("f");
                return nr;
            }

            Guid NewUserId = System.Guid.NewGuid();
            // The generated id is reused on the retry, so the account always ends up with
            // NewUserId if creation succeeds.
            nr = CreateUserEx(NewUserId, FirstName, LastName, Email, Password, DomainId, IsAdmin, null);
            if (false == nr.Success)
            {
                // Only the "email already exists" failure is retried. Other failures, such as the
                // "http" name check, fall through and are returned unchanged.
                if (0 == string.Compare(nr.Reason, FAILED_REASON.EMAIL_ALREADY_EXIST.ToString(), true))
                {
                    SingleUser exist = GetUserObjectByEmail(Email);
                    if (null != exist)
                    {
                        // A non-guest owner of the email is left alone and the original failure is
                        // returned.
                        if (exist.IsGuest)
                        {
                            //delete the uer as one can not invite twice
                            DeleteUser(exist.UserGuid.ToString(), Email, exist.DomainId, true, System.Guid.NewGuid(), null, null);
                            nr = CreateUserEx(NewUserId, FirstName, LastName, Email, Password, DomainId, IsAdmin, null);
                        }
                    }
                }
            }

            if (false == nr.Success)
                return nr;

            // CreateUserEx puts the new user's GUID string in Context on success.
            Guid UserGuid = new Guid(nr.Context);
            bool IsGuest = false;
            try
            {
                //The userplan and userquota
                foreach (NamedValue nv in AcctInfo)
                {
                    // Name matching is case-sensitive, so "storageplan" is stored as an ordinary
                    // setting. An unparseable plan leaves Quota at 0, because TryParse sets its
                    // out value to zero on failure.
                    if (0 == string.Compare(nv.Name, "StoragePlan"))
                    {
                        long Quota = 0;
                        long.TryParse(nv.Value, out Quota);
                        QuotaTable.SetUserQuota(UserGuid, Quota);
                    }
                    else if (0 == string.Compare(nv.Name, "GuestUser"))
                    {
                        if (0 == string.Compare(nv.Value, "true", true))
                            IsGuest = true;
                        // "GuestUser" is stored like any other setting; it also sets the local
                        // IsGuest flag.
                        int iRet = DB.xaf_put_named_value2(UserGuid, nv.Name, nv.Value, "acct_info");
                    }
                    else
                    {
                        int iRet = DB.xaf_put_named_value2(UserGuid, nv.Name, nv.Value, "acct_info");
                    }
                }
                // AcctInfo must be non-null: a foreach over null throws, and the catch below
                // reports the exception message.
                if (CreateHomeDir)
                {
                    System.Diagnostics.Trace.WriteLine("[CreateUser]Creating Home Dir:" + Email);
                    // The home store is created with the domain admin id looked up from
                    // GladCloudDomain, not the AdminId argument. NoPhysicalFolder is passed on so
                    // the folder step can be skipped while the descriptor is still registered.
                    if (user.FenlaLix.CreateHomeStorage(DomainId, UserGuid, new System.Guid(user.GladCloudDomain.GetDomainAdminId(DomainId.ToString())), Email, CreateDefaultDir, VisibleHomeStore, NoPhysicalFolder))
                    {
                        nr.Success = true;
                        nr.Context = UserGuid.ToString();
                    }
                    else
                    {
                        // Rolls back by deleting the account just created; the null operator name
                        // means DeleteUser writes no audit entry.
                        user.FenlaLix.DeleteUser(UserGuid.ToString(), Email, DomainId, true, System.Guid.NewGuid(), null, null);
                        nr.Success = false;
                        nr.Reason = "Failed to create home folder:" + nr.Reason;
                        return nr;
                    }
                }


            }
            catch (Exception ex)
            {
                nr.Success = false;
                nr.Reason = ex.Message;
                return nr;
            }

            return nr;
        }

        /// <summary>
        /// Same flow as the overload above, with three differences: the Description is set at
        /// creation, "GuestUser" gets no special case, and the home store is created with the
        /// AdminId argument and always with a physical folder.
        /// </summary>
        public static Result CreateUser(Guid DomainId, Guid AdminId, string FirstName, string LastName, string Email, string Password, bool IsAdmin, bool CreateHomeDir, List<NamedValue> AcctInfo, bool CreateDefaultDir, bool VisibleHomeStore, string desc)
        {
            Result nr = new Result();

            if (null == FirstName)
            {
                nr.Reason = FAILED_REASON.FIRSTNAME_REQUIRED.ToString("f");
                return nr;
            }
            else if (null == LastName)
            {
                nr.Reason = FAILED_REASON.LASTNAME_REQUIRED.ToString("f");
                return nr;
            }
            else if (null == Email)
            {
                nr.Reason = FAILED_REASON.EMAIL_REQUIRED.ToString("f");
                return nr;
            }

            else if (null == Password)
            {
                nr.Reason = FAILED_REASON.PASSWORD_REQUIRED.ToString("f");
                return nr;
            }

            Guid NewUserId = System.Guid.NewGuid();
            // Description is passed through; CreateUserEx stores null or empty as "".
            nr = CreateUserEx(NewUserId, FirstName, LastName, Email, Password, DomainId, IsAdmin, desc);

            if (false == nr.Success)
            {
                if (0 == string.Compare(nr.Reason, FAILED_REASON.EMAIL_ALREADY_EXIST.ToString(), true))
                {
                    System.Diagnostics.Trace.WriteLine("[CreateUser]user already exist:" + Email + "," + NewUserId.ToString());

                    SingleUser exist = GetUserObjectByEmail(Email);
                    if (null != exist)
                    {
                        if (exist.IsGuest)
                        {
                            //delete the uer as one can not invite twice
                            DeleteUser(exist.UserGuid.ToString(), Email, exist.DomainId, true, System.Guid.NewGuid(), null, null);
                            nr = CreateUserEx(NewUserId, FirstName, LastName, Email, Password, DomainId, IsAdmin, desc);

                        }
                    }
                }
            }

            if (false == nr.Success)
                return nr;

            System.Diagnostics.Trace.WriteLine("[CreateUser]user created:" + Email + "," + NewUserId.ToString() + "," + nr.Context);
            Guid UserGuid = new Guid(nr.Context);
            try
            {
                //The userplan and userquota
                foreach (NamedValue nv in AcctInfo)
                {

                    // Only "StoragePlan" (case-sensitive) becomes a quota; every other entry is
                    // stored as an "acct_info" setting.
                    if (0 == string.Compare(nv.Name, "StoragePlan"))
                    {
                        long Quota = 0;
                        long.TryParse(nv.Value, out Quota);
                        QuotaTable.SetUserQuota(UserGuid, Quota);

                    }
                    else
                    {
                        int iRet = DB.xaf_put_named_value2(UserGuid, nv.Name, nv.Value, "acct_info");
                    }
                   
                }

                if (CreateHomeDir)
                {
                    System.Diagnostics.Trace.WriteLine("[CreateUser]Creating Home Dir:" + Email + "," + UserGuid);
                    // Uses the default for NoPhysicalFolder (false), so the home folder is
                    // created.
                    if (user.FenlaLix.CreateHomeStorage(DomainId, UserGuid, AdminId, Email, CreateDefaultDir, VisibleHomeStore))
                    {
                        nr.Success = true;
                        nr.Context = UserGuid.ToString();
                    }
                    else
                    {
                        // After this rollback the method still returns nr, now with Success false
                        // and a fixed reason.
                        user.FenlaLix.DeleteUser(UserGuid.ToString(), Email, DomainId, true, System.Guid.NewGuid(), null, null);
                        nr.Success = false;
                        nr.Reason = "Failed to create home storage";
                    }
                }
            }
            catch (Exception ex)
            {
                nr.Success = false;
                nr.Reason = ex.Message;
                return nr;
            }

            return nr;
        }

        /// <summary>
        /// Removes a user and cleans up everything tied to the account: team-folder and peer-share
        /// ACLs, owned shares, admin object ACLs, folder subscriptions, group and role membership,
        /// folder ACL entries, settings, quota and login counters. Each cleanup step has its own
        /// try/catch, so one failure does not stop the rest. Only a failure of the final table
        /// delete makes the result false.
        /// </summary>
        public static bool DeleteUser(string UserId, string Email, Guid DomainId, bool Delete, Guid OpUserId, string OpEmail, string OpFullName)
        {
            System.Diagnostics.Trace.WriteLine("[DeleteUser][func]" + Email + "," + Delete.ToString());
            // UserId must be a GUID string; this conversion is outside every try, so a malformed
            // id throws FormatException to the caller.
            Guid UseGuid = new Guid(UserId);
            bool notifyDomainChange = false;
            try
            {
                List<Share> listShare = null;
                try
                {
                    // Every published team folder in the domain is visited, and the user's ACL on
                    // each is removed regardless of whether one exists.
                    listShare = user.GladTeamFolderMgr.EnumPublishedFolders(DomainId.ToString());
                    if (listShare != null)
                    {
                        foreach (Share share in listShare)
                        {
                            user.GladTeamFolderMgr.RemoveTeamFolderACL(UseGuid, share.ShareUid);
                        }
                    }
                }
                catch (Exception)
                {
                }

                List<PeerShareReceived> listrecvshare;

                try
                {
                    // Received peer shares are keyed by email, not id, so a null or outdated Email
                    // leaves these ACLs in place.
                    listrecvshare = GladPeerShare.EnumRecivedSharedObjects(Email);
                    if (listrecvshare != null)
                    {
                        foreach (PeerShareReceived share in listrecvshare)
                        {
                            GladPeerShare.PeerRemoveShareACL(share.ShareUid, Email);
                        }
                    }
                }
                catch (Exception)
                {
                }

                List<PeerShare> listPeerShare;
                try
                {
                    // Shares the user owns are removed by path, one at a time.
                    listPeerShare = GladPeerShare.EnumPeerShareOwnedbyUser(UseGuid);
                    if (listPeerShare != null)
                    {
                        foreach (PeerShare share in listPeerShare)
                        {
                            GladPeerShare.PeerRemoveShare(UseGuid, share.PathLocation);
                        }
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    // Clears the user from all four admin object ACLs; one exception skips the
                    // remaining calls in this block.
                    GladObjectAcls.DelAcl(DomainId, GladAclObjects.GLAD_GROUP_MANAGER, UserId);
                    GladObjectAcls.DelAcl(DomainId, GladAclObjects.GLAD_STORAGE_MANAGER, UserId);
                    GladObjectAcls.DelAcl(DomainId, GladAclObjects.GLAD_TEAM_FOLDERS, UserId);
                    GladObjectAcls.DelAcl(DomainId, GladAclObjects.GLAD_USER_MANAGER, UserId);
                }
                catch (Exception)
                {
                }

                List<NamedValue> listfolders = null;
                try
                {
                    // Subscriptions are domain-level settings whose value is a user id. Matching
                    // entries are deleted, and a domain change notification is scheduled for after
                    // the table delete.
                    listfolders = ClusterSettings.GetUserSettings(DomainId, "folder_subscription");
                    if (null != listfolders)
                    {
                        foreach (NamedValue p in listfolders)
                        {
                            if (0 == string.Compare(p.Value, UserId, true))
                            {
                                ClusterSettings.DeleteUserSetting(DomainId, p.Name, "folder_subscription", null);
                                notifyDomainChange = true;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }


                try
                {
                    List<TallanorGroup> groups = user.GladGroupMgr.GetDomainGroups(DomainId);
                    if (null != groups)
                    {
                        foreach (TallanorGroup g in groups)
                        {
                            user.GladGroupMgr.DeleteUserFromGroup(DomainId, g.GroupId, UserId);
                        }
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    GladRoleMgr.DeleteUserFromAllRoles(DomainId, UserId);
                }
                catch (Exception)
                {
                }

                List<NamedValue> listDirs = null;
                try
                {
                    // Domain-level folder ACL settings; each value is a semicolon-separated list
                    // of entries, some of which may name this user.
                    listDirs = ClusterSettings.GetUserSettings(DomainId, "folder_acls");

                    if (null != listDirs && listDirs.Count != 0)
                    {
                        foreach (NamedValue nv in listDirs)
                        {

                            string key = nv.Name;
                            string Value = nv.Value;
                            // Substring test, case-sensitive. An entry is only found when the
                            // stored id uses the same letter case as UserId.
                            if (-1 == Value.IndexOf(UserId))
                                continue;

                            string newVal = "";
                            // Rebuilds the list without entries that contain the user id. Example:
                            // "a:r;<UserId>:rw;b:w" becomes "a:r;b:w". If every entry named the
                            // user, an empty value is written back rather than deleting the key.
                            string[] allparts = Value.Split(new char[] { ';' });
                            for (int i = 0; i < allparts.Length; i++)
                            {
                                if (-1 != allparts[i].IndexOf(UserId))
                                    continue;

                                if (false == string.IsNullOrEmpty(newVal)) newVal += ";";
                                newVal += allparts[i];
                            }

                            ClusterSettings.AddOrUpdateUserSetting(DomainId, nv.Name, newVal, "folder_acls");
                        }
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    // Removes all of the user's own settings, including "acct_info" and
                    // "service_storage" entries such as the home-store descriptor.
                    NamedValueTable.DeleteAllUserSettings(UseGuid);
                }
                catch (Exception)
                {
                }

                try
                {
                    // Zeroes the quota values through GladCloudDomain; failures are ignored.
                    user.GladCloudDomain.SetQuota(UseGuid, 0L, 0L, 0L);
                }
                catch (Exception)
                {
                }

                try
                {
                    // The failed-login counter is keyed by the trimmed, lower-cased email; a null
                    // Email throws here and is traced.
                    ClusterSettings.DeleteSetting(Email.ToLower().Trim(), "login_failed_count");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("[DeleteUser][ex]" + ex.ToString());

                }


                try
                {
                    System.Diagnostics.Trace.WriteLine("[DeleteUser][utb]" + Email + "," + DomainId);
                    // The table delete is the one step whose failure makes the method return
                    // false; Delete is forwarded unchanged.
                    user.UserTable.DeleteUser(Email, DomainId, Delete);

                    try
                    {
                        // Audit entries are written only when an operator name is supplied, so the
                        // internal rollback calls in this class (which pass null) leave none.
                        if (null != OpFullName)
                            GladAuditTraceMgr.AddAuditTrace(DomainId, OpUserId.ToString(), OpEmail, OpFullName, AuditAction.Delete_User.ToString(), Email);

                        if (notifyDomainChange)
                            GladCloudDomain.NotifyNameDomainChanges(DomainId.ToString());

                        // The change log entry reuses UserId for several positional arguments; its
                        // failure, like the audit and notify calls, is swallowed.
                        GladDBFileChangeLog.AddChangeLogEntry(DomainId.ToString(), Email, UserId, "deleteuser", UserId, UserId, UserId, UserId, "", "web");

                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        // Kept in its own try so a notification failure after a successful delete
                        // does not turn the result into false.
                        user.GladCloudDomain.OnTeamConfigureChanged(UseGuid);
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("[DelUser]Failed to delete user:" + Email + "," + ex.Message);
                    return false;
                }


                // Reached after a successful table delete, whatever happened in the best-effort
                // steps above.
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[DelUser]Failed to delete user:" + Email + "," + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Moves a user's references from OldUserId to NewUserId, then the user entry itself. ACL
        /// and setting migration must succeed or the method stops with Reason set and the entry
        /// unchanged. Group, folder ACL and role updates are best effort. The result of the final
        /// entry migration is the method's result.
        /// </summary>
        public static bool MigrateUser(Guid DomainId, Guid OldUserId, Guid NewUserId, string Desc, string Email, ref string Reason)
        {
            Reason = "";
            // Reason is cleared first, so a successful run leaves it empty unless a later step
            // writes to it.
            if (false == user.ShareTable.MigrateTeamFolderAcls(OldUserId, NewUserId, ref Reason))
                return false;

            if (false == user.NamedValueTable.MigrateUserSettings(OldUserId, NewUserId, ref Reason))
                return false;

            try
            {
                List<TallanorGroup> groups = user.GladGroupMgr.GetDomainGroups(DomainId);
                if (null != groups)
                {
                    foreach (TallanorGroup g in groups)
                    {
                        // Group membership is migrated group by group across every group in the
                        // domain; an exception stops the remaining groups silently.
                        user.GladGroupMgr.MigrateUserFromGroup(DomainId, g.GroupId, OldUserId.ToString(), NewUserId.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                List<NamedValue> listDirs = ClusterSettings.GetUserSettings(DomainId, "folder_acls");

                if (null != listDirs && listDirs.Count != 0)
                {
                    foreach (NamedValue nv in listDirs)
                    {

                        string key = nv.Name;
                        string Value = nv.Value;
                        if (-1 == Value.IndexOf(OldUserId.ToString()))
                            continue;

                        // Replace swaps every occurrence in the value. Guid.ToString() yields
                        // lower-case hex, so only lower-case copies of the old id are found and
                        // replaced.
                        ClusterSettings.AddOrUpdateUserSetting(DomainId, nv.Name, Value.Replace(OldUserId.ToString(), NewUserId.ToString()), "folder_acls");
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                List<TallanorRole> allRoles = GladRoleMgr.LoadAllRoles(DomainId);
                if (null != allRoles && allRoles.Count != 0)
                {
                    foreach (TallanorRole Role in allRoles)
                    {
                        // Role membership is a single "roleusers" string per role, kept in a
                        // setting keyed by the role id; RoleId must be a GUID string or that
                        // role's update throws and ends the loop.
                        string strUsers = ClusterSettings.GetSingleUserSetting(new System.Guid(Role.RoleId), "roleusers", "role_users");

                        if (false == string.IsNullOrEmpty(strUsers))
                        {
                            if (-1 != strUsers.IndexOf(OldUserId.ToString()))
                            {
                                ClusterSettings.AddOrUpdateUserSetting(new System.Guid(Role.RoleId), "roleusers", strUsers.Replace(OldUserId.ToString(), NewUserId.ToString()), "role_users");
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // The entry is migrated last, after all references already point at NewUserId.
            return UserTable.MigrateUserEntry(OldUserId, NewUserId, Desc, ref Reason);
        }

        /// <summary>
        /// Writes a new user row after basic checks and normalisation, and returns the GUID in
        /// Context on success. Any exception, including a null name, email or password, is reported
        /// through Reason with Success left false. The email-exists reason is matched by the
        /// callers' guest-replacement logic.
        /// </summary>
        public static Result CreateUserEx(Guid UserGuid, string FirstName, string LastName, string Email, string Password, Guid DomainId, bool IsAdmin, string Description)
        {
            Result nr = new Result();

            try
            {
                // Names containing "http" in any case are rejected; a name containing "https" is
                // already caught by this test.
                if (FirstName.ToLower().Contains("http"))
                {
                    nr.Reason = "Invalid email";
                    return nr;
                }

                if (FirstName.ToLower().Contains("https"))
                {
                    nr.Reason = "Invalid email";
                    return nr;
                }

                if (LastName.ToLower().Contains("http"))
                {
                    nr.Reason = "Invalid email";
                    return nr;
                }

                if (LastName.ToLower().Contains("https"))
                {
                    nr.Reason = "Invalid email";
                    return nr;
                }

                // The existence check uses the trimmed, lower-cased email, so "User@X" and "
                // user@x " count as the same account.
                if (null != UserTable.GetUserByEmail(Email.Trim().ToLower()))
                {
                    nr.Reason = FAILED_REASON.EMAIL_ALREADY_EXIST.ToString("f");
                    return nr;
                }

                FirstName = FirstName.Trim();
                // Names over 100 characters are cut to their first 99; a name of exactly 100
                // characters is kept.
                if (FirstName.Length > 100)
                    FirstName = FirstName.Substring(0, 99);

                if (string.IsNullOrEmpty(Description))
                    Description = "";

                LastName = LastName.Trim();
                if (LastName.Length > 100)
                    LastName = LastName.Substring(0, 99);

                // The password is trimmed before hashing, so leading or trailing spaces typed by
                // the user are not part of it.
                string Pwd = Password.Trim();
                // Hashed with the "MD5" option. SetUserPassword and ChangeUserPasswordByToken hash
                // with "md5", and their results are written to the same password column.
                string HashPwd = AccessTicket.HashPasswordForStoringInConfigFile(Pwd, "MD5");

                Email = Email.Trim();
                // Emails over 200 characters are cut to 199; the stored email keeps its letter
                // case after trimming.
                if (Email.Length > 200)
                    Email = Email.Substring(0, 199);

                // The new row is written as activated; IsAdmin is passed through and the last flag
                // is false. "$$LB$$" goes into the row exactly as written.
                UserTable.AddNewUser(FirstName, LastName, Email, HashPwd, Description, "$$LB$$", true, IsAdmin, UserGuid, DomainId, false);

                nr.Success = true;
                nr.Context = UserGuid.ToString();
            }
            catch (Exception ex)
            {
                // Success stays false, so callers compare Reason to detect the email-exists case.
                nr.Reason = ex.Message;
            }

            return nr;
        }
        /// <summary>
        /// Same as CreateUserEx but with no "http" name check, and the password is not hashed. The
        /// trimmed Password is passed through AccessTicket.Decrypt with argument 1 and the output
        /// is stored directly. This reverses CopyDbUser, which sets AddOn to
        /// AccessTicket.Encrypt(stored password, 1), so an account can be recreated with the same
        /// stored password value.
        /// </summary>
        public static Result CreateUserExWithPwdHash(Guid UserGuid, string FirstName, string LastName, string Email, string Password, Guid DomainId, bool IsAdmin, string Description)
        {
            Result nr = new Result();

            try
            {
                if (null != UserTable.GetUserByEmail(Email.Trim().ToLower()))
                {
                    nr.Reason = FAILED_REASON.EMAIL_ALREADY_EXIST.ToString("f");
                    return nr;
                }

                FirstName = FirstName.Trim();
                if (FirstName.Length > 100)
                    FirstName = FirstName.Substring(0, 99);

                if (string.IsNullOrEmpty(Description))
                    Description = "";

                LastName = LastName.Trim();
                if (LastName.Length > 100)
                    LastName = LastName.Substring(0, 99);

                string Pwd = Password.Trim();
                // A value that does not decrypt throws, and the catch reports it in Reason.
                string HashPwd = AccessTicket.Decrypt(Pwd, 1);

                Email = Email.Trim();
                if (Email.Length > 200)
                    Email = Email.Substring(0, 199);

                UserTable.AddNewUser(FirstName, LastName, Email, HashPwd, Description, "$$LB$$", true, IsAdmin, UserGuid, DomainId, false);
                nr.Success = true;
                nr.Context = UserGuid.ToString();
            }
            catch (Exception  ex)
            {
                nr.Reason = ex.Message;
            }

            return nr;
        }

        /// <summary>
        /// Returns a local user for the directory entry with the given SID, creating it if needed.
        /// Without a valid LDAP configuration, or when the entry cannot be found, it falls back to
        /// CreateProxiedADUser, which builds an account from the email and SID alone.
        /// </summary>
        public static SingleUser CreateADUser(Guid DomainId, Guid AdminId, string Email, string sid, string InstanceId)
        {
            DirectoryEntry findEntry = null;
            DBUser dbUser = null;
            GladLDAP ldap = new GladLDAP(DomainId);
            if (false == ldap.HasValidConfig)
                return CreateProxiedADUser(DomainId, AdminId, Email, sid, InstanceId);

            try
            {
                // The entry's object GUID doubles as the local user id, so the existing-account
                // check is a primary-key lookup.
                findEntry = ldap.GetDirectoryEntryBySid(sid);
                dbUser = UserTable.GetUserByUserId(findEntry.Guid);
                if (null != dbUser)
                {
                    // Reuses an existing account only when GetLoginResult succeeds for it;
                    // otherwise creation is attempted below and may then meet the email-exists
                    // path.
                    LoginResult lr = user.AuthenticationManager.GetLoginResult(dbUser);
                    if (true == lr.Success)
                    {
                        findEntry.Dispose();
                        return lr.User;
                    }

                }
            }
            catch (Exception)
            {
                // Any lookup exception is treated as "entry not found" and leads to the proxied
                // fallback.
                findEntry = null;
            }

            // An entry whose GUID is empty cannot serve as a user id, so it also takes the proxied
            // path.
            if (null == findEntry || findEntry.Guid == System.Guid.Empty)
                return CreateProxiedADUser(DomainId, AdminId, Email, sid, InstanceId);

            // Random eight-character password for the new directory-backed account.
            string random = Common.GeneratePassword(8, 0);
            string reason = "";
            // The Email argument is passed as username, but CreateUserFromADUser replaces it with
            // the UPN or the derived email.
            dbUser = CreateUserFromADUser(findEntry, DomainId.ToString(), Email, random, ldap.m_FDomain, ref reason, true, true);
            findEntry.Dispose();
            if (dbUser != null)
            {
                
                LoginResult lr = user.AuthenticationManager.GetLoginResult(dbUser);
                if (true == lr.Success)
                    return lr.User;
            }
            return null;

           
        }



        /// <summary>
        /// Creates a local account for the directory entry with the given GUID and returns true
        /// only when a user row comes back. Email falls back from mail to UPN (plus "@" and the
        /// friendly domain when '@' is missing) to the full name plus the friendly domain. Any
        /// exception returns false.
        /// </summary>
        public static bool CreateLDAPUser(Guid DomainId, string UserId)
        {
            try
            {
                GladLDAP ldap = new GladLDAP(DomainId);


                using (DirectoryEntry findEntry = ldap.GetDirectoryEntryByGuid(UserId))
                {

                    string email = findEntry.Properties["mail"].Value as string;
                    string FullName = findEntry.Properties["name"].Value as string;
                    if (string.IsNullOrEmpty(email))
                    {
                        email = findEntry.Properties["userPrincipalName"].Value as string;
                        if (string.IsNullOrEmpty(email))
                        {
                            email = FullName + "@" + ldap.m_FDomain;
                        }
                        else
                        {
                            if (-1 == email.IndexOf('@'))
                                email = email + "@" + ldap.m_FDomain;
                        }
                    }

                    string Reason = "";

                    // The tick-count password and CreateHomeDir true match GetLDAPUserBySid's
                    // creation path.
                    DBUser DBNewUser = CreateUserFromADUser(findEntry, DomainId.ToString(), email, System.Environment.TickCount + "", ldap.m_FDomain, ref Reason, true, true);
                    if (DBNewUser == null)
                    {
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;


        }
        //The new method is not to create any physical folder
        public static Result ImportLDAPUser(Guid UserGuid, string FirstName, string LastName,
            string Email, Guid DomainId, string Desc, long quota, Guid AdminId, bool CreateDefaultDir, bool VisibleHomeStore, bool UseADHomeDrive, bool ForceVersioned)
        {
            // Imports a directory user with a fixed GUID, then sets up storage: either a local
            // home store through CreateHomeStorage, or a descriptor pointing at the user's AD home
            // directory. With the AD path and the user-level "RootHomeDrive" flag, both are set
            // up. Finally quota and product markers are written. Exceptions anywhere are reported
            // through Reason.
            Result nr = new Result();
            string homeDir = null;
            string homeDrive = null;
            try
            {
                System.Diagnostics.Trace.WriteLine("[ImprtUser]" + Email + "," + UseADHomeDrive.ToString());

                GladLDAP ldap = null;
                DirectoryEntry findEntry = null;

                // The directory is only queried when UseADHomeDrive is requested; otherwise ldap
                // and findEntry stay null.
                if (UseADHomeDrive)
                {
                    ldap = new GladLDAP(DomainId);
                    findEntry = ldap.GetDirectoryEntryByGuid(UserGuid.ToString());
                    // A null entry stops the import before any account is created.
                    if (null == findEntry)
                    {
                        nr.Reason = "Publish home drive is enabled, but can not locate the user entry";
                        return nr;
                    }

                    // homeDrive is usually a drive spec such as "H:", and homeDirectory the share
                    // path the descriptor below points at.
                    homeDrive = findEntry.Properties["homeDrive"].Value as string;
                    homeDir = findEntry.Properties["homeDirectory"].Value as string;

                    // Without a home directory the AD path is switched off, and the user gets a
                    // local home store instead.
                    if (string.IsNullOrEmpty(homeDir))
                    {
                        System.Diagnostics.Trace.WriteLine("[ImprtUser]" + Email + "," + UseADHomeDrive.ToString() + ", no home drive defined");
                        UseADHomeDrive = false; //override the decision
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("[ImprtUser]" + Email + "," + UseADHomeDrive.ToString() + "," + homeDir);
                    }
                }

                // Random eight-character password; the account is never an admin.
                string random = Common.GeneratePassword(8, 0);
                nr = CreateUserEx(UserGuid, FirstName, LastName, Email, random, DomainId, false, Desc);

                if (false == nr.Success)
                {
                    // Same guest-replacement retry as CreateUser, reusing UserGuid so the account
                    // keeps the directory GUID.
                    if (0 == string.Compare(nr.Reason, FAILED_REASON.EMAIL_ALREADY_EXIST.ToString(), true))
                    {
                        SingleUser exist = GetUserObjectByEmail(Email);
                        if (null != exist)
                        {
                            if (exist.IsGuest)
                            {
                                //delete the uer as one can not invite twice
                                DeleteUser(exist.UserGuid.ToString(), Email, exist.DomainId, true, System.Guid.NewGuid(), null, null);
                                nr = CreateUserEx(UserGuid, FirstName, LastName, Email, random, DomainId, false, Desc);
                            }
                        }
                    }
                }

                if (false == nr.Success)
                    return nr;

                if (null == nr || false == nr.Success)
                    return nr;

                if (UseADHomeDrive)
                {
                    // Reads "RootHomeDrive" from the user's "group_policy" settings. Only when
                    // that is empty does it fall back to the domain's "use_ldap_homedrv" LDAP
                    // setting (on the Servo edition) and then to the domain's "RootHomeDrive"
                    // policy. A value found there is copied into the user's "acct_info", which is
                    // where the check further down reads it.
                    string copSetting = ClusterSettings.GetSingleUserSetting(UserGuid, "RootHomeDrive", "group_policy");
                    if (string.IsNullOrEmpty(copSetting))
                    {
                        System.Diagnostics.Trace.WriteLine("[ImprtUser][usersetting]" + Email + "," + UseADHomeDrive.ToString() + "," + copSetting);
                        // On the Servo edition the LDAP home-drive setting is tried before the
                        // domain policy.
                        if (user.TallanorCloud.IsServoEdition())
                        {
                            copSetting = ClusterSettings.GetSingleUserSetting(DomainId, "use_ldap_homedrv", "ldap");
                            System.Diagnostics.Trace.WriteLine("[ImprtUser][ldapsetting]" + Email + "," + UseADHomeDrive.ToString() + "," + copSetting);

                        }

                        if (string.IsNullOrEmpty(copSetting))
                            copSetting = ClusterSettings.GetSingleUserSetting(DomainId, "RootHomeDrive", "group_policy");
                        if (false == string.IsNullOrEmpty(copSetting))
                            ClusterSettings.AddOrUpdateUserSetting(UserGuid, "RootHomeDrive", copSetting, "acct_info");
                    }



                    System.Diagnostics.Trace.WriteLine("[ImprtUser]" + Email + "," + UseADHomeDrive.ToString() + "," + copSetting);
                    // The personal drive name is copied from the domain policy only when the user
                    // has none, so an existing user value is kept.
                    string personalDriveName = ClusterSettings.GetSingleUserSetting(UserGuid, "RootDriveName", "acct_info");
                    if (string.IsNullOrEmpty(personalDriveName))
                    {
                        System.Diagnostics.Trace.WriteLine("[ImprtUser]no personal drive baname:" + UserGuid);
                        personalDriveName = ClusterSettings.GetSingleUserSetting(DomainId, "RootDriveName", "group_policy");
                        if (false == string.IsNullOrEmpty(personalDriveName))
                        {
                            System.Diagnostics.Trace.WriteLine("[ImprtUser]set perdonal drive name:" + UserGuid + "," + personalDriveName);
                            ClusterSettings.AddOrUpdateUserSetting(UserGuid, "RootDriveName", personalDriveName, "acct_info");
                        }
                    }
                    System.Diagnostics.Trace.WriteLine("[ImprtUser]" + Email + "," + UseADHomeDrive.ToString() + ", " + personalDriveName + "," + copSetting);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("[ImprtUser]" + Email + "," + UseADHomeDrive.ToString() + ", no home drive");
                }

                // Local home-store path, taken when AD home drives were not requested or the
                // directory gave no home directory.
                if (false == UseADHomeDrive)
                {
                    string homeStoreName = Email;
                    // A false VisibleHomeStore can still be turned on by the domain's
                    // "SamHomeDirName" policy (default false).
                    if (false == VisibleHomeStore)
                    {
                        VisibleHomeStore = ClusterSettings.GetUserBooleabValue(DomainId, "SamHomeDirName", false, "group_policy");
                    }

                    // Desc must be non-null here. Field 5 is the sAMAccountName in the six-field
                    // records the ImportAd* callers build; with fewer than six fields, or an empty
                    // field 5, the email is kept as the folder name.
                    if (VisibleHomeStore)
                    {
                        string[] items = Desc.Split(new char[] { ';' });
                        if (items.Length >= 6 && false == string.IsNullOrEmpty(items[5]))
                            homeStoreName = items[5];
                    }


                    // On failure the new account is deleted and Success set false, but the method
                    // still goes on to the quota and marker writes below.
                    if (false == user.FenlaLix.CreateHomeStorage(DomainId, UserGuid, AdminId, homeStoreName, CreateDefaultDir, VisibleHomeStore))
                    {
                        if (false == UseADHomeDrive)
                        {
                            user.FenlaLix.DeleteUser(UserGuid.ToString(), Email, DomainId, true, System.Guid.NewGuid(), null, null);
                            nr.Success = false;
                            nr.Reason = "failed to create home directory";
                        }
                    }
                }
                else
                {

                    try
                    {

                        // Builds a descriptor whose AccessPoint is the user's AD home directory,
                        // served through a fixed local file-server endpoint; this whole block is
                        // best effort.
                        string xml = "<StorageDescriptor>";
                        string endpoint = "http://localhost:8080/gladfilesvr/f.svc/";
                        xml += "<Guid>";
                        xml += "F98CC6A0-78EA-4B31-AD79-F4F493AA340C";
                        xml += "</Guid>";
                        xml += "<Name>";
                        xml += "Home Storage";
                        xml += "</Name>";
                        xml += "<Endpoint>";
                        xml += endpoint;
                        xml += "</Endpoint>";
                        xml += "<AccessPoint>";
                        xml += homeDir;
                        xml += "</AccessPoint>";

                        bool dfs = false;
                        try
                        {
                            // A failing DFS check counts as "not a DFS link".
                            dfs = Impersonation.IsDFSLink(homeDir);
                        }
                        catch (Exception)
                        {
                        }

                        if (false == string.IsNullOrEmpty(homeDrive))
                        {
                            // Only the first character is kept, so "H:" becomes "H".
                            xml += "<DriveLetter>" + homeDrive.Substring(0, 1) + "</DriveLetter>";
                        }

                        xml += "<UserName>";
                        // When homeDir is a DFS link, the user name in the descriptor gets the
                        // "^^" prefix; the email follows either way.
                        if (dfs)
                            xml += "^^";

                        xml += Email;
                        xml += "</UserName>";

                        xml += "<SecretKey>";
                        // The secret key is the encryption of a fixed literal, not a user
                        // password.
                        xml += AccessTicket.Encrypt("dummy", 1);
                        xml += "</SecretKey>";

                        // ForceVersioned adds the in-place versioning flag; the ImportAd* callers
                        // always pass true.
                        if (ForceVersioned)
                        {
                            xml += "<InplaceVersioned>";
                            xml += "true";
                            xml += "</InplaceVersioned>";
                        }

                        xml += "</StorageDescriptor>";

                        // Reads the user-level flag that may have been copied in above; missing
                        // means false.
                        if (ClusterSettings.GetUserBooleabValue(UserGuid, "RootHomeDrive", false, "acct_info"))
                        {
                            string homeStoreName = Email;
                            if (false == VisibleHomeStore)
                            {
                                VisibleHomeStore = ClusterSettings.GetUserBooleabValue(DomainId, "SamHomeDirName", false, "group_policy");
                            }

                            if (VisibleHomeStore)
                            {
                                string[] items = Desc.Split(new char[] { ';' });
                                if (items.Length >= 6 && false == string.IsNullOrEmpty(items[5]))
                                    homeStoreName = items[5];
                            }

                            // With a root home drive, the user also gets a local home store, and
                            // the AD descriptor is stored under the personal drive name instead of
                            // replacing the home store.
                            if (false == user.FenlaLix.CreateHomeStorage(DomainId, UserGuid, AdminId, homeStoreName, CreateDefaultDir, VisibleHomeStore))
                            {
                                if (false == UseADHomeDrive)
                                {
                                    user.FenlaLix.DeleteUser(UserGuid.ToString(), Email, DomainId, true, System.Guid.NewGuid(), null, null);
                                    nr.Success = false;
                                    nr.Reason = "failed to create home directory";
                                }
                            }
                            else
                            {
                                string personalDriveName = ClusterSettings.GetSingleUserSetting(UserGuid, "RootDriveName", "acct_info");

                                System.Diagnostics.Trace.WriteLine("[ImprtUser]use home name:" + UserGuid + "," + personalDriveName);
                                // Renames the descriptor from its placeholder "Home Storage" to
                                // the personal drive name, which is also the setting key, so the
                                // AD home appears as a separately named drive.
                                xml = xml.Replace("<Name>Home Storage</Name>", "<Name>" + personalDriveName + "</Name>");
                                DB.xaf_put_named_value2(UserGuid, personalDriveName, xml, "service_storage");//The storageguid
                            }
                        }
                        else
                        {
                            // Without the root-drive flag, the AD descriptor becomes the user's
                            // home store, stored under the same key CreateHomeStorage uses.
                            int iRet = DB.xaf_put_named_value2(UserGuid, user.Common.HomeStorageServiceGuid.ToString(), xml, "service_storage");//The storageguid
                        }
                    }
                    catch (Exception)
                    {
                    }

                }

                // Quota and the product markers are written on every path that reaches this point;
                // "UseADHomeDrive" records the final decision after the fallback above.
                QuotaTable.SetUserQuota(UserGuid, quota);
                DB.xaf_put_named_value2(UserGuid, "ProductType", "team", "acct_info");
                DB.xaf_put_named_value2(UserGuid, "HasStorage", "true", "acct_info");
                if (UseADHomeDrive)
                    DB.xaf_put_named_value2(UserGuid, "UseADHomeDrive", "true", "acct_info");
                else
                    DB.xaf_put_named_value2(UserGuid, "UseADHomeDrive", "false", "acct_info");

            }
            catch (Exception ex)
            {
                nr.Success = false;
                nr.Reason = ex.Message;
            }

            return nr;
        }

        /// <summary>
        /// Lists the organisational units and groups in the configured directory as name/GUID
        /// pairs. With no OU, one level below the search root is searched; with an OU, that
        /// subtree. An empty result reports NOT_FOUND, and exceptions are reported with an
        /// "Exception:" prefix.
        /// </summary>
        public static MetaResult EnumAdGroups(Guid DomainId, string ou = "")
        {
            MetaResult nr = new MetaResult();
            System.Diagnostics.Trace.WriteLine("[EnumAdGroups]");
            try
            {
                GladLDAP ldap = new GladLDAP(DomainId);
                if (false == ldap.HasValidConfig)
                {
                    System.Diagnostics.Trace.WriteLine("[EnumAdGroups], bad config");

                    nr.Reason = "No active Directory(LDAP) setting found.";
                    nr.Success = false;
                    return nr;
                }

                // Matches either organisational units or groups in one query.
                string filter = "(|(objectclass=organizationalunit)(objectCategory=group))";
                SearchResultCollection results;
                if (string.IsNullOrEmpty(ou))
                {
                    results = ldap.Search(filter, SearchScope.OneLevel, 500);

                }
                else
                {
                    // SetOU changes the search base on this GladLDAP instance, which is discarded
                    // when the method returns.
                    ldap.SetOU(ou);
                    results = ldap.Search(filter, SearchScope.Subtree, 500);
                }

                // Both a null and an empty result are reported as NOT_FOUND with Success false.
                if (results == null || results.Count == 0)
                {
                    System.Diagnostics.Trace.WriteLine("[EnumAdGroups], not found");
                    nr.Reason = FAILED_REASON.NOT_FOUND.ToString();
                    nr.Success = false;
                    return nr;
                }
                using (results)
                {
                    nr.MetaList = new List<NamedValue>();
                    for (int r = 0; r < results.Count; r++)
                    {
                        using (DirectoryEntry findEntry = results[r].GetDirectoryEntry())
                        {
                            NamedValue nv = new NamedValue();
                            // DirectoryEntry.Name is the relative name including its prefix, e.g.
                            // "CN=Sales" or "OU=Staff", and Value is the object GUID string.
                            nv.Name = findEntry.Name;
                            nv.Value = findEntry.Guid.ToString();
                            nr.MetaList.Add(nv);
                        }
                    }
                }

                nr.Success = true;
                return nr;
            }
            catch (Exception ex)
            {
                nr.Reason = "Exception:" + ex.Message;
                nr.Success = false;
                System.Diagnostics.Trace.WriteLine("EnumAdGroups], excep:" + ex.Message);
                return nr;
            }
        }

        /// <summary>
        /// Finds a directory user by mail and imports it through ImportLDAPUser, using the AD home
        /// directory and forced versioning. An existing guest with that GUID is deleted and
        /// replaced; any other existing account stops the import. gr.Guid is set as soon as the
        /// entry is found, so callers get the directory GUID even when the import fails.
        /// </summary>
        public static GuidResult ImportAdUserByMailUsingLDAPHome(Guid DomainId, string mail, int quota)
        {
            GuidResult gr = new GuidResult();
            System.Diagnostics.Trace.WriteLine("ImportAdUserByMailUsingLDAPHome]" + mail);
            try
            {
                GladLDAP ldap = new GladLDAP(DomainId);
                if (false == ldap.HasValidConfig)
                {
                    System.Diagnostics.Trace.WriteLine("ImportAdUserByMailUsingLDAPHome]" + mail + ", bad config");

                    gr.Reason = "No active Directory(LDAP) setting found.";
                    return gr;
                }

                // The mail value is escaped before being placed in the filter, so characters like
                // '*' or ')' in the input cannot change the query.
                string filter = "(&(objectClass=user)(mail=" + EscapeLdapFilterValue(mail) + "))";
                SearchResultCollection results = ldap.Search(filter, SearchScope.Subtree, 500);

                if (results == null || results.Count == 0)
                {
                    System.Diagnostics.Trace.WriteLine("ImportAdUserByMailUsingLDAPHome]" + mail + ", not found");

                    gr.Reason = FAILED_REASON.NOT_FOUND.ToString();
                    return gr;
                }
                using (results)
                {
                    // Only the first match is used when several entries share the mail value.
                    using (DirectoryEntry findEntry = results[0].GetDirectoryEntry())
                    {
                        gr.Guid = findEntry.Guid;
                        DBUser suser = UserTable.GetUserByUserId(findEntry.Guid);
                        // The existing-account check is by directory GUID, then the account is
                        // reloaded by its stored email to read the guest flag.
                        if (null != suser)
                        {
                            try
                            {
                                SingleUser exist = GetUserObjectByEmail(suser.EmailLowerCase);
                                // Guest accounts are deleted so the directory account can take
                                // their email; the operator fields name the admin API in the audit
                                // trail.
                                if (null != exist && exist.IsGuest)
                                {
                                    //delete the uer as one can not invite twice
                                    DeleteUser(exist.UserGuid.ToString(), exist.Email, exist.DomainId, true, DomainId, "Admin API", "Admin API");
                                }
                                else
                                {
                                    System.Diagnostics.Trace.WriteLine("ImportAdUserByMailUsingLDAPHome]" + mail + ", already exists");
                                    gr.Reason = "User Already exists";
                                    return gr;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        string FirstName = findEntry.Properties["givenName"].Value as string;
                        string LastName = findEntry.Properties["SN"].Value as string;

                        // "*" stands in when the binary objectSid is missing or unreadable;
                        // otherwise it becomes the string form "S-1-5-…".
                        string sid = "*";
                        try
                        {
                            byte[] sidBytes = findEntry.Properties["objectSid"].Value as byte[];
                            SecurityIdentifier objectSid = new SecurityIdentifier(sidBytes, 0);
                            sid = objectSid.ToString();
                        }
                        catch (Exception)
                        {
                        }

                        string email = findEntry.Properties["mail"].Value as string;
                        string FullName = findEntry.Properties["name"].Value as string;
                        string UserUPN = findEntry.Properties["userPrincipalName"].Value as string;
                        // With no mail attribute the UPN is used, with "@" and the friendly domain
                        // added when it lacks '@'. A null UPN stops the import with "UPN is
                        // missing".
                        if (string.IsNullOrEmpty(email))
                        {
                            email = findEntry.Properties["userPrincipalName"].Value as string;
                            if (null == email)
                            {
                                System.Diagnostics.Trace.WriteLine("ImportAdUserByMailUsingLDAPHome]" + mail + ", upn missing");
                                gr.Reason = "UPN is missing";
                                return gr;
                            }

                            if (-1 == email.IndexOf('@'))
                                email = email + "@" + ldap.m_FDomain;
                        }



                        // Both names fall back to sAMAccountName, so a user with neither givenName
                        // nor SN gets the account name twice.
                        if (string.IsNullOrEmpty(FirstName))
                            FirstName = findEntry.Properties["sAMAccountName"].Value as string;

                        if (string.IsNullOrEmpty(LastName))
                            LastName = findEntry.Properties["sAMAccountName"].Value as string;

                        // Six-field record: marker;DomainId;UPN;SID;objectGUID;sAMAccountName.
                        // ImportLDAPUser and CreateHomeStorage read field 5, and GetUserObject
                        // reads field 3.
                        string sampleDesc = "18C17928-BD40-4ABC-ADD3-D90BD2D4AF37;" + DomainId.ToString() + ";" + UserUPN + ";" + sid + ";" + findEntry.Guid + ";" + findEntry.Properties["sAMAccountName"].Value;
                        // No default folders and no visible home store, with UseADHomeDrive and
                        // ForceVersioned both true. The admin id comes from GladCloudDomain; a
                        // missing one makes new Guid throw, which the outer catch reports.
                        Result nr = ImportLDAPUser(findEntry.Guid, FirstName, LastName, email, DomainId, sampleDesc, quota, new Guid(GladCloudDomain.GetDomainAdminId(DomainId.ToString())), false, false, true, true);
                        if (null == nr)
                        {
                            System.Diagnostics.Trace.WriteLine("ImportAdUserByMailUsingLDAPHome]" + mail + ", failed to create");
                            gr.Reason = "Failed to create user entry from ad user entry";
                            return gr;
                        }


                        // The import result is copied through; Context is left unset here, unlike
                        // the UPN variant.
                        gr.Success = nr.Success;
                        gr.Reason = nr.Reason;
                    }
                }
                return gr;
            }
            catch (Exception ex)
            {
                gr.Reason = "Exception:" + ex.Message;
                System.Diagnostics.Trace.WriteLine("ImportAdUserByMailUsingLDAPHome]" + mail +", excep:" +  ex.Message);
                return gr;
            }
        }

        /// <summary>
        /// Same as the mail-based import but searches by userPrincipalName. It also treats an
        /// existing non-guest directory account in the same domain as success, returning its email
        /// in Context, so repeated imports of the same user succeed.
        /// </summary>
        public static GuidResult ImportAdUserByUPNUsingLDAPHome(Guid DomainId, string UserUPN, int quota)
        {
            GuidResult gr = new GuidResult();
            try
            {
                System.Diagnostics.Trace.WriteLine("[AddbyUPN]" + UserUPN);
                GladLDAP ldap = new GladLDAP(DomainId);
                if (false == ldap.HasValidConfig)
                {
                    System.Diagnostics.Trace.WriteLine("[AddbyUPN]" + UserUPN + ", No ad");
                    gr.Reason = "No active Directory(LDAP) setting found.";
                    return gr;
                }

                string filter = "(&(objectClass=user)(userPrincipalName=" + EscapeLdapFilterValue(UserUPN) + "))";
                SearchResultCollection results = ldap.Search(filter, SearchScope.Subtree, 500);

                if (results == null || results.Count == 0)
                {
                    System.Diagnostics.Trace.WriteLine("[AddbyUPN]" + UserUPN + ", not found");
                    gr.Reason = FAILED_REASON.NOT_FOUND.ToString();
                    return gr;
                }
                using (results)
                {
                    using (DirectoryEntry findEntry = results[0].GetDirectoryEntry())
                    {
                        // As in the mail variant, gr.Guid is set before any check so it is
                        // available on every later return.
                        gr.Guid = findEntry.Guid;
                        DBUser suser = UserTable.GetUserByUserId(findEntry.Guid);
                        if (null != suser)
                        {
                            System.Diagnostics.Trace.WriteLine("[AddbyUPN]" + UserUPN + ", existing user entry");
                            try
                            {
                                SingleUser exist = GetUserObjectByEmail(suser.EmailLowerCase);
                                if (null != exist)
                                {
                                    if (exist.IsGuest)
                                    {
                                        System.Diagnostics.Trace.WriteLine("[AddbyUPN]" + UserUPN + ", guest user");
                                        //delete the uer as one can not invite twice
                                        DeleteUser(exist.UserGuid.ToString(), exist.Email, exist.DomainId, true, DomainId, "Admin API", "Admin API");
                                    }
                                    else
                                    {
                                        System.Diagnostics.Trace.WriteLine("[AddbyUPN]" + UserUPN + ", already exists:" + exist.DomainId);
                                        gr.Reason = "User Already exists";
                                        // Success only when the existing account is flagged as a
                                        // directory user and already belongs to this domain; an
                                        // account of the same GUID elsewhere stays a failure.
                                        if (exist.IsADUser && DomainId.Equals(exist.DomainId))
                                        {
                                            System.Diagnostics.Trace.WriteLine("[AddbyUPN]" + UserUPN + ", already exists, succeed:" + exist.DomainId);
                                            gr.Context = exist.Email;
                                            gr.Success = true;                                            
                                        }
                                        return gr;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        string FirstName = findEntry.Properties["givenName"].Value as string;
                        string LastName = findEntry.Properties["SN"].Value as string;

                        string sid = "*";
                        try
                        {
                            byte[] sidBytes = findEntry.Properties["objectSid"].Value as byte[];
                            SecurityIdentifier objectSid = new SecurityIdentifier(sidBytes, 0);
                            sid = objectSid.ToString();
                        }
                        catch (Exception)
                        {
                        }

                        string email = findEntry.Properties["mail"].Value as string;
                        string FullName = findEntry.Properties["name"].Value as string;
                        if (string.IsNullOrEmpty(email))
                        {
                            email = findEntry.Properties["userPrincipalName"].Value as string;
                            if (null == email)
                            {
                                System.Diagnostics.Trace.WriteLine("[AddbyUPN]" + UserUPN + ", UPN missing");
                                gr.Reason = "UPN is missing";
                                return gr;
                            }

                            if (-1 == email.IndexOf('@'))
                                email = email + "@" + ldap.m_FDomain;
                        }



                        if (string.IsNullOrEmpty(FirstName))
                            FirstName = findEntry.Properties["sAMAccountName"].Value as string;

                        if (string.IsNullOrEmpty(LastName))
                            LastName = findEntry.Properties["sAMAccountName"].Value as string;

                        string sampleDesc = "18C17928-BD40-4ABC-ADD3-D90BD2D4AF37;" + DomainId.ToString() + ";" + UserUPN + ";" + sid + ";" + findEntry.Guid + ";" + findEntry.Properties["sAMAccountName"].Value;
                        Result nr = ImportLDAPUser(findEntry.Guid, FirstName, LastName, email, DomainId, sampleDesc, quota, new Guid(GladCloudDomain.GetDomainAdminId(DomainId.ToString())), false, false, true, true);
                        if (null == nr)
                        {
                            System.Diagnostics.Trace.WriteLine("[AddbyUPN]" + UserUPN + ", Failed to create user entry from ad user entry");
                            gr.Reason = "Failed to create user entry from ad user entry";
                            return gr;
                        }

                        if (false == nr.Success)
                        {
                            System.Diagnostics.Trace.WriteLine("[AddbyUPN]" + UserUPN + ", Failed to create user entry from ad user entry:" + nr.Reason);
                        }
                        // Context carries the derived email even when the import failed.
                        gr.Context = email;
                        gr.Success = nr.Success;
                        gr.Reason = nr.Reason;
                    }
                }
                return gr;
            }
            catch (Exception ex)
            {
                gr.Reason = "Exception:" + ex.Message;
                System.Diagnostics.Trace.WriteLine("[AddbyUPN]" + UserUPN + ", Failed to create user entry from ad user entry, excep:" + ex.Message);
                return gr;
            }
        }

        /// <summary>
        /// Older import path: creates the account through CreateUserFromADUser instead of
        /// ImportLDAPUser and then sets the quota. With StorageConfigure given, home-dir creation
        /// is skipped and the supplied descriptor becomes the user's home store.
        /// </summary>
        [Obsolete]
        public static GuidResult ImportAdUserByUPN(Guid DomainId, string UserUPN, int quota, string StorageConfigure, bool CreateDefault)
        {
            GuidResult gr = new GuidResult();
            try
            {
                GladLDAP ldap = new GladLDAP(DomainId);
                if (false == ldap.HasValidConfig)
                {
                    gr.Reason = "No active Directory(LDAP) setting found.";
                    return gr;
                }

                string filter = "(&(objectClass=user)(userPrincipalName=" + EscapeLdapFilterValue(UserUPN) + "))";
                SearchResultCollection results = ldap.Search(filter, SearchScope.Subtree, 500);

                if (results == null || results.Count == 0)
                {
                    gr.Reason = FAILED_REASON.NOT_FOUND.ToString();
                    return gr;
                }
                using (results)
                {
                    using (DirectoryEntry findEntry = results[0].GetDirectoryEntry())
                    {
                        gr.Guid = findEntry.Guid;
                        DBUser suser = UserTable.GetUserByUserId(findEntry.Guid);
                        if (null != suser)
                        {
                            try
                            {
                                SingleUser exist = GetUserObjectByEmail(suser.EmailLowerCase);
                                if (null != exist && exist.IsGuest)
                                {
                                    //delete the uer as one can not invite twice
                                    DeleteUser(exist.UserGuid.ToString(), exist.Email, exist.DomainId, true, DomainId, "Admin API", "Admin API");
                                }
                                else
                                {
                                    gr.Reason = "User Already exists";
                                    return gr;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }

                        string Reason="";
                        DBUser dbUser = null;
                        // Without a descriptor, the standard home-store creation in
                        // CreateUserFromADUser is used; CreateDefault controls the default folders
                        // either way.
                        if (string.IsNullOrEmpty(StorageConfigure))
                        {
                                dbUser = CreateUserFromADUser(findEntry, DomainId.ToString(), UserUPN, System.Environment.TickCount + "", ldap.m_FDomain, ref Reason, true, CreateDefault);
                        }
                        else
                        {
                            dbUser = CreateUserFromADUser(findEntry, DomainId.ToString(), UserUPN, System.Environment.TickCount + "", ldap.m_FDomain, ref Reason, false, CreateDefault);

                            if (null != dbUser)
                            {
                                // The descriptor write is tried up to three times and stops at the
                                // first write that reports success; all three failing still leaves
                                // the account created.
                                for (int r = 0; r < 3; r++)
                                {
                                    if (true == ClusterSettings.AddOrUpdateUserSetting(dbUser.UserGuid, Common.HomeStorageServiceString, StorageConfigure, "service_storage"))
                                        break;
                                }

                            }
                        }
                        
                        if (null == dbUser)
                        {
                            gr.Reason = Reason;
                            return gr;
                        }

                        // Overwrites the default-size quota CreateUserFromADUser already set,
                        // using the caller's value.
                        QuotaTable.SetUserQuota(findEntry.Guid, quota);
                        gr.Success = true;
                    }
                }
                return gr;
            }
            catch (Exception ex)
            {
                gr.Reason = "Exception:" + ex.Message;
                return gr;
            }
        }

        /// <summary>
        /// Escapes the characters that are special in an LDAP search filter value, writing each as
        /// a backslash and two hex digits. Example: "a*(b)" becomes "a\2a\28b\29". Each character
        /// is handled once, so the backslashes added here are never escaped again.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            // Null and empty input are returned unchanged; a null value then adds nothing inside
            // the filter's parentheses.
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// QuotaGB is forwarded to QuotaTable unchanged; no unit conversion happens here.
        /// </summary>
        public static Result SetUserQuotaGB(Guid UserId, long QuotaGB)
        {
            Result nr = new Result();
            try
            {
                QuotaTable.SetUserQuota(UserId, QuotaGB);
                nr.Success = true;
                nr.Reason = "";
                return nr;
            }
            catch (Exception ex)
            {
                nr.Success = false;
                nr.Reason = ex.Message;
                return nr;
            }
        }

        /// <summary>
        /// Removes the user's shares and public links and always returns true. Owned peer shares go
        /// first, then the user's own "public_url" settings, then any global "public_url" entry
        /// whose token resolves to this user. Every step is best effort.
        /// </summary>
        public static bool DeleteUserShares(Guid UserId)
        {
            try
            {
                List<PeerShare> listPeerShare;
                listPeerShare = GladPeerShare.EnumPeerShareOwnedbyUser(UserId);
                if (listPeerShare != null)
                {
                    foreach (PeerShare share in listPeerShare)
                    {
                        GladPeerShare.PeerRemoveShare(UserId, share.PathLocation);
                    }
                }

            }
            catch (Exception)
            {
            }

            try
            {
                //Remove the possible public devices
                List<NamedValue> l = ClusterSettings.GetUserSettings(UserId, "public_url");
                if (null != l)
                {
                    foreach (NamedValue tp in l)
                    {
                        ClusterSettings.DeleteUserSetting(UserId, tp.Name, "public_url", null);
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Global public links are not keyed by user, so each entry's token must be
                // resolved to find its owner.
                List<NamedValue> List = ClusterSettings.GetSettings("public_url");
                if (null != List)
                {
                    foreach (NamedValue named in List)
                    {
                        try
                        {
                            // Values are newline-separated, and the second line holds the internal
                            // token; entries with fewer than two lines are skipped.
                            string[] allp = named.Value.Split(new char[] { '\n' });

                            if (allp.Length < 2)
                            {
                                continue;
                            }

                            // Entries whose token no longer resolves are skipped rather than
                            // deleted.
                            GuidResult rsGuid = AccessTicket.GetUserGuidByIdentityTicket(AccessTicket.ConvertInternalToken(allp[1]));
                            if (false == rsGuid.Success)
                            {
                                continue;
                            }

                            // Compared as strings ignoring case, so an upper-case GUID still
                            // matches.
                            if (0 == string.Compare(rsGuid.Guid.ToString(), UserId.ToString(), true))
                            {
                                ClusterSettings.DeleteSetting(named.Name, "public_url");
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                }
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// Suspends the row, revokes the user's tokens and signals a team configuration change. Any
        /// exception returns false with the message in Reason, and steps already done are not
        /// undone.
        /// </summary>
        public static bool SuspendUser(Guid UserId, ref string Reason)
        {
            try
            {
                user.UserTable.SuspendUser(UserId);

                // Tokens are purged after the row is suspended, so a token issued in between is
                // also removed.
                user.AccessTokenMgr.PurgeUserTokens(UserId);
                user.GladCloudDomain.OnTeamConfigureChanged(UserId);

                return true;
            }
            catch (Exception ex)
            {
                Reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Moves an account to a directory entry with the same email in a different AD domain. The
        /// old account's email becomes Email + "_old", and a new account is created with the new
        /// entry's GUID. All of the old account's settings except "FromADDomain" are then copied to
        /// it; the old account itself is kept. DomainId must be a GUID string, and any exception is
        /// reported through Reason.
        /// </summary>
        public static bool MigrateADUserByEmail(string DomainId, string Email, ref string Reason)
        {
            try
            {
                //Find the user entry
                GladLDAP ldap = new GladLDAP(new System.Guid(DomainId));
                if (false == ldap.HasValidConfig)
                {
                    Reason = "Missing AD settings";
                    return false;
                }

                // Uses the alias-aware lookup, so an account found only through "email_alias" can
                // also be migrated.
                SingleUser suser = GetUserObjectByEmailEx(Email);
                if (null == suser)
                {
                    Reason = "User Not Found";
                    return false;
                }

                //search again ad
                using (DirectoryEntry findEntry = ldap.GetDirectoryEntryByEmailExclude(Email, suser.UserGuid))
                {
                    // GetDirectoryEntryByEmailExclude skips the entry whose GUID is the current
                    // account's, so only an entry from a different directory domain qualifies.
                    if (null == findEntry)
                    {
                        Reason = "No AD User Not Found from different AD Domain";
                        return false;
                    }
                    //Rename the existing user id
                    user.UserTable.UpdateUser(suser.UserGuid, Email + "_old", (Email + "_old").ToLower(), suser.Description);

                    // Builds the six-field directory Description for the new account from the
                    // entry.
                    string UserDescription = GetUserDescriptionFromDE(findEntry, DomainId);
                    //Create the new user entry
                    Result nr = CreateUserEx(findEntry.Guid, suser.FirstName, suser.LastName, Email, findEntry.Guid.ToString(),  new Guid(DomainId), false, UserDescription);

                    // The old account has already been renamed at this point; a failure here
                    // leaves it under the "_old" email.
                    if (false == nr.Success)
                    {
                        Reason = nr.Reason;
                        return false;
                    }

                    // Settings are copied with their tags, so each value lands in the same group
                    // ("acct_info", "service_storage", and so on) under the new id.
                    List<NamedValueWithTag> original = user.NamedValueTable.GetUserSettings(suser.UserGuid);
                    if (null == original)
                    {
                        Reason = "Failed to read original settings";
                        return false;
                    }


                    foreach (NamedValueWithTag kp in original)
                    {
                        // Ordinal, case-sensitive name match; only this exact key is skipped.
                        if (0 == string.Compare(kp.Name, "FromADDomain"))
                            continue;

                        ClusterSettings.AddOrUpdateUserSetting(findEntry.Guid, kp.Name, kp.Value, kp.Tag);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Resumes the row and signals a team configuration change; tokens purged during suspension
        /// stay revoked, and any exception returns false with Reason set.
        /// </summary>
        public static bool ResumeUser(Guid UserId, ref string Reason)
        {
            try
            {
                user.UserTable.ResumeUser(UserId);

                user.GladCloudDomain.OnTeamConfigureChanged(UserId);

                return true;
            }
            catch (Exception ex)
            {
                Reason = ex.Message;
                return false;
            }
        }


        /// <summary>
        /// Changes a password for the user behind an identity token. The token is resolved to a
        /// user id and the old password is checked by a full login against the stored email. The
        /// new one must meet the domain policy, and is then hashed and stored with a UTC change
        /// stamp. A confirmation email is sent best effort.
        /// </summary>
        public static Result ChangeUserPasswordByToken(string Token, string OldPassword, string NewPassword)
        {
            Result nr = new Result();
            // A token that does not resolve is rejected with the ticket's own reason.
            GuidResult gr = AccessTicket.GetUserGuidByIdentityTicket(Token);
            if (false == gr.Success)
            {
                nr.Success = false;
                nr.Reason = gr.Reason;
                return nr;
            }

            string Email = UserTable.GetUserEmailById(gr.Guid);
            // Verifying the old password through Login means any account state that blocks a login
            // also blocks the change.
            LoginResult lr = AuthenticationManager.Login(Email, OldPassword);
            if (false == lr.Success)
            {
                nr.Success = false;
                nr.Reason = lr.Reason;
                return nr;
            }

            try
            {
                string OldHash = AccessTicket.HashPasswordForStoringInConfigFile(OldPassword, "md5");
                string NewHash = AccessTicket.HashPasswordForStoringInConfigFile(NewPassword, "md5");

                // A null or empty result from EnforcePassword means the password is allowed.
                string Reason = EnforcePassword(lr.User.DomainId.ToString(), NewPassword);
                if (false == string.IsNullOrEmpty(Reason))
                {
                    nr.Success = false;
                    nr.Reason = Reason;
                    return nr;
                }

                user.UserTable.ResetUserPwd(gr.Guid, NewHash);
                // Stored in universal sortable format ("yyyy-MM-dd HH:mm:ssZ"), taken from the
                // current time converted to UTC.
                ClusterSettings.AddOrUpdateUserSetting(gr.Guid, "LastPwdChangeDay", DateTime.Now.ToUniversalTime().ToString("u"), "acct_info");

                try
                {
                    // The email goes to the address on the login result; a sending failure does
                    // not undo the change.
                    EmailUtils.SendPwdChangedEmail(null, lr.User.DomainId, lr.User.Email, lr.User.FirstName);
                }
                catch (Exception)
                {
                }

                nr.Success = true;
            }
            catch (Exception ex)
            {
                nr.Success = false;
                nr.Reason = ex.Message;
                return nr;
            }

            return nr;
        }

        /// <summary>
        /// Renames the user with the values given, without the trimming or length limits
        /// CreateUserEx applies.
        /// </summary>
        public static Result UserChangeName(Guid UserId, string FirstName, string LastName)
        {
            Result nr = new Result();

            try
            {
                UserTable.UpdateUserName(UserId, FirstName, LastName);
                nr.Success = true;
            }
            catch (Exception ex)
            {
                nr.Success = false;
                nr.Reason = ex.Message;
                return nr;
            }

            return nr;
        }

        /// <summary>
        /// Changes a user's id from OldUserId to NewUserId, refusing when the old id is missing or
        /// the new one already exists. After the table update, direct team-folder ACLs and folder
        /// ACL entries are moved to the new id best effort. Success is already set before the ACL
        /// work, so failures there do not change the result.
        /// </summary>
        public static Result UserChangeUserGuid(Guid OldUserId, Guid NewUserId)
        {
            Result nr = new Result();

            System.Diagnostics.Trace.WriteLine(string.Format("[UserChangeUserGuid]{0}==>{1}", OldUserId, NewUserId));

            DBUser dbuser = null;
            try
            {
                // The old row is loaded first; its DomainId is needed later to find the domain's
                // folders and ACL settings.
                dbuser = UserTable.GetUserByUserId(OldUserId);
                if (null == dbuser)
                {
                    nr.Reason = "User Not Found";
                    return nr;
                }
            }
            catch (Exception ex)
            {
                nr.Reason = ex.Message;
                return nr;
            }

            DBUser dbuserCheck = null;
            try
            {
                // Refuses to overwrite an existing user with the target id.
                dbuserCheck = UserTable.GetUserByUserId(NewUserId);
                if (null != dbuserCheck)
                {
                    nr.Reason = "User already exists";
                    return nr;
                }
            }
            catch (Exception ex)
            {
                nr.Reason = ex.Message;
                return nr;
            }

            // Outside any try, so a failure of the id update throws to the caller instead of
            // returning a Result.
            UserTable.UpdateUserGuid(OldUserId, NewUserId);
            nr.Success = true;

            try
            {
                List<Share> listShare = user.GladTeamFolderMgr.EnumPublishedFolders(dbuser.DomainId.ToString());
                if (listShare != null)
                {
                    foreach (Share share in listShare)
                    {
                        // Only folders where the old id had a direct ACL are touched; inherited or
                        // group access is not moved.
                        ShareACL aclOld = GladTeamFolderMgr.GetDirectAcl(OldUserId, share.ShareUid);
                        if (null == aclOld)
                            continue;

                        user.GladTeamFolderMgr.RemoveTeamFolderACL(OldUserId, share.ShareUid);
                        // Re-created with the same allow/deny, read and write flags after the old
                        // entry is removed.
                        user.GladTeamFolderMgr.AddTeamFolderACL(dbuser.DomainId.ToString(), NewUserId, share.ShareUid,aclOld.AllowDeny, aclOld.CanRead, aclOld.CanWrite);
                    }
                }

            }
            catch (Exception)
            { 
            }

            try
            {
                List<NamedValue> listDirs = ClusterSettings.GetUserSettings(dbuser.DomainId, "folder_acls");

                if (null != listDirs && listDirs.Count != 0)
                {
                    foreach (NamedValue nv in listDirs)
                    {

                        string key = nv.Name;
                        string Value = nv.Value;
                        if (-1 == Value.IndexOf(OldUserId.ToString()))
                            continue;

                        // Replaces every lower-case occurrence of the old id in the value, as
                        // Guid.ToString() produces lower-case hex.
                        string newVal = Value.Replace(OldUserId.ToString(), NewUserId.ToString());
                        ClusterSettings.AddOrUpdateUserSetting(dbuser.DomainId, nv.Name, newVal, "folder_acls");
                    }
                }
            }
            catch (Exception)
            {
            }

            return nr;
        }
        /// <summary>
        /// Changes the user's email and moves peer-share recipients from the old lower-cased
        /// address to the new one. The domain's "NotifyEmailChange" policy (default true) decides
        /// whether the email update notice is sent, to the address the user had before the change.
        /// </summary>
        public static Result UserChangeEmail(Guid UserId, string Email)
        {
            Result nr = new Result();
            System.Diagnostics.Trace.WriteLine("[UserChangeEmail]:" + Email);
            DBUser dbuser = null;
            try
            {
                dbuser = UserTable.GetUserByUserId(UserId);
                if (null == dbuser)
                {
                    nr.Reason = "User Not Found";
                    return nr;
                }
            }
            catch (Exception ex)
            {
                nr.Reason = ex.Message;
                return nr;
            }

            try
            {
                // An empty Description is filled with the old lower-cased email before the update,
                // so the previous address is kept in the row.
                if (string.IsNullOrEmpty(dbuser.Description))
                {
                    dbuser.Description = dbuser.EmailLowerCase;
                }

                UserTable.UpdateUser(UserId, Email, Email.ToLower(), dbuser.Description);
                // Peer-share ACLs are keyed by lower-cased email, so both sides of the update are
                // lower-cased.
                PeerShareTable.UpdatePeerShareAclRecipient(dbuser.EmailLowerCase, Email.ToLower());

                try
                {
                    System.Diagnostics.Trace.WriteLine("[UserChangeEmail]:" + Email + "," + dbuser.Email);
                    // dbuser was read before the update, so dbuser.Email is still the old address
                    // here.
                    if (ClusterSettings.GetUserBooleabValue(dbuser.DomainId, "NotifyEmailChange", true, "group_policy"))
                        EmailUtils.SendEmailUpdatedEmail(dbuser.DomainId, dbuser.Email, Email);
                }
                catch (Exception)
                {
                }

                nr.Success = true;
            }
            catch (Exception ex)
            {
                nr.Success = false;
                nr.Reason = ex.Message;
                return nr;
            }

            return nr;
        }
        /// <summary>
        /// Same as the overload above, except that the caller decides whether the user is notified
        /// instead of the domain policy.
        /// </summary>
        public static Result UserChangeEmail(Guid UserId, string Email, bool notifyUser)
        {
            Result nr = new Result();
            System.Diagnostics.Trace.WriteLine("[UserChangeEmail]:" + Email);
            DBUser dbuser = null;
            try
            {
                dbuser = UserTable.GetUserByUserId(UserId);
                if (null == dbuser)
                {
                    nr.Reason = "User Not Found";
                    return nr;
                }
            }
            catch (Exception ex)
            {
                nr.Reason = ex.Message;
                return nr;
            }

            try
            {
                // The old address is captured before the update so the notice can name it.
                string oldEmail = dbuser.Email;
                if (string.IsNullOrEmpty(dbuser.Description))
                {
                    dbuser.Description = dbuser.EmailLowerCase;
                }

                UserTable.UpdateUser(UserId, Email, Email.ToLower(), dbuser.Description);
                PeerShareTable.UpdatePeerShareAclRecipient(dbuser.EmailLowerCase, Email.ToLower());

                // Notification is best effort; a sending failure does not change the result.
                if (notifyUser)
                {
                    try
                    {
                        EmailUtils.SendEmailUpdatedEmail(dbuser.DomainId, oldEmail, Email);
                    }
                    catch (Exception)
                    {

                    }
                }

                nr.Success = true;
            }
            catch (Exception ex)
            {
                nr.Success = false;
                nr.Reason = ex.Message;
                return nr;
            }

            return nr;
        }

        /// <summary>
        /// Replaces the Description, and can change the email at the same time. An empty Email
        /// keeps the current address. The lower-cased email column is recomputed from the address
        /// used. Peer-share recipients are not updated here.
        /// </summary>
        public static Result UserChangeDesc(Guid UserId, string Email, string Desc)
        {
            Result nr = new Result();

            DBUser dbuser = null;
            try
            {
                dbuser = UserTable.GetUserByUserId(UserId);
                if (null == dbuser)
                {
                    nr.Reason = "User Not Found";
                    return nr;
                }

                // Defaulting to the stored mixed-case email keeps the address as it was when only
                // the description changes.
                if (string.IsNullOrEmpty(Email))
                    Email = dbuser.Email;
            }
            catch (Exception ex)
            {
                nr.Reason = ex.Message;
                return nr;
            }


            try
            {
                // Desc is stored as given.
                UserTable.UpdateUser(UserId,Email , Email.ToLower(), Desc);
                nr.Success = true;
            }
            catch (Exception ex)
            {
                nr.Success = false;
                nr.Reason = ex.Message;
                return nr;
            }

            return nr;
        }

        /// <summary>
        /// Sets a password for the account with the given email, without knowing the old one. The
        /// new password must pass the domain policy, and with DupAllowed false it must differ from
        /// the stored value. The policy check and the user lookup run outside the try, so their
        /// exceptions reach the caller.
        /// </summary>
        public static Result SetUserPassword(string Username, string NewPassword, bool DupAllowed = true)
        {
            Result nr = new Result();

            // An exact lookup by the given string, with no trimming.
            DBUser dbuser = UserTable.GetUserByEmail(Username);

            if (null == dbuser)
            {
                nr.Reason = FAILED_REASON.NOT_FOUND.ToString();
                return nr;
            }

            string Reason = EnforcePassword(dbuser.DomainId.ToString(), NewPassword);
            if (false == string.IsNullOrEmpty(Reason))
            {
                nr.Success = false;
                nr.Reason = Reason;
                return nr;
            }

            try
            {
                string NewHash = AccessTicket.HashPasswordForStoringInConfigFile(NewPassword, "md5");

                // The comparison is case-sensitive and against the stored value, so it detects
                // reuse only when the stored value was produced by the same hash call.
                if (false == DupAllowed)
                {
                    if (0 == string.Compare(NewHash, dbuser.Password))
                    {
                        nr.Success = false;
                        nr.Reason = "Password already used";
                        return nr;
                    }
                }


                user.UserTable.ResetUserPwd(dbuser.UserGuid, NewHash);
                nr.Success = true;
            }
            catch (Exception ex)
            {
                nr.Success = false;
                nr.Reason = ex.Message;
            }

            return nr;
        }

        /// <summary>
        /// Checks a password against the domain's policy and returns the reason it fails. Returns
        /// null when the policy is off and "" when the password passes; callers test IsNullOrEmpty,
        /// so both mean "allowed". SessionDomainId must be a GUID string, or new Guid throws to the
        /// caller.
        /// </summary>
        public static string EnforcePassword(string SessionDomainId, string password)
        {
            string Reason = "";

            string enforce = ClusterSettings.GetSingleUserSetting(new System.Guid(SessionDomainId), "EnforcePasswordPolicy@4", "group_policy");
            // The policy is on only when "EnforcePasswordPolicy@4" equals "true" ignoring case; a
            // missing value turns every check off.
            if (string.IsNullOrEmpty(enforce) || 0 != string.Compare(enforce, "true", true))
                return null;

            // Minimum length defaults to 8. A "PasswordLength@2" value that is not a number sets
            // length to 0, because TryParse writes zero on failure, so no minimum applies.
            int length = 8;
            enforce = ClusterSettings.GetSingleUserSetting(new System.Guid(SessionDomainId), "PasswordLength@2", "group_policy");
            if (false == string.IsNullOrEmpty(enforce))
                int.TryParse(enforce, out length);

            // Each character-class requirement defaults to on when its policy value is missing.
            bool mustUpper = ClusterSettings.GetUserBooleabValue(new System.Guid(SessionDomainId), "MustHaveUpperCase@4", true, "group_policy");
            bool mustLower = ClusterSettings.GetUserBooleabValue(new System.Guid(SessionDomainId), "MustHaveLowerCase@4", true, "group_policy");
            bool mustNumber = ClusterSettings.GetUserBooleabValue(new System.Guid(SessionDomainId), "MustHaveNumer@4", true, "group_policy");
            bool mustSymbol = ClusterSettings.GetUserBooleabValue(new System.Guid(SessionDomainId), "MustHaveNonalphanumeric@4", true, "group_policy");

            // A short password does not stop the checks; its message is combined with any missing
            // character classes below.
            if (password.Length < length)
            {
                Reason = "The password must be at least " + length + " characters long.";
            }



            // Digit, lower and upper use Unicode classification, so letters outside ASCII also
            // count; symbols must be in the fixed punctuation list.
            bool upCase = false, lowCase = false, digit = false, symbol = false;
            string punctuation = "~!@#$%^&*_-+=`|\\(){}[]:;'<>,.?/";

            char[] chars = password.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if (System.Char.IsDigit(c))
                    digit = true;
                if (System.Char.IsLower(c))
                    lowCase = true;
                if (System.Char.IsUpper(c))
                    upCase = true;
                if (punctuation.Contains(c.ToString()))
                    symbol = true;
                if (punctuation.Contains("\""))
                    symbol = true;
            }

            // Collects the missing classes as a comma-terminated list. The last comma is trimmed
            // when the message is built.
            string ReasonX = "";

            if (mustUpper && false == upCase)
            {
                ReasonX += " uppercase characters,";
            }

            if (mustLower && false == lowCase)
            {
                ReasonX += " lowercase characters,";
            }

            if (mustNumber && false == digit)
            {
                ReasonX += " numbers,";
            }

            if (mustSymbol && false == symbol)
            {
                ReasonX += " symbols (such as: ~!@#$%^&*_-+=`|\\(){}[]:;'<>,.?/),";
            }

            // Example: with all four rules on, length 8 and "abcdefg", the result is "The password
            // must be at least 8 characters long. It must also contain uppercase characters,
            // numbers, symbols (such as: …)." "Abcdef12!" returns "".
            if (Reason == "")
            {
                if (ReasonX != "")
                {
                    Reason = "The password must contain" + ReasonX.TrimEnd(new char[] { ',' }) + ".";
                }
            }
            else
            {
                if (ReasonX != "")
                {
                    Reason = Reason + " It must also contain"+ ReasonX.TrimEnd(new char[] { ',' }) + ".";
                }
            }

            return Reason;
        }


        /// <summary>
        /// Registers a new admin in a new domain, then applies account info and signals a team
        /// change. Only Success and Reason are set; the new user and domain ids are not returned.
        /// The first null among first name, last name, email and password is reported, in that
        /// order.
        /// </summary>
        public static Result RegisterAdminUser(string FirstName, string LastName, string Email, string Password, string Organization, List<NamedValue> AcctInfoList)
        {
            Result nr = new Result();

            if (null == FirstName)
            {
                nr.Reason = FAILED_REASON.FIRSTNAME_REQUIRED.ToString("f");
                return nr;
            }
            else if (null == LastName)
            {
                nr.Reason = FAILED_REASON.LASTNAME_REQUIRED.ToString("f");
                return nr;
            }
            else if (null == Email)
            {
                nr.Reason = FAILED_REASON.EMAIL_REQUIRED.ToString("f");
                return nr;
            }

            else if (null == Password)
            {
                nr.Reason = FAILED_REASON.PASSWORD_REQUIRED.ToString("f");
                return nr;
            }

            try
            {
                // Resolves to the private five-argument overload, which creates the domain id,
                // user row and activation token.
                RegisterAdminResult aResult = user.FenlaLix.RegisterAdminUser(FirstName, LastName, Email, Password, Organization);
                if (false == aResult.Success)
                {
                    nr.Success = false;
                    nr.Reason = aResult.Reason;
                    return nr;
                }

                // The private overload returns the new user's GUID in Reason on success.
                Guid UserGuid = new Guid(aResult.Reason);

                SetAcctInfoInternal(AcctInfoList, UserGuid);

                GladTeamsManager.OnTeamChanged();

                // Account info and the team-change signal ran before this point; an exception in
                // either reports failure, with the user row already created.
                nr.Success = true;
            }
            catch (Exception ex)
            {
                nr.Success = false;
                nr.Reason = ex.Message;
            }

            return nr;
        }

        /// <summary>
        /// Directory-backed variant of the registration above: the admin account takes its GUID and
        /// names from the directory entry. A null entry delegates to the plain overload. On success
        /// Context carries the user GUID and Context1 the new domain GUID.
        /// </summary>
        public static Result RegisterAdminUser(DirectoryEntry de, string FirstName, string LastName, string Email, string Password, string Organization, List<NamedValue> AcctInfoList, GladLDAP ldap)
        {
            Result nr = new Result();

            // Delegation happens before the null checks, which the plain overload repeats.
            if (null == de)
                return RegisterAdminUser(FirstName, LastName, Email, Password, Organization, AcctInfoList);

            if (null == FirstName)
            {
                nr.Reason = FAILED_REASON.FIRSTNAME_REQUIRED.ToString("f");
                return nr;
            }
            else if (null == LastName)
            {
                nr.Reason = FAILED_REASON.LASTNAME_REQUIRED.ToString("f");
                return nr;
            }
            else if (null == Email)
            {
                nr.Reason = FAILED_REASON.EMAIL_REQUIRED.ToString("f");
                return nr;
            }

            else if (null == Password)
            {
                nr.Reason = FAILED_REASON.PASSWORD_REQUIRED.ToString("f");
                return nr;
            }

            try
            {
                RegisterAdminResult aResult = user.FenlaLix.RegisterAdminUser(de, FirstName, LastName, Email, Password, Organization, ldap);
                if (false == aResult.Success)
                {
                    nr.Success = false;
                    nr.Reason = aResult.Reason;
                    return nr;
                }

                Guid UserGuid = new Guid(aResult.Reason);

                SetAcctInfoInternal(AcctInfoList, UserGuid);

                GladTeamsManager.OnTeamChanged();

                nr.Success = true;
                // Returned here, unlike the plain overload, so callers can find both new ids.
                nr.Context = aResult.Reason;
                nr.Context1 = aResult.DomainGuid.ToString();
            }
            catch (Exception ex)
            {
                nr.Success = false;
                nr.Reason = ex.Message;
            }

            return nr;
        }

        /// <summary>
        /// Stores account-info pairs for a user, redirecting them to the domain when the user is
        /// its root admin. "StoragePlan" sets the quota, and every other name becomes an
        /// "acct_info" setting. A null list does nothing.
        /// </summary>
        private static void SetAcctInfoInternal(List<NamedValue> AcctInfo, Guid UserGuid)
        {
            if (null == AcctInfo)
                return;

            //if there is any setting related to the owner/manager/admin of the account we need to set in the domain level - instead of the user level

            string key = null;
            string keyValue = null;

            // A missing user row makes the IsRootAdmin read throw, which the public callers report
            // through their catch.
            DBUser dbUser = user.UserTable.GetUserByUserId(UserGuid);
            if (dbUser.IsRootAdmin)
            {
                UserGuid = dbUser.DomainId;
            }

            foreach (NamedValue nv in AcctInfo)
            {
                key = nv.Name;
                keyValue = nv.Value;

                // Exact, case-sensitive match; an unparseable plan sets quota 0.
                if (key == "StoragePlan")
                {
                    long Quota = 0;
                    long.TryParse(keyValue, out Quota);
                    QuotaTable.SetUserQuota(UserGuid, Quota);
                }
                else
                {
                    int iRet = DB.xaf_put_named_value2(UserGuid, key, keyValue, "acct_info");
                }
            }
        }

        /// <summary>
        /// Creates a new domain id and a new admin user in it, stores an activation token, and
        /// returns user id, token and domain id in the result. The user id goes in Reason on
        /// success, so Reason means "error text" only when Success is false.
        /// </summary>
        private static RegisterAdminResult RegisterAdminUser(string FirstName, string LastName, string Email, string Password, string Organization)
        {
            RegisterAdminResult nr = new RegisterAdminResult();
            nr.Success = false;
            nr.Reason = "";
            try
            {
                FirstName = FirstName.Trim();
                if (FirstName.Length > 100)
                {
                    FirstName = FirstName.Substring(0, 99);
                }

                LastName = LastName.Trim();
                if (LastName.Length > 100)
                {
                    LastName = LastName.Substring(0, 99);
                }

                // Hashed with the "MD5" option after trimming, as in CreateUserEx.
                string HashPwd = AccessTicket.HashPasswordForStoringInConfigFile(Password.Trim(), "MD5");
                Email = Email.Trim();
                if (Email.Length > 200)
                {
                    Email = Email.Substring(0, 199);
                }

                // Each registration creates a new domain; the user becomes its admin through the
                // IsAdmin flag and the last flag passed below.
                System.Guid NewDomainGuid = System.Guid.NewGuid();
                System.Guid NewUserGuid = System.Guid.NewGuid();

                if (null == Organization)
                {
                    Organization = "";
                }

                // Organization goes into the Description column.
                UserTable.AddNewUser(FirstName, LastName, Email, HashPwd, Organization, "$$LB$$", true, true, NewUserGuid, NewDomainGuid, true);

                // The token is kept as a cluster setting keyed by the user; activation itself
                // happens elsewhere.
                string ActivcatioToken = Utils2.GenerateToken();
                ClusterSettings.AddActivateToken(NewUserGuid, ActivcatioToken);

                nr.Success = true;
                // The user GUID in Reason is what the public overload parses with new Guid.
                nr.Reason = NewUserGuid.ToString();
                nr.Context = ActivcatioToken;
                nr.DomainGuid = NewDomainGuid;
            }
            catch (Exception ex)
            {
                nr.Reason = ex.Message;
            }

            return nr;
        }

        /// <summary>
        /// Directory-backed version of the registration above. The user row comes from
        /// CreateUserFromADUser inside a new domain, with no home directory and no default folders,
        /// and is then flagged as admin. The activation token and returned fields match the plain
        /// overload.
        /// </summary>
        private static RegisterAdminResult RegisterAdminUser(DirectoryEntry de, string FirstName, string LastName, string Email, string Password, string Organization, GladLDAP ldap)
        {
            RegisterAdminResult nr = new RegisterAdminResult();
            nr.Success = false;
            nr.Reason = "";
            try
            {
                FirstName = FirstName.Trim();
                if (FirstName.Length > 100)
                {
                    FirstName = FirstName.Substring(0, 99);
                }

                LastName = LastName.Trim();
                if (LastName.Length > 100)
                {
                    LastName = LastName.Substring(0, 99);
                }

                Email = Email.Trim();
                if (Email.Length > 200)
                {
                    Email = Email.Substring(0, 199);
                }

                System.Guid NewDomainGuid = System.Guid.NewGuid();
                // The user id is the directory entry's GUID, so CreateUserFromADUser (which uses
                // ADUser.Guid) writes the same id.
                System.Guid NewUserGuid = de.Guid;

                if (null == Organization)
                {
                    Organization = "";
                }

                // The UPN is passed as username, but CreateUserFromADUser recomputes that value
                // from the entry.
                string userPrincipalName = de.Properties["userPrincipalName"].Value as string;
                string reason = "";

                // The domain is brand new, so VerifyUserQuota inside sees no plan setting and no
                // users, and passes with the default plan of 3.
                DBUser dbUser = CreateUserFromADUser(de, NewDomainGuid.ToString(), userPrincipalName, Password, ldap.m_FDomain, ref reason, false, false);
                if (null == dbUser)
                {
                    nr.Reason = "Failed to create user:" + reason;
                    return nr;
                }

                // Admin rights are added after creation because CreateUserFromADUser always
                // creates a non-admin row.
                UserTable.SetUserAdminFlag(dbUser.UserGuid, true, true);

                string ActivcatioToken = Utils2.GenerateToken();
                // NewUserGuid equals dbUser.UserGuid here, so the token is stored for the created
                // account.
                ClusterSettings.AddActivateToken(NewUserGuid, ActivcatioToken);


                nr.Success = true;
                nr.Reason = NewUserGuid.ToString();
                nr.Context = ActivcatioToken;
                nr.DomainGuid = NewDomainGuid;
            }
            catch (Exception ex)
            {
                nr.Reason = ex.Message;
            }

            return nr;
        }
        /// <summary>
        /// Creates an account for a directory user when the directory itself cannot be queried,
        /// using only the email, SID and instance id. The domain's user quota must allow another
        /// user. The email serves as both first name and address, and the SID and instance id go
        /// into the Description. A home-store failure deletes the account. Returns the account
        /// re-read through GetUserObject, or null.
        /// </summary>
        private static SingleUser CreateProxiedADUser(Guid DomainId, Guid AdminId, string Email, string sid, string InstanceId)
        {
            SingleUser suser = null;

            // Quota is checked before any write, so a full plan creates nothing.
            if (false == VerifyUserQuota(DomainId))
                return null;

            string random = Common.GeneratePassword(8, 0);

            try
            {
                Guid UserGuid = System.Guid.NewGuid();

                // Five-field record with the third recognised marker; GetUserObject reads field 3
                // as Sid and field 4 as InstanceId.
                string desc = "19DEA6B4-2167-4E35-8A21-703ED3CC196E;" + DomainId.ToString() + ";" + Email.Trim() + ";" + sid + ";" + InstanceId;

                // The email is the first name and the last name is empty; CreateUserEx trims the
                // name but does not otherwise change it.
                Result nResult = CreateUserEx(UserGuid, Email, "", Email.Trim(), random, DomainId, false, desc);
                if (null != nResult && false == nResult.Success)
                {
                    //eat the error
                    if (0 == string.Compare(nResult.Reason, FAILED_REASON.EMAIL_ALREADY_EXIST.ToString(), true))
                    {
                        SingleUser exist = GetUserObjectByEmail(Email);
                        if (null != exist)
                        {
                            if (exist.IsGuest)
                            {
                                //delete the uer as one can not invite twice
                                DeleteUser(exist.UserGuid.ToString(), Email, exist.DomainId, true, System.Guid.NewGuid(), null, null);
                                nResult = CreateUserEx(UserGuid, Email, "", Email.Trim(), random, DomainId, false, desc);
                            }
                        }
                    }
                }

                if (null == nResult || false == nResult.Success)
                    return null;

                // Default folders and visible home directory follow the domain's group policy; a
                // physical folder is always created.
                if (false == CreateHomeStorage(DomainId, UserGuid, AdminId, Email, user.GladGroupPolicy.CreateDefaultDir(DomainId), user.GladGroupPolicy.VisibleHomeDir(DomainId), false))
                {
                    DeleteUser(UserGuid.ToString(), Email, DomainId, true, System.Guid.NewGuid(), null, null);

                    return null;
                }

                // Re-read so the returned object carries the flags parsed from the Description
                // (IsADUser, Sid, InstanceId).
                suser = GetUserObject(UserGuid);

                return suser;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Creates a user's home folder in the domain's sub-user storage and registers it as the
        /// user's home store. The folder name depends on guest status, visibility policy, the
        /// SamHomeDirName policy and, for Jalmelio packages, a container template. The descriptor
        /// is written even when no folder is made (personal drives disabled or NoPhysicalFolder).
        /// Returns true only when that descriptor write succeeds.
        /// </summary>
        private static bool CreateHomeStorage(Guid DomainId, Guid UserGuid, Guid AdminId, string Email, bool CreateDefaultDir, bool VisibleHomeStore, bool NoPhysicalFolder = false)
        {
            bool GuestStorage = false;
            bool PublicContainer = false;
            SingleUser UserObject = GetUserObject(UserGuid);
            if (null == UserObject)
            {
                System.Diagnostics.Trace.WriteLine("[Auth]CreateHomeStorage:failed to get user:" + Email);
                return false;
            }

            // The user must already exist, because guest status and directory fields are read from
            // the stored account.
            if (UserObject.IsGuest)
                GuestStorage = true;

            // The domain's storage configuration XML; without it no home store can be made.
            string xml = user.GladCloudDomain.GetSubUserStorageConfig(DomainId);
            if (string.IsNullOrEmpty(xml))
            {
                System.Diagnostics.Trace.WriteLine("[Auth]CreateHomeStorage:failed to get home store config:" + Email);
                return false;
            }

            VelteZoDescriptor gladstore = new VelteZoDescriptor();
            gladstore.fromXml(xml);

            // All storage calls run with an identity ticket for AdminId, not for the user.
            VelteZo.WcfClientLibStorage wc = new VelteZo.WcfClientLibStorage(AccessTicket.GetIdentityTicket(1, AdminId), gladstore.RawXml);
            string homeDirName = "";

            // Guests never get the visible "Users/…" folder; their folder is named from the GUID
            // unless the domain shows names, in which case the email is used.
            if (GuestStorage)
            {
                if (!GladGroupPolicy.VisibleHomeDirName(DomainId))
                    homeDirName = GetHomeDirName(UserGuid.ToString());
                else
                    homeDirName = GetHomeDirName(Email);
            }
            else
            {
                // A visible home store puts the folder under "Users/", e.g. "A.B@C" becomes
                // "Users/a_b_c".
                if (VisibleHomeStore)
                {
                    homeDirName = GetVisibleHomeDirName(Email);
                }
                else
                {
                    if (!GladGroupPolicy.VisibleHomeDirName(DomainId))
                        homeDirName = GetHomeDirName(UserGuid.ToString());
                    else
                        homeDirName = GetHomeDirName(Email);
                }


                // With "SamHomeDirName" on, a value without '@' (such as the sAMAccountName
                // ImportLDAPUser passes) is used verbatim as the folder name, without sanitising
                // or prefix.
                if (ClusterSettings.GetUserBooleabValue(DomainId, "SamHomeDirName", false, "group_policy") && false == Email.Contains("@"))
                homeDirName = Email;
              
                // Jalmelio packages can place each user in a standalone container named from a
                // template; this only applies to non-guests.
                if (TallanorCloud.IsJalmelioPackage())
                {
                    string t5 = ClusterSettings.GetSingleUserSetting(DomainId, "ContainerTemplate", "group_policy");
                    PublicContainer = ClusterSettings.GetUserBooleabValue(DomainId, "StandaloneContainer", false, "group_policy");

                    if (PublicContainer)
                    {
                        if (false == string.IsNullOrEmpty(t5))
                        {
                            // "{email}" is replaced by the Email argument, which may be an account
                            // name rather than an address.
                            homeDirName = t5.Replace("{email}", Email);

                            if (UserObject.IsADUser)
                            {
                                // Directory users can also use "{samaccountuser}" (field 5) and
                                // "{upn}" (field 2) of their Description; placeholders with no
                                // matching field are left in the name.
                                string[] ss5 = UserObject.Description.Split(new char[] { ';' });
                                if(ss5.Length >=6)
                                    homeDirName = homeDirName.Replace("{samaccountuser}", ss5[5]);


                                if (ss5.Length >= 3)
                                    homeDirName = homeDirName.Replace("{upn}", ss5[2]);
                            }
                        }

                        // "##" marks a standalone container name; it is stripped again when the
                        // name becomes the bucket. Example: template "{samaccountuser}" with field
                        // 5 "jdoe" gives "##jdoe", and the bucket becomes "jdoe".
                        homeDirName = "##" + homeDirName;

                    }
                }

            }


            // Personal drives are allowed by default. On the Servo edition they need the
            // "AllowPersonalDrive" policy, which defaults to false.
            bool AllowPersonalDrive = true;
            if (user.TallanorCloud.IsServoEdition())
            {
                AllowPersonalDrive = ClusterSettings.GetUserBooleabValue(DomainId, "AllowPersonalDrive", false, "group_policy");
            }

            if (AllowPersonalDrive)
            {
                if (false == NoPhysicalFolder)
                {

                    // If direct creation fails, the parent (first path segment) is created and the
                    // call retried. If that also fails, the folder counts as created when the
                    // parent listing already contains the second segment. Example "Users/jdoe":
                    // create "Users", retry, then look for "jdoe" in the listing.
                    Result nr = wc.Storage_MkDir(homeDirName);
                    if (false == nr.Success)
                    {
                        string[] subdir = homeDirName.Split(new char[] { '/' });
                        wc.Storage_MkDir(subdir[0]);
                        nr = wc.Storage_MkDir(homeDirName);
                        if (false == nr.Success)
                        {
                            // The listing covers the parent only, and the name match ignores case.
                            DirResult dirr = wc.Storage_Dir(subdir[0], null, 0, true);
                            if (dirr.Success)
                            {
                                if (null != dirr.Contents)
                                {
                                    foreach (FileNode node in dirr.Contents)
                                    {
                                        if (0 == string.Compare(node.Key, subdir[1], true))
                                        {
                                            nr.Success = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (false == nr.Success)
                    {
                        System.Diagnostics.Trace.WriteLine("[Auth]CreateHomeStorage:failed to create home store:" + Email+ "," +nr.Reason + "," +homeDirName);
                        return false;
                    }
                }

                // In a standalone container, later folder calls go to the container as bucket, so
                // the storage client is rebuilt from the updated descriptor.
                if (PublicContainer)
                {
                    gladstore.Bucket = homeDirName.Substring(2);
                    wc = new VelteZo.WcfClientLibStorage(AccessTicket.GetIdentityTicket(1, AdminId), gladstore.RawXml);
                }

                // Default folders are versioned descriptors when the domain forces versioning,
                // otherwise plain folders whose creation results are ignored.
                if (CreateDefaultDir)
                {
                    if (GladTeamControl.ForceVersioned(DomainId))
                    {
                        MkVersionedDir(UserGuid, "Documents", wc, homeDirName);
                        MkVersionedDir(UserGuid, "Pictures", wc, homeDirName);
                    }
                    else
                    {

                        wc.Storage_MkDir(homeDirName + "/Documents");
                        wc.Storage_MkDir(homeDirName + "/Pictures");

                    }
                }
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("[Auth]CreateHomeStorage:no personal drive:" + Email);
            }

            // The home-store descriptor points at homeDirName in the domain's storage, published
            // by AdminId; it is written even when no folder was created above.
            VelteZoDescriptor homeStoreDescriptor = new VelteZoDescriptor();
            homeStoreDescriptor.Guid = user.Common.HomeStorageServiceGuid.ToString();
            homeStoreDescriptor.Publisher_UserGuid = AdminId.ToString();
            homeStoreDescriptor.Publisher_NvGuid = new Guid().ToString();
            homeStoreDescriptor.Folder = homeDirName;
            homeStoreDescriptor.ServiceType = (int)ServiceClass.TallanorCloudTeamConfig;
            homeStoreDescriptor.StorageName = gladstore.StorageName;

            // Stored under the well-known home-store key, so a later write replaces the user's
            // previous home store; only a positive return code counts as success.
            int iRet = DB.xaf_put_named_value2(UserGuid, homeStoreDescriptor.Guid.ToString(), homeStoreDescriptor.toXml(), "service_storage");//The storageguid
            if (false == (0 < iRet))
            {
                System.Diagnostics.Trace.WriteLine("[Auth]CreateHomeStorage:failed to create home store:" + Email + ",fauled m to add store");
               
                return false;
            }

            System.Diagnostics.Trace.WriteLine("[Auth]CreateHomeStorage:home stored:" + Email + ",created");
            return true;
        }

        /// <summary>
        /// Returns false only when the domain is at or over its user plan and an automatic plan
        /// upgrade fails. The plan defaults to 3 users; the count excludes guests when both counts
        /// are available.
        /// </summary>
        public static bool VerifyUserQuota(Guid DomainId)
        {
            string planSetting = ClusterSettings.GetSingleUserSetting(DomainId, "UserPlan", "acct_info");

            // A plan setting that is not a number sets Plan to 0 through TryParse, so every check
            // then tries an upgrade.
            int Plan = 3;
            int currentUsers = 0;

            if (false == string.IsNullOrEmpty(planSetting))
            {
                int.TryParse(planSetting, out Plan);
            }

            currentUsers = GladCloudDomain.GetDomainUserCount(DomainId);
            int guestUsers = GladCloudDomain.GetDomainGuestUserCount(DomainId);

            // If either count is unavailable (-1), the full user list is counted instead, and
            // guests are included in that count.
            if (-1 == currentUsers || -1 == guestUsers)
            {
                List<SingleUser> users = user.GladCloudDomain.GetDomainUsers(DomainId);
                if (null != users)
                    currentUsers = users.Count;
            }
            else
            {
                // Example: 7 users with 2 guests count as 5.
                currentUsers = currentUsers - guestUsers;
            }

            // With Plan 5 and 5 counted users, the domain is full and an upgrade by one is
            // requested; any result other than -1 lets creation go ahead.
            if (currentUsers >= Plan)
            {
                if (-1 == GladCloudDomain.AutoUpgradeUserPlan(DomainId.ToString(), 1, false))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns how many more guests the domain may have: two guests per paid user (three for
        /// installed apps) minus current guests. A missing or zero plan gives 0. The result can be
        /// negative when a domain already has more guests than allowed. DomainId must be a GUID
        /// string or new Guid throws.
        /// </summary>
        public static int GetAvaliableGuestQuota(string DomainId)
        {
            string planSetting = ClusterSettings.GetSingleUserSetting(new System.Guid(DomainId), "UserPlan", "acct_info");

            int Plan = 0;
            int GaustPlan = 0;

            if (string.IsNullOrEmpty(planSetting))
                return 0;

            int.TryParse(planSetting, out Plan);
            if (Plan == 0)
                return 0;

            // Example: plan 10 on a non-installed deployment allows 20 guests; with 4 existing the
            // result is 16.
            if (TallanorCloud.IsInstalledApp())
            {
                GaustPlan = Plan * 3;
            }
            else
            {
                GaustPlan = Plan * 2;
            }

            // A null guest list leaves the full allowance.
            List<SingleUser> users = user.GladCloudDomain.GetDomainGuestUsers(new System.Guid(DomainId));
            if (null != users)
                GaustPlan -= users.Count;

            return GaustPlan;
        }

        /// <summary>
        /// Builds the six-field directory Description for an entry, in the same layout
        /// CreateUserFromADUser writes: marker;DomainId;username;SID;objectGUID;sAMAccountName. The
        /// username is the UPN when present, else the mail attribute.
        /// </summary>
        public static string GetUserDescriptionFromDE(DirectoryEntry ADUser, string DomainId)
        {
            string email = ADUser.Properties["mail"].Value as string;
            string FullName = ADUser.Properties["name"].Value as string;
            string givenName = ADUser.Properties["givenName"].Value as string;
            string lastName = ADUser.Properties["SN"].Value as string;

            // "*" is kept when objectSid is missing or unreadable.
            string sid = "*";

            try
            {
                byte[] sidBytes = ADUser.Properties["objectSid"].Value as byte[];
                SecurityIdentifier objectSid = new SecurityIdentifier(sidBytes, 0);
                sid = objectSid.ToString();
            }
            catch (Exception)
            {
            }

            if (string.IsNullOrEmpty(givenName))
                givenName = ADUser.Properties["sAMAccountName"].Value as string;

            if (string.IsNullOrEmpty(lastName))
                lastName = ADUser.Properties["sAMAccountName"].Value as string;

            // The UPN is preferred because mail may be absent; if both are empty the field stays
            // empty.
            string UPN = ADUser.Properties["userPrincipalName"].Value as string;

            string username;

            //if one can not find the email, fall back to the UPN
            if (false == string.IsNullOrEmpty(UPN))
                username = UPN;
            else
                username = email;

            // The last field is appended from the attribute as-is; a missing sAMAccountName adds
            // an empty field but keeps the count at six.
            string sampleDesc =  "18C17928-BD40-4ABC-ADD3-D90BD2D4AF37;" + DomainId + ";" + username + ";" + sid + ";" + ADUser.Guid + ";" + ADUser.Properties["sAMAccountName"].Value;

            return sampleDesc;
        }
        /// <summary>
        /// Creates a local account from a directory entry, using the entry's GUID as user id. It
        /// checks the user quota, derives names, email and the Description record, and copies LDAP
        /// home-drive settings to the user before creation. After CreateUserEx it sets the default
        /// quota and markers, and returns the new row, or null with Reason set.
        /// </summary>
        public static DBUser CreateUserFromADUser(DirectoryEntry ADUser, string DomainId, string username, string Password, string friendlyDomain, ref string Reason, bool CreateHomeDir, bool CreateDefaultDir = true)
        {
            string email = ADUser.Properties["mail"].Value as string;
            string FullName = ADUser.Properties["name"].Value as string;
            string givenName = ADUser.Properties["givenName"].Value as string;
            string lastName = ADUser.Properties["SN"].Value as string;

            string sid = "*";

            // DomainId must be a GUID string; this call is outside the try, so a malformed id
            // throws to the caller.
            if (false == VerifyUserQuota(new System.Guid(DomainId)))
            {
                Reason = "Exceeds user quota";
                return null;
            }

            // An unreadable SID keeps "*", as in GetUserDescriptionFromDE.
            try
            {
                byte[] sidBytes = ADUser.Properties["objectSid"].Value as byte[];
                SecurityIdentifier objectSid = new SecurityIdentifier(sidBytes, 0);
                sid = objectSid.ToString();
            }
            catch (Exception)
            {
            }


            if (string.IsNullOrEmpty(givenName))
                givenName = ADUser.Properties["sAMAccountName"].Value as string;

            if (string.IsNullOrEmpty(lastName))
                lastName = ADUser.Properties["sAMAccountName"].Value as string;

            string UPN = ADUser.Properties["userPrincipalName"].Value as string;


            // Email falls back from mail to the UPN (adding "@" and friendlyDomain when it has no
            // '@'), then to the full name plus "@" and friendlyDomain.
            if (string.IsNullOrEmpty(email))
            {
                email = ADUser.Properties["userPrincipalName"].Value as string;
                if (string.IsNullOrEmpty(email))
                {
                    email = FullName + "@" + friendlyDomain;
                }
                else
                {
                    if (-1 == email.IndexOf('@'))
                        email = email + "@" + friendlyDomain;
                }
            }


            //if one can not find the email, fall back to the UPN
            if (false == string.IsNullOrEmpty(UPN))
                username = UPN;
            else
                username = email;

            // The username argument was replaced just above by the UPN or the derived email, so
            // the value passed in never reaches this record.
            string sampleDesc =  "18C17928-BD40-4ABC-ADD3-D90BD2D4AF37;" + DomainId + ";" + username + ";" + sid + ";" + ADUser.Guid + ";" + ADUser.Properties["sAMAccountName"].Value;

            try
            {
                // These settings are written to ADUser.Guid before the row exists because
                // CreateUserEx(DirectoryEntry, …) reads the user-level "RootHomeDrive" when
                // deciding where the AD home goes.
                if (ClusterSettings.GetUserBooleabValue(new System.Guid(DomainId), "use_ldap_homedrv", false, "ldap"))
                {
                    string  copSetting = ClusterSettings.GetSingleUserSetting(new System.Guid(DomainId), "RootHomeDrive", "group_policy");
                    if (false == string.IsNullOrEmpty(copSetting))
                        ClusterSettings.AddOrUpdateUserSetting(ADUser.Guid, "RootHomeDrive", copSetting, "acct_info");


                    string personalDriveName = ClusterSettings.GetSingleUserSetting(ADUser.Guid, "RootDriveName", "acct_info");
                    if (string.IsNullOrEmpty(personalDriveName))
                    {
                        System.Diagnostics.Trace.WriteLine("[CADUser]no personal home drive:" + ADUser.Guid);
                        personalDriveName = ClusterSettings.GetSingleUserSetting(new System.Guid(DomainId), "RootDriveName", "group_policy");
                        if (false == string.IsNullOrEmpty(personalDriveName))
                        {
                            System.Diagnostics.Trace.WriteLine("[CADUser]set personal home drive:" + ADUser.Guid + "," + personalDriveName);
                            ClusterSettings.AddOrUpdateUserSetting(ADUser.Guid, "RootDriveName", personalDriveName, "acct_info");
                        }
                    }
                }

                // Forwards to the DirectoryEntry overload, which creates the row and, when
                // requested, the home store; its Reason is passed back through the ref parameter.
                if (false == CreateUserEx(ADUser, ADUser.Guid, givenName, lastName, email, Password, CreateHomeDir, sampleDesc, new System.Guid(DomainId), ref Reason, CreateDefaultDir))
                {
                    return null;
                }

                int UserPlan = 0;
                // The default quota is the domain's "DefaultHomeSize" policy; a missing or
                // non-numeric value gives 0.
                string userPlanStr = ClusterSettings.GetSingleUserSetting(new System.Guid(DomainId), "DefaultHomeSize", "group_policy");
                if (false == string.IsNullOrEmpty(userPlanStr))
                {
                    int.TryParse(userPlanStr, out UserPlan);
                }

                QuotaTable.SetUserQuota(ADUser.Guid, UserPlan);

                DB.xaf_put_named_value2(ADUser.Guid, "ProductType", "team", "acct_info");
                DB.xaf_put_named_value2(ADUser.Guid, "HasStorage", "true", "acct_info");

                // Returns the stored row, so callers see values as CreateUserEx normalised them.
                return UserTable.GetUserByUserId(ADUser.Guid);

            }
            catch (Exception ex)
            {
                Reason = "Create user entry, exception:" + ex.Message;
                return null;
            }
        }


        /// <summary>
        /// Creates the row for a directory user, then, when CreateHomeDir is set, its home store.
        /// With the LDAP home-drive setting on and a homeDirectory present, the AD home becomes
        /// either the home store or an extra named drive beside a local home store. Otherwise a
        /// local home store is created. A failed local home store deletes the new account; a failed
        /// AD descriptor write does not.
        /// </summary>
        public static bool CreateUserEx(DirectoryEntry ADUser, Guid UserGuid, string FirstName, string LastName, string Email, string Password, bool CreateHomeDir, string Desc, Guid DomainId, ref string Reason, bool CreateDefault)
        {
            Reason = "";

            string homeDrive = ADUser.Properties["homeDrive"].Value as string;
            string homeDir = ADUser.Properties["homeDirectory"].Value as string; ;

            string userPrincipalName = ADUser.Properties["userPrincipalName"].Value as string;


            //AD settings setting - use ADHomeDrive
            string useADHome = ClusterSettings.GetSingleUserSetting(DomainId, "use_ldap_homedrv", "ldap");
            System.Diagnostics.Trace.WriteLine("[Auth]CreateUserEx:" + Email);

            // The admin id owns the home store. On the Servo edition a missing domain admin falls
            // back to the "default_admin_id" setting, then to the new user's own id.
            string adminId = user.GladCloudDomain.GetDomainAdminId(DomainId.ToString());
            if(null==adminId && TallanorCloud.IsServoEdition())
            {
                string x5 = ClusterSettings.GetSingleSetting("default_admin_id", "default_domain_auth");
                if (string.IsNullOrEmpty(x5))
                    adminId = UserGuid.ToString();
                else
                    adminId = x5;
            }

            // Any null among the required values stops creation with "Value missing.".
            if (null == FirstName || null == LastName || null == Email || null == Password || null == adminId)
            {
                System.Diagnostics.Trace.WriteLine("[Auth]CreateUserEx:" + Email + ", missing value");
                
                Reason = "Value missing.";
                return false;

            }

            // Rows created here are never admins; admin rights are granted separately by the
            // registration path.
            Result nr = CreateUserEx(UserGuid, FirstName, LastName, Email, Password, DomainId, false, Desc);

            if (false == nr.Success)
            {
                //eat the error
                if (0 == string.Compare(nr.Reason, FAILED_REASON.EMAIL_ALREADY_EXIST.ToString(), true))
                {
                    SingleUser exist = GetUserObjectByEmail(Email);
                    if (null != exist)
                    {
                        if (exist.IsGuest)
                        {
                            //delete the uer as one can not invite twice
                            DeleteUser(exist.UserGuid.ToString(), Email, exist.DomainId, true, System.Guid.NewGuid(), null, null);
                            nr = CreateUserEx(UserGuid, FirstName, LastName, Email, Password, DomainId, false, Desc);
                        }
                    }
                }
            }


            if (false == nr.Success)
            {
                Reason = nr.Reason;
                System.Diagnostics.Trace.WriteLine("[Auth]CreateUserEx:" + Email + ", failed:"+nr.Reason);
                return false;
            }

            System.Diagnostics.Trace.WriteLine("[Auth]CreateUserEx:" + Email + ", succeeded:" +nr.Reason);
            try
            {
                if (CreateHomeDir)
                {

                    // Only the exact value "true" (any case) turns this on, and only when the
                    // entry has a homeDirectory.
                    if (false == string.IsNullOrEmpty(useADHome) && 0 == string.Compare(useADHome, "true", true) && false == string.IsNullOrEmpty(homeDir))
                    {
                        System.Diagnostics.Trace.WriteLine("[Auth]CreateUserEx:Use home store:" + Email);

                        string xml = "<StorageDescriptor>";
                        string endpoint = "http://localhost:8080/gladfilesvr/f.svc/";
                        xml += "<Guid>";
                        xml += "F98CC6A0-78EA-4B31-AD79-F4F493AA340C";
                        xml += "</Guid>";
                        xml += "<Name>";
                        xml += "Home Storage";
                        xml += "</Name>";
                        xml += "<Endpoint>";
                        xml += endpoint;
                        xml += "</Endpoint>";
                        xml += "<AccessPoint>";
                        xml += homeDir;
                        xml += "</AccessPoint>";
                        xml += "<UserName>";
                        xml += userPrincipalName;
                        xml += "</UserName>";
                        xml += "<SecretKey>";
                        // The password given to this method is encrypted into the descriptor so
                        // the storage endpoint can reach the home share as the user's UPN.
                        xml += AccessTicket.Encrypt(Password, 1);
                        xml += "</SecretKey>";

                        // Versioning is on unless the domain's "ForceVersioned" account setting is
                        // false.
                        if (ClusterSettings.GetUserBooleabValue(DomainId, "ForceVersioned", true, "acct_info"))
                        {
                            xml += "<InplaceVersioned>";
                            xml += "true";
                            xml += "</InplaceVersioned>";
                        }

                        if (false == string.IsNullOrEmpty(homeDrive))
                        {
                            xml += "<DriveLetter>" + homeDrive.Substring(0, 1) + "</DriveLetter>";
                        }

                        xml += "</StorageDescriptor>";

                        // Layered default: the domain's "RootHomeDrive" (default false), then on
                        // the Servo edition the LDAP "use_ldap_homedrv" flag with that as default.
                        // The user's own "RootHomeDrive" comes last, so a user-level value
                        // overrides both.
                        bool HomeRootDrive = ClusterSettings.GetUserBooleabValue(DomainId, "RootHomeDrive", false, "acct_info");
                        System.Diagnostics.Trace.WriteLine("[CADUserex]SetUserHomeStorage:" + homeDir + ", Domain root drive" + HomeRootDrive.ToString());
                        if (user.TallanorCloud.IsServoEdition())
                        {
                            HomeRootDrive = ClusterSettings.GetUserBooleabValue(DomainId, "use_ldap_homedrv", HomeRootDrive, "ldap");
                            System.Diagnostics.Trace.WriteLine("[CADUserex]SetUserHomeStorage:" + homeDir + ", svr ladp Domain root drive" + HomeRootDrive.ToString());
                        }

                        HomeRootDrive = ClusterSettings.GetUserBooleabValue(UserGuid, "RootHomeDrive", HomeRootDrive, "acct_info");

                        if (HomeRootDrive)
                        {
                            System.Diagnostics.Trace.WriteLine("[CADUserex]CreateUserEx:Use home store, root home store:" + Email);

                            bool CreateDefaultDir = GladGroupPolicy.CreateDefaultDir(DomainId);
                            bool VisibleHomeDir = GladGroupPolicy.VisibleHomeDir(DomainId);
                            // CreateDefault false suppresses the default folders even when group
                            // policy asks for them.
                            if (false == CreateDefault)
                                CreateDefaultDir = false;

                            if (false == CreateHomeStorage(DomainId, UserGuid, new System.Guid(adminId),  Email, CreateDefaultDir, VisibleHomeDir,false))
                            {
                                DeleteUser(UserGuid.ToString(), Email, DomainId, true, System.Guid.NewGuid(), null, null);
                                Reason = "failed to create home folder";
                                return false;
                            }

                            // The drive name comes from the user, then the domain policy, then
                            // "Home Drive".
                            string personalDriveName = ClusterSettings.GetSingleUserSetting(UserGuid, "RootDriveName", "acct_info");
                            if (string.IsNullOrEmpty(personalDriveName))
                                personalDriveName = ClusterSettings.GetSingleUserSetting(DomainId, "RootDriveName", "group_policy");                            
                            
                            if (string.IsNullOrEmpty(personalDriveName))
                                personalDriveName = "Home Drive";
                            System.Diagnostics.Trace.WriteLine("[CADUserex]user personal home drive:" + UserGuid + "," + personalDriveName);
                            xml = xml.Replace("<Name>Home Storage</Name>", "<Name>" + personalDriveName + "</Name>");
                            DB.xaf_put_named_value2(UserGuid, personalDriveName, xml, "service_storage");
                        }
                        else
                        {
                            // Without a root drive, the AD descriptor becomes the home store
                            // itself; no local home folder is made in this case.
                            int iRet = DB.xaf_put_named_value2(UserGuid, user.Common.HomeStorageServiceGuid.ToString(), xml, "service_storage");

                            if (false == (0 < iRet))
                            {
                                Reason = "Failed to link to home storage";
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Default case: a local home store, with default folders and visibility
                        // from group policy.
                        bool CreateDefaultDir = GladGroupPolicy.CreateDefaultDir(DomainId);
                        bool VisibleHomeDir = GladGroupPolicy.VisibleHomeDir(DomainId);
                        if (false == CreateDefault)
                            CreateDefaultDir = false;

                        if (false == CreateHomeStorage(DomainId, UserGuid, new System.Guid(adminId), Email, CreateDefaultDir, VisibleHomeDir, false))
                        {
                            DeleteUser(UserGuid.ToString(), Email, DomainId, true, System.Guid.NewGuid(), null, null);
                            Reason = "failed to create home folder";
                            return false;
                        }

                        System.Diagnostics.Trace.WriteLine("[Auth]CreateUserEx:hore stored:" + Email + ",created");
                    }
                }

                return true;


            }
            catch (Exception ex)
            {

                Reason = "CreateUserEx, exception:" + ex.Message;
                System.Diagnostics.Trace.WriteLine("[Auth]CreateUserEx:hore stored:" + Email + ",exception:" +ex.Message + "," +ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Turns a user id or email into a folder path under the home-store root. It removes
        /// characters Windows forbids in file names, maps '@' and '.' to '_' and lower-cases the
        /// result. Example: "A.B@C" becomes HomeStorageServiceString + "/a_b_c".
        /// </summary>
        private static string GetHomeDirName(string email)
        {
            email = email.Replace("<", "");
            email = email.Replace(">", "");
            email = email.Replace(":", "");
            email = email.Replace("/", "");
            email = email.Replace("\\", "");
            email = email.Replace("|", "");
            email = email.Replace("?", "");
            email = email.Replace("*", "");

            // Mapping '.' avoids folder names ending in a dot and keeps the name the same for GUID
            // input, which has neither character.
            email = email.Replace("@", "_");
            email = email.Replace(".", "_");

            return Common.HomeStorageServiceString + "/" + email.ToLower();
        }

        /// <summary>
        /// Same sanitising as GetHomeDirName, but the folder lives under "Users/". Example: "A.B@C"
        /// becomes "Users/a_b_c".
        /// </summary>
        private static string GetVisibleHomeDirName(string email)
        {
            email = email.Replace("<", "");
            email = email.Replace(">", "");
            email = email.Replace(":", "");
            email = email.Replace("/", "");
            email = email.Replace("\\", "");
            email = email.Replace("|", "");
            email = email.Replace("?", "");
            email = email.Replace("*", "");
            email = email.Replace(".", "_");
            email = email.Replace("@", "_");
            return "Users/" + email.ToLower();
        }


        /// <summary>
        /// Copies the stored fields of a user row into an existing SingleUser without deriving the
        /// directory, guest or trial values GetUserObject adds. The email copied is the lower-cased
        /// column.
        /// </summary>
        public static void CopyDbUser(DBUser dbUser, SingleUser suser)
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
            suser.Description = dbUser.Description;

            // AddOn carries the stored password value encrypted with argument 1, which is the form
            // CreateUserExWithPwdHash decrypts back into a stored password.
            if(false == string.IsNullOrEmpty(dbUser.Password))
                suser.AddOn = AccessTicket.Encrypt(dbUser.Password, 1);
        }
    }
}
