using System;
using System.Runtime.Serialization;

namespace user
{
    /// <summary>
    /// Error answer of an OAuth 2.0 token endpoint, or one made up when the call itself failed.
    /// </summary>
    [DataContract]
    public class OAuthError
    {
        public OAuthError(string code, string description)
        {
            Code = code;
            Description = description;
        }

        [DataMember(Name = "error")]
        public string Code { get; set; }

        [DataMember(Name = "error_description")]
        public string Description { get; set; }
    }
}
