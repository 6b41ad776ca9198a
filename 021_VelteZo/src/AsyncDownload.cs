/*
 * Streams a stored file to an ASP.NET response asynchronously, and serves as the IAsyncResult for
 * a begin/end handler pair. BeginDownload queues DownloadFunc on the thread pool. DownloadFunc
 * resolves the request to a StreamObject, maps lookup failures to status codes, then either starts
 * the backend web request or goes straight to GetResponseCallBack. For a known length,
 * ReadCallBack and WriteCallBack alternate until no bytes remain, and each read is sized by
 * BandwidthController; a chunked body of unknown length is instead copied synchronously on another
 * pool thread. Each path shown ends in Complete, which records perf stats, closes the source and
 * fires the caller's callback.
 */
using System;
using System.Text;
using System.Web;
using System.IO;
using user;
using System.Diagnostics;
using System.Threading;
using System.Net;
using VelteZo;

namespace VelteZo
{
    public class AsyncDownload : IAsyncResult
    {

        /// <summary>
        /// Initialized once, on first use of the type. Holds the connection limit that was applied,
        /// or 0 if setting it threw, and is only read in trace output.
        /// </summary>
        private static int CurrentConnectionLimit = SetConnectionLimit();

        private static int SetConnectionLimit()
        {
            try
            {
                ServicePointManager.DefaultConnectionLimit = 1000;
                return ServicePointManager.DefaultConnectionLimit;
            }
            catch (Exception)
            {
            }
            return 0;
        }
        private HttpResponse m_Response;
        /// <summary>
        /// Shared by all downloads: the constructor calls BeginRequest and Complete calls the
        /// matching EndRequest.
        /// </summary>
        public static RequestPerf m_Perf = new RequestPerf();
        
        // IAsyncResult interface
        public object AsyncState
        {
            get { return m_SyncState; }
        }
        public System.Threading.WaitHandle AsyncWaitHandle { get { return null; } }
        public bool CompletedSynchronously
        {
            get { return m_CompletedSynced; }
            set { m_CompletedSynced = false; }
        }

        public bool IsCompleted
        {

            get { return m_Completed; }
            set
            {
                m_Completed = value;
            }
        }

        /// <summary>
        /// Exit point for every outcome. Each step has its own try, so a failure in perf accounting
        /// or in closing the source still lets the callback run. A non-200 response status is
        /// recorded as a failure with 0 bytes; otherwise the byte count in m_Index is reported.
        /// m_Completed is set before the callback so that IsCompleted is already true when the
        /// callback runs.
        /// </summary>
        public void Complete()
        {

            try
            {
                if (m_Context.Response.StatusCode != 200)
                    m_Perf.EndRequest(true, 0);
                else
                    m_Perf.EndRequest(false, m_Index);
            }
            catch (Exception)
            {
            }

            try
            {

                if (m_StreamObject != null)
                {
                    m_StreamObject.Close();
                }
            }
            catch (Exception ) { }

            try
            {
                m_Completed = true;

                if (m_Callback != null)
                    m_Callback(this);
            }
            catch (Exception) { }
        }

        bool m_CompletedSynced = false;
        bool m_Completed = false;
        AsyncCallback m_Callback = null;
        object m_SyncState = null;

        HttpContext m_Context = null;
        Stream m_OutStream = null;

        /// <summary>
        /// Upper bound on the size of any single read, 128 KB.
        /// </summary>
        int m_BufferSize = 128 * 1024;
        byte[] m_Buffer = null;

        /// <summary>
        /// Bytes still expected from the source. It starts at the stream length and drops by each
        /// read's actual length, so zero marks a normal finish.
        /// </summary>
        long m_TotalSize = 0;
        long m_Offset = 0;
        /// <summary>
        /// Bytes handed to the output so far, reported to perf on success.
        /// </summary>
        long m_Index = 0;
        string m_Encoding = "";

        StreamObject m_StreamObject;
        public AsyncDownload() { }


        Guid m_DomainId = Guid.Empty;
        Guid m_UserId = Guid.Empty;

        /// <summary>
        /// Stores the caller's callback and state for the IAsyncResult members and counts the
        /// request as begun in the shared perf object.
        /// </summary>
        public AsyncDownload(HttpContext context, bool Completed, bool SyncCompleted, AsyncCallback cb, object State)
        {
            m_Context = context;
            m_Completed = Completed;
            m_SyncState = State;
            m_Callback = cb;
            m_CompletedSynced = SyncCompleted;
            m_Response = context.Response;
            m_Perf.BeginRequest();
        }


        private void ReadCallBack(System.IAsyncResult ar)
        {
            try
            {
                // A zero-byte read while the loop is running means the source ended before its
                // declared length, so the download stops with what was already written.
                int len = m_StreamObject.mStream.EndRead(ar);
                if (len == 0)
                {
                    Trace.WriteLine("[asyncdownload]]ReadCallbacl,stream ended early,remaining:" + m_TotalSize);
                    Complete();
                    return;
                }
                m_TotalSize -= len;
                // When an encryptor is present, the buffer is transformed in place, so the written
                // length equals the read length. A null result is turned into an exception, which
                // ends the download through the catch.
                if (m_StreamObject.mEncryptor != null)
                    if (m_StreamObject.mEncryptor.EncryptInplace(m_Buffer, 0, len) == null)
                        throw new Exception("Failed to encrypt data");
                
                m_Index += len;
                // The next read starts only from WriteCallBack, so a read and a write are never
                // outstanding together, and that is why one buffer can be reused.
                m_OutStream.BeginWrite(m_Buffer, 0, len, new AsyncCallback(WriteCallBack), null);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[asyncdownload]]ReadCallbacl,Excep:" + ex.Message + "," + CurrentConnectionLimit);
                Complete();
            }
        }

        /// <summary>
        /// Called with null when there is no backend web request. The helper fills the stream
        /// object's status, stream, length and encoding from the response.
        /// </summary>
        private void GetResponseCallBack(IAsyncResult ar)
        {
            try
            {
                Trace.WriteLine("[asyncdownload]]get response call back");
                StorageUploadHelper.GetDownloadStreamFromSessionObject(m_StreamObject, m_Response, ar);

                // Only 200 and 206 go on; any other backend status is copied to the client
                // response.
                if (m_StreamObject.mStatusCode != HttpStatusCode.OK && m_StreamObject.mStatusCode != HttpStatusCode.PartialContent)
                {
                    Trace.WriteLine("[asyncdownload]]getresponsecall back,bad response code:" + m_StreamObject.mStatusCode);

                    m_Response.StatusCode = (int)m_StreamObject.mStatusCode;
                    Complete();
                    return;
                }

                if (m_StreamObject.mStream == null)
                {
                    Trace.WriteLine("[asyncdownload]]getresponsecall back,null stream");
                    m_Response.StatusCode = 500;
                    Complete();
                    return;
                }
                
                m_Buffer = new byte[m_BufferSize];
                // A length of -1 means the size is unknown. A chunked body is copied on a separate
                // pool thread because that copy blocks until the stream ends.
                if (m_StreamObject.mLength == -1)
                {

                    string transferEncoding = m_StreamObject.mEncoding;
                    if (!string.IsNullOrEmpty(transferEncoding) && (string.Compare(transferEncoding, "chunked", true) == 0))
                    {
                        m_Encoding = transferEncoding;
                        ThreadPool.QueueUserWorkItem(new WaitCallback(DownloadChunkedStream));
                        return;
                    }
                }

                m_TotalSize = m_StreamObject.mLength;
                int copylen = m_BufferSize;

                // Read sizes are clamped to the bytes remaining. For example, a 200,000-byte file
                // first requests 131,072; if that many arrive, the next request is 68,928, after
                // which the remaining count is 0.
                if (copylen > m_TotalSize)
                    copylen = (int)m_TotalSize;

                // The value returned by the bandwidth controller, not the requested amount,
                // becomes the read size.
                copylen = (int)BandwidthController.AcquireDownloadToken(m_StreamObject.m_DomainId, copylen, m_StreamObject.m_UserId);

                m_StreamObject.mStream.BeginRead(m_Buffer, 0, copylen, new AsyncCallback(ReadCallBack), null);
            }
            catch (WebException we)
            {
                // 500 is the default, replaced by the backend's status when the exception carries
                // an HTTP response.
                m_Response.StatusCode = 500;

                try
                {
                    HttpWebResponse ws = (HttpWebResponse)(we.Response);
                    if (ws != null)
                    {
                        m_Response.StatusCode = (int)ws.StatusCode;
                    }
                }
                catch (Exception)
                {

                }

                Trace.WriteLine("[asyncdownload]]Get response call back,Excep:" + we.Message);
                Complete();
            }
            catch (Exception ex)
            {
                m_Response.StatusCode = 500;
                Trace.WriteLine("[asyncdownload]]Get response call back,Excep:" + ex.Message);
                Complete();
            }
        }

        /// <summary>
        /// Runs once a write has finished and decides whether another read is needed; a remaining
        /// count of zero is the normal end of the loop.
        /// </summary>
        private void WriteCallBack(System.IAsyncResult ar)
        {
            try
            {
                m_OutStream.EndWrite(ar);

                int copylen = m_BufferSize;

                if (m_TotalSize == 0)
                {
                    Complete();
                    return;
                }

               if (copylen > m_TotalSize)
                    copylen = (int)m_TotalSize;

                copylen = (int)BandwidthController.AcquireDownloadToken(m_StreamObject.m_DomainId, copylen, m_StreamObject.m_UserId);

                m_StreamObject.mStream.BeginRead(m_Buffer, 0, copylen, new AsyncCallback(ReadCallBack), null);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[asyncdownload]]write call back,Ex:" + ex.Message);
                Complete();
            }
        }




        /// <summary>
        /// Sets the Transfer-Encoding header and copies the whole stream synchronously. When
        /// mDarePwd is set, the output is wrapped in a DataAtRestStream. Complete runs whether or
        /// not the copy throws.
        /// </summary>
        public void DownloadChunkedStream(object state)
        {
            try
            {
                m_Context.Response.AddHeader("Transfer-Encoding", m_Encoding);
                if(!string.IsNullOrEmpty(m_StreamObject.mDarePwd))
                {
                    StorageUploadHelper.CopyChunkedStream(m_StreamObject.mStream, new user.DataAtRestStream(m_StreamObject.mDarePwd, m_OutStream));
                }
                else
                {
                    StorageUploadHelper.CopyChunkedStream(m_StreamObject.mStream, m_OutStream);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[asyncdownload]]DownloadChunkedStream,Ex:" + ex.Message);
            }
            Complete();
        }

        /// <summary>
        /// Entry point on the pool thread. It sets m_OutStream before the null check because both
        /// the read/write loop and the chunked path write to it.
        /// </summary>
        public void DownloadFunc(Object workItemState)
        {            
            try
            {
                Trace.WriteLine("[asyncdownload]]begin get response");

                string failedreason = "";

                m_StreamObject = StorageUploadHelper.GetDownloadStreamFromRequestEx(m_Context.Request, m_Context.Response, false, true, ref failedreason);

                m_OutStream = m_Context.Response.OutputStream;

                if (m_StreamObject == null)
                {
                    Trace.WriteLine("[asyncdownload]]no stream:" + failedreason);

                    m_Context.Response.AddHeader("Content-Type", "text/plain");

                    // The failure reason is compared against enum names as strings. Expired and
                    // bad public links redirect to portal pages instead of setting a status, and
                    // any unrecognized reason, including an empty one, gives 500.
                    if (failedreason == user.FAILED_REASON.NO_SUCH_FILE_OR_DIR.ToString())
                        m_Context.Response.StatusCode = 404;
                    else if (failedreason == user.FAILED_REASON.ACCESS_DENIED.ToString())
                        m_Context.Response.StatusCode = 401;
                    else if (failedreason == user.FAILED_REASON.WRONG_ACCESSKEY_SECRETKEY.ToString())
                        m_Context.Response.StatusCode = 401;
                    else if (failedreason == user.FAILED_REASON.WRONG_TOKEN_OR_EXPIRED.ToString())
                        m_Context.Response.StatusCode = 401;
                    else if (failedreason == user.FAILED_REASON.PUBLIC_LINK_EXPIRED.ToString())
                        m_Context.Response.Redirect("/portal/LinkExpired.aspx");
                    else if (failedreason == user.FAILED_REASON.BAD_LINK.ToString())
                        m_Context.Response.Redirect("/portal/BadLink.aspx");
                    else
                        m_Context.Response.StatusCode = 500;

                    // The body carries the failure reason text, or a generic message when no
                    // reason was given.
                    if (!String.IsNullOrEmpty(failedreason))
                        m_Context.Response.Write(failedreason);
                    else
                        m_Context.Response.Write("Failed to get stream object");

                    Complete();
                    return;
                }

                // Output buffering is turned off so that each block written reaches the client as
                // it goes, instead of being held until the request ends.
                m_Response.BufferOutput = false;
                m_Response.Buffer = false;
                

                // Makes the new async call the download.
                if (m_StreamObject.mWebRequest != null)
                    m_StreamObject.mWebRequest.BeginGetResponse(new AsyncCallback(GetResponseCallBack), null);
                else
                    GetResponseCallBack(null);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[asyncdownload]]main exep:" + ex.Message);
                m_Response.StatusCode = 500;
                Complete();
            }
        }


        /// <summary>
        /// Returns at once with IsCompleted and CompletedSynchronously both false, because the work
        /// runs on a pool thread and is signalled only through the callback from Complete.
        /// </summary>
        public static IAsyncResult BeginDownload(HttpContext context, AsyncCallback cb, Object State)
        {
            AsyncDownload _download = new AsyncDownload(context, false, false, cb, State);

            // default state false, download not necessarily completed
            ThreadPool.QueueUserWorkItem(new WaitCallback(_download.DownloadFunc));

            return _download;
        } 
    }
}
