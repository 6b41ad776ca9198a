/*
 * Models one error entry in a Cloudflare API response, read by Newtonsoft.Json, with any nested
 * error details held in ErrorChain.
 */
namespace user
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class CloudflareApiError {

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("error_chain")]
        public IReadOnlyList<CloudflareErrorDetails> ErrorChain { get; set; }
    }
}
