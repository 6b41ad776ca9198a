/*
 * Holds one tunnel read from snake_case JSON, nesting its credentials file and connection list. A
 * missing created_at leaves CreatedAt at DateTime.MinValue, while DeletedAt stays null unless
 * deleted_at is given.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace user
{
    public class CloudflareArgoTunnel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("deleted_at")]
        public DateTime? DeletedAt { get; set; }

        [JsonProperty("credentials_file")]
        public CloudflareArgoTunnelCredFile CredFile { get; set; }

        [JsonProperty("connections")]
        public IReadOnlyList<CloudflareArgoConnection> Connections { get; set; }
    }
}
