/*
 * Holds the state of one lock record: the owner, the locked object, the lock's own id, creation
 * and last-access times, and a reference count. Its only logic is the staleness test on the last
 * access time.
 */
using System;
using System.ServiceModel;
using System.Data.Common;


namespace user {
    public class GladDBLock {
        public String m_HintName;

        Guid m_OwnerId = Guid.Empty;
        public Guid OwnerId {
            get { return m_OwnerId; }
            set { m_OwnerId = value; }
        }

        String m_ObjectId = "";
        public String ObjectId {
            get { return m_ObjectId; }
            set { m_ObjectId = value; }
        }


        Guid m_LockId = Guid.Empty;
        public Guid LockId {
            get { return m_LockId; }
            set { m_LockId = value; }
        }

        public DateTime m_CreateTime = DateTime.Now;  
        public DateTime CreateTime {
            get { return m_CreateTime; }
            set { m_CreateTime = value; }
        }

        public DateTime m_AccessTime = DateTime.Now;
        public DateTime LastAccessTime {
            get { return m_AccessTime; }
            set { m_AccessTime = value; }
        }

        /// <summary>
        /// Stale means more than 60 seconds since the last access, by local clock. Exactly 60
        /// seconds is not yet stale; 61 is.
        /// </summary>
        public bool IsLockStaled
        {
            get
            {
                if ((DateTime.Now - LastAccessTime).TotalSeconds > 60)
                    return true;
                return false;
            }
        }


        public long m_RefCount = 0;
    }
}
