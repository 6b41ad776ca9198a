// Stand-in for the S3Clone client library (S3Clone.S3, S3Clone.S3.Model), which is not in this
// repository and no registry serves. It keeps the library's request style (WithX setters) and members
// S3CloneWorker uses, and does the work with the AWS SDK (AWSSDK.S3) and the user library's
// NoHttpAmazonS3Client, which signs upload requests for the client to send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using S3Clone.S3.Model;
using user;
using Sdk = Amazon.S3;
using SdkModel = Amazon.S3.Model;

namespace S3Clone.S3
{
    public enum Protocol
    {
        HTTP,
        HTTPS
    }

    public class AmazonS3Config
    {
        public Protocol CommunicationProtocol { get; set; }

        /// <summary>Host (and port) of the service, without the scheme.</summary>
        public string ServiceURL { get; set; }

        public AmazonS3Config WithCommunicationProtocol(Protocol protocol)
        {
            CommunicationProtocol = protocol;
            return this;
        }

        public AmazonS3Config WithServiceURL(string serviceUrl)
        {
            ServiceURL = serviceUrl;
            return this;
        }
    }

    public class AmazonS3Exception : Exception
    {
        public AmazonS3Exception(string message, Exception inner, HttpStatusCode statusCode, string errorCode)
            : base(message, inner)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
        }

        public HttpStatusCode StatusCode { get; private set; }
        public string ErrorCode { get; private set; }
    }

    public class AmazonS3Client : IDisposable
    {
        readonly string m_AccessKey;
        readonly string m_SecretKey;
        readonly AmazonS3Config m_Config;
        Sdk.AmazonS3Client m_Client;

        /// <summary>true: address buckets in the path (host/bucket/key) instead of the host name.</summary>
        public bool m_NoBucketDNS;

        public AmazonS3Client(string accessKey, string secretKey, AmazonS3Config config)
        {
            m_AccessKey = accessKey;
            m_SecretKey = secretKey;
            m_Config = config;
        }

        Sdk.AmazonS3Config SdkConfig()
        {
            Sdk.AmazonS3Config config = new Sdk.AmazonS3Config();
            config.ServiceURL = (m_Config.CommunicationProtocol == Protocol.HTTPS ? "https://" : "http://") + m_Config.ServiceURL;
            config.ForcePathStyle = m_NoBucketDNS;
            return config;
        }

        // Made on first use, so that m_NoBucketDNS set after the constructor counts.
        Sdk.AmazonS3Client Client
        {
            get
            {
                if (m_Client == null)
                    m_Client = new Sdk.AmazonS3Client(m_AccessKey, m_SecretKey, SdkConfig());
                return m_Client;
            }
        }

        static T Call<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Sdk.AmazonS3Exception ex)
            {
                throw new AmazonS3Exception(ex.Message, ex, ex.StatusCode, ex.ErrorCode);
            }
        }

        public ListObjectsResponse ListObjects(ListObjectsRequest request)
        {
            SdkModel.ListObjectsRequest list = new SdkModel.ListObjectsRequest
            {
                BucketName = request.BucketName,
                Prefix = request.Prefix,
                Delimiter = request.Delimiter,
                Marker = request.Marker
            };
            if (request.MaxKeys > 0)
                list.MaxKeys = request.MaxKeys;
            SdkModel.ListObjectsResponse r = Call(() => Client.ListObjects(list));

            ListObjectsResponse response = new ListObjectsResponse();
            response.IsTruncated = r.IsTruncated;
            response.NextMarker = r.NextMarker;
            response.CommonPrefixes = r.CommonPrefixes ?? new List<string>();
            foreach (SdkModel.S3Object o in r.S3Objects ?? new List<SdkModel.S3Object>())
            {
                response.S3Objects.Add(new S3Object
                {
                    Key = o.Key,
                    Size = o.Size,
                    ETag = o.ETag,
                    LastModified = o.LastModified.ToUniversalTime().ToString("r")
                });
            }
            return response;
        }

        public DeleteObjectResponse DeleteObject(DeleteObjectRequest request)
        {
            Call(() => Client.DeleteObject(request.BucketName, request.Key));
            return new DeleteObjectResponse();
        }

        public CopyObjectResponse CopyObject(CopyObjectRequest request)
        {
            SdkModel.CopyObjectRequest copy = new SdkModel.CopyObjectRequest
            {
                SourceBucket = request.SourceBucket,
                SourceKey = request.SourceKey,
                DestinationBucket = request.DestinationBucket,
                DestinationKey = request.DestinationKey
            };
            if (request.ServerSideEncryptionMethod == ServerSideEncryptionMethod.AES256)
                copy.ServerSideEncryptionMethod = Sdk.ServerSideEncryptionMethod.AES256;

            SdkModel.CopyObjectResponse r = Call(() => Client.CopyObject(copy));
            CopyObjectResponse response = new CopyObjectResponse();
            response.ResponseXml = "<CopyObjectResult><LastModified>" + r.LastModified + "</LastModified><ETag>" + r.ETag + "</ETag></CopyObjectResult>";
            return response;
        }

        public GetObjectMetadataResponse GetObjectMetadata(GetObjectMetadataRequest request)
        {
            SdkModel.GetObjectMetadataResponse r = Call(() => Client.GetObjectMetadata(request.BucketName, request.Key));
            GetObjectMetadataResponse response = new GetObjectMetadataResponse();
            response.ContentLength = r.ContentLength;
            response.ETag = r.ETag;
            foreach (string name in r.Headers.Keys)
                response.Headers[name] = r.Headers[name];
            response.Headers["Last-Modified"] = r.LastModified.ToUniversalTime().ToString("r");
            return response;
        }

        public PutObjectResponse PutObject(PutObjectRequest request)
        {
            SdkModel.PutObjectRequest put = new SdkModel.PutObjectRequest
            {
                BucketName = request.BucketName,
                Key = request.Key,
                InputStream = request.InputStream ?? new MemoryStream(),
                ContentType = request.ContentType
            };
            Call(() => Client.PutObject(put));
            return new PutObjectResponse();
        }

        #region sessions: requests signed here and sent by the client

        /// <summary>A download address signed for one hour.</summary>
        public DownloadResult GetObjectCreateSession(GetObjectRequest request)
        {
            DownloadResult result = new DownloadResult();
            result.Url = Call(() => Client.GetPreSignedURL(new SdkModel.GetPreSignedUrlRequest
            {
                BucketName = request.BucketName,
                Key = request.Key,
                Verb = Sdk.HttpVerb.GET,
                Protocol = m_Config.CommunicationProtocol == Protocol.HTTPS ? Sdk.Protocol.HTTPS : Sdk.Protocol.HTTP,
                Expires = DateTime.Now.AddHours(1)
            }));
            result.StatusCode = HttpStatusCode.OK;
            result.Success = true;
            return result;
        }

        public UploadResult PutObjectCreateSession(PutObjectRequest request)
        {
            Sdk.PutObjectCreateSessionRequest session = new Sdk.PutObjectCreateSessionRequest
            {
                BucketName = request.BucketName,
                Key = request.Key,
                ContentType = request.ContentType
            };
            return Session(c => c.PutObjectCreateSession(session), "PUT", NEXT_STEP.DO_HTTP_PUT.ToString("f"));
        }

        public UploadResult InitMultiPartCreateSession(InitiateMultipartUploadRequest request)
        {
            SdkModel.InitiateMultipartUploadRequest init = new SdkModel.InitiateMultipartUploadRequest
            {
                BucketName = request.BucketName,
                Key = request.Key,
                ContentType = request.ContentType
            };
            if (request.ServerSideEncryptionMethod == ServerSideEncryptionMethod.AES256)
                init.ServerSideEncryptionMethod = Sdk.ServerSideEncryptionMethod.AES256;
            return Session(c => c.InitiateMultipartUploadCreateSession(init), "POST", "s3multipart");
        }

        public UploadResult UploadPartCreateSession(UploadPartRequest request)
        {
            Sdk.UploadPartCreateSessionRequest part = new Sdk.UploadPartCreateSessionRequest
            {
                BucketName = request.BucketName,
                Key = request.Key,
                PartNumber = request.PartNumber,
                UploadId = request.UploadId
            };
            return Session(c => c.UploadPartCreateSession(part), "PUT", "s3multipart-part");
        }

        public UploadResult CompletetMultiPartCreateSession(CompleteMultipartUploadRequest request)
        {
            Sdk.CompleteMultipartUploadCreateSessionRequest complete = new Sdk.CompleteMultipartUploadCreateSessionRequest
            {
                BucketName = request.BucketName,
                Key = request.Key,
                UploadId = request.UploadId
            };
            return Session(c => c.CompleteMultipartUploadCreateSession(complete), "POST", "s3multipart-part");
        }

        // Signs the request without sending it; the client sends it to Url with the headers in Meta.
        UploadResult Session(Func<Sdk.NoHttpAmazonS3Client, Sdk.GetUploadSessionResponse> sign, string method, string nextStep)
        {
            Sdk.GetUploadSessionResponse signed;
            using (Sdk.NoHttpAmazonS3Client client = new Sdk.NoHttpAmazonS3Client(m_AccessKey, m_SecretKey, SdkConfig()))
            {
                client.fixHttpHandler();
                signed = Call(() => sign(client));
            }

            UploadResult result = new UploadResult();
            result.Url = signed.URL;
            result.Method = method;
            result.NextStep = nextStep;
            result.Meta = new List<NamedValue>();
            foreach (KeyValuePair<string, string> header in signed.Headers)
            {
                // The client sets Host from Url.
                if (string.Compare(header.Key, "host", true) == 0)
                    continue;
                result.Meta.Add(new NamedValue { Name = header.Key, Value = header.Value });
            }
            result.Success = true;
            return result;
        }

        #endregion

        public void Dispose()
        {
            if (m_Client != null)
                m_Client.Dispose();
            m_Client = null;
        }
    }
}

namespace S3Clone.S3.Model
{
    public enum ServerSideEncryptionMethod
    {
        None,
        AES256
    }

    public abstract class S3Request<T> where T : S3Request<T>
    {
        public string BucketName { get; set; }
        public string Key { get; set; }

        public T WithBucketName(string bucketName)
        {
            BucketName = bucketName;
            return (T)this;
        }

        public T WithKey(string key)
        {
            Key = key;
            return (T)this;
        }
    }

    public class ListObjectsRequest : S3Request<ListObjectsRequest>
    {
        public string Prefix { get; set; }
        public string Delimiter { get; set; }
        public string Marker { get; set; }
        public int MaxKeys { get; set; }

        public ListObjectsRequest WithPrefix(string prefix) { Prefix = prefix; return this; }
        public ListObjectsRequest WithDelimiter(string delimiter) { Delimiter = delimiter; return this; }
        public ListObjectsRequest WithMarker(string marker) { Marker = marker; return this; }
        public ListObjectsRequest WithMaxKeys(int maxKeys) { MaxKeys = maxKeys; return this; }
    }

    public class S3Object
    {
        public string Key { get; set; }
        public long Size { get; set; }
        public string ETag { get; set; }
        public string LastModified { get; set; }
    }

    public class ListObjectsResponse : IDisposable
    {
        public ListObjectsResponse()
        {
            S3Objects = new List<S3Object>();
            CommonPrefixes = new List<string>();
        }

        // The listing is read in full when the response is made; nothing stays open.
        public void Dispose()
        {
        }

        public bool IsTruncated { get; set; }
        public string NextMarker { get; set; }
        public List<string> CommonPrefixes { get; set; }
        public List<S3Object> S3Objects { get; set; }
    }

    public class DeleteObjectRequest : S3Request<DeleteObjectRequest>
    {
    }

    public class DeleteObjectResponse
    {
    }

    public class CopyObjectRequest
    {
        public string SourceBucket { get; set; }
        public string SourceKey { get; set; }
        public string DestinationBucket { get; set; }
        public string DestinationKey { get; set; }
        public ServerSideEncryptionMethod ServerSideEncryptionMethod { get; set; }

        public CopyObjectRequest WithSourceBucket(string bucket) { SourceBucket = bucket; return this; }
        public CopyObjectRequest WithSourceKey(string key) { SourceKey = key; return this; }
        public CopyObjectRequest WithDestinationBucket(string bucket) { DestinationBucket = bucket; return this; }
        public CopyObjectRequest WithDestinationKey(string key) { DestinationKey = key; return this; }
        public CopyObjectRequest WithServerSideEncryptionMethod(ServerSideEncryptionMethod method) { ServerSideEncryptionMethod = method; return this; }
    }

    public class CopyObjectResponse
    {
        /// <summary>The service's reply body (an error reply makes the call throw instead).</summary>
        public string ResponseXml { get; set; }
    }

    public class GetObjectMetadataRequest : S3Request<GetObjectMetadataRequest>
    {
    }

    public class GetObjectMetadataResponse
    {
        public GetObjectMetadataResponse()
        {
            Headers = new WebHeaderCollection();
        }

        public long ContentLength { get; set; }
        public string ETag { get; set; }
        public WebHeaderCollection Headers { get; private set; }
    }

    public class GetObjectRequest : S3Request<GetObjectRequest>
    {
    }

    public class PutObjectRequest : S3Request<PutObjectRequest>
    {
        public string ContentType { get; set; }
        public Stream InputStream { get; set; }

        public PutObjectRequest WithContentType(string contentType) { ContentType = contentType; return this; }
    }

    public class PutObjectResponse
    {
    }

    public class InitiateMultipartUploadRequest : S3Request<InitiateMultipartUploadRequest>
    {
        public string ContentType { get; set; }
        public ServerSideEncryptionMethod ServerSideEncryptionMethod { get; set; }

        public InitiateMultipartUploadRequest WithContentType(string contentType) { ContentType = contentType; return this; }
        public InitiateMultipartUploadRequest WithServerSideEncryptionMethod(ServerSideEncryptionMethod method) { ServerSideEncryptionMethod = method; return this; }
    }

    public class UploadPartRequest : S3Request<UploadPartRequest>
    {
        public int PartNumber { get; set; }
        public string UploadId { get; set; }

        public UploadPartRequest WithPartNumber(int partNumber) { PartNumber = partNumber; return this; }
        public UploadPartRequest WithUploadId(string uploadId) { UploadId = uploadId; return this; }
    }

    public class CompleteMultipartUploadRequest : S3Request<CompleteMultipartUploadRequest>
    {
        public string UploadId { get; set; }

        public CompleteMultipartUploadRequest WithUploadId(string uploadId) { UploadId = uploadId; return this; }
    }
}
