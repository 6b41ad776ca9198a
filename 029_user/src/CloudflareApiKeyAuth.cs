/*
 * Authenticates Cloudflare API requests with an email address and an API key. Both are checked at
 * construction, and both are then added as headers to each request passed in.
 */
namespace user
{
    using System;
    using System.Net;

    // https://api.cloudflare.com/#getting-started-requests
    public class CloudflareApiKeyAuth : ICloudflareAuth {

        public CloudflareApiKeyAuth(string emailAddress, string apiKey) {

            if (string.IsNullOrWhiteSpace(emailAddress)) throw new ArgumentException("Email address is not valid.", nameof(emailAddress));
            if (string.IsNullOrWhiteSpace(apiKey)) throw new ArgumentException("API key is not valid.", nameof(apiKey));

            EmailAddress = emailAddress;
            ApiKey = apiKey;
        }

        public string EmailAddress { get; }
        public string ApiKey { get; }

        public void AuthenticateRequest(HttpWebRequest request) {

            if (request == null) throw new ArgumentNullException(nameof(request));

            // The constructor rejects null or whitespace values, so neither header is ever sent
            // blank.
            request.Headers.Add("X-Auth-Email", EmailAddress);
            request.Headers.Add("X-Auth-Key", ApiKey);
        }
    }
}
