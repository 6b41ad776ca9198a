/*
 * Holds HTTP settings for the Cloudflare API. The base URI defaults to the v4 client endpoint, and
 * redirects, Expect: 100-continue and proxying all default to off.
 */
namespace user {

    using System;
    using System.Net;

    public class CloudflareHttpOptions {

        public static readonly Uri DefaultBaseUri = new Uri("https://api.cloudflare.com/client/v4/", UriKind.Absolute);

        public Uri BaseUri { get; set; } = DefaultBaseUri;
        public TimeSpan? Timeout { get; set; }
        public bool FollowRedirects { get; set; } = false;
        public bool ExpectContinue { get; set; } = false;
        public bool UseProxy { get; set; } = false;
        public IWebProxy Proxy { get; set; } = null;
    }
}
