// Stand-in for the OAuth2Parameters class of the Google GData client library (Google.GData.Client),
// which no package registry serves. It holds only the members the callers use.
using System;

namespace Google.GData.Client
{
    /// <summary>
    /// OAuth 2.0 settings and tokens of one Google account: the application's client id, secret and
    /// redirect address, and the user's refresh and access tokens.
    /// </summary>
    public class OAuth2Parameters
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
        public string Scope { get; set; }
        public string RefreshToken { get; set; }
        public string AccessToken { get; set; }
        public string TokenType { get; set; }
        public DateTime TokenExpiry { get; set; }
    }
}
