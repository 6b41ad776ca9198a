/*
 * Adds a single domain Guid, DomainGuid, to Result; it stays Guid.Empty until the caller sets it.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class RegisterAdminResult : Result
    {
        private Guid _domainid = Guid.Empty;
        [DataMemberAttribute(Order = 3)]
        public Guid DomainGuid
        {
            get
            {
                return _domainid;
            }
            set
            {
                _domainid = value;
            }
        }
    }
}
