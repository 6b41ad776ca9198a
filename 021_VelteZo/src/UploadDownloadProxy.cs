/*
 * Exposes REST endpoints for a transfer proxy: a request-URL echo, a performance report built from
 * static counters kept by several upload/download handler types, and begin/end calls for chunked
 * upload sessions that are handed to UploadSessionMgr. A new service instance serves each call, so
 * all shared state is static. The static constructor creates one object of each handler type once
 * per AppDomain and switches outgoing connections to TLS 1.2. The performance report can be
 * limited to local callers by a cluster setting. Session calls pass on a client address taken from
 * X-Forwarded-For, the WCF remote endpoint or the ASP.NET request, in that order of preference.
 */
using System;
using System.IO;
using System.Net;
using System.Web;




using System.Diagnostics;
using user;

using System.Drawing;
using System.Drawing.Drawing2D;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

using System.ServiceModel.Activation;

namespace VelteZo
{
    /// <summary>
    /// PerCall builds a fresh instance for every request, so nothing stored on an instance survives
    /// between calls. AspNetCompatibility is only Allowed, so HttpContext.Current can be null when
    /// the host does not enable it; that is why every HttpContext access below sits inside a
    /// try/catch.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class UploadDownloadProxy : IUploadDownloadProxy
    {
        /// <summary>
        /// These static fields are shared by all per-call instances and are assigned once, in the
        /// static constructor.
        /// </summary>
        private static ZipDownloader _zipDownloader = null;
        private static FilePreviewer _FilePreviewer = null;
        private static StorageThumbDownloadHandler _StorageThumbDownloadHandler = null;

        private static StorageDownloadProxyHandler _StorageDownloadProxyHandler = null;

        private static MultiDownloader _MultiDownloader = null;

        private static SyncedStorageDownloadHandler _SyncedStorageDownloadHandler = null;


        private static SyncedStorageProxiedPutUploadHandler _SyncedStorageProxiedPutUploadHandler = null;


        private static StorageProxiedPostUploadHandler _StorageProxiedPostUploadHandler = null;

        private static AsyncDownload _AsyncDownload = null;

        private static AsyncUpload _AsyncUpload = null;

        /// <summary>
        /// Runs once, before the type is first used; an exception escaping it would leave the type
        /// unusable for the rest of the AppDomain, which is why the protocol change is wrapped in
        /// try/catch.
        /// </summary>
        static UploadDownloadProxy()
        {
            _zipDownloader = new ZipDownloader();
            _FilePreviewer = new FilePreviewer();
            _StorageThumbDownloadHandler = new StorageThumbDownloadHandler();
            _StorageDownloadProxyHandler = new StorageDownloadProxyHandler();
            _MultiDownloader = new MultiDownloader();

           

            _SyncedStorageDownloadHandler = new SyncedStorageDownloadHandler();

            _SyncedStorageProxiedPutUploadHandler = new SyncedStorageProxiedPutUploadHandler();

            _StorageProxiedPostUploadHandler = new StorageProxiedPostUploadHandler();

            _AsyncDownload = new AsyncDownload();

            _AsyncUpload = new AsyncUpload();

            Trace.WriteLine("[UploadDownloadProxy]Initialize");

            try
            {
                Trace.WriteLine("[TLS12][UploadDownloadProxy]Set flags:" + System.Net.ServicePointManager.SecurityProtocol);
                // Assigning rather than OR-ing replaces the whole flag set process-wide, so every
                // ServicePointManager connection in the process afterwards offers only TLS 1.2,
                // not just those made by this class.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Trace.WriteLine("[TLS12][UploadDownloadProxy]Set flags, after:" + System.Net.ServicePointManager.SecurityProtocol);
            }
            catch (Exception ec)
            {
                Trace.WriteLine("[TLS12][UploadDownloadProxy]Set flags, excep:" + ec.Message);
            }
        }
       

        [WebGet(UriTemplate = "helloworld")]
        public string HelloWorld()
        {
            // Returns "Upload download proxy:" followed by the full request URL, so a caller can
            // see which address reached the service.
            string data = WcfRequest.Current.Url.AbsoluteUri;
            return "Upload download proxy:" + WcfRequest.Current.Url;
        }

        /// <summary>
        /// Grants access when LocalPerfCounterOnly is false or missing (default false). Otherwise
        /// the peer address must be known and must be loopback or one of this host's addresses; a
        /// missing peer address denies access.
        /// </summary>
        bool CanAccessPerfInfo()
        {
            bool localOnly = ClusterSettings.GetBooleanValue("LocalPerfCounterOnly", false, "cluster_settings");
            if (localOnly == false) return true;
           
            string ipString = GetPeerAddressString();
            if (string.IsNullOrEmpty(ipString)) return false;
            System.Net.IPAddress peerAddress;
            if (System.Net.IPAddress.TryParse(ipString, out peerAddress) && IsLocalIpAddress(peerAddress)) return true;
            string[] ipStrings = ipString.Split('.');
            if (ipStrings.Length != 4) return false;
            if(ipStrings[0]=="127" && ipStrings[1]=="0" && ipStrings[2] =="0") return true;
            System.Net.IPAddress ipAddress = System.Net.IPAddress.Parse(ipString);
            return IsLocalIpAddress(ipAddress);
        
        }

        /// <summary>
        /// Prefers the WCF remote endpoint address and falls back to the ASP.NET UserHostAddress.
        /// Exceptions, such as OperationContext.Current or HttpContext.Current being null, are
        /// swallowed so the next source is tried; returns null when neither yields an address.
        /// </summary>
        private static string GetPeerAddressString()
        {
            try
            {
                RemoteEndpointMessageProperty endpoint =
                    OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                if (endpoint != null && !string.IsNullOrEmpty(endpoint.Address)) return endpoint.Address;
            }
            catch (Exception) { }
            try
            {
                return HttpContext.Current.Request.UserHostAddress;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Determines whether the specified IP address is a local ip address
        /// </summary>
        /// <param name="ipAddress">The IP address.</param>
        /// <returns>
        ///   <c>true</c> if the specified IP address is local; otherwise, <c>false</c>.
        /// </returns>
        private bool IsLocalIpAddress(IPAddress ipAddress)
        {
            // A failed DNS lookup of the host's own name is caught and treated as not local.
            try
            {
                if (IPAddress.IsLoopback(ipAddress)) return true;

                // get local IP addresses
                IPAddress[] hostIPs = Dns.GetHostAddresses(Dns.GetHostName());

                // test if any host IP equals to the given IP
                foreach (IPAddress hostIP in hostIPs)
                {
                    // is local address
                    if (ipAddress.Equals(hostIP)) return true;
                }
            }
            catch (Exception)
            { }
            // Reached when the address is not loopback and matches none of the host addresses.
            // IPAddress.Equals also compares address family, so an IPv4-mapped IPv6 form does not
            // match its IPv4 counterpart.
            return false;
        }

        /// <summary>
        /// Returns Success false with a Reason when CanAccessPerfInfo denies the caller. Otherwise
        /// the counters are copied from static m_Perf members of each handler type, read straight
        /// from the types rather than from the instances created in the static constructor.
        /// </summary>
        [WebGet(UriTemplate = "proxyperf", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public user.UploadDownloadProxyPerformanceResult ProxyPerf()
        {
            UploadDownloadProxyPerformanceResult result = new UploadDownloadProxyPerformanceResult();
            if (CanAccessPerfInfo() == false)
            {
                result.Reason = FAILED_REASON.no_comment_data.ToString();
                return result;
            }
            
            result.Success = true;

            //zipdownloader
            result.ZipDownload.NetworkUsage = ZipDownloader.m_Perf.m_NetworkUsage;
            // In each group RequestCount takes m_RequestExecuting and TotalRequestCount takes
            // m_RequestCount, so the names do not line up one-to-one with the source fields.
            result.ZipDownload.RequestCount = ZipDownloader.m_Perf.m_RequestExecuting;
            result.ZipDownload.TotalRequestCount = ZipDownloader.m_Perf.m_RequestCount;
            result.ZipDownload.TotalFailedRequestCount = ZipDownloader.m_Perf.m_FailedCount;

            //preview
            result.Preview.NetworkUsage = AsyncFilePreview.m_Perf.m_NetworkUsage;
            // Preview figures come from AsyncFilePreview's statics, not from the FilePreviewer
            // type created in the static constructor.
            result.Preview.RequestCount = AsyncFilePreview.m_Perf.m_RequestExecuting;
            result.Preview.TotalRequestCount = AsyncFilePreview.m_Perf.m_RequestCount;
            result.Preview.TotalFailedRequestCount = AsyncFilePreview.m_Perf.m_FailedCount;

            //thumbnail
            result.Thumb.NetworkUsage = StorageThumbDownloadHandler.m_Perf.m_NetworkUsage;
            result.Thumb.RequestCount = StorageThumbDownloadHandler.m_Perf.m_RequestExecuting;
            result.Thumb.TotalRequestCount = StorageThumbDownloadHandler.m_Perf.m_RequestCount;
            result.Thumb.TotalFailedRequestCount = StorageThumbDownloadHandler.m_Perf.m_FailedCount;

            //proxy
            result.Proxy.NetworkUsage = StorageDownloadProxyHandler.m_Perf.m_NetworkUsage;
            result.Proxy.RequestCount = StorageDownloadProxyHandler.m_Perf.m_RequestExecuting;
            result.Proxy.TotalRequestCount = StorageDownloadProxyHandler.m_Perf.m_RequestCount;
            result.Proxy.TotalFailedRequestCount = StorageDownloadProxyHandler.m_Perf.m_FailedCount;

            //multi downloader
            result.Multi.NetworkUsage = MultiDownloader.m_Perf.m_NetworkUsage;
            result.Multi.RequestCount = MultiDownloader.m_Perf.m_RequestExecuting;
            result.Multi.TotalRequestCount = MultiDownloader.m_Perf.m_RequestCount;
            result.Multi.TotalFailedRequestCount = MultiDownloader.m_Perf.m_FailedCount;

            //synced download
            result.SyncDownload.NetworkUsage = SyncedStorageDownloadHandler.m_Perf.m_NetworkUsage;
            result.SyncDownload.RequestCount = SyncedStorageDownloadHandler.m_Perf.m_RequestExecuting;
            result.SyncDownload.TotalRequestCount = SyncedStorageDownloadHandler.m_Perf.m_RequestCount;
            result.SyncDownload.TotalFailedRequestCount = SyncedStorageDownloadHandler.m_Perf.m_FailedCount;

            //synced upload put
            result.SyncPutUpload.NetworkUsage = SyncedStorageProxiedPutUploadHandler.m_Perf.m_NetworkUsage;
            result.SyncPutUpload.RequestCount = SyncedStorageProxiedPutUploadHandler.m_Perf.m_RequestExecuting;
            result.SyncPutUpload.TotalRequestCount = SyncedStorageProxiedPutUploadHandler.m_Perf.m_RequestCount;
            result.SyncPutUpload.TotalFailedRequestCount = SyncedStorageProxiedPutUploadHandler.m_Perf.m_FailedCount;

            //synced upload post
            result.SyncPostUpload.NetworkUsage = StorageProxiedPostUploadHandler.m_Perf.m_NetworkUsage;
            result.SyncPostUpload.RequestCount = StorageProxiedPostUploadHandler.m_Perf.m_RequestExecuting;
            result.SyncPostUpload.TotalRequestCount = StorageProxiedPostUploadHandler.m_Perf.m_RequestCount;
            result.SyncPostUpload.TotalFailedRequestCount = StorageProxiedPostUploadHandler.m_Perf.m_FailedCount;

            //async download
            result.ASyncDownload.NetworkUsage = AsyncDownload.m_Perf.m_NetworkUsage;
            result.ASyncDownload.RequestCount = AsyncDownload.m_Perf.m_RequestExecuting;
            result.ASyncDownload.TotalRequestCount = AsyncDownload.m_Perf.m_RequestCount;
            result.ASyncDownload.TotalFailedRequestCount = AsyncDownload.m_Perf.m_FailedCount;

            //async upload
            result.ASyncUpload.NetworkUsage = AsyncUpload.m_Perf.m_NetworkUsage;
            result.ASyncUpload.RequestCount = AsyncUpload.m_Perf.m_RequestExecuting;
            result.ASyncUpload.TotalRequestCount = AsyncUpload.m_Perf.m_RequestCount;
            result.ASyncUpload.TotalFailedRequestCount = AsyncUpload.m_Perf.m_FailedCount;


            //async queue
            result.PreviewQueueLength = AsyncFilePreview.m_Queue.m_QueueLength;
            // Queue length is reported twice: PreviewQueueLength from the m_QueueLength field and
            // PreviewAsyncQueueCount from the QueueLength() method.
            result.PreviewWorkerCount = AsyncFilePreview.m_Queue.m_ThreadCount;
            result.PreviewAsyncQueueCount = AsyncFilePreview.m_Queue.QueueLength();
            result.PreviewDropCount = AsyncFilePreview.m_Queue.m_DropCount;

            //preview, stream manager
            result.PreviewSessions = AsyncFilePreview.m_StreamMgr.GetPreviewSessions();
            // Host name tells a caller which node answered, since each node keeps its own static
            // counters.
            result.NodeName = Dns.GetHostName();
            // Called last, after every field of the result has been filled.
            result.Summary();
            return result;
        }

        /// <summary>
        /// Path, Size, OrigSize and LastModified come from a wrapped XML body and the result is
        /// sent as JSON. The x-glad-token header is required and must resolve through AccessTicket;
        /// a missing or rejected token returns no_comment_data before UploadSessionMgr is called.
        /// </summary>
        [WebInvoke(UriTemplate = "beginuploadsession", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public ChunkUploadSessionResult BeginUploadSession(string Path, string Size, string OrigSize, string LastModified)
        {
            ChunkUploadSessionResult result = new ChunkUploadSessionResult();

            try
            {
                string token = WebOperationContext.Current.IncomingRequest.Headers["x-glad-token"];

                // Optional; passed to the session manager as is, null when the header is absent.
                string fileHash = WebOperationContext.Current.IncomingRequest.Headers["x-glad-filehash"];

                if (string.IsNullOrEmpty(token))
                {
                    result.Reason = FAILED_REASON.no_comment_data.ToString();
                    return result;
                }

                // The token is only validated here; the returned GUID is not used, and the raw
                // token is what the session manager receives.
                GuidResult subResult = AccessTicket.GetUserGuidByIdentityTicket(token);
                if ((subResult == null) || (subResult.Success == false))
                {
                    result.Reason = FAILED_REASON.no_comment_data.ToString();
                    return result;
                }

                // The manager's result replaces the local one entirely, including its Success and
                // Reason.
                result = UploadSessionMgr.BeginUploadSession(token, Path, Size, OrigSize, LastModified, GetIPAddressString(), fileHash);
                

            }
            catch (Exception ex)
            {
                // Any exception keeps the result created above, with Success left at its default
                // and the exception message as Reason.
                result.Reason = ex.Message;
            }

            return result;

        }

        public static string GetIPAddressString()
        {
            string ipAddress = null;

            try
            {
                OperationContext context = OperationContext.Current;
                MessageProperties prop = context.IncomingMessageProperties;
                RemoteEndpointMessageProperty endpoint =
                    prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
                // A missing endpoint property gives a null reference here, which is logged and
                // leaves ipAddress null for the later steps.
                ipAddress = endpoint.Address;
            }
            catch(Exception ec)
            {
                Trace.WriteLine("[SessionUpload][GetIPAddressString]exep1:" + ec.Message);
            }

            try
            {
               //X-Forwarded-For
                string forwardedHeader = System.Web.HttpContext.Current.Request.Headers["X-Forwarded-For"];
                // The forwarded header wins whenever it is non-empty, even when the endpoint
                // address was found.
                if (!string.IsNullOrEmpty(forwardedHeader)) ipAddress = forwardedHeader;
            }
            catch (Exception ec2)
            {
                Trace.WriteLine("[SessionUpload][GetIPAddressString]exep2:" + ec2.Message);
            }

            try
            {
                if (string.IsNullOrEmpty(ipAddress))
                {
                    ipAddress = System.Web.HttpContext.Current.Request.UserHostAddress;
                }
            }
            catch (Exception ec)
            {
                Trace.WriteLine("[SessionUpload][GetIPAddressString]exep3:" + ec.Message);
            }

            try
            {
                Trace.WriteLine("[SessionUpload][GetIPAddressString]ip step1:" + ipAddress);

                // Values beginning with a colon, such as "::1", are left uncut and handled by the
                // next step.
                if (!string.IsNullOrEmpty(ipAddress) && ipAddress.Contains(":") && !ipAddress.StartsWith(":"))
                {
                    string[] ipArray = ipAddress.Split(':');
                    ipAddress = ipArray[0];
                }

                if (string.IsNullOrEmpty(ipAddress) || ipAddress.StartsWith(":"))
                {
                    try
                    {
                        if (HttpContext.Current.Request.IsLocal) ipAddress = "127.0.0.1";
                    }
                    catch (Exception) { }
                }

                Trace.WriteLine("[SessionUpload][GetIPAddressString]" + ipAddress);

                return ipAddress;
            }
            catch (Exception ec)
            {
                Trace.WriteLine("[SessionUpload][GetIPAddressString]exep2:" + ec.Message);
            }

            // Reached only if the trace or the split above throws.
            return null;
            
        }

        /// <summary>
        /// Same logic as BeginUploadSession, but with both request and response wrapped and the
        /// response left at the default XML format.
        /// </summary>
        [WebInvoke(UriTemplate = "beginuploadsessionxml", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public ChunkUploadSessionResult BeginUploadSessionXML(string Path, string Size, string OrigSize, string LastModified)
        {
            return BeginUploadSession(Path, Size, OrigSize, LastModified);
        }

       

        /// <summary>
        /// The session id comes from a wrapped XML body; x-glad-hostid and x-glad-requser are read
        /// from headers and passed as null when absent, together with the client address worked out
        /// by GetIPAddressString.
        /// </summary>
        [WebInvoke(UriTemplate = "enduploadsession", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public Result EndUploadSession(string SessionId)
        {
            #region hostid, requser
            string hostId = WebOperationContext.Current.IncomingRequest.Headers["x-glad-hostid"];
            string reqUser = WebOperationContext.Current.IncomingRequest.Headers["x-glad-requser"];
            #endregion

            return UploadSessionMgr.EndUploadSession(SessionId, hostId, GetIPAddressString(), reqUser);
        }


        /// <summary>
        /// Identical to EndUploadSession except that the response is wrapped and uses the default
        /// XML format.
        /// </summary>
        [WebInvoke(UriTemplate = "enduploadsessionxml", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result EndUploadSessionXML(string SessionId)
        {
            #region hostid, requser
            string hostId = WebOperationContext.Current.IncomingRequest.Headers["x-glad-hostid"];
            string reqUser = WebOperationContext.Current.IncomingRequest.Headers["x-glad-requser"];
            #endregion

            return UploadSessionMgr.EndUploadSession(SessionId, hostId, GetIPAddressString(), reqUser);
        }

        
        private static UploadDownloadProxy m_Proxy = null;
    }

 
}
