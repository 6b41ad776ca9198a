/*
 * Extends Result with a list of NamedValueWithTag entries, exposed to the data contract serializer
 * as UserList with member order 3.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace user
{
    [DataContract(Namespace = "")]
    public class EnumNamedValueWithTagResult : Result
    {
        private List<NamedValueWithTag> _nvt;

        [DataMember(Order = 3)]
        public List<NamedValueWithTag> UserList { 
            get => _nvt;
            set => _nvt = value;
        }
    }
}
