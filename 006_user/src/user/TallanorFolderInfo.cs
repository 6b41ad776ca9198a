/*
 * Adds three folder flags to Result: Subsrcibed, CanShare and IsTeamFolder. Each is false until
 * set.
 */
using System.Runtime.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class TallanorFolderInfo : Result
    {
        bool m_Subsrcibed= false;
        /// <summary>
        /// All three flags declare Order 1, so the data contract serializer writes them
        /// alphabetically by name: CanShare, IsTeamFolder, then Subsrcibed.
        /// </summary>
        [DataMemberAttribute(Order = 1)]
        public bool Subsrcibed
        {
            get
            {
                return m_Subsrcibed;
            }
            set
            {
                m_Subsrcibed = value;
            }
        }

        bool m_CanShare = false;
        [DataMemberAttribute(Order = 1)]
        public bool CanShare
        {
            get
            {
                return m_CanShare;
            }
            set
            {
                m_CanShare = value;
            }
        }

        bool m_IsTeamFolder = false;
        [DataMemberAttribute(Order = 1)]
        public bool IsTeamFolder
        {
            get
            {
                return m_IsTeamFolder;
            }
            set
            {
                m_IsTeamFolder = value;
            }
        }

    }
}
