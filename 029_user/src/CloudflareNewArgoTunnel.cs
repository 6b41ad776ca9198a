/*
 * Request body for creating a tunnel, posted by CloudflareArgoTunnels.Create as a name and a
 * tunnel_secret.
 */
namespace user
{
    using Newtonsoft.Json;

    // https://api.cloudflare.com/#argo-tunnel-properties
    public class CloudflareNewArgoTunnel {

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("tunnel_secret")]
        public string TunnelSecret { get; set; }
    }
}
