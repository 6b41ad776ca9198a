/*
 * Adds a path, two configuration strings, a token and a domain id to the shared Result fields, as
 * DataMember properties with orders 0 to 4.
 */
using System.Runtime.Serialization;

namespace user
{
    [DataContractAttribute(Namespace = "")]
    public class GetVerListConfig : Result
    {
        /// <summary>
        /// Every backing string starts as "" and not null, so a new instance serializes empty
        /// values for any field the caller never set.
        /// </summary>
        private string _Path = "";

        [DataMemberAttribute(Order = 0)]
        public string Path
        {
            get
            {
                return _Path;
            }

            set
            {
                _Path = value;
            }
        }

        private string _HomeConfig = "";

        [DataMemberAttribute(Order = 1)]
        public string HomeConfig
        {
            get
            {
                return _HomeConfig;
            }
            set
            {
                _HomeConfig = value;
            }
        }

        private string _StorConfig = "";

        [DataMemberAttribute(Order = 2)]
        public string StorConfig
        {
            get
            {
                return _StorConfig;
            }

            set
            {
                _StorConfig = value;
            }
        }

        private string _Token = "";

        /// <summary>
        /// Token and DomainId are plain strings, and setting them runs no parsing or check.
        /// </summary>
        [DataMemberAttribute(Order = 3)]
        public string Token
        {
            get
            {
                return _Token;
            }

            set
            {
                _Token = value;
            }
        }

        private string _DomainId = "";

        [DataMemberAttribute(Order = 4)]
        public string DomainId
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

    }
}
