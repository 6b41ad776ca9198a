/*
 * Request body for adding a DNS record, posted by CloudflareDnsRecords.Add. Type is a required,
 * non-nullable enum, while proxied, priority and ttl are nullable.
 */
namespace user
{
    using Newtonsoft.Json;

    // https://api.cloudflare.com/#dns-records-for-a-zone-properties
    public class CloudflareNewDnsRecord {

        [JsonProperty("type")]
        public CloudflareDnsRecordType Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("proxied")]
        public bool? Proxied { get; set; }

        [JsonProperty("priority")]
        public int? Priority { get; set; }

        [JsonProperty("ttl")]
        public int? Ttl { get; set; }
    }
}
