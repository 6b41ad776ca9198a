/*
 * Turns an HttpWebResponse from the Cloudflare API into a CloudflareResult<T>. The body is read
 * first, and a 401 or 403 status becomes an AuthenticationException. A JSON body is deserialized
 * into the standard envelope, and a non-JSON body is accepted only when T is string. Any other
 * failure is wrapped in an InvalidOperationException.
 */
namespace user {

    using System;
    using System.IO;
    using System.Net;
    using System.Security.Authentication;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    internal static class CloudflareHttpResponseExtensions {

        public static CloudflareResult<T> ToCloudflareResult<T>(this HttpWebResponse response) {

            if (response == null) throw new ArgumentNullException(nameof(response));

            try {
                var contentLength = response.ContentLength;
                var responseContent = (string)null;
                // ContentLength is -1 when the length is unknown, so only a known zero skips
                // reading; a chunked body reporting -1 is still read.
                if (contentLength != 0) {
                    using (var stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream)) {
                        responseContent = reader.ReadToEnd();
                    }
                }

                var httpStatusCode = response.StatusCode;

                if ((httpStatusCode == HttpStatusCode.Forbidden) ||
                    (httpStatusCode == HttpStatusCode.Unauthorized))
                    throw new AuthenticationException(responseContent);

                CloudflareResult<T> result;
                // ContentType must match application/json exactly, so a value with a charset
                // parameter falls through to the string branch.
                if ((contentLength != 0) && 
                    response.ContentType == @"application/json" && IsValidJson(responseContent)) {
                    result = JsonConvert.DeserializeObject<CloudflareResult<T>>(responseContent);
                    result.OriginalStatusCode = httpStatusCode;
                }
                else if (typeof(T) == typeof(string)) {
                    // Success is derived from the status code alone: 204 gives true, and 404 gives
                    // false.
                    var success = (int)httpStatusCode >= 200 && (int)httpStatusCode < 300;
                    result = new CloudflareResult<T> {
                        OriginalStatusCode = httpStatusCode,
                        Success = success,
                        Result = (T)(object)responseContent
                    };
                }
                else {
                    throw new InvalidOperationException("Unexpected result from Cloudflare.");
                }

                return result;
            }
            catch (AuthenticationException) {
                throw;
            }
            catch (Exception ex) {
                throw new InvalidOperationException("Cloudflare API error.", ex);
            }
        }

        static bool IsValidJson(string content) {
            try {
                JToken.Parse(content);
                return true;
            }
            catch (Exception) {
                return false;
            }
        }
    }
}
