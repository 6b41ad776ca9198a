/*
 * Tunnel credentials keyed by PascalCase JSON names, unlike the snake_case tunnel object that
 * nests them through CredFile. Any of the four fields may be null.
 */
using Newtonsoft.Json;

namespace user
{
    public class CloudflareArgoTunnelCredFile
    {
        [JsonProperty("AccountTag")]
        public string AccountTag { get; set; }

        [JsonProperty("TunnelID")]
        public string TunnelID { get; set; }

        [JsonProperty("TunnelName")]
        public string TunnelName { get; set; }

        [JsonProperty("TunnelSecret")]
        public string TunnelSecret { get; set; }
    }
}
