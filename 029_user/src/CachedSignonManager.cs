/*
 * Caches Windows logon results for impersonation so that repeated logons reuse one token and
 * repeated bad passwords are not sent to the domain controller again. The cache key is the user,
 * the domain and a SHA-256 hash of the password. CachedLogonUser fills m_HandleCache with either a
 * live token context or a failed marker. ConfirmFailedCache, ResetFailedCache and
 * PurgeIdleContexts then move failed markers through m_LastError values 1329, 1326, 1327 and 1328.
 * UseHasCorrectToken and LogonUserToken decrypt a client token and read or update that same cache.
 * A background thread started by the static Purger field calls PurgeIdleContexts every minute, and
 * all cache access goes through lock(m_HandleCache).
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Configuration;
using System.Security.Cryptography;

namespace user
{
    public class CachedSignonManager
    {
        /// <summary>
        /// SetLastError = true lets CachedLogonUser read the failure code with
        /// Marshal.GetLastWin32Error right after each call; the token comes back wrapped in a
        /// SafeTokenHandle.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword,
            int dwLogonType, int dwLogonProvider, out SafeTokenHandle phToken);

        /// <summary>
        /// Runs from the static Purger field initializer and starts a background thread, so the
        /// purge loop does not keep the process alive at shutdown.
        /// </summary>
        public CachedSignonManager()
        {
            System.Threading.ThreadStart starter = PurgeFunc;
            System.Threading.Thread t = new System.Threading.Thread(starter);
            t.IsBackground = true;
            t.Start();
        }
        /// <summary>
        /// Comparatively Heavy Operation
        /// </summary>
        public void PurgeFunc()
        {
            // Loops for the life of the process. The sleep comes first, so the first purge happens
            // one minute after the thread starts. An exception in one pass is traced and the loop
            // goes on.
            while (true)
            {
                System.Threading.Thread.Sleep(60000);
                try
                {
                    System.Diagnostics.Trace.WriteLine("[UserContext]:purge started");
                    PurgeIdleContexts();
                }
                catch (System.Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("[UserContext]:purge excep:" + e.Message);
                }
            }
           
        }
        /// <summary>
        /// Idle time in seconds after which an unused context is purged
        /// </summary>
        public static int GetPurgeTimer()
        {
            // Reads SMBConnectionCacheTimeOutSecs. A missing, empty or unparsable value keeps the
            // 60-second default: "90" gives 90 and "abc" gives 60. No range check is applied, so
            // zero or negative numbers are returned as given.
            String tStr = System.Configuration.ConfigurationManager.AppSettings["SMBConnectionCacheTimeOutSecs"];
            int tCon = 60;//one minute
            try
            {
                if(!String.IsNullOrEmpty(tStr))
                    tCon = Int32.Parse(tStr);
            }
            catch(System.Exception){}
            return tCon;
        }

        public static void ResetFailedCache(string username, string password)
        {
            String toriginalname = username;
            //Domain can be ip address 5.5.1.1
            try
            {
                // Null, empty and "*" passwords all hash as the empty password, so they share one
                // cache key.
                if (string.IsNullOrEmpty(password))
                    password = "";
                if (string.Compare(password, "*") == 0)
                    password = "";

                // "^^" is checked before "^" so that a double prefix is removed whole; for
                // example, "^^CORP\bob" becomes "CORP\bob".
                if(username.StartsWith("^^"))
                {
                    username = username.Substring(2);
                }
                else if(username.StartsWith("^"))
                {
                    username = username.Substring(1);
                }

                int tpos = username.IndexOf('\\');
                String thost = "";
                if (tpos == -1)
                {
                    tpos = username.IndexOf('@');
                    if (tpos == -1)
                    {
                        thost = "";
                    }
                    else
                    {
                        thost = username.Substring(tpos + 1);
                        username = username.Substring(0, tpos);
                    }
                }
                else
                {
                    thost = username.Substring(0, tpos);
                    username = username.Substring(tpos + 1);
                }

                // Must match the user@domain@hash key format of CachedLogonUser; otherwise the
                // lookup misses and nothing is reset.
                String tfinalname = username + "@" + thost + "@" + GetPwdHash(password);
                lock (m_HandleCache)
                {
                    if (m_HandleCache.ContainsKey(tfinalname))
                    {
                        UserSecureContext t = m_HandleCache[tfinalname];
                        // Only the 1326 state is moved; entries in 1327, 1328 or 1329 and
                        // successful contexts are not touched.
                        if (t != null && t.m_Failed && t.m_LastError == 1326)
                        {
                            t.m_LastError = 1327;
                            Trace.WriteLine("[Impersonation]ResetFailedCache:" + username + "," + thost);
                            return;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // A null username fails at StartsWith and ends up here, so callers never see an
                // exception.
                Trace.WriteLine("[Impersonation]ResetFailedCache, excep:"+toriginalname+"," + e.Message);
            }
        }

        /// <summary>
        /// Makes the same 1326-to-1327 move as the two-argument overload, but the caller supplies
        /// user and domain already split, so no prefix stripping or separator parsing takes place.
        /// </summary>
        public static void ResetFailedCache(string username, string domain, string password)
        {
            String toriginalname = username;
            //Domain can be ip address 5.5.1.1
            try
            {
                if (string.IsNullOrEmpty(password))
                    password = "";
                if (string.Compare(password, "*") == 0)
                    password = "";

                Trace.WriteLine("[Impersonation]ResetFailedCache:" + username + "," + domain);

                String tfinalname = username + "@" + domain + "@" + GetPwdHash(password);
                lock (m_HandleCache)
                {
                    if (m_HandleCache.ContainsKey(tfinalname))
                    {
                        UserSecureContext t = m_HandleCache[tfinalname];
                        if (t != null && t.m_Failed && t.m_LastError == 1326)
                        {
                            t.m_LastError = 1327;
                            Trace.WriteLine("[Impersonation]ResetFailedCache:" + username + "," + domain);
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[Impersonation]ResetFailedCache, excep:" + toriginalname + "," + e.Message);
            }
        }

        /// <summary>
        /// Promotes a fresh failure that CachedLogonUser recorded as 1329 to 1326. That is the
        /// state PurgeIdleContexts never expires and UseHasCorrectToken reports as a wrong
        /// password. Entries in any other state are left alone.
        /// </summary>
        public static void ConfirmFailedCache(string username, string domain, string password)
        {
            String toriginalname = username;
            //Domain can be ip address 5.5.1.1
            try
            {
                if (string.IsNullOrEmpty(password))
                    password = "";
                if (string.Compare(password, "*") == 0)
                    password = "";

                Trace.WriteLine("[Impersonation]ConfirmFailedCache:" + username + "," + domain);

                String tfinalname = username + "@" + domain + "@" + GetPwdHash(password);
                lock (m_HandleCache)
                {
                    if (m_HandleCache.ContainsKey(tfinalname))
                    {
                        UserSecureContext t = m_HandleCache[tfinalname];
                        if (t != null && t.m_Failed && t.m_LastError == 1329)
                        {
                            t.m_LastError = 1326;
                            Trace.WriteLine("[Impersonation]ConfirmFailedCache:" + username + "," + domain);
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[Impersonation]ConfirmFailedCache, excep:" + toriginalname + "," + e.Message);
            }
        }

        /// <summary>
        /// Decrypts a client token and tries the credentials it holds against the remote login
        /// call. On failure it marks the matching cached failure as 1327 through ResetFailedCache.
        /// Only a failed or null login result returns false; "*", short tokens and decrypt errors
        /// all return true.
        /// </summary>
        public static bool LogonUserToken(string ldaptoken)
        {
            if (ldaptoken == "*")
                return true;//just in case of old scheme

            string username, password;
            try
            {
                // Spaces are turned back into '+' before decrypting. The plain text is split on
                // newlines and must have at least three fields, of which the first two are the
                // user name and the password.
                String toklen = AccessTicket.Decrypt(ldaptoken.Replace(' ', '+'), 0);
                String[] tFields = toklen.Split(new char[]{'\n'});
                if (tFields.Length < 3)
                {
                    //version
                    Trace.WriteLine("[Impersonation]UseHasCorrectToken, bad token");
                    return true;
                }
                username = tFields[0];
                password = tFields[1];
            }
            catch (Exception e)
            {
                Trace.WriteLine("[Impersonation]UseHasCorrectToken, excep:" + e.Message);
                return true;
            }

            LoginResult tLoginResult = TallanorCloud.LoginToTallanorCloud(username, password, null, null);
            if (tLoginResult == null || !tLoginResult.Success)
            {
                ResetFailedCache(username, password);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check if the cached passwor is the same as the supported password
        /// </summary>
        /// <param name="ldaptoken"></param>
        /// <returns></returns>
        public static bool UseHasCorrectToken(string ldaptoken)
        {
           // Returns false only when the cache holds a failed entry for these credentials with
           // m_LastError 1326 and DoNotDetectPwdChange is not "true". Every other path returns
           // true, including a malformed token, a decrypt error, a missing entry or a successful
           // entry.
           if (ldaptoken == "*")
               return true;//just in case of old scheme
            
           string username, password;
           try
           {
               // Token decoding matches LogonUserToken: '+' is restored, fields are separated by
               // newlines, at least three are required, and the user comes before the password.
               String toklen = AccessTicket.Decrypt(ldaptoken.Replace(' ', '+'), 0);
               String[] tFields = toklen.Split(new char[] { '\n' });
               if (tFields.Length < 3)
               {
                   //version
                   Trace.WriteLine("[Impersonation]UseHasCorrectToken, bad token");
                   return true;
               }
               username = tFields[0];
               password = tFields[1];
           }
           catch (Exception e)
           {
               Trace.WriteLine("[Impersonation]UseHasCorrectToken, excep:" + e.Message);
               return true;
           }
           // The password normalizing, prefix stripping and host splitting repeat
           // ResetFailedCache, so the key built below matches the one CachedLogonUser stored.
           if (string.IsNullOrEmpty(password))
               password = "";
           if (string.Compare(password, "*") == 0)
               password = "";
           //Domain can be ip address 5.5.1.1
           if (username.StartsWith("^^"))
           {
               username = username.Substring(2);
           }
           else if (username.StartsWith("^"))
           {
               username = username.Substring(1);
           }


           int tpos = username.IndexOf('\\');
           String thost = "";
           if (tpos == -1)
           {
               tpos = username.IndexOf('@');
               if (tpos == -1)//this situation is not popular
               {
                   thost = "";
               }
               else
               {
                   thost = username.Substring(tpos + 1);
                   username = username.Substring(0, tpos);
               }
           }
           else
           {
               thost = username.Substring(0, tpos);
               username = username.Substring(tpos + 1);
           }

           String tfinalname = username + "@" + thost + "@" + GetPwdHash(password);
           // tkey leaves out the password hash and is used only in trace output.
           String tkey = username + "@" + thost;
           Trace.WriteLine("[Impersonation]UseHasCorrectToken, key:" + tkey);
           try
           {
               lock (m_HandleCache)
               {
                   if (m_HandleCache.ContainsKey(tfinalname))
                   {
                       UserSecureContext t = m_HandleCache[tfinalname];
                       if (t != null && t.m_Failed && t.m_LastError == 1326)
                       {
                           //we should return false here, no, if hot key file window is poped, it may lead to password lock out on the DC
                           //also depends on the situation it may lead to a client logout without localaccount. But same client may come back
                           string tItem = ConfigurationManager.AppSettings["DoNotDetectPwdChange"];
                           if (!string.IsNullOrEmpty(tItem) && String.Compare(tItem, "true", true) == 0)
                           {
                               Trace.WriteLine("[Impersonation]UseHasCorrectToken,not match, key:" + tkey + ",client no need to log out");
                               return true;
                           }
                           Trace.WriteLine("[Impersonation]UseHasCorrectToken,not match, key:" + tkey + ",client needs to log out");
                           return false;
                       }
                       else
                       {
                           //new session uc.m_Failed = false for new passwords. In that case return true
                           if (t == null)
                           {
                               Trace.WriteLine("[Impersonation]UseHasCorrectToken,not match, key:" + tkey + ",uc=null");
                           }
                           else
                           {
                               Trace.WriteLine("[Impersonation]UseHasCorrectToken,not match, key:" + tkey + "," + t.m_Failed + "," + t.m_LastError);
                           }
                       }
                   }
                   else
                   {
                       Trace.WriteLine("[Impersonation]UseHasCorrectToken,no cahced entry, key:" + tkey);
                   }
               }
           }
           catch(Exception e)
           {
               // Lookup errors are traced and fall through to return true.
               Trace.WriteLine("[Impersonation]UseHasCorrectToken, key:" + tkey+","+e.Message);
           }
           return true;
        }

        /// <summary>
        /// Returns the Base64 of SHA-256 over the UTF-8 bytes of pwd, so cache keys never hold the
        /// plain password. GetBytes throws on null, so null must be mapped to an empty string
        /// before the call, as the Reset and Confirm methods do.
        /// </summary>
        public static string GetPwdHash(string pwd)
        {
            using (SHA256 tSha = SHA256.Create())
            {
                return Convert.ToBase64String(tSha.ComputeHash(Encoding.UTF8.GetBytes(pwd)));
            }
        }

        /// <summary>
        /// Remove all cache associated with the user name (expire now)
        /// </summary>
        public static void CleanCache(String lpszUsername, String lpszDomain, String lpszPassword)
        {
            // Removes only the single entry for this exact user, domain and password; entries for
            // the same user with another password stay. The removed context is not disposed here,
            // unlike in PurgeIdleContexts.
            String tfinalname = lpszUsername + "@" + lpszDomain + "@" + GetPwdHash(lpszPassword);
            try
            {
                lock (m_HandleCache)
                {
                    if (m_HandleCache.ContainsKey(tfinalname))
                    {
                        m_HandleCache.Remove(tfinalname);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[Impersonation]CleanCache:" + lpszUsername + "," + lpszDomain + "," + e.Message);
            }
        }

        /// <summary>
        /// Handle Dictionary Cache, the cache also has the strick sense of handle cache purge
        /// If it is a failure cache, if LogonUser is failed by id/password, 1326, the cache is set to LogonFailed; 
        /// cases:
        /// a) 1327 (User sent Failed Uuth from UseHasCorrectToken) PurgeIdleContexts changes failed cache to 1328
        /// b) 1328 : Just Done
        /// c) 1329 : The user is the same now has password want Reset it to 1326
        /// d) 1326 : Wait Forever But never returned in PurgeIdleContexts, failures count only this long
        /// any other case: After 5 minutes PurgeIdleContexts should remove this entry from cache  
        /// </summary>
         private static Dictionary<String, UserSecureContext> m_HandleCache = new Dictionary<string, UserSecureContext>();


        /// <summary>
            /// CachedLogonUser with caching of authentication
            /// </summary>
            /// <param name="lpszUsername"></param>
            /// <param name="lpszDomain"></param>
            /// <param name="lpszPassword"></param>
            /// <param name="dwLogonType"></param>
            /// <param name="dwLogonProvider"></param>
            /// <param name="phToken"></param>
            /// <param name="uc"></param>
            /// <returns></returns>
         public static bool CachedLogonUser(  String lpszUsername,
             String lpszDomain,
             String lpszPassword,
             int dwLogonType,
             int dwLogonProvider,
             out SafeTokenHandle phToken, out UserSecureContext uc)
         {
             // Looks in m_HandleCache first. A failed entry returns false at once with a null
             // token and a null context. A live entry is AddRef'd and its handle is returned. On a
             // miss, the method calls LogonUser and stores either a new live context or a failed
             // marker under the same key.
             String tfinalname = lpszUsername + "@" + lpszDomain + "@" + GetPwdHash(lpszPassword);
             uc = null;
             try
             {
                 lock (m_HandleCache)
                 {
                     if (m_HandleCache.ContainsKey(tfinalname))
                     {
                         uc = m_HandleCache[tfinalname];
                         if (uc != null)
                         {
                             if (uc.m_Failed)
                             {
                                 phToken = null;
                                 Trace.WriteLine("[Impersonation]cached faile logon, found token:" + lpszUsername + "," + lpszDomain + "," + uc.m_LastError);
                                 uc = null;
                                 return false;
                             }
                             // AddRef counts this caller's use. PurgeIdleContexts only removes
                             // contexts whose m_RefCount is exactly 1, so a context handed out
                             // here stays until its count drops back.
                             uc.AddRef();
                             phToken = uc.Handle;
                             Trace.WriteLine("[Impersonation]cached logon, found token:" + lpszUsername + "," + lpszDomain);
                             return true;
                         }
                     }
                 }
             }
             catch (Exception e)
             {
                 Trace.WriteLine("[Impersonation]cached logon, exception:" + lpszUsername + "," + lpszDomain + "," + e.Message);
             }
             
             Trace.WriteLine("[Impersonation]cached logon, actually logon against dc:" + lpszUsername + "," + lpszDomain);
             // When CheckDBCache is set, a "1326" stored under this key in the failed_logons
             // settings short-circuits the logon and returns false without calling LogonUser.
             if (CheckDBCache)
             {
                 String tFound = ClusterSettings.GetSingleSetting(tfinalname, "failed_logons");
                 if (!String.IsNullOrEmpty(tFound) && tFound == "1326")
                 {
                     //Small tweak
                     Trace.WriteLine("[Impersonation]cached logon, actually logon against dc, db last known bad password:" + lpszUsername + "," + lpszDomain);
                     try
                     {
                         lock (m_HandleCache)
                         {
                             if (m_HandleCache.ContainsKey(tfinalname))
                                 m_HandleCache.Remove(tfinalname);
                             uc = new UserSecureContext(tfinalname);
                             uc.Handle = null;
                             uc.m_Failed = true;
                             uc.m_LastError = 1326;
                             phToken = null;
                             uc = null;
                             m_HandleCache[tfinalname] = uc;
                             return false;
                         }
                     }
                     catch (Exception e)
                     {
                         Trace.WriteLine("[Impersonation]cached failed logon, exception:" + lpszUsername + "," + lpszDomain + "," + e.Message);
                     }
                 }
             }

             string tftLogonUserName = lpszUsername;
             string tftDomainName = lpszDomain;
             if (!string.IsNullOrEmpty(lpszDomain) && lpszDomain.Contains(".") && lpszDomain != ".")
             {
                 tftLogonUserName = string.Format("{0}@{1}", lpszUsername, lpszDomain);
                 tftDomainName = null;
                 Trace.WriteLine("[Impersonation]cached logon, actually logon against dc using upn:" + tftLogonUserName);
             }


             bool res = LogonUser(tftLogonUserName, tftDomainName, lpszPassword, dwLogonType,
                         dwLogonProvider, out phToken);
             
             // Read straight after the P/Invoke call, before any other call can overwrite the
             // thread's last error; the value is only used on the failure paths.
             int tErr = Marshal.GetLastWin32Error();
             
             if (!res || phToken == null)//Outside for this is a failure
             {
                 Trace.WriteLine(String.Format("[Impersonation]{0},{1}:{2}", lpszUsername, lpszDomain, tErr));
             }

                
             // From here on, 1330 is handled exactly like 1326, so it also produces the 1329
             // marker below.
             if (tErr == 1330)
                 tErr = 1326;

             // Only error 1385 triggers a single retry with logon type 3, and the error code is
             // then read again for that retry.
             if (!res && tErr == 1385)
             {
                 int dwLogType = 3; //LOGON32_LOGON_NETWORK, for QNAP
                  res = LogonUser(tftLogonUserName, tftDomainName, lpszPassword, dwLogType,
                             dwLogonProvider, out phToken);
                  tErr = Marshal.GetLastWin32Error();
             }

             // Any earlier entry under this key, failed or live, is replaced by a fresh context
             // that holds the new token; the old one is dropped from the map without being
             // disposed here.
             if (res && phToken != null)
             {
                 try
                 {
                     lock (m_HandleCache)
                     {
                         if (m_HandleCache.ContainsKey(tfinalname))
                             m_HandleCache.Remove(tfinalname);
                         uc = new UserSecureContext(tfinalname);
                         uc.Handle = phToken;
                         uc.AddRef();
                         m_HandleCache[tfinalname] = uc;
                     }
                 }
                 catch (Exception e)
                 {
                     Trace.WriteLine("[Impersonation]cached logon, exception:" + lpszUsername + "," + lpszDomain + "," + e.Message);
                 }
             }
             else
             {                
                 try
                 {
                     lock (m_HandleCache)
                     {
                         if (m_HandleCache.ContainsKey(tfinalname))
                             m_HandleCache.Remove(tfinalname);
                         // Every failure stores a failed marker, so later calls with the same
                         // credentials return false from the cache until the entry is purged or
                         // removed.
                         uc = new UserSecureContext(tfinalname);
                         uc.Handle = null;
                         uc.m_Failed = true;
                         m_HandleCache[tfinalname] = uc;
                         Trace.WriteLine("[Impersonation]failed logon:" + lpszUsername + "," + lpszDomain + "," + tErr);
                         // For a 1326 failure on a user name not starting with g1_ or g_, the
                         // marker gets 1329, which ConfirmFailedCache can later promote to 1326.
                         // Users with those prefixes keep whatever m_LastError a new context
                         // starts with.
                         if (tErr == 1326)
                         {
                             if (!lpszUsername.StartsWith("g1_")//Don't want to remove entry from Portal
                                        && !lpszUsername.StartsWith("g_"))
                             {
                                 Trace.WriteLine("[Impersonation]failed logon, registered:" + lpszUsername + "," + lpszDomain + "," + tErr);
                                 if (tErr == 1326)//translate into other
                                     uc.m_LastError = 1329;
                                 else
                                     uc.m_LastError = tErr;
                                 if(CheckDBCache)
                                     ClusterSettings.AddOrUpdateSetting(tfinalname, "1326", "failed_logons");
                             }
                             else
                             {
                                 Trace.WriteLine("[Impersonation]failed logon, not registered:" + lpszUsername + "," + lpszDomain + "," + tErr);
                             }
                         }
                     }
                 }
                 catch (Exception e)
                 {
                     Trace.WriteLine("[Impersonation]cached failed logon, exception:" + lpszUsername + "," + lpszDomain + "," + e.Message);
                 }
             }
             // Returns the LogonUser result even if storing in the cache threw. On success uc is
             // the new live context; on a fresh failure it is the failed marker just stored.
             return res;
         }

         /// <summary>
         /// Building this instance during type initialization starts the purge thread, so the first
         /// use of any static member of this class starts purging.
         /// </summary>
         private static CachedSignonManager Purger = new CachedSignonManager();

         /// <summary>
         /// Read once during type initialization; later changes to the setting are not picked up.
         /// </summary>
         private static int mPurgeTimer = GetPurgeTimer();

         /// <summary>
         /// Gates every read and write of the failed_logons settings store in this class.
         /// </summary>
         private static bool CheckDBCache = false;

         /// <summary>
         /// Runs under lock(m_HandleCache) and also locks each context while checking it; only
         /// contexts with m_RefCount == 1 are candidates. Among failed entries, 1327 becomes 1328
         /// and 1326 is kept forever. 1328 entries are dropped 3600 seconds after m_CreateTime, and
         /// other failures after 300 seconds. Live entries are dropped once they have been idle
         /// longer than mPurgeTimer since m_LastAccess.
         /// </summary>
         public static void PurgeIdleContexts()
         {
            List<UserSecureContext> tRemoveList = null;
             lock (m_HandleCache)
             {
                 // Removals are gathered into tRemoveList because the dictionary cannot be changed
                 // while its Values are being enumerated.
                 foreach (UserSecureContext t in m_HandleCache.Values)
                 {
                     lock (t)
                     {
                         if (t.m_RefCount == 1)
                         {
                             //We have to wait forever for the failed logon (1326) unti the password is set correctly
                             //1327 - the user is disabled at the server or changed the password but have the correct pwd at the client
                             //we change it to 1328
                             if (t.m_Failed)
                             {
                                 if (t.m_LastError == 1327)
                                 {
                                     if(CheckDBCache)
                                         ClusterSettings.DeleteSetting(t.m_Key, "failed_logons");
                                     // The change from 1327 to 1328 falls through to the age check
                                     // in the same pass, so an entry already older than 3600
                                     // seconds is removed right away.
                                     t.m_LastError = 1328;
                                 }
                                 if (t.m_LastError == 1326)//the local cached credentials is incorrect
                                 {
                                     continue;
                                 }
                                 
                                 // Failed entries age from creation, not from last access. For
                                 // example, a failure created 400 seconds ago with m_LastError
                                 // 1329 is past 300 and is removed, while a 1328 entry of the same
                                 // age stays until 3600.
                                 System.TimeSpan tTntSec = DateTime.Now - t.m_CreateTime;
                                 int tPurStamp = 300;
                                 if (t.m_LastError == 1328)
                                     tPurStamp = 3600;
                                 if (tTntSec.TotalSeconds > tPurStamp)
                                 {
                                     if (tRemoveList == null)
                                         tRemoveList = new List<UserSecureContext>();
                                     tRemoveList.Add(t);
                                     continue;
                                 }
                             }
                             else//remove idle context
                             {
                                 // With the default 60-second timer, a live context last touched
                                 // 61 seconds ago is removed on the next pass, which can come up
                                 // to a minute later.
                                 if ((DateTime.Now - t.m_LastAccess).TotalSeconds > mPurgeTimer)
                                 {
                                     if (tRemoveList == null)
                                         tRemoveList = new List<UserSecureContext>();
                                     tRemoveList.Add(t);
                                 }
                             }
                         }
                     }//end lock of t
                 }
                 if (tRemoveList != null)
                 {
                     foreach (UserSecureContext t in tRemoveList)
                     {
                         // Relies on m_Key being equal to the dictionary key the context was
                         // stored under; CachedLogonUser constructs each context with that key
                         // string.
                         m_HandleCache.Remove(t.m_Key);
                     }
                 }
             }//end lock domain obj m_HandleCache
             //outside the lock(m_HandleCache)
             //the dispose call back intends to lock the same m_HandleCache, disposing inside the lock would deadlock
             if (tRemoveList != null)
             {
                 foreach (UserSecureContext t in tRemoveList)
                 {
                     Trace.WriteLine("[UserContext]:purge:" + t.m_Key);
                     try
                     {
                         // Each Dispose has its own try, so one failure does not stop the
                         // remaining contexts from being disposed.
                         t.Dispose();
                     }
                     catch (Exception e)
                     {
                         Trace.WriteLine("[UserContext]:purge,excep:" + t.m_Key + "," + e.Message);
                     }
                 }
             }
         }
    }
}
