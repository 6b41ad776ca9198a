/*
 * Holds one access entry that pairs an object name and a user with a uint bit mask of rights. The
 * Can* properties each test one flag constant from GladAclFlags against that mask, so callers read
 * rights without doing the bit arithmetic themselves.
 */
using System;

namespace user
{
    public class GladACL
    {
        private string m_ObjectName;
        private Guid m_UserId;
        /// <summary>
        /// Bit mask of granted rights. It is stored as given, and GladObjectAcls and GladUserAcls
        /// fill it from a UInt32.Parse of a settings or ticket value.
        /// </summary>
        private uint m_AccessFlags;
        private string m_UserName;

        public string ObjectName
        {
            get
            {
                return m_ObjectName;
            }
            set
            {
                m_ObjectName = value;
            }
        }

        public Guid UserId
        {
            get
            {
                return m_UserId;
            }
            set
            {
                m_UserId = value;
            }
        }

        public uint AccessFlags
        {
            get
            {
               return m_AccessFlags;
            }
            set
            {
                m_AccessFlags = value;
            }
        }

        public bool CanRead
        {
            get
            {
                // Any nonzero AND result counts as granted. If the mask has bits 1 and 4 set, a
                // constant of 4 gives 4 & 5 = 4, so true; a constant of 2 gives 0, so false. The
                // same test is repeated for each flag below.
                return (m_AccessFlags & GladAclFlags.GLAD_ACL_READ) == 0 ? false : true;
            }
        }

        public bool CanWrite
        {
            get
            {
                return (m_AccessFlags & GladAclFlags.GLAD_ACL_WRITE) == 0 ? false : true;
            }
        }

        public bool CanEdit
        {
            get
            {
                return (m_AccessFlags & GladAclFlags.GLAD_ACL_EDIT) == 0 ? false : true;
            }
        }

        public bool CanDelete
        {
            get
            {
                return (m_AccessFlags & GladAclFlags.GLAD_ACL_DELETE) == 0 ? false : true;
            }
        }

        public bool CanSetPermission
        {
            get
            {
                return (m_AccessFlags & GladAclFlags.GLAD_ACL_SETPERMISSION) == 0 ? false : true;
            }
        }

        public string UserName
        {
            get
            {
                return m_UserName;
            }
            set
            {
                m_UserName = value;
            }
        }        
        
    }
}
