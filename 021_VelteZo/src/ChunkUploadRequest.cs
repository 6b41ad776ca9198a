/*
 * Accepts one chunk of an upload session. It reads the session id and byte offset from custom
 * headers, streams the request body to UploadSessionMgr.UploadChunk, and turns the outcome into a
 * status code. A missing header gives 401 or 400, a failed upload gives 500 with the reason name,
 * and an exception gives 400.
 */
using System;
using System.Web;
using System.IO;
using System.Diagnostics;

using user;

namespace VelteZo
{
    public class ChunkUploadRequest : IHttpHandler
    {
        /// <summary>
        /// Static, so one counter is shared by every request; the finally block pairs each
        /// BeginRequest with EndRequest, early returns included.
        /// </summary>
        public static RequestPerf m_Perf = new RequestPerf();

        public bool IsReusable {
            get
            {
                // False makes ASP.NET use a fresh handler per request, so the instance fields
                // m_Request and m_Response belong to a single request.
                return false;
            }
        }

        public void ProcessRequest(HttpContext context)
        {          
            try
            {
                m_Perf.BeginRequest();

                m_Request = context.Request;
                m_Response = context.Response;

                string sessionId = context.Request.Headers["x-glad-sessionid"];
                string offset = context.Request.Headers["x-glad-offset"];

                if (string.IsNullOrEmpty(sessionId))
                {
                    Trace.WriteLine("[ChunkUploadRequest]Upload: missing session id");
                    context.Response.StatusCode = 401;
                    context.Response.StatusDescription = "Missing SessionId";
                    return;
                }
                if (string.IsNullOrEmpty(offset))
                {
                    Trace.WriteLine("[ChunkUploadRequest]Upload: missing offset");
                    context.Response.StatusCode = 400;
                    context.Response.StatusDescription = "Missing Offset";
                    return;
                }

                long payloadLen = context.Request.ContentLength;
                Trace.WriteLine("[ChunkUploadRequest]Upload:" + sessionId + ",  offset:" + offset + ", " + payloadLen);
                
                // The body is read unbuffered from the connection, and ContentLength is passed
                // alongside as the chunk length.
                Stream chunk = context.Request.GetBufferlessInputStream();
                string ipAddress = StorageUploadHelper.GetIPAddressString(context.Request);
                // Int64.Parse throws on a non-numeric offset such as "abc", and the catch below
                // answers 400 with the parse message.
                FAILED_REASON ret = UploadSessionMgr.UploadChunk(sessionId, chunk, Int64.Parse(offset), payloadLen, ipAddress);
                Trace.WriteLine("[ChunkUploadRequest]Upload:" + sessionId + ",  offset:" +  offset + ", " + payloadLen + ", ret:" + ret);
                if (ret != FAILED_REASON.SUCCESS)
                {
                    context.Response.StatusCode = 500;
                    context.Response.StatusDescription = ret.ToString();
                    return; 
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[ChunkUploadRequest]Ex:" + ex.Message + "\n" + ex.StackTrace);

                context.Response.StatusCode = 400;
                context.Response.StatusDescription = ex.Message; 
            }
            finally
            {
                m_Perf.EndRequest(true, 0);
            }
        }

        const int m_MaxChunkSize = 16354;
        HttpResponse m_Response = null;
        HttpRequest m_Request = null;
    }
}
