/*
 * One tunnel connection read from JSON. The uuid key maps to Id, and a missing
 * is_pending_reconnect leaves false.
 */
using Newtonsoft.Json;

namespace user
{
    public class CloudflareArgoConnection
    {
        [JsonProperty("uuid")]
        public string Id { get; set; }

        [JsonProperty("colo_name")]
        public string ColoName { get; set; }

        [JsonProperty("is_pending_reconnect")]
        public bool IsPendingReconnect { get; set; }
    }
}
