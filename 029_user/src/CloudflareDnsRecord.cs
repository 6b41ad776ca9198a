namespace user
{
    using Newtonsoft.Json;

    // https://api.cloudflare.com/#dns-records-for-a-zone-properties
    public class CloudflareDnsRecord {

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public CloudflareDnsRecordType Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("proxied")]
        public bool Proxied { get; set; }

        [JsonProperty("ttl")]
        public int Ttl { get; set; }
    }
}
