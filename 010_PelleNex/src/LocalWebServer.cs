/*
 * Runs a single localhost HTTP server that routes each request, by its URL's absolute path, to a
 * handler registered in a shared map, and runs the handler on a worker pool. Start builds the
 * five-worker pool, starts MMCHandlers, registers "/status", starts WebUICmdCenter and then
 * launches the listener thread. That thread tries to bind up to ten times, then loops forever. It
 * looks up each request's path under a lock that it shares with the register and remove methods.
 * Paths with no handler are queued with a null handler. Helper methods write JSON results or plain
 * strings as UTF-8 and close the response stream.
 */
namespace PelleNex
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Net;
	using System.Text;
	using System.Threading;
	using Newtonsoft.Json;

	public class LocalWebServer
    {
        /// <summary>
        /// The single instance behind the static API; the Port property reads and writes its
        /// ListentPort.
        /// </summary>
        static LocalWebServer mWebServer = new LocalWebServer();
        Thread mListenThread;
        /// <summary>
        /// Start must create this before the listener thread runs, because ListenFunc queues every
        /// request onto it.
        /// </summary>
        static AsynTaskPool mTaskProcessWorkers;

        /// <summary>
        // Dictionary mapping abs URI to RequestHandler function
        /// </summary>
        static Dictionary<string, HttpRequestHandler> mRequestMap = new Dictionary<string, HttpRequestHandler>(
                StringComparer.OrdinalIgnoreCase);

        public int ListentPort { get; set; }
        public string ListentPrefix { get; set; }

        public LocalWebServer()
        {
            this.ListentPort = 7654;
            this.ListentPrefix = "";
        }

        /// <summary>
        /// Returns at once; binding and serving both happen on the new thread.
        /// </summary>
        public void StartListen()
        {
            ThreadStart threadDelegate = new ThreadStart(this.ListenFunc);
            this.mListenThread = new Thread(threadDelegate);
            this.mListenThread.Start();
        }

        void ListenFunc()
        {
            HttpListener listener = null;
            String urlPrefix = "";
            // The counter is not used in the URL, so every attempt binds the same ListentPort.
            // Each failure is followed by a 15-second sleep, so ten failures take about 150
            // seconds before the method gives up.
            for (int port = 0; port < 10; port++)
            {
                try
                {
                    listener = new HttpListener();

                    urlPrefix = "http://localhost:" + this.ListentPort.ToString() + "/";

                    listener.Prefixes.Add(urlPrefix);
                    listener.Start();
                    this.ListentPrefix = urlPrefix;
                }
                catch (Exception ex)
                {
                    GTrace.TraceException("[websvr]Start accept:" + urlPrefix, ex);
                    urlPrefix = "";
                    listener = null;
                    try
                    {
                        Thread.Sleep(15000);
                    }
                    catch (Exception)
                    {
                    }
                    continue;
                }
                break;
            }

            // A null listener here means all ten attempts threw.
            if (listener == null)
            {
                GTrace.TraceE("[websvr]Start accep failed");
                return;
            }

            GTrace.TraceI("[websvr]Start accept:" + this.ListentPrefix);

            // Never exits: each pass takes one context and hands it to the pool, so slow handlers
            // don't hold up the next GetContext.
            while (true)
            {
                /* Note: The GetContext method blocks while waiting for a request. */
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;

                try
                {
                    // The map's comparer ignores case, so "/STATUS" matches "/status". Only the
                    // lookup and the enqueue run under the lock.
                    lock (mRequestMap)
                    {
                        if (mRequestMap.ContainsKey(request.Url.AbsolutePath))
                        {
                            var reqHandler = mRequestMap[request.Url.AbsolutePath];
                            mTaskProcessWorkers.AddTaskItem(new AsyncHttpHandlerWorker(reqHandler, context));
                            // Skips the fallback enqueue below; if the lookup throws, control
                            // falls through and the request is queued with a null handler.
                            continue;
                        }

                    }
                }
                catch (Exception) { }

                //http not found
                mTaskProcessWorkers.AddTaskItem(new AsyncHttpHandlerWorker(null, context));
            }
        }

        #region static functions

        //port of the local web server, 7654 unless the host sets another before Start
        static public int Port
        {
            get { return mWebServer.ListentPort; }
            set { mWebServer.ListentPort = value; }
        }

        static public void Start()
        {
            System.Diagnostics.Trace.WriteLine("[cshell][websvr]Start");
            // A second call to Start replaces the existing pool with a new one.
            mTaskProcessWorkers = new AsynTaskPool(5);
            MMCHandlers.Start();
            AddRequestHandler("/status", HandleStatus);
            WebUICmdCenter.Start();
            mWebServer.StartListen();
        }

        /// <summary>
        /// Writes a fixed HTML body and sets no content type.
        /// </summary>
        static void HandleStatus(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;

            HttpListenerResponse response = context.Response;

            System.Diagnostics.Trace.WriteLine("[cshell][websvr]receive request");

            string responseString = "<HTML><BODY>Status</BODY></HTML>";
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(responseString);

            response.ContentLength64 = buffer.Length;
            System.IO.Stream output = response.OutputStream;
            output.Write(buffer, 0, buffer.Length);
            output.Close();
        }


        ///<summary>
        /// Register request @h on absolute path @AbPath
        ///</summary>
        public static void AddRequestHandler(string AbPath, HttpRequestHandler h)
        {
            GTrace.TraceI("[WebSvr]Add request handler:" + AbPath);

            lock (mRequestMap)
            {
                try
                {
                    // The first registration for a path wins, and a later one that differs only in
                    // case is ignored silently; call RemoveRequestHandler first to replace a
                    // handler.
                    if (mRequestMap.ContainsKey(AbPath))
                    {
                        return;
                    }
                    mRequestMap.Add(AbPath, h);
                }
                catch (Exception)
                {
                }
            }
        }

        public static void RemoveRequestHandler(string AbPath)
        {
            GTrace.TraceI("[WebSvr]Remove request handler:" + AbPath);

            lock (mRequestMap)
            {
                try
                {
                    // Removing a path that is not registered does nothing.
                    if (!mRequestMap.ContainsKey(AbPath))
                        return;

                    mRequestMap.Remove(AbPath);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Serializes a WebResult with DefaultValueHandling.Include, so Reason and ResultCode are
        /// written even when they hold default values. Any failure is only traced, so the caller
        /// cannot tell that the response was not sent.
        /// </summary>
        public static void SendResponse(
            HttpListenerContext context,
            WebResultCode code,
            string Reason)
        {
            try
            {
                var response = context.Response;
                var res = new WebResult()
                {
                    Reason = Reason,
                    ResultCode = code,
                };

                string result = JsonConvert.SerializeObject(res,
                    Newtonsoft.Json.Formatting.None,
                    new JsonSerializerSettings
                    {
                        DefaultValueHandling =
                        DefaultValueHandling.Include
                    });

                var buffer = System.Text.Encoding.UTF8.GetBytes(result);

                response.ContentLength64 = buffer.Length;

                using (var optStream = response.OutputStream)
                {
                    optStream.Write(buffer, 0, buffer.Length);
                    optStream.Close();
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[WR][ex]" + ex.ToString());
            }
        }

        /// <summary>
        /// Unlike SendResponse, this sets ContentType and has no catch, so write errors reach the
        /// caller.
        /// </summary>
        public static void OutputToResponse(
            HttpListenerContext context,
            string mimeType,
            string str)
        {
            var response = context.Response;
            var buffer = System.Text.Encoding.UTF8.GetBytes(str);

            response.ContentType = mimeType;
            response.ContentLength64 = buffer.Length;

            var optStream = response.OutputStream;
            optStream.Write(buffer, 0, buffer.Length);
            optStream.Close();
        }

        #endregion
    }
}
