/*
 * Creates guest accounts in the background. AddGuestUsers wraps its arguments in a task item and
 * hands it to AsyncTaskQueue, whose worker thread later calls DoWork. DoWork splits the
 * semicolon-separated address list. For each address, InternalAddGuestUser returns early for an
 * existing user, checks or auto-upgrades the guest quota, and tries to import a matching directory
 * account through TryAddAdUser before creating a local account with a supplied or generated
 * password. The constructor sets all fields, and later code only reads them, while results go to
 * the audit trail and trace output rather than back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Diagnostics;


namespace user
{
    public class AsyncCreateGuestUserTaskItem : IAsyncTaskQueueItem
    {
        /// <summary>
        /// These are set once by the constructor. m_GuestUsers holds the raw address list that
        /// DoWork parses. m_DomainId and m_UserId must be GUID strings, because they are passed to
        /// new Guid, which throws a FormatException otherwise.
        /// </summary>
        String m_GuestUsers, m_DomainId, m_UserId, m_AccountEmail, m_FullName, m_Pwd, m_ProductType, m_PhyPath;
        bool m_ChangePwd;
        Guid m_BrId;
        HttpRequest m_Request = null;


        /// <summary>
        /// Always returns true once the item is queued. The work runs later on a queue thread, so
        /// whether any account was created can only be seen in the audit trail.
        /// </summary>
        public static bool AddGuestUsers(String Email, String DomainId,
            String UserId, String AccountEmail, String FullName, Guid BrId, HttpRequest h, string Pwd, string ProducType, bool ChangePwd, bool SendEmail = true
            , string PhyPath = null)
        {

            AsyncCreateGuestUserTaskItem t = new AsyncCreateGuestUserTaskItem(Email, DomainId,
            UserId, AccountEmail, FullName, BrId, h, Pwd, ProducType, ChangePwd, SendEmail, PhyPath);

            AsyncTaskQueue.ScheduleTask(t);

            return true;
        }

        bool m_SendEmail = true;

        public AsyncCreateGuestUserTaskItem(String GuestUsers, String DomainId,
            String UserId, String AccountEmail, String FullName,
            Guid BrId, HttpRequest h, string Pwd, string ProducType, bool ChangePwd, bool SendEmail, String PhyPath)
        {
            m_GuestUsers = GuestUsers;
            m_DomainId = DomainId;
            m_UserId = UserId;
            m_AccountEmail = AccountEmail;
            m_FullName = FullName;

            m_BrId = BrId;
            m_Request = h;
            m_Pwd = Pwd;
            m_ProductType = ProducType;
            m_ChangePwd = ChangePwd;

            m_SendEmail = SendEmail;

            // The request's physical path takes precedence, and the PhyPath argument is used only
            // when h is null; the path is read here on the caller's thread.
            if (h != null)
                m_PhyPath = h.PhysicalPath;
            else
            {
                m_PhyPath = PhyPath;
            }

        }

        public bool DoWork()
        {
            // Returns false as soon as one address fails, but the queue ignores this return value.
            return PrivateAddGuestUser(m_GuestUsers);      
        }

        /// <summary>
        /// Escapes characters that are special in LDAP search filters as a backslash plus two hex
        /// digits, so an address cannot change the structure of the filter. For example, "a*(b)"
        /// becomes "a\2a\28b\29"; null is returned as null.
        /// </summary>
        static string EscapeLdapFilterValue(String value)
        {
            if (value == null)
                return value;

            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Treats the address as a distribution group when any entry whose cn equals it has at
        /// least one member value. An invalid directory configuration or a failed search gives
        /// false, and an error on one result only skips that result.
        /// </summary>
        bool IsDistGroup(GladLDAP Ldap, String email)
        {

            try
            {
                if (Ldap.HasValidConfig == false)
                    return false;

                using (System.DirectoryServices.SearchResultCollection results = Ldap.Search("(cn=" + EscapeLdapFilterValue(email) + ")", System.DirectoryServices.SearchScope.Subtree, 500))
                {
                    foreach (System.DirectoryServices.SearchResult result in results)
                    {

                        // access the properties          
                        try
                        {
                            System.DirectoryServices.DirectoryEntry entry = result.GetDirectoryEntry();


                            int size = entry.Properties["member"].Count;
                            if (size != 0)
                                return true;

                        }
                        catch (Exception)
                        {
                        }

                    }

                }

            }
            catch (Exception)
            {
                // Could be an attr issue 

            }

            return false;
        }

        /// <summary>
        /// Audit entries are recorded against the requesting admin, not the guest. Any failure,
        /// including a domain id that is not a GUID, is swallowed so that auditing never stops the
        /// task.
        /// </summary>
        public void AddOperationAudit(AuditAction Action, String Audit)
        {
            try
            {
                GladAuditTraceMgr.AddAuditTrace(new Guid(this.m_DomainId),
                    m_UserId, m_AccountEmail, m_FullName, Action.ToString(), Audit);
            }
            catch (Exception)
            {

            }
        }



        /// <summary>
        /// Returns true when the address is a distribution group, in which case nothing is
        /// imported, or when a directory match by mail or userPrincipalName is imported and flagged
        /// as a guest. A failed import returns false at once without trying later matches, while an
        /// exception on one match moves on to the next.
        /// </summary>
        bool TryAddAdUser(String Email)
        {

            GladLDAP Ldap = new GladLDAP(new Guid(m_DomainId));

            if (Ldap.HasValidConfig == false)
                return false;


            if (IsDistGroup(Ldap, Email))
            {
                return true;
            }


            try
            {
                string escapedEmail = EscapeLdapFilterValue(Email);

                using (System.DirectoryServices.SearchResultCollection results = Ldap.Search("(|(mail=" + escapedEmail + ")(userPrincipalName=" + escapedEmail + "))", System.DirectoryServices.SearchScope.Subtree, 500))
                {
                    foreach (System.DirectoryServices.SearchResult result in results)
                    {

                        // access the properties          
                        try
                        {
                            System.DirectoryServices.DirectoryEntry entry = result.GetDirectoryEntry();


                            string UPN = (String)entry.Properties["userPrincipalName"].Value;

                            // The import uses the entry's userPrincipalName rather than the
                            // searched address, so an account found by its mail attribute is
                            // imported under its principal name.
                            GuidResult r = FenlaLix.ImportAdUserByUPN(new Guid(m_DomainId), UPN, 1, null, false);
                            if (r.Success == false)
                                return false;


                            // Update as a guest user
                            ClusterSettings.AddOrUpdateUserSetting(r.Guid, "GuestUser", "true", "acct_info");


                            if (m_SendEmail)
                            {
                                try
                                {
                                    // No password is mailed to directory users; the placeholder
                                    // text tells them to use their existing directory password.
                                    EmailUtils.SendWelcomeGuestUserEmail(m_BrId, null, Email, Email, "[Your AD Password:the same alpha numeric password used to logon to your PC or email]", null, m_PhyPath, m_AccountEmail);
                                }
                                catch (Exception excep)
                                {
                                    Trace.WriteLine("[TryAddAdUser]send email,xcep-1:" + excep.Message);
                                }
                            }

                            AddOperationAudit(AuditAction.Add_Guest_User, Email);

                            return true;
                        }
                        catch (Exception excep)
                        {
                            Trace.WriteLine("[TryAddAdUser]excep-1:" + excep.Message);
                        }

                    }
                }
            }
            catch (Exception excep)
            {
                Trace.WriteLine("[TryAddAdUser]excep-2:" + excep.Message);
            }


            return false;
        }

        /// <summary>
        /// Order matters here. Existing users short-circuit before any quota check, and directory
        /// import is tried before local creation, so a directory user never gets a generated
        /// password.
        /// </summary>
        bool InternalAddGuestUser(String Email)
        {
            // Check if the user already in database
            SingleUser u = FenlaLix.GetUserObjectByEmailEx(Email);
            if (u != null)
            {
                return true;
            }
            
            // With limited guest licences and no free slot, one plan upgrade is requested. A
            // result of -1 fails this address; any other value lets creation continue.
            if ((GladEntProfile.UnlimitedGuestLicense() == false) && (GetAvaliableGuestQuota() <= 0))
            { 
                // try to upgrade

                int limit = GladCloudDomain.AutoUpgradeUserPlan(m_DomainId, 1, false);

                if (limit == -1)
                {
                    System.Diagnostics.Trace.WriteLine("[InternalAddGuestUser]Exceed quota");
                    AddOperationAudit(AuditAction.Add_Guest_User, Email +", Failed, Exceed Quota");
                    return false;                   
                }

            }

            if (TryAddAdUser(Email))
                return true;

            // When the package check is true, an address at the first paired domain is retried
            // with the second paired domain substituted, compared in lower case.
            if (TallanorCloud.IsHPPackage())
            {
                if (Email.ToLower().EndsWith("@hp.example"))
                {
                    string hpeEmail = Email.ToLower().Replace("@hp.example", "@hpe.example");


                    if (TryAddAdUser(hpeEmail))
                        return true;
                }
            }

            if (TallanorCloud.IsHPPackage())
            {
                // The address is split on '@' and only used when there are exactly two parts. The
                // domain is then swapped between the two paired domains in either direction, using
                // a case-insensitive match.
                string[] parts = Email.Split(new char[] { '@' });
                if (parts.Length == 2)
                {

                    if (String.Compare(parts[1], "hp.example", true) == 0)
                    {
                        string newEmail = parts[0] + "@" + "hpe.example";
                        if (TryAddAdUser(newEmail))
                            return true;
                    }
                    else if (String.Compare(parts[1], "hpe.example", true) == 0)
                    {
                        string newEmail = parts[0] + "@" + "hp.example";
                        if (TryAddAdUser(newEmail))
                            return true;
                    }

                }
            }


            // A non-empty password supplied by the caller overrides the generated one.
            String Pwd = Common.GeneratePassword(8, 0);
            if (String.IsNullOrEmpty(m_Pwd) == false)
                Pwd = m_Pwd;

             // The new account gets storage plan "0", the guest flag, and home-directory sharing
             // disabled. A forced password reset is added only when m_ChangePwd is set.
             List<NamedValue> list = new List<NamedValue>();

             NamedValue nv = new NamedValue();
             nv.Name = "StoragePlan";
             nv.Value = "0";
             list.Add(nv);

            nv = new NamedValue();
            nv.Name = "ProductType";
             nv.Value = m_ProductType;
             list.Add(nv);

             nv = new NamedValue();
             nv.Name = "GuestUser";
             nv.Value = "true";
             list.Add(nv);

             nv = new NamedValue();
             nv.Name = "DisableHomeDirShare";
             nv.Value = "True";
             list.Add(nv);


             if (m_ChangePwd)
             {
                 nv = new NamedValue();
                 nv.Name = "MustResetPwd";
                 nv.Value = "True";
                 list.Add(nv);
             }

              

            try
            {
                Result guidr = FenlaLix.CreateUser(new Guid(m_DomainId),
                    new Guid(m_UserId), // Crreated by, the admin's guid
                Email, "", Email, Pwd,
                false, true, list, false, true, true /* suppress update usage */);

                // A null or unsuccessful result is only audited, and the method still returns
                // true. Only an exception makes it return false and stop the remaining addresses.
                if (guidr == null)
                {
                    AddOperationAudit(AuditAction.Add_Guest_User, Email + ", Failed, Creation Failed.");
                }
                else if (guidr.Success == false)
                {
                    AddOperationAudit(AuditAction.Add_Guest_User, Email + ", Failed, " + guidr.Reason);
                }
                else
                {
                    if (m_SendEmail)
                    {
                        try
                        {
                            EmailUtils.SendWelcomeGuestUserEmail(m_BrId, null, Email, Email, Pwd, null, m_PhyPath, m_AccountEmail);
                        }
                        catch (Exception excep)
                        {
                            Trace.WriteLine("[TryAddAdUser]send email,xcep-1:" + excep.Message);
                        }
                    }


                    AddOperationAudit(AuditAction.Add_Guest_User, Email);

                    try
                    {
                        // guidr.Context holds the new user's id as a GUID string. A failure to
                        // record the creator is ignored and does not undo the account.
                        ClusterSettings.AddOrUpdateUserSetting(new Guid(guidr.Context), "CreatedByUID", m_UserId, "acct_info");
                        ClusterSettings.AddOrUpdateUserSetting(new Guid(guidr.Context), "CreatedByEmail", m_AccountEmail, "acct_info");
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            catch (Exception excep)
            {
                AddOperationAudit(AuditAction.Add_Guest_User, Email + ", failed, excep:"+ excep.Message);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Free guest slots are a multiple of the UserPlan setting minus the current guests. With
        /// UserPlan "10" and 4 guests, an installed app gives 30 - 4 = 26, otherwise 20 - 4 = 16. A
        /// missing, unparsable or zero plan gives 0, which the caller treats as no free slot.
        /// </summary>
        int GetAvaliableGuestQuota()
        {
            // the cluster will auto adjust this number on the first create
            String limit = ClusterSettings.GetSingleUserSetting (new Guid(m_DomainId), "UserPlan", "acct_info");

            int iLimit = 0;
            int remain = 0;

            if (String.IsNullOrEmpty(limit))
                return 0;

            else
            {
                int.TryParse(limit, out iLimit);

                if (iLimit == 0)
                    return 0;  // we don't know


                if (TallanorCloud.IsInstalledApp())
                {
                    remain = iLimit * 3;
                }
                else
                {
                    remain = iLimit * 2;
                }

                List<SingleUser> Lsu = GladCloudDomain.GetDomainGuestUsers(new Guid(m_DomainId));

                // Seems like Users are not properly exposed through HostedCompany.GetDomainUsers
                // Just use my query instead
                if (Lsu != null)
                    remain -= Lsu.Count;

                return remain;
            }
        }

        bool PrivateAddGuestUser(String Email)
        {
            string[] parts = Email.Split(new char[] { ';' });
            // Main loop
            foreach (string e in parts)
            {
                if (String.IsNullOrEmpty(e))
                {
                    continue;
                }

                string newEmail = e.Trim();
                int st=e.IndexOf("<");
                int ed = e.IndexOf(">");
                if (st != -1 && ed != -1)
                {
                    newEmail = e.Substring(st+1, ed - st-1);
                }

                if (InternalAddGuestUser(newEmail) == false)
                    return false;
            }

            return true;
        }
    }
}
