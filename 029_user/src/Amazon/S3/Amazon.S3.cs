/*
 * Builds S3 PUT and POST requests for a whole object, an upload part and a multipart completion,
 * and runs them through an SDK pipeline that never sends them. FakeHttpHandler takes the place of
 * the HTTP step: it copies the marshalled request's headers and composed URL into a
 * FakeWebResponseData and returns that as a 200 reply. PutObjectCreateSessionResponseUnmarshaller
 * then turns the reply into a GetUploadSessionResponse that carries the URL and headers to the
 * caller. The three marshallers set X-Amz-Content-SHA256 to UNSIGNED-PAYLOAD, and
 * S3SignerWithUnsignedPayload signs with its own AWS4Signer, so no body is needed to produce the
 * signature. Only headers that exist on the request when the handler runs reach the caller.
 */
namespace Amazon.S3
{
    /// <summary>
    /// This class that acts as the response body for PutObject.
    /// It puts the HttpWebResponse and ResponseStream into FakeHttpWebResponse.
    /// The rest of the SDK logic then interacts with the Facke Response.
    /// </summary>
    /// 
    public class FakeWebResponseData : Amazon.Runtime.Internal.Transform.IWebResponseData
    {
        /// <summary>
        /// Absolute URI built by AmazonServiceClient.ComposeUrl from the intercepted request; the
        /// unmarshaller passes it on unchanged.
        /// </summary>
        public string URL
        {
            set;
            get;
        }

       
        /// <summary>
        /// FakeHttpHandler sets this to 0 because the fake reply carries no body bytes.
        /// </summary>
        public long ContentLength
        {
            get;
            set;
        }
        public string ContentType
        {
            get;
            set;
        }
        public System.Net.HttpStatusCode StatusCode
        {
            get;
            set;
        }
        public bool IsSuccessStatusCode
        {
            get;
            set;
        }
        /// <summary>
        /// Returns null; the unmarshaller reads _headers directly and does not enumerate headers
        /// through this method.
        /// </summary>
        public string[] GetHeaderNames()
        {
            return null;
        }
        public bool IsHeaderPresent(string headerName)
        {
            System.Diagnostics.Debug.WriteLine("IsHeaderPresent " + headerName);
            // The dictionary uses the default case-sensitive ordinal comparer, so "content-type"
            // does not match a stored "Content-Type".
            return _headers.ContainsKey(headerName);
        }
        public string GetHeaderValue(string headerName)
        {
            System.Diagnostics.Debug.WriteLine("headerName get value " + headerName);


            // A missing header never yields null here: the name comes back with "1" appended, e.g.
            // asking for "ETag" when no such key was copied returns "ETag1".
            if (!_headers.ContainsKey(headerName))
            {
                return headerName + "1";
            }
            return _headers[headerName];
        }

        public Amazon.Runtime.Internal.Transform.IHttpResponseBody ResponseBody
        {
            get;
            set;
        }
        /// <summary>
        /// Filled by FakeHttpHandler; the unmarshaller assigns this same dictionary instance to
        /// GetUploadSessionResponse.Headers, so later changes to either are seen by both.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> _headers = new System.Collections.Generic.Dictionary<string, string>();
    }

    /// <summary>
    /// This class replaces the HttpHander.
    /// It acts as the barrier between the Request and what happens to the Request and starts the Response lifecycle.
    /// Therefore it intercepts the Request and instead of sent it over the wire it stores it in a dictionary for future use in the Unmarshaller Handler.
    /// In addition to that it Sends a Fake Response that should lead the rest of the SDK lifecycle to read the correct headers from it.
    /// </summary>
    /// <typeparam name="TRequestContent"></typeparam>
    public class FakeHttpHandler<TRequestContent> :  Amazon.Runtime.Internal.PipelineHandler, System.IDisposable
    {
        /// <summary>
        /// Overrides the pipeline step without calling the base or an inner handler, so the request
        /// goes no further and nothing is written to the network; the only output is the response
        /// placed on the execution context.
        /// </summary>
        public override void InvokeSync(Amazon.Runtime.IExecutionContext executionContext)
        {
            var body = new FakeResponseBody();

            // The reply is marked as a successful 200 with an empty octet-stream body, so the
            // response stages handle it like a normal S3 answer.
            var fakeWebResponseData = new FakeWebResponseData()
            {
                ContentLength = 0,
                ContentType = "application/octet-stream",
                IsSuccessStatusCode = true,
                StatusCode = System.Net.HttpStatusCode.OK,
                ResponseBody = body,

            };



            var requestContext = executionContext.RequestContext.Request;
            // ComposeUrl joins the request's endpoint, resource path and query parts, e.g.
            // "/bucket/key" with partNumber and uploadId for an upload part; AbsoluteUri gives the
            // escaped string form.
            var url = Amazon.Runtime.AmazonServiceClient.ComposeUrl(requestContext);
            fakeWebResponseData.URL = url.AbsoluteUri;

            // Copies every header on the request at this point, including the Content-Type,
            // content-hash and optional encryption headers set by the marshallers.
            foreach(var k in requestContext.Headers.Keys)
            {
                fakeWebResponseData._headers[k] = requestContext.Headers[k];
            }

            // Unmarshall finds this object again through the unmarshaller context's ResponseData
            // and casts it back to FakeWebResponseData.
            executionContext.ResponseContext.HttpResponse = fakeWebResponseData;
            
        }
        public void Dispose()
        {
        }
    }



    /// <summary>
    /// Result of an intercepted call: the composed URL plus the header dictionary taken from
    /// FakeWebResponseData.
    /// </summary>
    public class GetUploadSessionResponse : Amazon.Runtime.AmazonWebServiceResponse
    {
        public string URL
        {
            set;get;
        }

        public System.Collections.Generic.Dictionary<string,string> Headers
        {
            set;get;
        }

    }
    public class PutObjectCreateSessionResponseUnmarshaller : Amazon.S3.Model.Internal.MarshallTransformations.S3ReponseUnmarshaller
    {

        

        /// <summary>
        /// Ignores any XML in the input; the `as` cast yields null when ResponseData is not a
        /// FakeWebResponseData, and reading wd.URL then throws a NullReferenceException.
        /// </summary>
        public override Amazon.Runtime.AmazonWebServiceResponse Unmarshall(Amazon.Runtime.Internal.Transform.XmlUnmarshallerContext input)
        {
            
            var wd = ((Amazon.Runtime.Internal.Transform.UnmarshallerContext)input).ResponseData as FakeWebResponseData;
            var SessionCreateResponse = new GetUploadSessionResponse();
            SessionCreateResponse.URL = wd.URL;
            SessionCreateResponse.Headers = wd._headers;

            return SessionCreateResponse;


        }

    }


    /// <summary>
    /// This class is supposed to replace the Marshaller logic that is mostly implemented with Xml Nodes
    /// with the Request class and should implement the IMarshaller interface.
    /// </summary>
    public class PutObjectCreateSessionRequestMarshaller : Amazon.Runtime.Internal.Transform.IMarshaller<Amazon.Runtime.Internal.IRequest, PutObjectCreateSessionRequest>
        , Amazon.Runtime.Internal.Transform.IMarshaller<Amazon.Runtime.Internal.IRequest, Amazon.Runtime.AmazonWebServiceRequest>
    {
        /// <summary>
        /// Entry point for callers that only hold the base request type; the cast throws
        /// InvalidCastException for any other request class.
        /// </summary>
        public Amazon.Runtime.Internal.IRequest Marshall(Amazon.Runtime.AmazonWebServiceRequest input)
        {
            return this.Marshall((PutObjectCreateSessionRequest)input);
        }
        public Amazon.Runtime.Internal.IRequest Marshall(PutObjectCreateSessionRequest putObjectRequest)
        {
            // A fresh DefaultRequest starts with no headers, so the Headers.Add call below cannot
            // collide with an existing key.
            Amazon.Runtime.Internal.IRequest request = new Amazon.Runtime.Internal.DefaultRequest(putObjectRequest, "AmazonS3");
            request.HttpMethod = "PUT";

            if (!string.IsNullOrEmpty(putObjectRequest.ServerSideEncryptionMethod))
            {
                request.Headers.Add("x-amz-server-side-encryption", putObjectRequest.ServerSideEncryptionMethod);
            }



            // Without an explicit ContentType the MIME type is taken from the text after the key's
            // last dot, e.g. "docs/a.b.pdf" passes ".pdf" to MimeTypeFromExtension, while "README"
            // keeps application/octet-stream; Key must be non-null on this path.
            if (string.IsNullOrEmpty(putObjectRequest.ContentType))
            {
                var contentType = "application/octet-stream";
                if (putObjectRequest.Key.IndexOf('.') > -1)
                    contentType = Amazon.S3.Util.AmazonS3Util.MimeTypeFromExtension(putObjectRequest.Key.Substring(putObjectRequest.Key.LastIndexOf('.')));

                request.Headers["Content-Type"] = contentType;
            }
            else
            {
                request.Headers["Content-Type"] = putObjectRequest.ContentType;
            }

            // Marks the body hash as excluded from the signature, so the request can be signed
            // without the upload data.
            request.Headers["X-Amz-Content-SHA256"] = "UNSIGNED-PAYLOAD";


            // Yields "/bucket/key"; a null bucket or key becomes empty, e.g. bucket "b" with a
            // null key gives "/b/".
            request.ResourcePath = string.Format(System.Globalization.CultureInfo.InvariantCulture, "/{0}/{1}",
                                                    ToStringValue(putObjectRequest.BucketName),
                                                    ToStringValue(putObjectRequest.Key));

            // With chunked encoding off, the signer does not keep its AWS4SignerResult on the
            // request.
            request.UseChunkEncoding = false;

            return request;
        }
        internal static string ToStringValue(string value)
        {
            return value ?? "";
        }

        /// <summary>
        /// Writes each metadata entry as a header under its own key, replacing any header of that
        /// name already present.
        /// </summary>
        internal static void SetMetadataHeaders(Amazon.Runtime.Internal.IRequest request, Amazon.S3.Model.MetadataCollection metadata)
        {



            foreach (string key in metadata.Keys)
                request.Headers[key] = metadata[key];
        }
    }



    /// <summary>
    /// Input for the PUT marshaller; bucket and key form the resource path, and the other two
    /// properties feed optional headers.
    /// </summary>
    public class PutObjectCreateSessionRequest : Amazon.Runtime.AmazonWebServiceRequest
    {
        public string BucketName
        {
            set;get;
        }
        public string Key
        {
            set;get;
        }

        public string ContentType
        {
            set;get;
        }

        public string ServerSideEncryptionMethod
        {
            set;get;
        }
    }

    /// <summary>
    /// Adds the part number and upload id that UploadPartCreateSessionRequestMarshaller sends as
    /// the partNumber and uploadId query sub-resources.
    /// </summary>
    public class UploadPartCreateSessionRequest : PutObjectCreateSessionRequest
    {
        public int PartNumber { get; set; }

        public string UploadId { get; set; }

    }

    /// <summary>
    /// Adds the upload id that the completion marshaller sends as the uploadId sub-resource.
    /// </summary>
    public class CompleteMultipartUploadCreateSessionRequest : PutObjectCreateSessionRequest
    {        
        public string UploadId { get; set; }

    }
    public class UploadPartCreateSessionRequestMarshaller : Amazon.Runtime.Internal.Transform.IMarshaller<Amazon.Runtime.Internal.IRequest, UploadPartCreateSessionRequest>
        , Amazon.Runtime.Internal.Transform.IMarshaller<Amazon.Runtime.Internal.IRequest, Amazon.Runtime.AmazonWebServiceRequest>
    {
        public Amazon.Runtime.Internal.IRequest Marshall(Amazon.Runtime.AmazonWebServiceRequest input)
        {
            return this.Marshall((UploadPartCreateSessionRequest)input);
        }
        /// <summary>
        /// Produces the same PUT as PutObjectCreateSessionRequestMarshaller, then adds the part's
        /// sub-resources.
        /// </summary>
        public Amazon.Runtime.Internal.IRequest Marshall(UploadPartCreateSessionRequest putObjectRequest)
        {
            Amazon.Runtime.Internal.IRequest request = new Amazon.Runtime.Internal.DefaultRequest(putObjectRequest, "AmazonS3");
            request.HttpMethod = "PUT";

            if (!string.IsNullOrEmpty(putObjectRequest.ServerSideEncryptionMethod))
            {
                request.Headers.Add("x-amz-server-side-encryption", putObjectRequest.ServerSideEncryptionMethod);
            }



            if (string.IsNullOrEmpty(putObjectRequest.ContentType))
            {
                var contentType = "application/octet-stream";
                if (putObjectRequest.Key.IndexOf('.') > -1)
                    contentType = Amazon.S3.Util.AmazonS3Util.MimeTypeFromExtension(putObjectRequest.Key.Substring(putObjectRequest.Key.LastIndexOf('.')));

                request.Headers["Content-Type"] = contentType;
            }
            else
            {
                request.Headers["Content-Type"] = putObjectRequest.ContentType;
            }

            request.Headers["X-Amz-Content-SHA256"] = "UNSIGNED-PAYLOAD";


            request.ResourcePath = string.Format(System.Globalization.CultureInfo.InvariantCulture, "/{0}/{1}",
                                                    ToStringValue(putObjectRequest.BucketName),
                                                    ToStringValue(putObjectRequest.Key));

            request.UseChunkEncoding = false;

            // The int becomes text by concatenation, e.g. part 3 becomes "3"; an unset PartNumber
            // is sent as "0".
            request.AddSubResource("partNumber", ToStringValue("" + putObjectRequest.PartNumber));

            // A null UploadId is sent as an empty value.
            request.AddSubResource("uploadId", ToStringValue(putObjectRequest.UploadId));

            return request;
        }
        internal static string ToStringValue(string value)
        {
            return value ?? "";
        }

        internal static void SetMetadataHeaders(Amazon.Runtime.Internal.IRequest request, Amazon.S3.Model.MetadataCollection metadata)
        {
            foreach (string key in metadata.Keys)
                request.Headers[key] = metadata[key];
        }
    }

    public class CompleteMultiPartUploadCreateSessionRequestMarshaller: Amazon.Runtime.Internal.Transform.IMarshaller<Amazon.Runtime.Internal.IRequest, CompleteMultipartUploadCreateSessionRequest>
        , Amazon.Runtime.Internal.Transform.IMarshaller<Amazon.Runtime.Internal.IRequest, Amazon.Runtime.AmazonWebServiceRequest>
    {
        public Amazon.Runtime.Internal.IRequest Marshall(Amazon.Runtime.AmazonWebServiceRequest input)
        {
            return this.Marshall((CompleteMultipartUploadCreateSessionRequest)input);

        }
        /// <summary>
        /// Unlike the PUT marshallers, ContentType and ServerSideEncryptionMethod from the request
        /// are not read; the content type is fixed.
        /// </summary>
        public Amazon.Runtime.Internal.IRequest Marshall(CompleteMultipartUploadCreateSessionRequest putObjectRequest)
        {
            Amazon.Runtime.Internal.IRequest request = new Amazon.Runtime.Internal.DefaultRequest(putObjectRequest, "AmazonS3");
            // The completion is a POST to /bucket/key with the uploadId sub-resource.
            request.HttpMethod = "POST";

            request.Headers["Content-Type"] = "application/xml";

            request.Headers["X-Amz-Content-SHA256"] = "UNSIGNED-PAYLOAD";


            request.ResourcePath = string.Format(System.Globalization.CultureInfo.InvariantCulture, "/{0}/{1}",
                                                    ToStringValue(putObjectRequest.BucketName),
                                                    ToStringValue(putObjectRequest.Key));

            request.UseChunkEncoding = false;

            request.AddSubResource("uploadId", ToStringValue(putObjectRequest.UploadId));

            return request;
        }
        internal static string ToStringValue(string value)
        {
            return value ?? "";
        }

        internal static void SetMetadataHeaders(Amazon.Runtime.Internal.IRequest request, Amazon.S3.Model.MetadataCollection metadata)
        {
            foreach (string key in metadata.Keys)
                request.Headers[key] = metadata[key];
        }
    }



    /// <summary>
    /// This is needed when PutObject Request is not signed but unsigned-payload or if it is encrypted and signed with AWS4
    /// </summary>
    public class S3SignerWithUnsignedPayload : Amazon.Runtime.Internal.Auth.S3Signer
    {
        /// <summary>
        /// Kept here so the overriding Sign can run the same region detector that was passed to the
        /// base constructor.
        /// </summary>
        private readonly RegionDetectionUpdater _regionDetectorNoPayload;
        /// <summary>
        /// Created lazily by AWS4SignerInstanceNoPayload and then reused for every V4 signing by
        /// this instance.
        /// </summary>
        private Amazon.Runtime.Internal.Auth.AWS4Signer _aws4SignerNoPayload;

        public S3SignerWithUnsignedPayload(bool useSigV4, RegionDetectionUpdater regionDetector) : base(useSigV4, regionDetector)
        {            
            _regionDetectorNoPayload = regionDetector;
        }

        // The SDK's signing handler calls this overload; it signs the same way as the one below.
        public override void Sign(Amazon.Runtime.Internal.IRequest request, Amazon.Runtime.IClientConfig clientConfig,
            Amazon.Runtime.Internal.Util.RequestMetrics metrics, Amazon.Runtime.ImmutableCredentials credentials)
        {
            // A session token is added as a header before signing, so it is part of the request
            // that gets signed.
            if (credentials.UseToken)
                request.Headers["x-amz-security-token"] = credentials.Token;
            Sign(request, clientConfig, metrics, credentials.AccessKey, credentials.SecretKey);
        }

        //The signing function update header with the apporpiate sign header
        public override void Sign(Amazon.Runtime.Internal.IRequest request, Amazon.Runtime.IClientConfig clientConfig,
            Amazon.Runtime.Internal.Util.RequestMetrics metrics,
            string awsAccessKeyId, string awsSecretAccessKey)
        {
            // select the signer
            var signer =  SelectSignerNoPayload(this, true, request, clientConfig);

            // SelectSignerNoPayload returns either the cached AWS4Signer or this instance; the
            // type test picks the V4 or the base signing path.
            var aws4Signer = signer as Amazon.Runtime.Internal.Auth.AWS4Signer;
            var useV4Signing = aws4Signer != null;

            if (useV4Signing)
            {
                // AWS4 signing the request

                if (_regionDetectorNoPayload != null)
                    _regionDetectorNoPayload(request);

                // Region detection runs before this call so the signature uses the updated region;
                // the returned result supplies the Authorization header value.
                var signingResult = aws4Signer.SignRequest(request, clientConfig, metrics,
                                                           awsAccessKeyId, awsSecretAccessKey);

                request.Headers["Authorization"] = signingResult.ForAuthorizationHeader;

                // The marshallers here set UseChunkEncoding to false, so the result is stored only
                // for requests built elsewhere with chunked encoding.
                if (request.UseChunkEncoding)
                    request.AWS4SignerResult = signingResult;
            }
            else
            {
                // Without V4, signing falls back to the base S3Signer's non-V4 SignRequest.
                SignRequest(request, metrics,
                            awsAccessKeyId, awsSecretAccessKey);
            }
        }

        /// <summary>
        /// Lock free thread-safe singleton
        /// This insures the same AWS4Signer will be used throughout the life time of the Config object.
        /// </summary>
        private Amazon.Runtime.Internal.Auth.AWS4Signer AWS4SignerInstanceNoPayload
        {
            // The field is tested again inside the lock, so two threads that both pass the first
            // check still create only one AWS4Signer; it is created with payload signing turned
            // off.
            get
            {
                if (_aws4SignerNoPayload == null)
                {
                    lock (this)
                    {
                        if (_aws4SignerNoPayload == null)
                            _aws4SignerNoPayload = new Amazon.Runtime.Internal.Auth.AWS4Signer(false);
                    }
                }
                return _aws4SignerNoPayload;
            }
        }
        /// <summary>
        /// Sign passes true for useSigV4Setting, so the choice depends on what UseV4Signing decides
        /// from the request and the config; otherwise defaultSigner, this instance, is returned.
        /// </summary>
        protected Amazon.Runtime.Internal.Auth.AbstractAWSSigner SelectSignerNoPayload(Amazon.Runtime.Internal.Auth.AbstractAWSSigner defaultSigner,  bool useSigV4Setting, Amazon.Runtime.Internal.IRequest request,
                        Amazon.Runtime.IClientConfig config)
        {
            var useV4Signing = Amazon.Runtime.Internal.Auth.AbstractAWSSigner.UseV4Signing(useSigV4Setting, request, config);

            if (useV4Signing)
                return AWS4SignerInstanceNoPayload;
            else
                return defaultSigner;
        }

    }
}
