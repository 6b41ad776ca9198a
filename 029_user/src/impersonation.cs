/*
 * Keeps per-user security state: a UserSecureContext holds a token handle, a reference count and a
 * cache of share connections keyed by lowercased share path. Each cached UserSMBConnectionMgr
 * wraps a UNCConnection with a key built from the user's credentials and with access and creation
 * times, which decide when it counts as stale. Connected decides whether a cached entry can be
 * reused, purging it otherwise, and SetShare replaces the entry for a path. SetShare hands the
 * context's current handle to the new entry, so the Handle should be set before shares are added,
 * because Close later impersonates with that handle.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
 
namespace user
{
    public class UserSecureContext:IDisposable
    {
        public string m_Key;
        public DateTime m_LastAccess = DateTime.Now;
        private SafeTokenHandle m_Handle=null;
        /// <summary>
        /// Starts at 1 for the creator. Connected reads it to keep a stale but matching connection
        /// while more than one reference holds the context.
        /// </summary>
        public int m_RefCount = 1;
        public bool m_Failed = false;
        public DateTime m_CreateTime = DateTime.Now;
        public int m_LastError = 0;
        public Object m_Lock = new object();
        /// <summary>
        /// Keys are lowercased share paths, so lookups ignore case. SetShare adds entries,
        /// Connected and SetShare remove them, and Dispose closes them all.
        /// </summary>
        public Dictionary<string, UserSMBConnectionMgr> m_UNCConnections = new Dictionary<string,UserSMBConnectionMgr>();
 
        public UserSecureContext(string key)
        {
            m_Key = key ;

            System.Diagnostics.Trace.WriteLine("[Impersonation][UserContext]Created:" + key);
            
        }

        /// <summary>
        /// Closes every cached connection while impersonating its token, then disposes the handle.
        /// The connections were given this context's handle when SetShare created them, so
        /// disposing the handle first would leave Close(true) impersonating with a closed token.
        /// Exceptions are traced and swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if ( WindowsIdentity.GetCurrent() == null )
                    System.Diagnostics.Trace.WriteLine("[Impersonation][UserContext]:Disposed, null user:," + m_Key);
                else
                    System.Diagnostics.Trace.WriteLine("[Impersonation][UserContext]:Disposed" + WindowsIdentity.GetCurrent().Name + "," + m_Key);

                foreach (UserSMBConnectionMgr conn in m_UNCConnections.Values)
                {
                    conn.Close(true);
                }
                if (m_Handle != null)
                    m_Handle.Dispose();
            }catch(Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[UserContext]:Disposed,excep:" + e.Message );
            }
        }

        /// <summary>
        /// Both the getter and the setter refresh m_LastAccess under the lock. Setting a new handle
        /// does not change the handles that existing connection entries were built with.
        /// </summary>
        public SafeTokenHandle Handle
        {
            get
            {
                lock (this)
                {
                    m_LastAccess = DateTime.Now;
                    return m_Handle;
                }
            }
            set
            {
                lock (this)
                {
                    m_LastAccess = DateTime.Now;
                    m_Handle = value;
                }
            }
        }

        public void AddRef()
        {
            lock (this)
            {
                m_LastAccess = DateTime.Now;
                m_RefCount++;
                System.Diagnostics.Trace.WriteLine("[UserContext]:add ref:" + m_RefCount );
            }
        }

        /// <summary>
        /// Only decrements the count. Nothing here disposes the context when the count reaches
        /// zero.
        /// </summary>
        public  void Release()
        {
            lock (this)
            {
                m_LastAccess = DateTime.Now;
                m_RefCount--;
                System.Diagnostics.Trace.WriteLine("[UserContext]:release ref:" + m_RefCount );
            }
        }
        /// <summary>
        /// Returns true only when the cached entry for the path has the same credential key and is
        /// either still fresh or stale while other references share the context. Otherwise the
        /// entry is removed and closed without impersonation. For example, with 30 stale seconds, a
        /// last access 45 s ago, a live share and RefCount 1, MatchedUser returns true but the
        /// entry is purged and false is returned, so the caller must reconnect.
        /// </summary>
        public  bool Connected(string User, string Domain, string Pwd, string SharePath)
        {
            System.Diagnostics.Trace.WriteLine("[UserContext]:check connected:" + SharePath + "," + User + "," + Domain);

            lock (this)
            {
        
                if (!m_UNCConnections.ContainsKey(SharePath.ToLower()))
                {
                    System.Diagnostics.Trace.WriteLine("[UserContext]:check connected, no cached connection:" + SharePath + "," + User + "," + Domain);

                    return false;
                }

                UserSMBConnectionMgr conn = m_UNCConnections[SharePath.ToLower()];

                if (conn.MatchedUser(SharePath,User, Domain, Pwd))
                {
                    System.Diagnostics.Trace.WriteLine(
                        "[UserContext]:check connected, Matched:" + SharePath + 
                        "," + User + "," + Domain + "," + conn.GetShare() + "," + m_RefCount
                        );

                    // MatchedUser refreshes the access time only for fresh entries, so an entry
                    // that was stale there is still stale here.
                    if (conn.IsStaled())
                    {
                        // still in use by another reference, keep it
                        if (m_RefCount > 1)
                        {
                            return true;
                        }

                        System.Diagnostics.Trace.WriteLine("[UserContext]:check connected, Matched, needs to purge:" + SharePath + "," + User + "," + Domain + "," + conn.GetShare());
                        
                    }
                    else
                    {
                        return true;
                    }
                }


                System.Diagnostics.Trace.WriteLine(
                    "[UserContext]:check connected, Not Matched:" + SharePath +
                    "," + User + "," + Domain + ", " + (m_RefCount)
                    );

				// Reached when the credentials differ, when a stale share no longer answers, or
				// when a stale entry has only one reference. The entry is removed before it is
				// closed, so it cannot be returned again.
				m_UNCConnections.Remove(SharePath.ToLower());

				conn.Close(false);

            }

            return false ; 
        }

        /// <summary>
        /// Any existing entry for the path is closed without impersonation and replaced. The new
        /// entry captures m_Handle directly, which does not refresh m_LastAccess.
        /// </summary>
        public void SetShare(UNCConnection share, string User, string Domain, string Pwd, string SharePath)
        {

            System.Diagnostics.Trace.WriteLine("[UserContext]:SetShare, unc:" + SharePath + "," + User + "," + Domain);

            lock (this)
            {
                string key = SharePath.ToLower();
                if (m_UNCConnections.ContainsKey(key) )
                {
                    System.Diagnostics.Trace.WriteLine("[UserContext]:SetShare, unc, close existing:" + SharePath + "," + User + "," + Domain);
                    
                    UserSMBConnectionMgr e1 = m_UNCConnections[key];
                    e1.Close(false);
                    m_UNCConnections.Remove(key);

                }
                // The lowercased path is passed as the host name, and the credential key is
                // computed inside the constructor.
                UserSMBConnectionMgr e = new UserSMBConnectionMgr(m_Handle, share, key, User, Domain, Pwd);

                m_UNCConnections[key] = e;
                 
            }

        }

    
    }

    public class UserSMBConnectionMgr
    {
        public static long m_StaleSeconds = 30;
        public static long m_ForceIdleSeconds = 120;

        /// <summary>
        /// Reads SMBStaleSeconds and SMBForceStaleSeconds from app settings, keeping the defaults
        /// when a value is missing or fails to parse. The stale time is then clamped to at least 10
        /// and the forced time to at least 30 and at least the stale time. For example, settings of
        /// 60 and 45 give 60 and 60.
        /// </summary>
        static UserSMBConnectionMgr()
        {
            try
            {
                string svalue = System.Configuration.ConfigurationManager.AppSettings["SMBStaleSeconds"];
                long seconds = 30;
                if (!string.IsNullOrEmpty(svalue))
                {
                    seconds = long.Parse(svalue);
                    m_StaleSeconds = seconds;
                }
            }catch(Exception)
            {
            }
            if (m_StaleSeconds < 10)
                m_StaleSeconds = 10;

            try
            {
                string svalue = System.Configuration.ConfigurationManager.AppSettings["SMBForceStaleSeconds"];
                long seconds = 120;
                if (!string.IsNullOrEmpty(svalue))
                {
                    seconds = long.Parse(svalue);
                    m_ForceIdleSeconds = seconds ;
                }
            }
            catch (Exception)
            {
            }

            if (m_ForceIdleSeconds < 30)
                m_ForceIdleSeconds = 30;

            if (m_ForceIdleSeconds < m_StaleSeconds)
                m_ForceIdleSeconds = m_StaleSeconds;

        }
        public user.UNCConnection mUNCConnection = null;
        public string m_HostName=null;
        public string m_key=null ;
        /// <summary>
        /// Used only by Close for impersonation. The owning context disposes it.
        /// </summary>
        SafeTokenHandle m_Handle=null;
        public string m_User = "";
        DateTime  m_LastAccessTime = DateTime.Now;
        DateTime  m_CreateTime = DateTime.Now;

        public UserSMBConnectionMgr(SafeTokenHandle Handle,UNCConnection uncConnection, string HostName, string User, string Domain, string Pwd )
        {
            mUNCConnection = uncConnection;
            m_HostName = HostName;
            m_Handle = Handle;
            m_key = GetKey(User, Domain, Pwd);
            m_User = User; 
        }
        /// <summary>
        /// When Impersonate is true and a handle exists, the connection is disposed under that
        /// token and the thread is reverted afterwards. Exceptions from the disposal itself are
        /// swallowed, so the revert still runs.
        /// </summary>
        public void Close(bool Impersonate )
        {
            try
            {
                System.Diagnostics.Trace.WriteLine("[UserSMBConnectionMgr]:Close:" + m_HostName + "," + m_key );

                if (mUNCConnection != null)
                {
                    WindowsImpersonationContext userctx = null ;
                    if (m_Handle != null && Impersonate )
                    {
                        userctx = WindowsIdentity.Impersonate(m_Handle.DangerousGetHandle());

                        System.Diagnostics.Trace.WriteLine("[UserSMBConnectionMgr]:Close:" + m_HostName + "," + m_key + "," + System.Security.Principal.WindowsIdentity.GetCurrent().Name);
                    }

                    try
                    {
                        mUNCConnection.Dispose();
                        // Clearing the reference makes a second Close do nothing and makes
                        // GetShare report "Not connected".
                        mUNCConnection = null;
                    }catch(Exception )
                    {
                    }

                    if (userctx != null )
                    {
                        userctx.Undo();
                        userctx.Dispose();
                        System.Diagnostics.Trace.WriteLine("[UserSMBConnectionMgr]:Close, revert:" + m_HostName + "," + m_key + "," + System.Security.Principal.WindowsIdentity.GetCurrent().Name);
                    }
                }
            }catch(Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[UserSMBConnectionMgr]:Close, excep:" + m_HostName + "," + m_key + "," +e.Message  );
            }
        }

        public string GetShare()
        {
            if (mUNCConnection != null)
                return mUNCConnection.UNCPath; 
            else
                return "Not connected";
        }
        /// <summary>
        /// Credentials match when the keys are equal, ignoring case. A stale match must also pass a
        /// liveness probe on the share. A fresh match renews the access time, but a stale match
        /// does not, even if the share is alive.
        /// </summary>
        public bool MatchedUser( string SharePath, string User, string Domain, string Pwd)
        {
            string key = GetKey(User, Domain, Pwd);

            if (String.Compare(m_key, key, true) == 0)
            {
                if (IsStaled())
                {
                    System.Diagnostics.Trace.WriteLine("[UserSMBConnectionMgr]:Staled:" + m_HostName + "," + m_User + "," + User);
                    if (!mUNCConnection.IsShareAlive(SharePath))
                    {
                        System.Diagnostics.Trace.WriteLine("[UserContext]:check connected, Matched, not alive:" + SharePath + "," + User + "," + Domain + "," + GetShare());

                        return false;
                    }
                }
                else
                {
                    m_LastAccessTime = DateTime.Now;
                }
                return true;
            }
            return false; 
        }

        /// <summary>
        /// Joins user, domain (null becomes empty) and the password's hash code with '^'. For
        /// example, user "bob" with no domain gives "bob^^" followed by the hash.
        /// </summary>
        string GetKey(string User,string Domain, string Pwd )
        {
            if (Domain == null)
                Domain = "";
            return User + "^" + Domain + "^" + Pwd.GetHashCode();
        }

        /// <summary>
        /// Stale when idle longer than m_StaleSeconds or older than m_ForceIdleSeconds. With the
        /// defaults of 30 and 120, an entry used 10 s ago but created 130 s ago is stale.
        /// </summary>
        public bool IsStaled()
        {
            if ( (DateTime.Now - m_LastAccessTime).TotalSeconds > m_StaleSeconds )
                return true ;

            if ( (DateTime.Now - m_CreateTime).TotalSeconds > m_ForceIdleSeconds)
                return true ; 
            return false ; 
        }
    }
}
