using System;
using System.IO;
using System.Web;
using System.Diagnostics;
using user;

namespace VelteZo
{
    /// <summary>
    /// The download (storage/download.dn, and the file server's storage/filesvr.dn?t=ticket):
    /// AsyncDownload streams the file, throttled by BandwidthController.
    /// </summary>
    public class StorageDownloadHandler : IHttpAsyncHandler
    {
        public static RequestPerf m_Perf = new RequestPerf();

        public bool IsReusable
        {
            get { return false; }
        }

        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, Object State)
        {
            return AsyncDownload.BeginDownload(context, cb, State);
        }

        public void EndProcessRequest(IAsyncResult result)
        {
        }

        public void ProcessRequest(HttpContext context)
        {
        }

        public static string GetMimeType(string FileName)
        {
            return MimeMapping.GetMimeMapping(FileName);
        }
    }

    /// <summary>
    /// The pictures of a rendered preview (storage/t.dn?s=name): files of the preview's temporary
    /// folder, PdfPreview.TempRoot.
    /// </summary>
    public class StorageThumbDownloadHandler : IHttpHandler
    {
        public static RequestPerf m_Perf = new RequestPerf();

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            m_Perf.BeginRequest();
            string name = context.Request.Params["s"];
            if (string.IsNullOrEmpty(name) || name.Contains(".."))
            {
                m_Perf.EndRequest(true, 0);
                context.Response.StatusCode = 400;
                return;
            }

            string file = Path.Combine(PdfPreview.TempRoot, name.Replace('\\', '/'));
            if (!File.Exists(file))
            {
                m_Perf.EndRequest(true, 0);
                context.Response.StatusCode = 404;
                return;
            }

            context.Response.ContentType = StorageDownloadHandler.GetMimeType(file);
            context.Response.TransmitFile(file);
            m_Perf.EndRequest(false, new FileInfo(file).Length);
        }
    }

    /// <summary>
    /// The download that this node proxies in one go (storage/proxy.dn), with the same parameters
    /// as storage/download.dn.
    /// </summary>
    public class StorageDownloadProxyHandler : IHttpHandler
    {
        public static RequestPerf m_Perf = new RequestPerf();

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            m_Perf.BeginRequest();
            StreamObject swo = StorageUploadHelper.GetDownloadStreamFromRequest(context.Request, context.Response, false, false);
            if (swo == null || swo.mStream == null)
            {
                m_Perf.EndRequest(true, 0);
                context.Response.ContentType = "text/plain";
                context.Response.StatusCode = 404;
                context.Response.Write(swo == null ? "" : swo.mReason);
                return;
            }

            long sent = 0;
            try
            {
                context.Response.BufferOutput = false;
                if (swo.mLength != -1)
                {
                    StorageUploadHelper.AddResponseContentLength(context.Response, "" + swo.mLength);
                    sent = StorageUploadHelper.CopyStream(swo.mStream, context.Response.OutputStream, swo.mLength);
                }
                else
                    sent = StorageUploadHelper.CopyChunkedStream(swo.mStream, context.Response.OutputStream);
                m_Perf.EndRequest(false, sent);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[ProxyDownload]excep:" + ex.Message);
                m_Perf.EndRequest(true, sent);
                context.Response.Close();
            }
            swo.Close();
        }
    }
}
