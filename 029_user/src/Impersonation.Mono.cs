using System;
using System.Diagnostics;

namespace user
{
    /// <summary>
    /// Access to a storage location as the storage account (user name, secret, path). On Windows
    /// this logs the account on and connects the share; this build runs on Linux under Mono, where
    /// there is no such logon: the work runs as the current user, m_ActualPath is the path given,
    /// m_Authenticated stays false and there is no UserContext.
    /// </summary>
    public class Impersonation : IDisposable
    {
        public string m_ActualPath;
        public bool m_Authenticated = false;
        public UserSecureContext UserContext = null;

        public Impersonation(string UserName, string SecretKey, string Path)
        {
            m_ActualPath = Path;
            Trace.WriteLine("[Impersonation]current user:" + Environment.UserName + "," + Path);
        }

        /// <summary>
        /// DFS links exist only on Windows shares; none is found here.
        /// </summary>
        public static bool IsDFSLink(string Path)
        {
            return false;
        }

        /// <summary>
        /// The server and share behind a DFS path; false when the path is not one (always here).
        /// </summary>
        public static bool DiscoverDFSInfo(string Path, ref string Server, ref string Share)
        {
            return false;
        }

        public void Dispose()
        {
        }
    }
}
