/*
 * Reports quota and usage figures for a user and for the domain (quota, used, self used, file and
 * folder counts), the user's root-admin and deleted flags, a domain id, two change versions, a
 * full name and an email. It is serialized as a data contract or as XML under the root name
 * QuotaResult. Every member is a plain property over a private field with no checks, so values are
 * sent exactly as set.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    [XmlRoot("QuotaResult")]
    public class QuotaResult : Result
    {
        /// <summary>
        /// All numeric figures start at 0, so a reply built without them reports zero quota and
        /// usage and not an absent value.
        /// </summary>
        private long _Quota = 0;
        [DataMemberAttribute(Order = 3)]
        public long Quota
        {
            get
            {
                return _Quota;
            }
            set
            {
                _Quota = value;
            }
        }

        private long _Used = 0;
        [DataMemberAttribute(Order = 4)]
        public long Used
        {
            get
            {
                return _Used;
            }
            set
            {
                _Used = value;
            }
        }

        private long _SelfUsed = 0;
        /// <summary>
        /// SelfUsed shares Order 4 with Used, so the data contract serializer orders these two
        /// alphabetically by property name.
        /// </summary>
        [DataMemberAttribute(Order = 4)]
        public long SelfUsed
        {
            get
            {
                return _SelfUsed;
            }
            set
            {
                _SelfUsed = value;
            }
        }



        private long _TotalFile = 0;
        [DataMemberAttribute(Order = 5)]
        public long TotalFile
        {
            get
            {
                return _TotalFile;
            }
            set
            {
                _TotalFile = value;
            }
        }

        private long _TotalDir = 0;
        [DataMemberAttribute(Order = 6)]
        public long TotalDir
        {
            get
            {
                return _TotalDir;
            }
            set
            {
                _TotalDir = value;
            }
        }

        private long _DomainQuota = 0;
        [DataMemberAttribute(Order = 7)]
        public long DomainQuota
        {
            get
            {
                return _DomainQuota;
            }
            set
            {
                _DomainQuota = value;
            }
        }

        private long _DomainUsed = 0;
        [DataMemberAttribute(Order = 8)]
        public long DomainUsed
        {
            get
            {
                return _DomainUsed;
            }
            set
            {
                _DomainUsed = value;
            }
        }

        private bool _isAdmin = false;
        /// <summary>
        /// The wire name comes from the property name IsRootAdmin and not from the _isAdmin field,
        /// because the DataMember attribute gives no Name.
        /// </summary>
        [DataMemberAttribute(Order = 9)]
        public bool IsRootAdmin
        {
            get
            {
                return _isAdmin;
            }
            set
            {
                _isAdmin = value;
            }
        }

        
        private Guid _DomainId = Guid.Empty;
        [DataMemberAttribute(Order = 10)]
        public Guid DomainId
        {
            get
            {
                return _DomainId;
            }
            set
            {
                _DomainId = value;
            }
        }

        /// <summary>
        /// DomainChangeVer and SelfChangeVer have no initializer and start at 0, the default value
        /// of long.
        /// </summary>
        private long _domainver;
        [DataMemberAttribute(Order = 11)]
        public long DomainChangeVer
        {
            get
            {
                return _domainver;
            }
            set
            {
                _domainver = value;
            }
        }

        private long _selfver;
        [DataMemberAttribute(Order = 12)]
        public long SelfChangeVer
        {
            get
            {
                return _selfver;
            }
            set
            {
                _selfver = value;
            }
        }

        /// <summary>
        /// Fullname and Email start as "" and not null.
        /// </summary>
        private string _selffullname = "";
        [DataMemberAttribute(Order = 13)]
        public string Fullname
        {
            get
            {
                return _selffullname;
            }
            set
            {
                _selffullname = value;
            }
        }

        private string _selfemail = "";
        [DataMemberAttribute(Order = 14)]
        public string Email
        {
            get
            {
                return _selfemail;
            }
            set
            {
                _selfemail = value;
            }
        }

        /// <summary>
        /// The property name is the element name on the wire, so renaming IsDeletd would change the
        /// serialized name that receivers read.
        /// </summary>
        private bool _isDeletd = false;
        [DataMemberAttribute(Order = 15)]
        public bool IsDeletd
        {
            get
            {
                return _isDeletd;
            }
            set
            {
                _isDeletd = value;
            }
        }
    }
}
