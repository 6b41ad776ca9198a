namespace user
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using Newtonsoft.Json;

    // https://api.cloudflare.com/#getting-started-responses
    public class CloudflareResult<T> {

        #region Result info

        /// <summary>
        /// Filled from the HTTP response, not the JSON, so the serializer ignores it.
        /// </summary>
        [JsonIgnore]
        public HttpStatusCode OriginalStatusCode { get; set; }

        #endregion

        // Container for the actual response value.
        [JsonProperty("result")]
        public T Result { get; set; }

        /// <summary>
        /// Filled only from a "resultinfo" key, and null when the reply has none.
        /// </summary>
        [JsonProperty("resultinfo")]
        public CloudflareResultInfo ResultInfo { get; set; }
     
        // Whether the API call was successful.
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Notices from the service, in the same code-and-message shape as error details.
        /// </summary>
        [JsonProperty("messages")]
        public IReadOnlyList<CloudflareErrorDetails> Messages { get; set; }

        /// <summary>
        /// Errors use CloudflareApiError, which can also carry a nested error_chain.
        /// </summary>
        [JsonProperty("errors")]
        public IReadOnlyList<CloudflareApiError> Errors { get; set; }

        /// <summary>
        /// Null when the reply has no timing block.
        /// </summary>
        [JsonProperty("timing")]
        public CloudflareTimingInfo Timing { get; set; }
    }

    public class CloudflareErrorDetails {

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class CloudflareResultInfo {

        // Current page within paginated list of results.
        [JsonProperty("page")]
        public int Page { get; set; }

        // Number of results per page of results.
        [JsonProperty("per_page")]
        public int PerPage { get; set; }

        // Total number of pages
        [JsonProperty("total_page")]
        public int TotalPage { get; set; }

        // Total number of results for the requested service.
        [JsonProperty("count")]
        public int Count { get; set; }

        /// <summary>
        /// count covers this page and total_count covers all pages. With per_page 20 and 45
        /// results, there are 3 pages and the last has count 5.
        /// </summary>
        [JsonProperty("total_count")]
        public int TotalCount { get; set; }
    }

    public class CloudflareTimingInfo {

        // Time that API call was made.
        [JsonProperty("start_time")]
        public DateTime StartDateTime { get; set; }

        // Time API call ended.
        [JsonProperty("end_time")]
        public DateTime EndDateTime { get; set; }

        // Total real time that it took for the API call to complete.
        [JsonProperty("process_time")]
        public int ProcessTime { get; set; }
    }
}
