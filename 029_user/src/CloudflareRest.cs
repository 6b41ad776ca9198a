/*
 * Sends JSON REST calls to Cloudflare over HttpWebRequest and turns every HTTP response into a
 * CloudflareResult through ToCloudflareResult. Each verb method gets its request from
 * CreateRequest, which resolves the relative Uri against the base address in the options, sets the
 * JSON headers and protocol options, and lets the auth object add credentials. POST, PATCH and PUT
 * first write a UTF-8 JSON body when content is not null. A WebException that carries a response,
 * such as one for an error status code, is converted the same way as a success, so callers get a
 * result instead of an exception. Failures with no response at all are rethrown to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace user
{
    /// <summary>
    /// Helper class for issuing REST API calls against Cloudflare,
    /// automatically forcing Serialization/Deserialization
    /// </summary>
    public class CloudflareRest : ICloudflareRest
    {
        /// <summary>
        /// Built once in the constructor and shared by every body written. NullValueHandling.Ignore
        /// drops null properties from the JSON, so unset fields are left out of the body rather
        /// than sent as null.
        /// </summary>
        private readonly JsonSerializerSettings _settings;
        private readonly ICloudflareAuth _auth;
        private readonly CloudflareHttpOptions _options;

        /// <summary>
        /// Main constructor, providing a method of authenticating all requests
        /// </summary>
        public CloudflareRest(ICloudflareAuth auth, CloudflareHttpOptions options)
        {
            // Both dependencies are used on every request, so a missing one fails here instead of
            // later inside CreateRequest.
            if (auth == null)
                throw new ArgumentNullException("auth");
            if (options == null)
                throw new ArgumentNullException("options");

            _auth = auth;
            _options = options;

            _settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        /// <summary>
        /// Constructor using the default HTTP options
        /// </summary>
        public CloudflareRest(ICloudflareAuth auth)
            : this(auth, new CloudflareHttpOptions())
        { }

        /// <summary>
        /// Actually executes an HTTP DELETE command against the server.
        /// </summary>
        public CloudflareResult<TResult> Delete<TResult>(Uri u)
        {
            try
            {
                var request = CreateRequest(u, HttpMethod.Delete);
                
                // The using disposes the response right after conversion, so ToCloudflareResult
                // must read everything it needs before this method returns.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.ToCloudflareResult<TResult>();
                }
            }
            catch (WebException e)
            {
                Trace.WriteLine($"[{nameof(CloudflareRest)}.{nameof(Delete)}] Failed: " + e.Message);

                // With no response, as after a name resolution or connection failure, there is
                // nothing to convert, and `throw;` rethrows the original exception with its stack
                // trace intact.
                if (e.Response == null)
                    throw;

                // HttpWebResponse raises WebException for non-success status codes, but the body
                // is still there, so it is parsed into the same result type as a success.
                using (var response = (HttpWebResponse)e.Response)
                {
                    return response.ToCloudflareResult<TResult>();
                }
            }
        }

        /// <summary>
        /// Actually executes an HTTP GET command against the server.
        /// </summary>
        public CloudflareResult<TResult> Get<TResult>(Uri u)
        {
            try
            {
                var request = CreateRequest(u, HttpMethod.Get);

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.ToCloudflareResult<TResult>();
                }
            }
            catch (WebException e)
            {
                Trace.WriteLine($"[{nameof(CloudflareRest)}.{nameof(Get)}] Failed: " + e.Message);

                if (e.Response == null)
                    throw;

                using (var response = (HttpWebResponse)e.Response)
                {
                    return response.ToCloudflareResult<TResult>();
                }
            }
        }

        /// <summary>
        /// Actually executes an HTTP POST command against the server.
        /// </summary>
        public CloudflareResult<TResult> Post<TResult>(Uri u, TResult content)
        {
            // This overload sends a body of the same type that is expected back.
            return Post<TResult, TResult>(u, content);
        }

        public CloudflareResult<TResult> Post<TResult, TContent>(Uri u, TContent content)
        {
            try
            {
                var request = CreateRequest(u, HttpMethod.Post);

                // With null content no body is written and ContentLength is left unset, so the
                // request goes out with no payload.
                if (content != null)
                {
                    // Serialize the whole request
                    string serializedObject = JsonConvert.SerializeObject(content, _settings);
                    var serializedObjectBytes = Encoding.UTF8.GetBytes(serializedObject);

                    // ContentLength must be set before GetRequestStream and counts bytes, not
                    // characters: {"name":"é"} is 12 characters but 13 UTF-8 bytes.
                    request.ContentLength = serializedObjectBytes.Length;

                    using (var rs = request.GetRequestStream())
                    {
                        rs.Write(serializedObjectBytes, 0, serializedObjectBytes.Length);
                        rs.Flush();
                    }
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.ToCloudflareResult<TResult>();
                }
            }
            catch (WebException e)
            {
                Trace.WriteLine($"[{nameof(CloudflareRest)}.{nameof(Post)}] Failed: " + e.Message);

                if (e.Response == null)
                    throw;

                using (var response = (HttpWebResponse)e.Response)
                {
                    return response.ToCloudflareResult<TResult>();
                }
            }
        }

        /// <summary>
        /// Actually executes an HTTP PATCH command against the server.
        /// </summary>
        public CloudflareResult<TResult> Patch<TResult>(Uri u, TResult content)
        {
            return Patch<TResult, TResult>(u, content);
        }

        public CloudflareResult<TResult> Patch<TResult, TContent>(Uri u, TContent content)
        {
            try
            {
                // Built from the string "PATCH"; CreateRequest uses only its Method text.
                var request = CreateRequest(u, new HttpMethod("PATCH"));

                if (content != null)
                {
                    string serializedObject = JsonConvert.SerializeObject(content, _settings);
                    var serializedObjectBytes = Encoding.UTF8.GetBytes(serializedObject);

                    request.ContentLength = serializedObjectBytes.Length;

                    using (var rs = request.GetRequestStream())
                    {
                        rs.Write(serializedObjectBytes, 0, serializedObjectBytes.Length);
                        rs.Flush();
                    }
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.ToCloudflareResult<TResult>();
                }
            }
            catch (WebException e)
            {
                Trace.WriteLine($"[{nameof(CloudflareRest)}.{nameof(Patch)}] Failed: " + e.Message);

                if (e.Response == null)
                    throw;

                using (var response = (HttpWebResponse)e.Response)
                {
                    return response.ToCloudflareResult<TResult>();
                }
            }
        }

        /// <summary>
        /// Actually executes an HTTP PUT command against the server.
        /// </summary>
        public CloudflareResult<TResult> Put<TResult>(Uri u, TResult content)
        {
            return Put<TResult, TResult>(u, content);
        }

        public CloudflareResult<TResult> Put<TResult, TContent>(Uri u, TContent content)
        {
            try
            {
                var request = CreateRequest(u, HttpMethod.Put);

                if (content != null)
                {
                    // Serialize the whole request
                    string serializedObject = JsonConvert.SerializeObject(content, _settings);
                    var serializedObjectBytes = Encoding.UTF8.GetBytes(serializedObject);

                    request.ContentLength = serializedObjectBytes.Length;

                    using (var rs = request.GetRequestStream())
                    {
                        rs.Write(serializedObjectBytes, 0, serializedObjectBytes.Length);
                        rs.Flush();
                    }
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.ToCloudflareResult<TResult>();
                }
            }
            catch (WebException e)
            {
                Trace.WriteLine($"[{nameof(CloudflareRest)}.{nameof(Put)}] Failed: " + e.Message);

                if (e.Response == null)
                    throw;

                using (var response = (HttpWebResponse)e.Response)
                {
                    return response.ToCloudflareResult<TResult>();
                }
            }
        }

        /// <summary>
        /// Creates a .NET framework HTTP request, with necessary header data.
        /// This is the core code for this class, ensuring that all requests are
        /// made with the appropriate headers, and protocol parameters.
        /// </summary>
        private WebRequest CreateRequest(Uri u, HttpMethod method)
        {
            // A relative u resolves against BaseUri, and if the base lacks a trailing slash its
            // last segment is replaced; an absolute u replaces the base entirely.
            var request = (HttpWebRequest)WebRequest.Create(new Uri(_options.BaseUri, u));
            request.Method = method.Method;
            request.ContentType = "application/json";
            // Both headers are fixed for every call, whatever the verb or payload.
            request.Accept = "application/json;version=1";
            request.AllowAutoRedirect = _options.FollowRedirects;
            // ServicePoint is shared per host, so this setting also affects other requests to the
            // same endpoint.
            request.ServicePoint.Expect100Continue = _options.ExpectContinue;

            // A null Timeout leaves the framework default in place.
            if (_options.Timeout.HasValue)
            {
                // Cast to int will go negative if number of millseconds is
                // greater than int.MaxValue
                int timeout = (int)_options.Timeout.Value.TotalMilliseconds;
                // HttpWebRequest accepts -1 as an infinite timeout and throws for any other
                // negative value. So a span that is too large, such as 30 days (2,592,000,000 ms,
                // above int.MaxValue), becomes infinite instead of failing.
                if (timeout < 0)
                    timeout = -1;
                request.Timeout = timeout;
            }

            // The proxy is replaced only when it is both enabled and supplied; otherwise the
            // request keeps its default proxy.
            if (_options.UseProxy && _options.Proxy != null)
                request.Proxy = _options.Proxy;

            // Runs after every other header and option is set, so whatever the auth object adds is
            // applied on top of them and goes out with each request.
            _auth.AuthenticateRequest(request);

            return request;
        }
    }
}
