/*
 * Serves an HTTP request whose body is handed to another party as a raw stream. The "file"
 * parameter is the id under which the request's unbuffered input stream is registered with
 * LocalStoreStreamManager. The request thread then blocks until that entry's done event is set,
 * closes the input and reports 500 unless the entry was marked successful. A missing id gives 400,
 * and any exception gives 500 with its message.
 */
using System;
using System.Web;
using System.IO;
using System.Diagnostics;
using user;

namespace VelteZo
{
    public class LocalStoreDownaloadUplink : IHttpHandler
    {

        /// <summary>
        /// Per-request state; this works only because IsReusable returns false, so ASP.NET creates
        /// a new handler for each request.
        /// </summary>
        HttpResponse m_Response = null;
        HttpRequest m_Request = null;

        #region IHttpHandler Members

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                m_Request = context.Request;
                m_Response = context.Response;

                string IdString = context.Request.Params["file"];
                if (String.IsNullOrEmpty(IdString))
                {
                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write("Bad Request. Parameter Missing.");
                    context.Response.StatusCode = 400;
                    return;
                }

                // The unbuffered stream lets whoever picks up the registered entry read the body
                // straight from the client connection while this thread waits.
                Stream instream = context.Request.GetBufferlessInputStream();
                long Length = context.Request.ContentLength;

                Trace.WriteLine("[NewLocal]Register stream:" + IdString);
                // Attaches the stream to an entry a reader already created under this id, or
                // creates the entry; either way the ready event is set.
                LocalStoreStream CurrentStream = LocalStoreStreamManager.RegisterStream(IdString, instream, Length);
                if (CurrentStream == null)
                {
                    //would not occur
                    this.m_Response.StatusCode = 500;
                    instream.Close();
                    context.Response.Close();
                    return;
                }



                // No timeout here: the wait ends through DoneUsingStream or when the purger drops
                // the entry after 180 seconds.
                CurrentStream.m_DoneEvent.WaitOne();


              
                
                // Closed only after the reader is done, because the reader consumes this stream.
                instream.Close();


                // False when the reader reported failure or the entry was purged, since the purger
                // never sets m_Success.
                if (!CurrentStream.m_Success)
                {
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
                
               

            }
            catch (Exception exWrite)
            {
                // Writing can fail if the response is already closed or sent, so errors here are
                // swallowed.
                try
                {
                    context.Response.StatusCode = 500;
                    context.Response.Write("Internal error:" + exWrite.Message);
                    Trace.WriteLine(" - exception:" + exWrite.Message);
                    context.Response.Close();
                }
                catch (System.Exception)
                {
                }
            }
        }


        #endregion
    }
}
