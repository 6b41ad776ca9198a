/*
 * Returns tag records inside a Result-derived contract, each record tying a tag to a full path, a
 * domain id and a user id. GladTagEntry holds one record and EnumFileTagsResult carries the list
 * of them; neither type checks or transforms the values it holds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class GladTagEntry
    {
        private String m_FullPath;
        private String m_DomainId;
        private String m_UserId;
        private String m_Tag;

        /// <summary>
        /// All four members share Order 0, so the serializer falls back to alphabetical order:
        /// DomainId, FullPath, Tag, UserId.
        /// </summary>
        [DataMember(Order = 0)]
        public String FullPath
        {
            set
            {
                m_FullPath = value;
            }

            get
            {
                return m_FullPath;
            }
        }

        [DataMember(Order = 0)]
        public String Tag
        {
            set
            {
                m_Tag = value;
            }

            get
            {
                return m_Tag;
            }
        }

        [DataMember(Order = 0)]
        public String DomainId
        {
            set
            {
                m_DomainId = value;
            }

            get
            {
                return m_DomainId;
            }
        }

        [DataMember(Order = 0)]
        public String UserId
        {
            set
            {
                m_UserId = value;
            }

            get
            {
                return m_UserId;
            }
        }

    }

    [DataContractAttribute(Namespace = "")]
    public class EnumFileTagsResult : Result
    {
        /// <summary>
        /// Starts null rather than empty, so readers must check TagEntryList for null before
        /// iterating over it.
        /// </summary>
        private List<GladTagEntry> _list = null;

        [DataMember(Order = 0)]
        public List<GladTagEntry> TagEntryList
        {
            set
            {
                _list = value;
            }

            get
            {
                return _list;
            }
        }
    }
}
