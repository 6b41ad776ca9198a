/*
 * Holds OAuth parameter names as compile-time string constants so that one spelling is shared, for
 * example Callback maps to redirect_uri and ClientState to state. Because they are const, their
 * values are copied into calling assemblies, so changing one requires rebuilding those callers.
 */
namespace user
{
    public static class OAuthConstants
    {
        public const string ClientID = "client_id";

        public const string ClientSecret = "client_secret";

        public const string Callback = "redirect_uri";

        public const string ClientState = "state";
        
        public const string Scope = "scope";

        public const string Code = "code";

        public const string AccessToken = "access_token";

        public const string AuthenticationToken = "authentication_token";

        public const string ExpiresIn = "expires_in";

        public const string RefreshToken = "refresh_token";

        public const string ResponseType = "response_type";

        public const string GrantType = "grant_type";

        public const string Error = "error";

        public const string ErrorDescription = "error_description";

        public const string Display = "display";
    }
}
