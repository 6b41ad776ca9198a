/*
 * Entry point that builds one ICloudflareRest, from a given transport, an auth object, an email
 * and key, or an API token. It shares that transport between the DNS record wrapper and the tunnel
 * wrapper.
 */
namespace user
{
    using System;

    public class CloudflareClient : ICloudflareClient {

        public CloudflareClient(ICloudflareRest rest) {

            if (rest == null) throw new ArgumentNullException(nameof(rest));

            DnsRecords = new CloudflareDnsRecords(rest);
            ArgoTunnels = new CloudflareArgoTunnels(rest);
        }

        /// <summary>
        /// Each convenience constructor chains into the first, so the null check and the wrapper
        /// setup live in one place.
        /// </summary>
        public CloudflareClient(ICloudflareAuth auth) : this(new CloudflareRest(auth)) { }

        public CloudflareClient(string emailAddress, string apiKey) : this(new CloudflareRest(new CloudflareApiKeyAuth(emailAddress, apiKey))) { }

        public CloudflareClient(string apiToken) : this(new CloudflareRest(new CloudflareApiTokenAuth(apiToken))) { }

        public ICloudflareDnsRecords DnsRecords { get; }
        public ICloudflareArgoTunnels ArgoTunnels { get; }
    }
}
