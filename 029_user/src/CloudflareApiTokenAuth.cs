using System;
using System.Net;

namespace user
{
    /// <summary>
    /// Represents auth data used to authenticate request with API token.
    /// </summary>
    public class CloudflareApiTokenAuth : ICloudflareAuth
    {
        /// <summary>
        /// Creates a new instance of <see cref="CloudflareApiTokenAuth"/>.
        /// </summary>
        /// <param name="apiToken">The API token.</param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="apiToken"/> is <see langword="null" />.
        /// </exception>
        /// <exception cref="ArgumentException">Thrown when <paramref name="apiToken"/>
        /// is a white space.</exception>
        public CloudflareApiTokenAuth(string apiToken)
        {
            // Null is checked first so callers get ArgumentNullException rather than the more
            // general ArgumentException below.
            if (apiToken == null)
                throw new ArgumentNullException(nameof(apiToken));

            // Rejects empty and whitespace-only tokens, which would produce a header of just
            // "Bearer ".
            if (string.IsNullOrWhiteSpace(apiToken))
                throw new ArgumentException("API token is not valid.", nameof(apiToken));

            this.ApiToken = apiToken;
        }

        /// <summary>
        /// Gets the API token.
        /// </summary>
        public string ApiToken { get; }

        /// <inheritdoc />
        public void AuthenticateRequest(HttpWebRequest request)
        {
            // Headers.Add throws if an Authorization header is already present, so each request
            // may be authenticated only once.
            request.Headers.Add(HttpRequestHeader.Authorization, $"Bearer {this.ApiToken}");
        }
    }    
}
