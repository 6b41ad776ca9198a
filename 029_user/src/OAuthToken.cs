using System;
using System.Runtime.Serialization;

namespace user
{
    /// <summary>
    /// Token answer of an OAuth 2.0 token endpoint, read with DataContractJsonSerializer.
    /// </summary>
    [DataContract]
    public class OAuthToken
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        [DataMember(Name = "token_type")]
        public string TokenType { get; set; }

        [DataMember(Name = "expires_in")]
        public long ExpiresIn { get; set; }

        /// <summary>
        /// When the access token runs out, counted from when the answer was read.
        /// </summary>
        public DateTime TokenExpiry { get; set; }

        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            TokenExpiry = DateTime.Now.AddSeconds(ExpiresIn);
        }
    }
}
