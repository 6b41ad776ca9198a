/*
 * Serves a file download over HTTP by asking StorageUploadHelper for a source stream and copying
 * it straight to the response. A missing stream object or stream produces a 500 with a plain-text
 * message, a known length is sent with Content-Length, and an unknown length is relayed only when
 * the source reports chunked transfer encoding. Each outcome, success or failure, is recorded in a
 * static RequestPerf shared by all requests.
 */
using System;
using System.IO;
using System.Web;
using System.Diagnostics;
using System.Net.Security;
using System.ServiceModel.Web;
using System.ServiceModel.Channels;
using user;

namespace VelteZo
{
    public class SyncedStorageDownloadHandler : IHttpHandler
    {
        static public RequestPerf m_Perf = new RequestPerf();
        /// <summary>
        /// Not reusable, so ASP.NET does not pool this handler between requests; the static m_Perf
        /// is the only shared state.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                m_Perf.BeginRequest();

                StreamObject swo = StorageUploadHelper.GetDownloadStreamFromRequest(context.Request, context.Response
                                                , false, false);
                // A null object and an object without a stream both count as failures and answer
                // 500; the second passes the helper's reason to the client.
                if(swo == null)
                {
                    m_Perf.EndRequest(true, 0);

                    Trace.WriteLine("[SyncedDownload]failed to create stream object");
                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write("failed to open download stream.");
                    context.Response.StatusCode = 500;

                    return;
                }
                    

                if(swo.mStream == null)
                {
                    Trace.WriteLine("[SyncedDownload]failed to create stream object:" + swo.mReason);
                    m_Perf.EndRequest(true, 0);

                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write(swo.mReason);
                    context.Response.StatusCode = 500;

                    return;
                }

                Trace.WriteLine("[SyncedDownload]start download:" + swo.mFile);

                // Buffering is turned off so data streams to the client as it is read instead of
                // being held in memory.
                context.Response.BufferOutput = false;
                context.Response.Buffer = false;

                using (Stream httpOut = context.Response.OutputStream)
                {
                    using (Stream ss = swo.mStream)
                    {
                        // A length of -1 means the size is unknown; output is written here only
                        // for chunked encoding, copied with the chunked helper under a
                        // Transfer-Encoding header.
                        if (swo.mLength == -1)
                        {
                            // no content stream
                            Trace.WriteLine("[SyncedDownload]start download:no content length" + swo.mFile + "," + swo.mEncoding);
                           
                            String encoding = swo.mEncoding;
                            if (!String.IsNullOrEmpty(encoding) && String.Compare(encoding, "chunked", true) == 0)
                            {
                                Trace.WriteLine("[SyncedDownload]start download:copy chunk stream" + swo.mFile + "," + swo.mEncoding);
                                context.Response.AddHeader("Transfer-Encoding", encoding);

                                StorageUploadHelper.CopyChunkedStream(ss, httpOut);

                            }
                        }
                        else
                        {
                            // Content-Length is set before any body bytes, and CopyStream receives
                            // mLength as the byte count.
                            StorageUploadHelper.AddResponseContentLength(context.Response, "" + swo.mLength);
                            Trace.WriteLine("[SyncedDownload]start download:copy stream" + swo.mFile + "," + swo.mLength);
                            StorageUploadHelper.CopyStream(ss, httpOut, swo.mLength, null, null, null);
                        }
                    }
                }//httpout
                // The object is closed after both streams are disposed, and the recorded byte
                // count is mLength, which is -1 for chunked copies.
                swo.Close();

                m_Perf.EndRequest(false, swo.mLength);
            }
            catch (Exception e)
            {
                Trace.WriteLine("[SyncedDownload]exception:" + e.Message);
                m_Perf.EndRequest(true, 0);

                // On any exception the failure is counted and the response closed, without a
                // status or body being set here.
                context.Response.Close();
            }
        }
    }
}
