/*
 * Keeps one FileSysUser per Guid in a process-wide dictionary guarded by CACHE_LOCK, and rebuilds
 * an entry when IsUserConfigUptodate reports it stale; UserPollingWorker starts a new thread on
 * ListenFunc each time it is constructed.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web;

using user;

namespace LorsaTix {
    public class UserPollingWorker {
        public UserPollingWorker() {
            System.Threading.ThreadStart t = new System.Threading.ThreadStart(ListenFunc);
            new System.Threading.Thread(t).Start();
        }

        public void ListenFunc() {
            
        }
    }

    public class FileSysUserCache {
        private static readonly object CACHE_LOCK = new object();
        private static Dictionary<Guid, FileSysUser> m_UserCache = new Dictionary<Guid, FileSysUser>();

        public static FileSysUser GetFileSysUser(Guid UserId) {
            FileSysUser FoundUser = null;

            lock (CACHE_LOCK) {
                if (m_UserCache.ContainsKey(UserId)) {
                    FoundUser = m_UserCache[UserId];
                    if (!FoundUser.IsUserConfigUptodate()) {
                        m_UserCache.Remove(UserId);
                        FoundUser = null;
                    }
                }
            }

            // Construction runs outside the lock so a slow load does not block other lookups; a
            // user whose Initialized is false is returned as null and not cached.
            if (FoundUser == null) {
                FoundUser = new FileSysUser(UserId);
                if(!FoundUser.Initialized)
                    return null;

                lock (CACHE_LOCK) {
                    // If another thread cached this id meanwhile, its instance stays cached and
                    // this caller keeps its own.
                    if (!m_UserCache.ContainsKey(UserId))
                        m_UserCache[UserId] = FoundUser;
                }
            }
            return FoundUser;
        }        
    }
}
