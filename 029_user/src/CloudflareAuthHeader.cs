namespace user
{
    /// <summary>
    /// Constants for Cloudflare authentication headers.
    /// </summary>
    public static class CloudflareAuthHeader
    {
        /// <summary>
        /// Header names only; callers supply the email and key values.
        /// </summary>
        public const string EmailHeader = "X-Auth-Email";
        public const string KeyHeader   = "X-Auth-Key";
    }
}
