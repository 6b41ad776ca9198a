/*
 * Wraps the Cloudflare account tunnel endpoints. Each method checks its IDs, builds a relative URI
 * under accounts/{accountId}/tunnels and hands it to the shared ICloudflareRest, which sends the
 * request and returns a CloudflareResult. FindByName is the only method that reshapes the
 * response: it turns a list result into a single tunnel.
 */
namespace user
{
    using System;
    using System.Linq;
    using System.Web;

    public class CloudflareArgoTunnels : ICloudflareArgoTunnels {

        /// <summary>
        /// Transport shared with the DNS record wrapper when both are built by CloudflareClient.
        /// </summary>
        private readonly ICloudflareRest _rest;

        public CloudflareArgoTunnels(ICloudflareRest rest) {

            if (rest == null) throw new ArgumentNullException(nameof(rest));

            _rest = rest;
        }

        public CloudflareResult<CloudflareArgoTunnel> Create(string accountId, CloudflareNewArgoTunnel newArgoTunnel) {

            if (accountId == null) throw new ArgumentNullException(nameof(accountId));
            // The null check runs first, so null gives ArgumentNullException while "" or "  "
            // gives ArgumentException.
            if (string.IsNullOrWhiteSpace(accountId)) throw new ArgumentException("Account ID is not valid.", nameof(accountId));
            if (newArgoTunnel == null) throw new ArgumentNullException(nameof(newArgoTunnel));

            // The account ID goes into the path as given, without URL-encoding, so it must already
            // be path-safe.
            var endpoint = new Uri($"accounts/{accountId}/tunnels", UriKind.Relative);

            return _rest.Post<CloudflareArgoTunnel, CloudflareNewArgoTunnel>(endpoint, newArgoTunnel);
        }

        public CloudflareResult<CloudflareArgoTunnel> Get(string accountId, string tunnelId) {

            if (accountId == null) throw new ArgumentNullException(nameof(accountId));
            if (string.IsNullOrWhiteSpace(accountId)) throw new ArgumentException("Account ID is not valid.", nameof(accountId));
            if (tunnelId == null) throw new ArgumentNullException(nameof(tunnelId));
            if (string.IsNullOrWhiteSpace(tunnelId)) throw new ArgumentException("Tunnel UUID is not valid.", nameof(tunnelId));

            var endpoint = new Uri($"accounts/{accountId}/tunnels/{tunnelId}", UriKind.Relative);

            return _rest.Get<CloudflareArgoTunnel>(endpoint);
        }
        public CloudflareResult<CloudflareArgoTunnel> FindByName(string accountId, string tunnelName) {

            if (accountId == null) throw new ArgumentNullException(nameof(accountId));
            if (string.IsNullOrWhiteSpace(accountId)) throw new ArgumentException("Account ID is not valid.", nameof(accountId));
            if (tunnelName == null) throw new ArgumentNullException(nameof(tunnelName));
            if (string.IsNullOrWhiteSpace(tunnelName)) throw new ArgumentException("Tunnel name is not valid.", nameof(tunnelName));

            // The name is user text in a query string, so it is URL-encoded; for example, "my
            // tunnel" becomes name=my+tunnel. The is_deleted=false filter keeps deleted tunnels
            // out of the list.
            var endpoint = new Uri($"accounts/{accountId}/tunnels?is_deleted=false&name={HttpUtility.UrlEncode(tunnelName)}", UriKind.Relative);

            var list = _rest.Get<System.Collections.Generic.IEnumerable<CloudflareArgoTunnel>>(endpoint);
            // Copies every envelope field from the list response and keeps only the first tunnel.
            // If the list is empty or its Result is null, Result is null while Success keeps the
            // value the API reported.
            var result = new CloudflareResult<CloudflareArgoTunnel>() {
                OriginalStatusCode = list.OriginalStatusCode,
                Errors = list.Errors,
                Messages = list.Messages,
                ResultInfo = list.ResultInfo,
                Success = list.Success,
                Timing = list.Timing,
                Result = list.Result?.FirstOrDefault()
            };

            return result;
        }

        public CloudflareResult<CloudflareArgoTunnel> Delete(string accountId, string tunnelId) {

            if (accountId == null) throw new ArgumentNullException(nameof(accountId));
            if (string.IsNullOrWhiteSpace(accountId)) throw new ArgumentException("Account ID is not valid.", nameof(accountId));
            if (tunnelId == null) throw new ArgumentNullException(nameof(tunnelId));
            if (string.IsNullOrWhiteSpace(tunnelId)) throw new ArgumentException("Tunnel UUID is not valid.", nameof(tunnelId));

            // Same path as Get; only the HTTP verb differs.
            var endpoint = new Uri($"accounts/{accountId}/tunnels/{tunnelId}", UriKind.Relative);

            return _rest.Delete<CloudflareArgoTunnel>(endpoint);
        }

        /// <summary>
        /// Targets the tunnel's connections path rather than the tunnel itself, and asks for an
        /// untyped object result.
        /// </summary>
        public CloudflareResult<object> CleanUp(string accountId, string tunnelId) {

            if (accountId == null) throw new ArgumentNullException(nameof(accountId));
            if (string.IsNullOrWhiteSpace(accountId)) throw new ArgumentException("Account ID is not valid.", nameof(accountId));
            if (tunnelId == null) throw new ArgumentNullException(nameof(tunnelId));
            if (string.IsNullOrWhiteSpace(tunnelId)) throw new ArgumentException("Tunnel UUID is not valid.", nameof(tunnelId));

            var endpoint = new Uri($"accounts/{accountId}/tunnels/{tunnelId}/connections", UriKind.Relative);

            return _rest.Delete<object>(endpoint);
        }
    }
}
