/*
 * Holds three Result-related types: NamedValueWithOwner adds an owner Guid to a name and value
 * pair, MetaResult carries a list of pairs with an Empty flag, and FolderAclResult carries one
 * FolderACL.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class NamedValueWithOwner : NamedValue
    {
        private Guid _userguid;
        [DataMemberAttribute(Order = 3)]
        public Guid UserGuid
        {
            get
            {
                return _userguid;
            }
            set
            {
                _userguid = value;
            }
        }
    }

    [DataContractAttribute(Namespace = "")]
    public class MetaResult : Result
    {
        /// <summary>
        /// The list is null until set, so a reply built without one serializes no entries. Empty is
        /// a separate flag and is not derived from this list.
        /// </summary>
        List<NamedValue> _meta = null;
        [DataMemberAttribute(Order = 3)]
        public List<NamedValue> MetaList
        {
            get
            {
                return _meta;
            }
            set
            {
                _meta = value;
            }
        }

        private bool _empty = false;
        [DataMemberAttribute(Order = 4)]
        public bool Empty
        {
            get
            {
                return _empty;
            }
            set
            {
                _empty = value;
            }
        }

    }

    [DataContractAttribute(Namespace = "")]
    public class FolderAclResult : Result
    {
        /// <summary>
        /// Holds a single FolderACL, not a list, even though the property is named MetaList.
        /// </summary>
        FolderACL _meta = null;
        [DataMemberAttribute(Order = 3)]
        public FolderACL MetaList
        {
            get
            {
                return _meta;
            }
            set
            {
                _meta = value;
            }
        }
    }
}
