/*
 * Extends the S3 client so that requests still pass through the SDK runtime pipeline, but its HTTP
 * stage is swapped for a FakeHttpHandler. Callers construct it like a normal AmazonS3Client and
 * call fixHttpHandler once to rewire the pipeline. They then use the four CreateSession methods.
 * Each of those marshals its request with an operation-specific marshaller, and all of them read
 * the reply into a GetUploadSessionResponse with the same
 * PutObjectCreateSessionResponseUnmarshaller.
 */
using System.IO;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Auth;
using Amazon.S3.Internal;
using Amazon.S3.Model;
using Amazon.S3.Model.Internal.MarshallTransformations;

namespace Amazon.S3
{
    public class NoHttpAmazonS3Client : AmazonS3Client
    {
        public NoHttpAmazonS3Client(string awsAccessKeyId, string awsSecretAccessKey, AmazonS3Config clientConfig)
            : base(awsAccessKeyId, awsSecretAccessKey, clientConfig)
        {
        }

        public NoHttpAmazonS3Client(AWSCredentials credentials, AmazonS3Config clientConfig)
            : base(credentials, clientConfig)
        {
        }

        /// <summary>
        /// The base client asks for a signer through this override, so every request this instance
        /// invokes is signed by this signer rather than the default S3 signer.
        /// </summary>
        protected override AbstractAWSSigner CreateSigner()
        {
            return new S3SignerWithUnsignedPayload(true, null);
        }

        /// <summary>
        /// Changes RuntimePipeline in place. It must run before the CreateSession methods for them
        /// to reach the fake handler, and it affects every later call on this instance.
        /// </summary>
        public void fixHttpHandler()
        {
            var httpHandler = new FakeHttpHandler<Stream>();

            // The fake handler takes the slot of the SDK's HttpHandler<Stream> among the other
            // pipeline handlers.
            this.RuntimePipeline.ReplaceHandler<HttpHandler<Stream>>(httpHandler);
            // Once these four handlers are removed, a failure raised in the fake handler is
            // neither retried nor passed through the SDK's error-translation handlers.
            this.RuntimePipeline.RemoveHandler<ErrorCallbackHandler>();
            this.RuntimePipeline.RemoveHandler<AmazonS3ExceptionHandler>();
            this.RuntimePipeline.RemoveHandler<RetryHandler>();
            this.RuntimePipeline.RemoveHandler<ErrorHandler>();
        }

        /// <summary>
        /// Invoke runs the request through whatever pipeline is configured at call time. The return
        /// type is GetUploadSessionResponse because each of these methods uses
        /// PutObjectCreateSessionResponseUnmarshaller.
        /// </summary>
        public GetUploadSessionResponse PutObjectCreateSession(PutObjectCreateSessionRequest request)
        {
            var marshaller = new PutObjectCreateSessionRequestMarshaller();
            var unmarshaller = new PutObjectCreateSessionResponseUnmarshaller();
            return this.Invoke<PutObjectCreateSessionRequest, GetUploadSessionResponse>(request, marshaller, unmarshaller);
        }

        /// <summary>
        /// Uses the SDK's standard InitiateMultipartUploadRequest and its marshaller, but reads the
        /// reply with the session unmarshaller instead of the normal multipart response.
        /// </summary>
        public GetUploadSessionResponse InitiateMultipartUploadCreateSession(InitiateMultipartUploadRequest request)
        {
            var marshaller = new InitiateMultipartUploadRequestMarshaller();
            var unmarshaller = new PutObjectCreateSessionResponseUnmarshaller();
            return this.Invoke<InitiateMultipartUploadRequest, GetUploadSessionResponse>(request, marshaller, unmarshaller);
        }

        public GetUploadSessionResponse CompleteMultipartUploadCreateSession(CompleteMultipartUploadCreateSessionRequest request)
        {
            var marshaller = new CompleteMultiPartUploadCreateSessionRequestMarshaller();
            var unmarshaller = new PutObjectCreateSessionResponseUnmarshaller();
            return this.Invoke<CompleteMultipartUploadCreateSessionRequest, GetUploadSessionResponse>(request, marshaller, unmarshaller);
        }

        public GetUploadSessionResponse UploadPartCreateSession(UploadPartCreateSessionRequest request)
        {
            var marshaller = new UploadPartCreateSessionRequestMarshaller();
            var unmarshaller = new PutObjectCreateSessionResponseUnmarshaller();
            return this.Invoke<UploadPartCreateSessionRequest, GetUploadSessionResponse>(request, marshaller, unmarshaller);
        }
    }
}
