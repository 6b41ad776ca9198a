/*
 * Request body for updating a DNS record, serialized with lower-case JSON names. Unlike the
 * new-record body, Type is nullable and there is no priority.
 */
namespace user
{
    using Newtonsoft.Json;

    public class CloudflareModifiedDnsRecord {

        [JsonProperty("type")]
        public CloudflareDnsRecordType? Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("ttl")]
        public int? Ttl { get; set; }

        [JsonProperty("proxied")]
        public bool? Proxied { get; set; }
    }
}
