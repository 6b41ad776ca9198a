using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Net.Sockets ;
using System.Text ;
using System.Diagnostics;
using System.Runtime.InteropServices ;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace user
{
    /// <summary>
    /// There are three ways to build an instance: by domain id from stored settings, from a raw
    /// encrypted record, or from explicit values. Only the domain-id form also reads NoRetryLogin
    /// and sets up the group cache, and only the last form reads no encrypted settings.
    /// </summary>
    public class GladLDAP
    {
        /// <summary>
        /// Key for every per-domain settings read (ldap_endpoint, TryGC, ForestRoot and the
        /// multi-domain check). Only the Guid constructor assigns it.
        /// </summary>
        public Guid m_DomainId;
        /// <summary>
        /// Becomes true once a stored record decodes into at least four lines, or once a domain
        /// list loads. The explicit-values constructor never assigns it, so it stays false there
        /// and GetUserGroupByEmailOrUPN returns null for such instances.
        /// </summary>
        public bool m_HasVailidConfig;
        public bool HasValidConfig
        {
            get
            {
                return m_HasVailidConfig;
            }
        }

        /// <summary>
        /// Host name, optionally followed by a port. SwitchFromGC removes a ":3268" suffix from it,
        /// and LDAPEndPoint puts the protocol in front of it.
        /// </summary>
        public string m_LDAPSvr = "";
        public string m_User = "";
        public string m_Pwd = "";
        /// <summary>
        /// Domain in DN form, e.g. "corp.local" is held as "DC=corp,DC=local". It forms the tail of
        /// every bind path built here.
        /// </summary>
        public string m_Domain = "";
        /// <summary>
        /// Domain in dotted form, used in traces, in the prefix check of GetDirectoryEntryBySam and
        /// in matching by SetStickyDomain.
        /// </summary>
        public string m_FDomain = "";
        /// <summary>
        /// OU prefix that only Search uses; it is placed ahead of m_SCopeOU + m_Domain. SetOU
        /// builds it so that it ends in a comma whenever it is not empty.
        /// </summary>
        public string m_OUText = "";
        /// <summary>
        /// Joined straight onto m_Domain in bind paths, so when set it must end in a comma. Both
        /// loaders add the comma, while the explicit constructor stores the value as given.
        /// </summary>
        public string m_SCopeOU = ""; // 不是模糊的scope
        public string m_LDAPProtocol = "LDAP://";
        /// <summary>
        /// With None, entries are built with the three-argument DirectoryEntry constructor.
        /// Otherwise this value is passed as the fourth argument. The loaders set Encryption when
        /// the record's fifth line is "true".
        /// </summary>
        public AuthenticationTypes m_AuthType = AuthenticationTypes.None;
        /// <summary>
        /// When true, a failed direct login is retried against the global catalog port. It is read
        /// from the TryGC setting.
        /// </summary>
        public bool m_TryGC = false;

        /// <summary>
        /// When set, lookups, searches, domain selection and the authentication entry points pass
        /// their work to this object instead of binding here.
        /// </summary>
        public GladADForest m_Forest = null;

        /// <summary>
        /// Set only when the NoRetryLogin cluster setting equals "true" in any letter case.
        /// </summary>
        public bool m_NoRetry = false;
        /// <summary>
        /// Loads the stored endpoint first, so the instance passed to the group cache already holds
        /// its configuration. A failure reading NoRetryLogin is only traced and leaves m_NoRetry
        /// false.
        /// </summary>
        public GladLDAP(Guid DomainId)
        {
            m_DomainId = DomainId;
            m_HasVailidConfig = LoadLDAPEndPoint();//it returns isvalidconfig
            try
            {
                string nr = ClusterSettings.GetSingleSetting("NoRetryLogin", "cluster_settings");
                if (!string.IsNullOrEmpty(nr) &&
                    string.Compare(nr, "true", true) == 0)
                    m_NoRetry = true;
            }
            catch (Exception ee)
            {
                Trace.WriteLine("[LDAP]load no retry excep:" + ee.Message);
            }
            GladGroupCache.InitLDAPGroupCache(this);
        }

        /// <summary>
        /// Decodes a caller-supplied encrypted record instead of the stored ldap_endpoint setting.
        /// It does not read NoRetryLogin or set up the group cache.
        /// </summary>
        public GladLDAP(string Config)
        {
            m_HasVailidConfig = LoadLDAPEndPoint(Config);
        }

        /// <summary>
        /// Stores every value as given, with no decoding or checks. OU becomes m_SCopeOU, so the
        /// caller must supply its trailing comma.
        /// </summary>
        public GladLDAP(string LDAPSvr, string User, string Pwd, string FDomain, string Domain, string OU, string OuText, string LDAPProtocol)
        {
            m_LDAPSvr = LDAPSvr;
            m_User = User;
            m_Pwd = Pwd;
            m_Domain = Domain;
            m_FDomain = FDomain;
            m_SCopeOU = OU;	// 不是模糊的scope，是为了防止其他OU的账户攻击管理员
            m_OUText = OuText;
            m_LDAPProtocol = LDAPProtocol;

            Trace.WriteLine("[LDAP]Initializeing:" + LDAPSvr + "," + FDomain);

            try
            {
                string nr = ClusterSettings.GetSingleSetting("NoRetryLogin", "cluster_settings");
                if (!string.IsNullOrEmpty(nr) &&
                    string.Compare(nr, "true", true) == 0)
                {
                    m_NoRetry = true;
                }
            }
            catch (Exception ee)
            {
                Trace.WriteLine("[LDAP]load no retry excep:" + ee.Message);
            }
        }

        /// <summary>
        /// Escapes backslash, asterisk, parentheses and NUL as a backslash plus two hex digits, so
        /// a value is matched literally and not as a wildcard or a nested clause. For example
        /// "a*(b)" becomes "a\2a\28b\29". Null and empty input come back unchanged.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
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
        /// Derives a dotted domain from the entry's distinguishedName and, when it matches one of
        /// GetDomains' friendly domains ignoring case, records it as the user's FromADDomain
        /// setting. Every failure is swallowed.
        /// </summary>
        private void SetStickyDomain(DirectoryEntry entry)
        {
            try
            {
                string distinguishedName = entry.Properties["distinguishedName"].Value as string;
                if (distinguishedName == null)
                    return;

                // Starting one character past the first "DC=" leaves "C=corp", which still splits
                // into two parts, so the first label survives. For example
                // "CN=u,OU=s,DC=corp,DC=local" yields "corp.local". With no "DC=", IndexOf gives
                // -1 and the whole name is used.
                int i = distinguishedName.IndexOf("DC=");
                distinguishedName = distinguishedName.Substring(i + 1);

                string[] DClist = distinguishedName.Split(new char[] { ',' });
                string FD = "";
                foreach (var node in DClist)
                {
                    string[] val = node.Split(new char[] { '=' });
                    // A part without exactly one '=' fires the assert in debug builds and is
                    // skipped in release builds.
                    if (val.Length != 2)
                    {
                        Debug.Assert(false);
                        continue;
                    }

                    if (string.IsNullOrEmpty(FD))
                    {
                        FD = val[1];
                    }
                    else
                    {
                        FD = FD + "." + val[1];
                    }
                }

                if (!string.IsNullOrEmpty(FD))
                {
                    List<GladLDAP> ldaps = GetDomains();
                    if (ldaps != null)
                    {
                        foreach (var ldap in ldaps)
                        {
                            if (string.Compare(ldap.m_FDomain, FD, true) == 0)
                            {
                                ClusterSettings.AddOrUpdateUserSetting(entry.Guid, "FromADDomain", FD, "acct_info");
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
 
        }
 
        /// <summary>
        /// Turns a slash path into OU components and prepends each one, so later nodes come first.
        /// For example "/Sales/East" on an empty m_OUText gives "OU=East,OU=Sales,". Repeated calls
        /// keep prepending to the earlier value.
        /// </summary>
        public void SetOU(string OUText)
        {
            if (string.IsNullOrEmpty(OUText))
                return;

            if (m_Forest != null)
            {
                m_Forest.SetOU(OUText);
            }
            else
            {
                // A bare "/" means the root, so nothing is added.
                if (string.Compare(OUText, "/") == 0)
                    return;

                string[] OUlist = OUText.Split(new char[] { '/' });

                foreach (var node in OUlist)
                {
                    if (!string.IsNullOrEmpty(node))
                        m_OUText = "OU=" + node + "," + m_OUText;
                }
            }
            
        }

        /// <summary>
        /// Replaces both domain forms. m_Domain is rebuilt from empty, e.g. "corp.local" becomes
        /// "DC=corp,DC=local". A forest instead handles the value itself.
        /// </summary>
        public void SetFriendlyDomain(string Domain)
        {
            if (string.IsNullOrEmpty(Domain))
                return;

            if (m_Forest != null)
            {
                m_Forest.SetFriendlyDomain(Domain);
            }
            else
            {
                m_Domain = "";
                m_FDomain = Domain;

                string[] domainparts = Domain.Split(new char[] { '.' });

                for (int Count = 0; Count < domainparts.Length; Count++)
                {
                    if (!string.IsNullOrEmpty(m_Domain))
                        m_Domain += ",";

                    m_Domain = m_Domain + "DC=" + domainparts[Count];
                }
            }
        }

		/// <summary>
		/// Scans every value of the multi-valued objectClass attribute for an exact, case-sensitive
		/// "contact". If the attribute is absent or cannot be read, the result is false.
		/// </summary>
		public bool IsContactEntry(DirectoryEntry adUserObject) 
		{
			try
			{
				int Count = adUserObject.Properties["objectClass"].Count;
				for (int i = 0; i < Count; i++)
				{
					string objclass = (string)adUserObject.Properties["objectClass"][i];
					if (objclass == "contact")
						return true;
				}
			}
			catch (Exception)
			{
			}
			return false;
		}

        public DirectoryEntry GetDirectoryEntryByGuid(string g)
        {
            if (m_Forest != null)
            {
                return m_Forest.GetDirectoryEntryByGuid(g);
            }
            else if (m_AuthType == AuthenticationTypes.None)
                return new DirectoryEntry(LDAPEndPoint + "/" + "<GUID="+g+">", m_User, m_Pwd);
            else
                return new DirectoryEntry(LDAPEndPoint + "/" + "<GUID=" + g + ">", m_User, m_Pwd, m_AuthType);
        }

        /// <summary>
        /// Same as GUID binding, but with a &lt;SID=...&gt; path. The caller owns and disposes the
        /// returned entry.
        /// </summary>
        public DirectoryEntry GetDirectoryEntryBySid(string sid)
        {
            if (m_Forest != null)
            {
                return m_Forest.GetDirectoryEntryBySid(sid);
            }
            else if (m_AuthType == AuthenticationTypes.None)
                return new DirectoryEntry(LDAPEndPoint + "/" + "<SID="+sid+">", m_User, m_Pwd);
            else
                return new DirectoryEntry(LDAPEndPoint + "/" + "<SID="+sid+">", m_User, m_Pwd, m_AuthType);
        }

        /// <summary>
        /// Reading SchemaClassName forces the bind. An unknown SID or a bind error is caught and
        /// reported as not a group. The class name comparison is case-sensitive.
        /// </summary>
        public bool IsGroup(string sid)
        {
            if (m_Forest != null)
            {
                return m_Forest.IsGroup(sid);
            }
            else
            {
                try
                {
                    using (DirectoryEntry entry = GetDirectoryEntryBySid(sid))
                    {
                        if (string.Compare(entry.SchemaClassName, "group") == 0)
                            return true;
                    }
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Reading Guid forces the bind. Any failure returns Guid.Empty, so callers must treat that
        /// value as not found.
        /// </summary>
        public Guid GetGuidFromSid(string sid)
        {
            if (m_Forest != null)
            {
                return m_Forest.GetGuidFromSid(sid);
            }
            else
            {
                try
                {
                    using (DirectoryEntry entry = GetDirectoryEntryBySid(sid))
                    {
                        return entry.Guid;
                    }
                }
                catch (Exception)
                {
                }
                return Guid.Empty;
            }
        }
        /// <summary>
        /// The DN is appended right after the server, so it must already be a full distinguished
        /// name. No bind happens until a property is read.
        /// </summary>
        public DirectoryEntry GetDirectoryEntryByDN(string dn)
        {
            if (m_Forest != null)
            {
                return m_Forest.GetDirectoryEntryByDN(dn);
            }
            else
            {            
                Trace.WriteLine("[Group]GetDirectoryEntryByDN:" + m_FDomain + "," + dn + "," + LDAPEndPoint);

                if (m_AuthType == AuthenticationTypes.None)
                    return new DirectoryEntry(LDAPEndPoint + "/" + dn,
                                                     m_User, m_Pwd );
                else
                    return new DirectoryEntry(LDAPEndPoint + "/" + dn,
                                                   m_User, m_Pwd, m_AuthType);
            }
        }

        public DirectoryEntry GetDirectoryEntryBySam(string sam)
        {
            if (m_Forest != null)
            {
                return m_Forest.GetDirectoryEntryBySAM(sam);
            }
            else
            {
                string[] samparts = sam.Split(new char[] { '\\' });
                if (samparts.Length == 2)
                {
                    string[] dmp = m_FDomain.Split(new char[] { '.' });
                    if (string.Compare(samparts[0], dmp[0], true) != 0)
                        return null;

                    sam = samparts[1];
                }

                DirectoryEntry directoryObject = null;
                string strName = null;

                try
                {
                    if (m_AuthType == AuthenticationTypes.None) 
                        directoryObject = new DirectoryEntry(LDAPEndPoint + "/" + m_Domain,
                                                                    m_User, m_Pwd);
                    else
                        directoryObject = new DirectoryEntry(LDAPEndPoint + "/" + m_Domain,
                                                       m_User, m_Pwd, m_AuthType);

                    // Reading Name forces the bind with the stored account. Bad credentials or an
                    // unreachable server therefore surface here as a COM exception rather than
                    // inside the search.
                    strName = directoryObject.Name;
                }
                catch (DirectoryServicesCOMException lexp)
                {
                    directoryObject = null;
                    Trace.WriteLine("[Auth]GetDirectoryEntryBySam-UPN:excep:" + m_FDomain + "," + lexp.Message);
                    return null;
                }

                // The root entry is disposed on leaving this block. The entry made from the search
                // result is a separate object that the caller owns.
                using (directoryObject)
                {
                    DirectorySearcher adSearcher = new DirectorySearcher(directoryObject);
                    // Only user-class objects match. FindOne returns only the first hit when
                    // several share the name, and a thrown search error is traced and turned into
                    // null.
                    adSearcher.Filter = "(&(objectClass=user)(sAMAccountName=" + EscapeFilterValue(sam) + "))";
                    using (adSearcher)
                    {
                        try
                        {
                            SearchResult result = adSearcher.FindOne();
                            if (result == null)
                            {
                                // User not exists
                                return null;
                            }
                            return result.GetDirectoryEntry();
                        }
                        catch (Exception ee)
                        {
                            Trace.WriteLine("[Auth]GetDirectoryEntryBySam-UPN:excep1:" + m_FDomain + "," + ee.Message);
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Only a forest supports this lookup, so a single-domain instance always returns null.
        /// </summary>
        public DirectoryEntry GetDirectoryEntryByEmailExclude(string Email, Guid ExGuid)
        {
            if (m_Forest == null)
                return null;

            return m_Forest.GetDirectoryEntryByEmailExclude(Email,  ExGuid);
        }

        /// <summary>
        /// Same bind-then-search pattern as the sam lookup, but matching the mail attribute and
        /// with no domain prefix handling.
        /// </summary>
        public DirectoryEntry GetDirectoryEntryByEmail(string Email)
        {
            if (m_Forest != null)
            {
                return m_Forest.GetDirectoryEntryByEmail(Email);
            }
            else
            {
                DirectoryEntry directoryObject = null;
                string strName = null;

                try
                {					
					if (m_AuthType == AuthenticationTypes.None) 
						directoryObject = new DirectoryEntry(LDAPEndPoint + "/" + m_Domain,
							m_User, m_Pwd);
					else
						directoryObject = new DirectoryEntry(LDAPEndPoint + "/" + m_Domain,
							m_User, m_Pwd, m_AuthType);

                    strName = directoryObject.Name;
                }
                catch (DirectoryServicesCOMException lexp)
                {
                    directoryObject = null;
                    Trace.WriteLine("[Auth]GetDirectoryEntryByEmail:excep:" + m_FDomain + "," + lexp.Message);
                    return null;
                }

                using (directoryObject)
                {
                    DirectorySearcher adSearcher = new DirectorySearcher(directoryObject);
                    // The address is escaped, so an asterisk in it is matched literally instead of
                    // acting as a wildcard.
                    adSearcher.Filter = "(&(objectClass=user)(mail=" + EscapeFilterValue(Email) + "))";
                    using (adSearcher)
                    {
                        try
                        {
                            SearchResult result = adSearcher.FindOne();
                            if (result == null)
                            {
                                // User not exists
                                return null;
                            }
                            return result.GetDirectoryEntry();
                        }
                        catch (Exception ee)
                        {
                            Trace.WriteLine("[Auth]GetDirectoryEntryByEmail:excep-1:" + m_FDomain + "," + ee.Message);
                        }
                    }
                }

                return null;
            }
        }


        /// <summary>
        /// Looks up the account with the stored credentials, not the user's own. Each call writes
        /// the UPN to the trace.
        /// </summary>
        public DirectoryEntry GetDirectoryEntryByUPN(string upn)
        {
            Trace.WriteLine("[Auth]GetDirectoryEntryByUPN:" + upn);

            if (m_Forest != null)
            {
                return m_Forest.GetDirectoryEntryByUPN(upn);
            }
            else
            {
                DirectoryEntry directoryObject = null;
                string strName = null;

                try
                {
					if (m_AuthType == AuthenticationTypes.None)
					{
                        directoryObject = new DirectoryEntry(LDAPEndPoint + "/" + m_Domain,
                                                                    m_User, m_Pwd);
					}
                    else
					{
						directoryObject = new DirectoryEntry(LDAPEndPoint + "/" + m_Domain,
							m_User, m_Pwd, m_AuthType);
					}

                    strName = directoryObject.Name;
                }
                catch (DirectoryServicesCOMException lexp)
                {
                    directoryObject = null;
                    Trace.WriteLine("[Auth]GetDirectoryEntryByUPN-UPN:excep:" + m_FDomain + "," + lexp.Message);
                    return null;
                }

                using (directoryObject)
                {
                    DirectorySearcher adSearcher = new DirectorySearcher(directoryObject);
                    adSearcher.Filter = "(&(objectClass=user)(userPrincipalName=" + EscapeFilterValue(upn) + "))";
                    using (adSearcher)
                    {
                        try
                        {
                            SearchResult result = adSearcher.FindOne();
                            if (result == null)
                            {
                                // User not exists
                                return null;
                            }
                            return result.GetDirectoryEntry();
                        }
                        catch (Exception)
                        {
                            Trace.WriteLine("[Auth]GetDirectoryEntryByUPN, excep:" + upn);
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Authenticates by binding with the caller's own UPN and password. Only when m_TryGC is
        /// set is a failure retried on the global catalog. A GC attempt that passes its port check
        /// resets Reason, so the caller sees that attempt's message.
        /// </summary>
        public DirectoryEntry UPNAuthUser(string cn, string password, ref string Reason)
        {
            if (m_Forest != null)
            {
                return m_Forest.UPNAuthUser(cn, password, ref Reason);
            }
            else
            {
                DirectoryEntry u2 = InternalUPNAuthUser(cn, password, ref Reason);
                if (u2 != null)
                    return u2;

                if (!m_TryGC)
                    return null;

                return InternalUPNAuthUserGC(cn, password, ref Reason);
            }
        }

        public DirectoryEntry InternalUPNAuthUserGC(string cn, string password, ref string Reason)
        {
            DirectoryEntry directoryObject = null;
            string strName = null;

            string ts = LDAPEndPoint;
            // A colon in the server name means it already names a port, for example "dc1:636". Appending
            // ":3268" would then give two ports, so the global-catalog attempt is skipped and null
            // is returned.
            if (m_LDAPSvr.Contains(':'))
                return null;

            ts += ":3268";

            // Cleared only after the port check, so an early return keeps the Reason from the
            // previous attempt.
            Reason = "";
            try
            {
                if (m_AuthType == AuthenticationTypes.None)
                    directoryObject = new DirectoryEntry(ts + "/" + m_Domain,
                                                            cn, password);
                else
                    directoryObject = new DirectoryEntry(ts + "/" + m_Domain,
                                                        cn, password, m_AuthType);

                strName = directoryObject.Name;
            }
            catch (DirectoryServicesCOMException lexp)
            {
                directoryObject = null;
                Reason = lexp.Message;

                Trace.WriteLine("[Auth]InternalUPNAuthUserGC:excep:" + m_FDomain + "," + cn + "," + lexp.Message);
            }
            catch (Exception lexp)
            {
                directoryObject = null;
                Reason = lexp.Message;
                Trace.WriteLine("[Auth]InternalUPNAuthUserGC:excep:" + m_FDomain + "," + cn + "," + lexp.Message);
            }

            // A bind error leaves directoryObject null. The search runs only after a successful
            // bind, so a returned entry means the password was accepted.
            if (directoryObject == null)
                return null;

            using (directoryObject)
            {
                DirectorySearcher adSearcher = new DirectorySearcher(directoryObject);
                adSearcher.Filter = "(&(objectClass=user)(userPrincipalName=" + EscapeFilterValue(cn) + "))";
                using (adSearcher)
                {
                    try
                    {
                        SearchResult result = adSearcher.FindOne();
                        if (result == null)
                        {
                            // User not exists
                            Reason = "User not found";
                            return null;
                        }
                        return result.GetDirectoryEntry();
                    }
                    catch (Exception ee)
                    {
                        Reason = ee.Message;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tests bit 0x02 of userAccountControl. An absent value makes ToString throw on null, and
        /// non-numeric text makes uint.Parse throw, so callers must be ready for exceptions.
        /// </summary>
        public bool IsAccountDisabled(DirectoryEntry user)
        {
            string userAccountControl = user.Properties["UserAccountControl"].Value.ToString();

            if (!string.IsNullOrEmpty(userAccountControl))
            {
                uint val = uint.Parse(userAccountControl);

                if ((val & 0x02) == 0x02)
                {
                    //  Dissable
                    return true;
                }
            }

            return false;
        }
 
        /// <summary>
        /// Binds at m_SCopeOU + m_Domain with the user's own credentials, so a successful bind is
        /// the password check. The follow-up search by userPrincipalName also requires the account
        /// to be visible inside that scope.
        /// </summary>
        public DirectoryEntry InternalUPNAuthUser(string cn, string password, ref string Reason)
        {
            DirectoryEntry directoryObject = null;
            string strName = null;

            Reason = "";
            try
            {
                Trace.WriteLine("[Auth]LDAPAuthUser-UPN:" + m_FDomain + "," + cn + "," + LDAPEndPoint + "/" + m_SCopeOU + m_Domain);
                if (m_AuthType == AuthenticationTypes.None) 
					directoryObject = new DirectoryEntry(LDAPEndPoint + "/" + m_SCopeOU + m_Domain,
						cn, password); 
				else
					directoryObject = new DirectoryEntry(LDAPEndPoint + "/" + m_SCopeOU + m_Domain,
						cn, password, m_AuthType);

                strName = directoryObject.Name;
            }
            catch (DirectoryServicesCOMException lexp)
            {
                directoryObject = null;
                Reason = lexp.Message;

                // This is the same error code VerifyAccountSetting treats as a logon failure. On
                // that code the account is fetched with the stored credentials, and Reason may be
                // replaced according to its userAccountControl flags.
                if (lexp.ErrorCode == -2147023570)
                {
                    try
                    {
                        // Lookup errors here are swallowed, so Reason keeps the bind message.
                        DirectoryEntry u2 = GetDirectoryEntryByUPN(cn);
                        if (u2 != null)
                        {
                            if (IsAccountDisabled(u2))
                                Reason = FAILED_REASON.Only_Password_Is_Wrong.ToString();
                        }
                    }
                    catch (Exception)
                    {

                    }
                }

                Trace.WriteLine("[Auth]LDAPAuthUser-UPN:excep:" + m_FDomain + "," + cn + "," + lexp.Message);
            }
            catch (Exception lexp)
            {
                directoryObject = null;
                Reason = lexp.Message;
                Trace.WriteLine("[Auth]LDAPAuthUser-UPN:excep:" + m_FDomain + "," + cn + "," + lexp.Message);
            }
			
			//
			// try the OU scope
			//
			if (directoryObject == null && !string.IsNullOrEmpty(m_SCopeOU))
			{	
		        try
		        {
					if (m_AuthType == AuthenticationTypes.None) 
						directoryObject = new DirectoryEntry(LDAPEndPoint + "/" + m_SCopeOU + m_Domain,
							cn, password);
					else
						directoryObject = new DirectoryEntry(LDAPEndPoint + "/" + m_SCopeOU + m_Domain,
							cn, password, m_AuthType);

		            strName = directoryObject.Name;
		        }
		        catch (DirectoryServicesCOMException lexp)
		        {
		            directoryObject = null;
                    Reason = lexp.Message;
                    Trace.WriteLine("[Auth]LDAPAuthUser-UPN:excep:" + m_FDomain + "," + m_SCopeOU + "," + cn + "," + lexp.Message);
		        }
		        catch (Exception lexp)
		        {
		            directoryObject = null;
                    Reason = lexp.Message;
                    Trace.WriteLine("[Auth]LDAPAuthUser-UPN:excep:" + m_FDomain + "," + m_SCopeOU + "," + cn + "," + lexp.Message);
		        }
			}

            // If neither bind attempt succeeded there is nothing to search, and Reason holds the
            // last bind error.
            if (directoryObject == null)
                return null;

            using (directoryObject)
            {
                DirectorySearcher adSearcher = new DirectorySearcher(directoryObject);
                adSearcher.Filter = "(&(objectClass=user)(userPrincipalName=" + EscapeFilterValue(cn) + "))";
                using (adSearcher)
                {
                    try
                    {
                        SearchResult result = adSearcher.FindOne();
                        // Here Reason gets the literal "User not found". SamAuthUser, by contrast,
                        // uses the FAILED_REASON name when its own lookup finds nothing.
                        if (result == null)
                        {
                            // User not exists
                            Reason = "User not found";
                            return null;
                        }
                        return result.GetDirectoryEntry();
                    }
                    catch (Exception ee)
                    {
                        Reason = ee.Message;
                    }
                }
            }

            return null;
        }

        public DirectoryEntry SamAuthUser(string samAccount, string password, ref string Reason)
        {
            DirectoryEntry ret = SamAuthUserWithSamOnly(samAccount, password, ref Reason);
            if (ret != null)
                return ret;

            try
            {
                Trace.WriteLine("[Auth]SamAuthUser:sam login failed, swithc to upn auth:" + m_FDomain + "," + samAccount + "," + Reason);

                string filter = "(&(objectClass=user)(sAMAccountName=" + EscapeFilterValue(samAccount) + "))";
                // A size limit of 1 is enough because only the first match is used. Search returns
                // null on error, and that case is handled together with an empty result.
                SearchResultCollection src = this.Search(filter, System.DirectoryServices.SearchScope.Subtree, 1);

                if (src == null || src.Count == 0)
                {
                    Trace.WriteLine("[Auth]SamAuthUser:sam login failed, swithc to upn auth, user not found:" + m_FDomain + "," + samAccount);
                    Reason = FAILED_REASON.USER_NOT_FOUND.ToString();
                    return null;
                }

                using (src)
                {
                    SearchResult sr = src[0];
                    DirectoryEntry de = sr.GetDirectoryEntry();
                    string upn = de.Properties["userPrincipalName"].Value as string;
                    if (string.IsNullOrEmpty(upn))
                    {
                        Trace.WriteLine("[Auth]SamAuthUser:sam login failed, swithc to upn auth, null upn" + m_FDomain + "," + samAccount);
                        Reason = FAILED_REASON.USER_NOT_FOUND.ToString();
                        return null;
                    }

                    Trace.WriteLine("[Auth]SamAuthUser:sam login failed, swithc to upn auth:" + m_FDomain + "," + samAccount + "," + upn);
                    // The UPN attempt sets Reason afresh, replacing the message from the sam
                    // attempt.
                    return UPNAuthUser(upn, password, ref Reason);
                }
            }
            catch (Exception ee)
            {
                // Every exception on the fallback path, including one thrown from UPNAuthUser, is
                // reported as USER_NOT_FOUND.
                Reason = FAILED_REASON.USER_NOT_FOUND.ToString();

                Trace.WriteLine("[Auth]SamAuthUser:sam login failed, swithc to upn auth, excep:" + m_FDomain + "," + samAccount + "," + ee.Message);
                return null;
            }
        }

        /// <summary>
        /// Sam login with no UPN fallback. A forest takes the whole call; otherwise the direct bind
        /// runs first and the global catalog is tried only when m_TryGC is set.
        /// </summary>
        public DirectoryEntry SamAuthUserWithSamOnly(string cn, string password, ref string Reason)
        {
            if (m_Forest != null)
            {
                return m_Forest.SamAuthUser(cn, password, ref Reason);
            }
            else
            {
                DirectoryEntry u2 = InternalSamAuthUser(cn, password, ref Reason);
                if (u2 != null)
                    return u2;

                if (!m_TryGC)
                    return null;

                Trace.WriteLine("[Auth]SamAuthUserWithSamOnly:failed:" + m_FDomain + "," + cn + "," + Reason );
                return InternalSamAuthUserGC(cn, password, ref Reason);
            }
        }

        /// <summary>
        /// Mirrors InternalUPNAuthUserGC but matches sAMAccountName. When the server string has a
        /// colon it returns null before touching Reason.
        /// </summary>
        public DirectoryEntry InternalSamAuthUserGC(string samAccount, string password, ref string Reason)
        {
            DirectoryEntry directoryObject = null;
            string strName = null;

            string ts = LDAPEndPoint;
            // Same port check as the UPN variant. A server string that already carries a port
            // skips the global catalog attempt.
            if (m_LDAPSvr.Contains(':'))
                return null;

            ts += ":3268";

            Reason = "";
            try
            {
                if (m_AuthType == AuthenticationTypes.None) 
					directoryObject = new DirectoryEntry(ts + "/" + m_Domain,
                                            samAccount, password);
				else
					directoryObject = new DirectoryEntry(ts + "/" + m_Domain,
											samAccount, password, m_AuthType);

                strName = directoryObject.Name;
            }
            catch (DirectoryServicesCOMException lexp)
            {
                directoryObject = null;
                Reason = lexp.Message;

                Trace.WriteLine("[Auth]LDAPAuthUser:excep:" + m_FDomain + "," + samAccount + ",," + lexp.Message);
            }
            catch (Exception lexp)
            {
                directoryObject = null;
                Reason = lexp.Message;
                Trace.WriteLine("[Auth]LDAPAuthUser:excep:" + m_FDomain + "," + samAccount + ",," + lexp.Message);
            }

            if (directoryObject == null)
                return null;

            using (directoryObject)
            {
                DirectorySearcher adSearcher = new DirectorySearcher(directoryObject);
                adSearcher.Filter = "(&(objectClass=user)(sAMAccountName=" + EscapeFilterValue(samAccount) + "))";
                using (adSearcher)
                {
                    try
                    {
                        SearchResult result = adSearcher.FindOne();
                        if (result == null)
                        {
                            // User not exists
                            Reason = "User not found";
                            return null;
                        }
                        return result.GetDirectoryEntry();
                    }
                    catch (Exception ee)
                    {
                        Reason = ee.Message;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Direct sam login. It binds at the scoped path with the caller's credentials, then
        /// searches for the account by sAMAccountName within that scope.
        /// </summary>
        public DirectoryEntry InternalSamAuthUser(string samAccount, string password, ref string Reason)
        {
            DirectoryEntry directoryObject = null;
            string strName = null;

            Trace.WriteLine("[Auth]InternalSamAuthUser:" + m_FDomain + "," + samAccount);

            Reason = "";
            try
            {
				if (m_AuthType == AuthenticationTypes.None)
                    directoryObject = new DirectoryEntry(LDAPEndPoint + "/" + m_SCopeOU + m_Domain,
													samAccount, password); 
				else
					directoryObject = new DirectoryEntry(LDAPEndPoint + "/" + m_SCopeOU + m_Domain,
													samAccount, password, m_AuthType);

                // Forces the bind, which is where a wrong password is detected. Reason then
                // carries the directory's message.
                strName = directoryObject.Name;
            }
            catch (DirectoryServicesCOMException lexp)
            {
                directoryObject = null;
                Reason = lexp.Message;

                Trace.WriteLine("[Auth]LDAPAuthUser:excep:" + m_FDomain + "," + samAccount + "," + lexp.Message);
            }
            catch (Exception lexp)
            {
                directoryObject = null;
                Reason = lexp.Message;
                Trace.WriteLine("[Auth]LDAPAuthUser:excep:" + m_FDomain + "," + samAccount + "," + lexp.Message);
            }

            if (directoryObject == null)
                return null;

            using (directoryObject)
            {
                DirectorySearcher adSearcher = new DirectorySearcher(directoryObject);
                adSearcher.Filter = "(&(objectClass=user)(sAMAccountName=" + EscapeFilterValue(samAccount) + "))";
                using (adSearcher)
                {
                    try
                    {
                        SearchResult result = adSearcher.FindOne();
                        if (result == null)
                        {
                            // User not exists
                            Reason = "User not found";
                            return null;
                        }
                        return result.GetDirectoryEntry();
                    }
                    catch (Exception ee)
                    {
                        Reason = ee.Message;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Without a forest, the result is a one-item list holding this instance, so callers can
        /// loop over domains the same way in both modes.
        /// </summary>
        public List<GladLDAP> GetDomains()
        {
            if (m_Forest == null)
            {
                List<GladLDAP> sg = new List<GladLDAP>();
                sg.Add(this); 
                return sg;
            }
            else
                return m_Forest.GetDomains();
        }

        /// <summary>
        /// Does nothing for a single domain. A forest keeps the selection itself.
        /// </summary>
        public void SelectDomain(string FDomain)
        {
            if (m_Forest == null)
                return;

            m_Forest.SelectDomain(FDomain);
        }

        /// <summary>
        /// Runs the filter with the stored account and returns the matching results. The filter is
        /// used verbatim, so callers must escape values with EscapeFilterValue. Any exception
        /// returns null and leaves its message in mLastError, which each call clears first.
        /// </summary>
        public SearchResultCollection Search(string Filter, SearchScope scope = SearchScope.Subtree, int SizeLimit = 500)
        {
            mLastError = "";
            if (m_Forest != null)
            {
                Trace.WriteLine("[LDAP]Search-foreset:" + m_FDomain + "," + Filter + "," + LDAPEndPoint);
                return m_Forest.Search(Filter, scope, SizeLimit);
            }
            else
            {
                Trace.WriteLine("[LDAP]Search:" + m_FDomain + "," + Filter + "," + LDAPEndPoint);

                try
                {
                    // enumerate the result
                    DirectoryEntry de = null;
                    // Without an OU from SetOU, the root is m_SCopeOU + m_Domain. With one, the OU
                    // path goes in front, e.g. "OU=East,OU=Sales," + scope + "DC=corp,DC=local".
                    if (string.IsNullOrEmpty(m_OUText))
                    {
                        string DNT = LDAPEndPoint + "/" + m_SCopeOU + m_Domain;
                        if (m_AuthType == AuthenticationTypes.None)
                            de = new DirectoryEntry(DNT, m_User, m_Pwd);
                        else
                            de = new DirectoryEntry(DNT, m_User, m_Pwd, m_AuthType);
                    }
                    else
                    {
                        if (m_AuthType == AuthenticationTypes.None)
                            de = new DirectoryEntry(LDAPEndPoint + "/" + m_OUText + m_SCopeOU + m_Domain, m_User, m_Pwd);
                        else
                            de = new DirectoryEntry(LDAPEndPoint + "/" + m_OUText + m_SCopeOU + m_Domain, m_User, m_Pwd, m_AuthType);
                    }

                    // The root entry and the searcher are disposed on return. The returned
                    // collection stays open and belongs to the caller, who should dispose it.
                    using (de)
                    {
                        using (DirectorySearcher adSearcher = new DirectorySearcher(de))
                        {
                            adSearcher.Filter = Filter;
                            // Caps how many results come back: 500 by default, 1 in SamAuthUser.
                            adSearcher.SizeLimit = SizeLimit;
                            adSearcher.SearchScope = scope;
                            SearchResultCollection src = adSearcher.FindAll();
                            if (src == null)
                                Trace.WriteLine("[LDAP]Search, null result:" + m_FDomain + "," + Filter + "," + LDAPEndPoint);
                            return src;
                        }
                    }
                }
                catch (Exception ee)
                {
                    mLastError = ee.Message;
                    Trace.WriteLine("[LDAP]Search,exception:" + m_FDomain + "," + Filter + "," + LDAPEndPoint + "," + ee.Message);
                }
                
                return null;
            }
        }

        /// <summary>
        /// Adds the group at dn, then follows, depth first, every group that group belongs to.
        /// Failures at any level are swallowed. A group reached by more than one path is added once
        /// per path.
        /// </summary>
        public void GetGroupsFromDn(string dn, List<TallanorGroup> grps, ref int NestCount)
        {
            TallanorGroup gg = null;

            // A call proceeds only while NestCount is at most 10, so starting from 0 at most
            // eleven levels are read. Decrementing on exit gives sibling branches the same budget.
            if (NestCount > 10)
                return;

            NestCount++;
            try
            {
                using (DirectoryEntry g_de = GetDirectoryEntryByDN(dn))
                {
                    gg = new TallanorGroup();
                    gg.GroupId = g_de.Guid.ToString();
                    gg.GroupName = g_de.Properties["sAMAccountName"].Value as string;
                    // Mail and UPN are optional. An error reading them still keeps the group with
                    // its id and name.
                    try
                    {
                        gg.Email = g_de.Properties["mail"].Value as string;
                        gg.UPN = g_de.Properties["userPrincipalName"].Value as string;
                    }
                    catch (Exception)
                    {
                    }

                    // The group is added before its parents are read, so the list runs in
                    // depth-first order from the user's direct group upward.
                    grps.Add(gg);

                    try
                    {
                        int count = g_de.Properties["memberOf"].Count;
                        for (int i = 0; i < count; i++)
                        {
                            string str2 = (string)g_de.Properties["memberOf"][i];
                            GetGroupsFromDn(str2, grps, ref NestCount);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
                        
            NestCount--;
        }

        /// <summary>
        /// Finds the user whose userPrincipalName or mail equals the value, then expands each
        /// direct memberOf entry through GetGroupsFromDn. It returns null when there is no valid
        /// config, no match or an error, and an empty list when the user belongs to no groups.
        /// </summary>
        public List<TallanorGroup> GetUserGroupByEmailOrUPN(string EmailOrUPN)
        {
            if (!HasValidConfig)
            {
                Trace.WriteLine("[LDAP]GetUserGroupByEmailOrUPN, no config:" + EmailOrUPN);
                return null;
            }

            Trace.WriteLine("[LDAP]GetUserGroupByEmailOrUPN:" + m_LDAPSvr + "," + m_FDomain + "," + EmailOrUPN);

            
            try
            {
                string escaped = EscapeFilterValue(EmailOrUPN);
                string filter = "(|(userPrincipalName=" + escaped + ")(mail=" + escaped + "))";
                // When Search fails it returns null, reading Count then throws, and the outer
                // catch returns null.
                using (SearchResultCollection src = this.Search(filter))
                {
                    if (src.Count == 0)
                    {
                        Trace.WriteLine("[LDAP]GetUserGroupByEmailOrUPN, user not found:" + m_LDAPSvr + "," + m_FDomain + "," + EmailOrUPN);
                        return null;
                    }

                    // When several objects match, only the first is used.
                    SearchResult sr = src[0];

                    DirectoryEntry de = sr.GetDirectoryEntry();
                    List<TallanorGroup> Gs = new List<TallanorGroup>();

                    string pstr = de.Properties["memberOf"].Value as string;
                    int count = de.Properties["memberOf"].Count;

                    if (count == 0)
                    {
                        Trace.WriteLine("[LDAP]GetUserGroupByEmailOrUPN, no group:" + m_LDAPSvr + "," + m_FDomain + "," + EmailOrUPN);
                        return Gs;
                    }

                    for (int i = 0; i < count; i++)
                    {
                        // The counter restarts at zero for each direct group, so each chain gets
                        // its own depth limit.
                        int NestCount = 0;
                        string dn = (string)de.Properties["memberOf"][i];
                        GetGroupsFromDn(dn, Gs, ref NestCount);
                    }

                    try
                    {
                        foreach (var g in Gs)
                        {
                            Trace.WriteLine("[LDAP]GetUserGroupByEmailOrUPN, groups:" + EmailOrUPN + "," + g.Email + "," + g.UPN);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    return Gs;
                }
            }
            catch (Exception lexp)
            {
                Trace.WriteLine("[LDAP]GetUserGroupByEmailOrUPN, except:" + m_LDAPSvr + "," + m_FDomain + "," + EmailOrUPN + "," + lexp.Message);
            }

            return null;
        }

        public static bool VerifyAccountSetting( bool SSL, string LDAPSvr, string UserName, string Password, ref string Domain, string OU,
			bool IsForest, out string Reason)
        {
            Trace.WriteLine( string.Format("[LDAP][Verify]Server:{0}, User:{1},  Domain:{2}, use SSL:{3}", LDAPSvr, UserName, Domain, SSL));
            try
            {
                Reason = "";

  				DirectoryEntry entry = null;
				// Binds to the server with no DN and reads its distinguishedName as the domain.
				// For example "DC=corp, DC=local" becomes "corp.local" after removing "DC=",
				// turning commas into dots and dropping spaces. A null name throws and is caught
				// below.
				if (string.IsNullOrEmpty(Domain) || !Domain.Contains("."))
				{
					Trace.WriteLine( string.Format("[LDAP][Verify]Server:{0}, User:{1}, null domain ", LDAPSvr, UserName));
					try
					{
						string uri = "LDAP://" +  LDAPSvr;

						if ( SSL)
							entry = new DirectoryEntry(uri, UserName, Password, AuthenticationTypes.Encryption );
						else
							entry = new DirectoryEntry(uri, UserName, Password);

						string dn = entry.Properties["distinguishedName"].Value as string;
						Domain = dn.Replace("DC=", "").Replace(",", ".").Replace(" ","");
					}
                    catch (DirectoryServicesCOMException ex)
                    {
						Trace.WriteLine( string.Format("[LDAP][Verify]Server:{0}, User:{1}, ad exception: {2}", LDAPSvr, UserName, ex));

                        // http://msdn.microsoft.com/en-us/library/ms681385: 1326, logon failure; the
                        // directory adds "data 773" when the password must change, else it is wrong.
                        if (ex.HResult == -2147023570 && ex.ExtendedErrorMessage != null && ex.ExtendedErrorMessage.Contains("data 773"))
                        {
                            Reason = FAILED_REASON.Password_Must_Change.ToString();
                            return false;
                        }
                        Reason = ex.Message;
                        return false;
                    }
                    catch (Exception ex)
                    {
						Trace.WriteLine( string.Format("[LDAP][Verify]Server:{0}, User:{1}, exception: {2}", LDAPSvr, UserName, ex));

                        Reason = ex.Message;
                        return false;
                    }
				}

				Trace.WriteLine( string.Format("[LDAP][Verify]Server:{0}, User:{1}, step-1 done", LDAPSvr, UserName));
				string FDomain = "";
                // Builds the DN form the same way SetFriendlyDomain does, so "corp.local" becomes
                // "DC=corp,DC=local". Here the local FDomain holds the DN form, not the dotted
                // one.
                string[] domainparts = Domain.Split(new char[] { '.' });

                for (int Count = 0; Count < domainparts.Length; Count++)
                {
                    if (!string.IsNullOrEmpty(FDomain))
                        FDomain += ",";

                    FDomain = FDomain + "DC=" + domainparts[Count];
                }


                // OU gets a trailing comma so it can be joined straight onto the domain DN. A null
                // or empty OU becomes empty.
                if (!string.IsNullOrEmpty(OU))
                {
                    if (!OU.EndsWith(","))
                        OU += ",";
                }
                else
                {
                    OU = "";
                }

                string DomainUrl = "LDAP://" + LDAPSvr + "/" + OU + FDomain;

				Trace.WriteLine( string.Format("[LDAP][Verify]Server:{0}, User:{1}, step2:{2}", LDAPSvr, UserName, DomainUrl));

                if (SSL)
                    entry = new DirectoryEntry(DomainUrl, UserName, Password, AuthenticationTypes.Encryption);
                else
                    entry = new DirectoryEntry(DomainUrl, UserName, Password);

                // Reading Name forces the bind, so wrong credentials throw here and land in the
                // outer catch.
                Reason = entry.Name;
                using (entry)
                {
                    // The forest is opened first through a Forest context. Only when that fails is
                    // a DirectoryServer context tried, and only that second failure returns false.
                    if (IsForest)
                    {
						Trace.WriteLine( string.Format("[LDAP][Verify]Server:{0}, User:{1}, step2:{2}, forest", LDAPSvr, UserName, DomainUrl));
						
						bool recorded = false;
						// context-type for forest
                        try
                        {
                            DirectoryContext forestCxt = new DirectoryContext(DirectoryContextType.Forest, LDAPSvr, UserName, Password);
                            Forest forest = Forest.GetForest(forestCxt);
							recorded = true;
                        }
                        catch (Exception lexp1)
                        {
                            Reason = lexp1.Message;
                        }

						if ( !recorded)
						{
							try
							{
								DirectoryContext forestCxt1 = new DirectoryContext(DirectoryContextType.DirectoryServer, LDAPSvr, UserName, Password);
								Forest forest1 = Forest.GetForest(forestCxt1);
								recorded = true;
							}
							catch (Exception lexp1)
							{
						  		Trace.WriteLine( string.Format("[LDAP][Verify]Server:{0}, User:{1}, ex-3:{2}", LDAPSvr, UserName, lexp1));
                            	Reason = lexp1.Message;
                            	return false;
							}
						}
                    }
                }

                return true;
            }
            catch (Exception ee)
            {
				Trace.WriteLine( string.Format("[LDAP][Verify]Server:{0}, User:{1}, ex-2:{2}", LDAPSvr, UserName, ee));
                Reason = ee.Message;
            }

            return false;
        }

        /// <summary>
        /// Removes every ":3268" from the server string, so "dc1:3268" becomes "dc1". Other ports
        /// are kept.
        /// </summary>
        public void SwitchFromGC()
        {
            m_LDAPSvr = m_LDAPSvr.Replace(":3268", "");
        }

        /// <summary>
        /// Decrypts the record and reads its lines in this order: server, account, password, dotted
        /// domain, an optional SSL flag and an optional scope OU. Empty input, a decrypt failure or
        /// fewer than four lines return false before any field changes.
        /// </summary>
        private bool LoadLDAPEndPoint(string Setting)
        {
            if (string.IsNullOrEmpty(Setting))
                return false;

            try
            {
                Setting = AccessTicket.Decrypt(Setting, 1);
            }
            catch (Exception)
            {
                return false;
            }

            string[] ss = Setting.Split(new char[] { '\n' });
            if (ss.Length < 4)
                return false;

            m_LDAPSvr = ss[0];
            m_User = ss[1];
            m_Pwd = ss[2];
            string[] domainparts = ss[3].Split(new char[] { '.' });
            m_FDomain = ss[3];

            // Appends to whatever m_Domain already holds, so the result is right only when it
            // starts empty.
            for (int Count = 0; Count < domainparts.Length; Count++)
            {
                if (!string.IsNullOrEmpty(m_Domain))
                    m_Domain += ",";

                m_Domain = m_Domain + "DC=" + domainparts[Count];
            }

            if (ss.Length >= 5)
            {
                if (string.Compare(ss[4], "true", true) == 0)
                    m_AuthType = AuthenticationTypes.Encryption;
            }

            if (ss.Length >= 6)
            {
                m_SCopeOU = ss[5];
                if (!m_SCopeOU.EndsWith(","))
                    m_SCopeOU += ",";
            }
			
			// TryGC and ForestRoot are read after the fields are filled. ForestRoot builds the
			// forest from this instance, so that forest sees the loaded server and credentials.
			Setting = ClusterSettings.GetSingleUserSetting( m_DomainId, "TryGC", "ldap");
			if (! string.IsNullOrEmpty(Setting) && 
				string.Compare( Setting, "true", true) == 0)
				m_TryGC = true;
			
			Setting = ClusterSettings.GetSingleUserSetting( m_DomainId, "ForestRoot", "ldap");
            if (!string.IsNullOrEmpty(Setting) &&
                string.Compare(Setting, "true", true) == 0)
                m_Forest = new GladADForest(this);

            Trace.WriteLine("[LDAP]Load setting from db:" + m_LDAPSvr + "," + m_FDomain);

            return true;
        }


		/// <summary>
		/// If multi-domain applies to this domain id and its stored domain list is not empty, it
		/// builds a forest from that list and returns true without reading ldap_endpoint. Otherwise
		/// it parses the stored ldap_endpoint record the same way as the string overload.
		/// </summary>
		bool LoadLDAPEndPoint()
		{
            string Setting = null;

            // The cluster-wide MultiDomain flag defaults to false when unset. It is passed,
            // together with the domain id, to decide which path applies.
            if (GladTeamControl.MultiADDomain(m_DomainId, ClusterSettings.GetBooleanValue("MultiDomain", false, "cluster_settings")))
            {
                List<GladADDomain> gads = GladADDomain.LoadDomainListFromDB(m_DomainId);
                if (gads != null && gads.Count > 0)
                {
                    m_Forest = new GladADForest(this, gads);

                    Setting = ClusterSettings.GetSingleUserSetting(m_DomainId, "TryGC", "ldap");
                    if (!string.IsNullOrEmpty(Setting) &&
                        string.Compare(Setting, "true", true) == 0)
                        m_TryGC = true;

                    // In this branch the server, credential and domain fields keep their defaults,
                    // and all work goes through the forest.
                    return true;
                }
            }

            Setting = ClusterSettings.GetSingleUserSetting(m_DomainId, "ldap_endpoint", "ldap");
			if (string.IsNullOrEmpty(Setting))
				return false;
						
			try
			{
		   		Setting = AccessTicket.Decrypt(Setting, 1);
            }
			catch (Exception)
			{
				return false;
			}
		
			string[] ss = Setting.Split(new char[] {'\n'});
			if (ss.Length < 4)
				return false;
						
			m_LDAPSvr = ss[0];
			m_User = ss[1];
			m_Pwd = ss[2];
		 	string[] domainparts = ss[3].Split(new char[] {'.'});
			m_FDomain = ss[3];

			for (int Count =0; Count < domainparts.Length; Count++)
			{
				if (!string.IsNullOrEmpty(m_Domain))
					m_Domain += ",";

                m_Domain = m_Domain + "DC=" + domainparts[Count];
			}
				
			if (ss.Length >= 5)
			{
				if (string.Compare( ss[4], "true", true) == 0)
					m_AuthType = AuthenticationTypes.Encryption;
			} 

			if (ss.Length >= 6)
			{
				m_SCopeOU = ss[5];
				if (!m_SCopeOU.EndsWith(","))
					m_SCopeOU += ",";
			}
			
			Setting = ClusterSettings.GetSingleUserSetting( m_DomainId, "TryGC", "ldap");
			if (! string.IsNullOrEmpty(Setting) && 
				string.Compare( Setting, "true", true) == 0)
				m_TryGC = true;
			
			Setting = ClusterSettings.GetSingleUserSetting( m_DomainId, "ForestRoot", "ldap");
			if (! string.IsNullOrEmpty(Setting) && 
				string.Compare( Setting, "true", true) == 0)
				m_Forest = new GladADForest(this);
			
			Trace.WriteLine( "[LDAP]Load setting from db:" + m_LDAPSvr + "," + m_FDomain);
									
			return true;
		}


        /// <summary>
        /// Written only by Search. Each call clears it, and it gets the exception message when the
        /// single-domain search throws.
        /// </summary>
        public string mLastError = "";

		string LDAPEndPoint
		{
			get
			{
				Trace.WriteLine( "[LDAP]LDAPEndPoint:" + m_LDAPSvr + "," + m_FDomain);
				return m_LDAPProtocol + m_LDAPSvr;
			}
		}
    }
}
