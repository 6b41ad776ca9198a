/*
 * Runs one HTTP request as a queued work item. When a handler delegate was supplied, it gets the
 * whole listener context; otherwise a small HTML page naming the unknown path is sent back.
 */
using System.Net;

namespace PelleNex
{
    public class AsyncHttpHandlerWorker : AsyncWorkItem
    {
        HttpListenerContext mContext;
        HttpRequestHandler mHandler;
        public AsyncHttpHandlerWorker(HttpRequestHandler handler, HttpListenerContext context)
        {
            mContext = context;
            mHandler = handler;
        }
        public void DoWork()
        {
            if (mHandler != null)
            {
                mHandler(mContext);
            }
            else
            {
                HttpListenerRequest request = mContext.Request;
                System.Diagnostics.Trace.WriteLine("[cshell][websvr]receive request");
                // The path is HTML-encoded so that characters such as < or & in the URL show as
                // text in the page instead of markup.
                string responseString = "<HTML><BODY>Unknown path:" +
                    WebUtility.HtmlEncode(request.Url.AbsolutePath) +
                    "</BODY></HTML>";
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);
                HttpListenerResponse response = mContext.Response;
                // The content length is the byte count of the UTF-8 body, not the string length,
                // and it has to be set before the body is written.
                response.ContentLength64 = buffer.Length;
                System.IO.Stream output = response.OutputStream;
                output.Write(buffer, 0, buffer.Length);
                output.Close();
            }
        }
    }
}
