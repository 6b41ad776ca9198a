/*
 * Holds a folder location and a permission string, each behind a DataMember property. Both
 * properties declare Order 0, and the m_Acls list has no DataMember mark and no property.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace user
{
    public class FolderAcls
    {
        public string m_Location = "";
        [DataMemberAttribute(Order = 0)]
        public string Location
        {
            get
            {
                return m_Location;
            }
            set
            {
                m_Location = value;
            }
        }

        public System.Collections.Generic.List<user.FolderACL> m_Acls;
        public string m_PemStr;

        [DataMemberAttribute(Order = 0)]
        public string FolderPerms
        {
            get
            {
                return m_PemStr;
            }
            set
            {
                m_PemStr = value;
            }
        }
    }
}
