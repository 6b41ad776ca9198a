/*
 * Serves two steps of an S3-style multipart upload, chosen by the x-glad-s3method header. "begin"
 * checks that the target key, bucket and upload id headers are present and echoes them back as an
 * InitiateMultipartUploadResult XML document, without calling storage. "commit" reads the request
 * body as the ETag list, turns the store header into a storage configuration, and has
 * S3V4StorageWorker complete the upload. Before either step the process-wide protocol is set to
 * TLS 1.2. Every failure goes through SetError, which answers 428 with an HTML-encoded message; a
 * successful commit writes no body.
 */
using System;
using System.Web;
using System.Net;
using user;

namespace VelteZo
{
    public class S3MultiPartHandler : IHttpHandler
    {
        public static RequestPerf m_Perf = new RequestPerf();

        public bool IsReusable {
            get {
                return false;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                System.Diagnostics.Trace.WriteLine("[S3Handler]ProcessRequest: upload");
                m_Perf.BeginRequest();

                m_Request = context.Request;
                m_Response = context.Response;

                try
                {
                    System.Diagnostics.Trace.WriteLine("[TLS12]Set flags, req:" + ServicePointManager.SecurityProtocol);
                    // ServicePointManager.SecurityProtocol is process-wide, so this affects every
                    // outgoing connection in the application, not only this request. A failure
                    // here is just logged, and the request goes on.
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    System.Diagnostics.Trace.WriteLine("[TLS12]Set flags, after req:" + ServicePointManager.SecurityProtocol);
                }
                catch (Exception deremoteEx)
                {
                    System.Diagnostics.Trace.WriteLine("[TLS12]Set flags, req excep:" + deremoteEx.Message);
                }
            
                string s3MethodStr = context.Request.Headers["x-glad-s3method"];
                if (string.IsNullOrEmpty(s3MethodStr))
                {
                    SetError("missing method");
                    return;
                }

                // The third argument, true, makes the match case-insensitive, so "Commit" or
                // "BEGIN" are accepted as well.
                if (string.Compare(s3MethodStr, "commit", true) == 0)
                    CommitMultiPartUpload();
                else if (string.Compare(s3MethodStr, "begin", true) == 0)
                    BeginMultiPartUpload();
                else
                    SetError("unrecognized method:" + s3MethodStr);
            }
            catch (Exception ex)
            {
                SetError(ex.Message);
            }
        }

        private void BeginMultiPartUpload()
        {
            string TargetKey = m_Request.Headers["x-glad-target"];
            string TargetBucket = m_Request.Headers["x-glad-bucket"];
            string UploadId = m_Request.Headers["x-glad-uploadid"];

            if (string.IsNullOrEmpty(TargetKey))
            {
                SetError("Missing target key");
                return;
            }

            if (string.IsNullOrEmpty(TargetBucket))
            {
                SetError("Missing target bucket");
                return;
            }

            if (string.IsNullOrEmpty(UploadId))
            {
                SetError("Missing upload id");
                return;
            }

            // SecurityElement.Escape replaces XML special characters such as & and <, so header
            // values cannot break the document structure.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<InitiateMultipartUploadResult>");
            sb.AppendLine("<Bucket>" + System.Security.SecurityElement.Escape(TargetBucket) + "</Bucket>");
            sb.AppendLine("<Key>" + System.Security.SecurityElement.Escape(TargetKey) + "</Key>");
            sb.AppendLine("<UploadId>" + System.Security.SecurityElement.Escape(UploadId) + "</UploadId>");
            sb.AppendLine("</InitiateMultipartUploadResult>");

            // Sent with the default 200 status. The upload id is taken from the client header and
            // is not created here.
            m_Response.Write(sb.ToString());
            return;
        }

        private void CommitMultiPartUpload()
        {
            string TargetKey = m_Request.Headers["x-glad-target"];
            string TargetStore = m_Request.Headers["x-glad-targetstore"];
            string UploadId = m_Request.Headers["x-glad-uploadid"];

            if (string.IsNullOrEmpty(TargetKey))
            {
                SetError("Missing target key");
                return;
            }

            if (string.IsNullOrEmpty(TargetStore))
            {
                SetError("Missing target store");
                return;
            }

            if (string.IsNullOrEmpty(UploadId))
            {
                SetError("Missing upload id");
                return;
            }

            long payloadLen = m_Request.ContentLength;
            using (System.IO.Stream InputStream = m_Request.GetBufferlessInputStream())
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(InputStream))
                {
                    // The whole body is taken as one string and passed on unparsed; reading its
                    // format is left to CommitMultiPartUpload.
                    string ETags = sr.ReadToEnd();
                    Result commitRet = CommitUpload(TargetKey, TargetStore, UploadId, ETags);

                    // A null result and a Success of false both end in SetError. On success
                    // nothing is written, so the client gets an empty 200 response.
                    if (commitRet == null)
                    {
                        SetError("unknow error");
                        return;
                    }

                    if (commitRet.Success == false)
                    {
                        SetError("Commit failed:" + commitRet.Reason);
                        return;
                    }
                }
            }
        }


        public static Result CommitUpload(string TargetKey, string TargetStore, string UploadId, string Etags)
        {
            // The store header is decrypted first and then decompressed, in that order, to yield
            // the configuration string given to the storage client.
            string decryptStore = AccessTicket.Decrypt(TargetStore, 1);
            decryptStore = StringCompressor.DecompressStorageDesc(decryptStore);

            WcfClientLibStorage WcfClientIS = new WcfClientLibStorage();
            WcfClientIS.x_glad_storeconfig = decryptStore;
            S3V4StorageWorker remoteS3V4 = new S3V4StorageWorker(WcfClientIS);

            return remoteS3V4.CommitMultiPartUpload(TargetKey, UploadId, Etags);

           
        }

        /// <summary>
        /// Logs the message, ends the m_Perf measurement, sets status 428 and writes the message
        /// HTML-encoded, so no markup from request values reaches the body as is.
        /// </summary>
        private void SetError(string Msg)
        {
            System.Diagnostics.Trace.WriteLine("[S3Handler]ProcessRequest, error:" + Msg);
            m_Perf.EndRequest(true, 0);
            m_Response.StatusCode = 428;
            m_Response.Write(HttpUtility.HtmlEncode(Msg));
        }

        const int m_MaxChunkSize = 16354 ;
        HttpResponse m_Response = null;
        HttpRequest m_Request = null;
       
    }
}
