/*
 * Sends XML over HTTP to a set of REST services and reads typed results back, carrying a large set
 * of per-client request header values. Assigning WcfEndPoint derives the user, app and quota
 * service URLs from one base path. Callers then set any header properties they need and call
 * HttpGet, HttpPost, HttpPostString or HttpAsyncPost. Each of these builds a WebRequest, runs
 * AddHeaders to copy the set properties into headers, writes the UTF-8 body and reads the reply.
 * GetObjectFromResponse scans the reply for a named element and deserializes it with
 * DataContractSerializer. Header values live on the instance and are never cleared here, so a
 * value set for one call is also sent on every later call until it is set back to null or empty.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Web;
using System.Xml;
using user;

namespace LorneVan
{
    public class WcfClientLibBase
    {
        /// <summary>
        /// UserEndPoint, AppEndpoint and QuotaEndPoint start as null. This default does not fill
        /// them; only assigning WcfEndPoint does.
        /// </summary>
        private string _serv_app_path = "http://localhost:8080/rest/";

        /// <summary>
        /// Used as the root namespace that GetObjectFromResponse hands to DataContractSerializer,
        /// so response elements must be in this namespace to deserialize.
        /// </summary>
        public const string defaultns = "http://tempuri.org/";
        private string _user_endpoint;
        private string app_endpoint;
        private string _x_glad_copyonly;
        private string _x_glad_newname;
        private string _x_glad_altpath;
        private string _x_glad_vendor;
        private string _x_glad_pvendor;
        private string _x_glad_origin;
        private string _token;
        private string _sys_token;
        private string _sys_vercount;
        private string _hostid;

        private string _x_glad_requestip;
        private string _x_glad_uploadcap;
        private string _x_glad_uploadpara;
        private string _x_glad_uploadversion;
        private string _x_glad_original_size;
        private string _x_glad_sid;
        private string _x_glad_ltoken;
        private string _x_glad_domainid;
        private string _storageconfig;
        private string _homeconfig;

        private string _disable_shares;
        private string _showdeleted;
        private string _filelastmodified;
        private string _useragent;
        private string _contenttype;

        private string _sharetoken;
        private string _sharename;
        private string _shareemail;

        private string _dirfilter;


        /// <summary>
        /// REST endpoint URL "http://localhost:8080/rest/usermgmt.svc/"
        /// </summary>
        public string UserEndPoint
        {
            get { return _user_endpoint; }
            set { _user_endpoint = value; }
        }

        /// <summary>
        /// "http://localhost:8080/rest/appmgmt.svc/"
        /// </summary>
        public string AppEndpoint
        {
            get { return app_endpoint; }
            set { app_endpoint = value; }
        }

        public string QuotaEndPoint { get; set; }

        /// <summary>
        /// Service endpoint. "http://localhost:8080/rest/" will serve usermgmt.svc, appmgmt.svc and quota.svc
        /// </summary>
        public string WcfEndPoint
        {
            // Write-only. A base of "abc" gives "abc/usermgmt.svc/" and a base of "abc/" gives the
            // same, because the trailing-slash check below adds the separator only when it is
            // missing.
            set
            {
                _serv_app_path = value;
                // A null base is stored, but the three derived endpoints keep whatever values they
                // had before.
                if (_serv_app_path == null) return;

                if (_serv_app_path.EndsWith("/"))
                {
                    UserEndPoint = _serv_app_path + "usermgmt.svc/";
                    AppEndpoint = _serv_app_path + "appmgmt.svc/";
                    QuotaEndPoint = _serv_app_path + "quota.svc/";

                    return;
                }

                UserEndPoint = _serv_app_path + "/usermgmt.svc/";
                AppEndpoint = _serv_app_path + "/appmgmt.svc/";
                QuotaEndPoint = _serv_app_path + "/quota.svc/";
            }
        }

        /// <summary>
        /// special flag (for seed) used for copy ops
        /// </summary>
        public string x_glad_copyonly
        {
            get { return _x_glad_copyonly; }
            set { _x_glad_copyonly = value; }
        }

        /// <summary>
        /// new name of folder or file
        /// </summary>
        public string x_glad_newname
        {
            get { return _x_glad_newname; }
            set { _x_glad_newname = value; }
        }

        /// <summary>
        /// URLencoded alternative path for a file upload
        /// </summary>
        public string x_glad_altpath
        {
            get { return _x_glad_altpath; }
            set
            {
                // The path is URL-encoded once, at assignment, and AddHeaders sends the stored
                // form as is. Assign the raw path: an already encoded value would be encoded a
                // second time. For example, "a b" is stored as "a+b".
                if (value == null)
                {
                    _x_glad_altpath = value;
                    return;
                }

                _x_glad_altpath = System.Web.HttpUtility.UrlEncode(value);
            }
        }

        /// <summary>
        /// The vendor on whos behalf this upload is being done
        /// </summary>
        public string x_glad_vendor
        {
            get { return _x_glad_vendor; }
            set { _x_glad_vendor = value; }
        }

        /// <summary>
        /// The provider vendor on whos behalf this upload is being done
        /// </summary>
        public string x_glad_pvendor
        {
            get { return _x_glad_pvendor; }
            set { _x_glad_pvendor = value; }
        }

        /// <summary>
        /// The origin of the user's request to login to the desktop client
        /// </summary>
        public string x_glad_origin
        {
            get { return _x_glad_origin; }
            set { _x_glad_origin = value; }
        }

        /// <summary>
        /// Any call to some service endpoints can include a x-glad-token or x-glad-sys-token or both tokens
        /// All methods on GBFileService.svc will accept and require the x-glad-token, other endpoints may accept both or either.
        /// </summary>
        public string x_glad_token
        {
            get { return _token; }
            set { _token = value; }
        }

        /// <summary>
        /// system token (x-glad-systok) .
        /// Token needed when making calls to service endpoints that are not in GBFileService
        /// </summary>
        public string x_glad_sys_token
        {
            get { return _sys_token; }
            set { _sys_token = value; }
        }

        /// <summary>
        /// -1 returns all version available or up to a specified number
        /// </summary>
        public string x_glad_vercount
        {
            get { return _sys_vercount; }
            set { _sys_vercount = value; }
        }

        public string x_glad_hostid
        {
            get { return _hostid; }
            set { _hostid = value; }
        }


        public string x_glad_requestip
        {
            get { return _x_glad_requestip; }
            set { _x_glad_requestip = value; }
        }

        public string x_glad_uploadcap
        {
            get { return _x_glad_uploadcap; }
            set { _x_glad_uploadcap = value; }
        }

        public string x_glad_uploadpara
        {
            get { return _x_glad_uploadpara; }
            set { _x_glad_uploadpara = value; }
        }

        public string x_glad_uploadversion
        {
            get { return _x_glad_uploadversion; }
            set { _x_glad_uploadversion = value; }
        }


        /// <summary>
        /// The precompressed size for a file
        /// </summary>
        public string x_glad_original_size
        {
            get { return _x_glad_original_size; }
            set { _x_glad_original_size = value; }
        }

        /// <summary>
        /// Session GUID 
        /// </summary>
        public string x_glad_sid
        {
            get { return _x_glad_sid; }
            set { _x_glad_sid = value; }
        }

        public string x_glad_ltoken
        {
            get { return _x_glad_ltoken; }
            set { _x_glad_ltoken = value; }
        }

        public string x_glad_domainid
        {
            get { return _x_glad_domainid; }
            set { _x_glad_domainid = value; }
        }

        /// <summary>
        /// Removes every CR and LF, so a multi-line XML fragment becomes one line before it goes
        /// into a header. Null passes through as null.
        /// </summary>
        private static string StripCR(string s)
        {
            if (s == null) return s;

            // ideally no '\r' or '\n' but if present, strip it out - only in this case as it is
            // valid char in XML character encoding.
            s = s.Replace("\r", "");
            s = s.Replace("\n", "");
            return s;
        }

        /// <summary>
        /// Line breaks are stripped here on assignment. The &lt;Name&gt; element is URL-encoded
        /// only when AddHeaders builds each request.
        /// </summary>
        public string x_glad_storeconfig
        {
            get { return _storageconfig; }
            set { _storageconfig = StripCR(value); }
        }

        /// <summary>
        /// Used to check data consistency. e.g., testapi/upload/
        /// </summary>
        public string x_glad_etag { get; set; }

        /// <summary>
        /// Used to check data consistency. e.g., testapi/upload/
        /// </summary>
        public string x_glad_size { get; set; }


        public string x_glad_brandingid { get; set; }

        public string x_glad_date { get; set; }

        public string x_glad_guest { get; set; }

        public string x_glad_homeconfig
        {
            get { return _homeconfig; }
            set { _homeconfig = StripCR(value); }
        }

        public string x_glad_disable_shares
        {
            get { return _disable_shares; }
            set { _disable_shares = value; }
        }

        /// <summary>
        /// IF enabled, the data is not set for the file, but returns the physical file if active - no
        /// matter what - can use this to delete physical files.
        /// 
        /// Can be applied to GetFile primarily
        /// </summary>
        public string x_glad_showdeleted
        {
            get { return _showdeleted; }
            set { _showdeleted = value; }
        }


        /// <summary>
        /// used to figure out if the file is modified
        /// </summary>
        public string x_glad_lastmodified
        {
            get { return _filelastmodified; }
            set { _filelastmodified = value; }
        }


        public string x_glad_useragent
        {
            get { return _useragent; }
            set { _useragent = value; }
        }


        public string IncomingContentType
        {
            get { return _contenttype; }
            set { _contenttype = value; }
        }


        /// <summary>
        /// confirmation token
        /// </summary>
        public string y_glad_sharetoken
        {
            get { return _sharetoken; }
            set { _sharetoken = value; }
        }


        /// <summary>
        /// user name associated with confirmation token
        /// </summary>
        public string y_glad_sharename
        {
            get { return _sharename; }
            set
            {
                // Null and empty are stored without encoding. An empty string is still non-null,
                // so AddHeaders sends an empty y-glad-sharename header for it.
                if (string.IsNullOrEmpty(value))
                {
                    _sharename = value;
                    return;
                }

                _sharename = HttpUtility.UrlEncode(value);
            }
        }


        /// <summary>
        /// e-email associated with confirmation token
        /// </summary>
        public string y_glad_email
        {
            get { return _shareemail; }
            set
            {
                // Same handling as y_glad_sharename: encoded on assignment, and an empty string
                // still produces an empty y-glad-email header.
                if (string.IsNullOrEmpty(value))
                {
                    _shareemail = value;
                    return;
                }

                _shareemail = HttpUtility.UrlEncode(value);
            }
        }

        public string x_glad_dirfilter
        {
            get { return _dirfilter; }
            set { _dirfilter = value; }
        }

        /// <summary>
        /// Uses two different tests: token, storeconfig, homeconfig, systok, vendor, pvendor,
        /// vercount, altpath, sharename, email, sharetoken, useragent, showdeleted, dirfilter and
        /// lastmodified are sent whenever they are non-null, even when empty; all the others are
        /// sent only when non-empty. Some header names differ from the property names:
        /// x_glad_sys_token goes out as x-glad-systok, x_glad_disable_shares as x-glad-delshares,
        /// IncomingContentType as x-glad-contenttype and x_glad_brandingid as x-branding-id.
        /// Derived classes may override this method.
        /// </summary>
        protected virtual void AddHeaders(WebRequest webRequest)
        {
            if (x_glad_token != null)
                webRequest.Headers["x-glad-token"] = x_glad_token;

            if (x_glad_storeconfig != null)
            {
                string storeconfig = x_glad_storeconfig;
                // Only the text between the first "<Name>" and the first "</Name>" is encoded. For
                // example, "<S><Name>a b</Name></S>" is sent as "<S><Name>a+b</Name></S>". If
                // either tag is absent, the value is sent unchanged.
                int i = x_glad_storeconfig.IndexOf("<Name>");
                if (i != -1)
                {
                    string prefix = x_glad_storeconfig.Substring(0, i + "<Name>".Length);
                    int j = x_glad_storeconfig.IndexOf("</Name>");
                    if (j != -1)
                    {
                        string suffix = x_glad_storeconfig.Substring(j);
                        string name = x_glad_storeconfig.Substring(i + "<Name>".Length, j - i - "<Name>".Length);
                        // The encoded value is kept local, so the property keeps the unencoded name
                        // and each request encodes it once.
                        storeconfig = prefix + HttpUtility.UrlEncode(name) + suffix;
                    }
                }

                webRequest.Headers["x-glad-storeconfig"] = storeconfig;
            }

            if (x_glad_homeconfig != null)
                webRequest.Headers["x-glad-homeconfig"] = x_glad_homeconfig;

            if (x_glad_sys_token != null)
                webRequest.Headers["x-glad-systok"] = x_glad_sys_token;

            if (x_glad_vendor != null)
                webRequest.Headers["x-glad-vendor"] = x_glad_vendor;

            if (x_glad_pvendor != null)
                webRequest.Headers["x-glad-pvendor"] = x_glad_pvendor;

            if (x_glad_vercount != null)
                webRequest.Headers["x-glad-vercount"] = x_glad_vercount;

            if (x_glad_altpath != null)
                webRequest.Headers["x-glad-altpath"] = x_glad_altpath;

            if (y_glad_sharename != null)
                webRequest.Headers["y-glad-sharename"] = y_glad_sharename;

            if (y_glad_email != null)
                webRequest.Headers["y-glad-email"] = y_glad_email;

            if (!String.IsNullOrEmpty(x_glad_disable_shares))
                webRequest.Headers["x-glad-delshares"] = x_glad_disable_shares;

            if (y_glad_sharetoken != null)
                webRequest.Headers["y-glad-sharetoken"] = y_glad_sharetoken;

            if (x_glad_useragent != null)
                webRequest.Headers["x-glad-useragent"] = x_glad_useragent;

            if (x_glad_showdeleted != null)
                webRequest.Headers["x-glad-showdeleted"] = x_glad_showdeleted;

            if (x_glad_dirfilter != null)
                webRequest.Headers["x-glad-dirfilter"] = x_glad_dirfilter;

            if (x_glad_lastmodified != null)
                webRequest.Headers["x-glad-lastmodified"] = x_glad_lastmodified;

            if (!String.IsNullOrEmpty(x_glad_uploadcap))
                webRequest.Headers["x-glad-uploadcap"] = x_glad_uploadcap;

            if (!String.IsNullOrEmpty(x_glad_origin))
                webRequest.Headers["x-glad-origin"] = x_glad_origin;

            if (!String.IsNullOrEmpty(x_glad_requestip))
                webRequest.Headers["x-glad-requestip"] = x_glad_requestip;

            if (!String.IsNullOrEmpty(x_glad_hostid))
                webRequest.Headers["x-glad-hostid"] = x_glad_hostid;

            if (!String.IsNullOrEmpty(x_glad_uploadpara))
                webRequest.Headers["x-glad-uploadpara"] = x_glad_uploadpara;

            if (!String.IsNullOrEmpty(x_glad_uploadversion))
                webRequest.Headers["x-glad-uploadversion"] = x_glad_uploadversion;

            if (!String.IsNullOrEmpty(x_glad_etag))
                webRequest.Headers["x-glad-etag"] = x_glad_etag;

            if (!String.IsNullOrEmpty(x_glad_size))
                webRequest.Headers["x-glad-size"] = x_glad_size;

            if (!String.IsNullOrEmpty(x_glad_original_size))
                webRequest.Headers["x-glad-original-size"] = x_glad_original_size;

            if (!String.IsNullOrEmpty(x_glad_sid))
                webRequest.Headers["x-glad-sid"] = x_glad_sid;

            if (!String.IsNullOrEmpty(x_glad_domainid))
                webRequest.Headers["x-glad-domainid"] = x_glad_domainid;

            if (!String.IsNullOrEmpty(x_glad_ltoken))
                webRequest.Headers["x-glad-ltoken"] = x_glad_ltoken;

            if (!String.IsNullOrEmpty(IncomingContentType))
                webRequest.Headers["x-glad-contenttype"] = IncomingContentType;

            if (!String.IsNullOrEmpty(x_glad_newname))
                webRequest.Headers["x-glad-newname"] = x_glad_newname;

            if (!String.IsNullOrEmpty(x_glad_copyonly))
                webRequest.Headers["x-glad-copyonly"] = x_glad_copyonly;

            if (!String.IsNullOrEmpty(x_glad_brandingid))
                webRequest.Headers["x-branding-id"] = x_glad_brandingid;

            if (!String.IsNullOrEmpty(x_glad_date))
                webRequest.Headers["x-glad-date"] = x_glad_date;

            if (!String.IsNullOrEmpty(x_glad_guest))
                webRequest.Headers["x-glad-guest"] = x_glad_guest;
        }

        /// <summary>
        /// Returns the deserialized object, or null when the reply lacks the ObjectTag element. If
        /// the request fails with a WebException, it returns that exception's message string
        /// instead, so callers must check the type of the result.
        /// </summary>
        public object HttpGet(string uri, Type ObjectType, string ObjectTag)
        {
            WebRequest webRequest = WebRequest.Create(uri);

            webRequest.ContentType = "application/xml; charset=utf-8";
            webRequest.Method = "GET";
            AddHeaders(webRequest);

            return GetObjectFromResponse(ObjectType, ObjectTag, webRequest);
        }

        /// <summary>
        /// Asynchronous call - dont care for the response (process needs to be running for this to work)
        /// </summary>
        public Result HttpAsyncPost(string uri, string body)
        {
            // Success only means the body was written and BeginGetResponse was started. It says
            // nothing about the server's reply, whose errors only reach the trace in RespCallback.
            Result r = new Result();
            HttpWebRequest webRequest = (HttpWebRequest) WebRequest.Create(uri);
            webRequest.ContentType = "application/xml; charset=utf-8";
            webRequest.Method = "POST";
            AddHeaders(webRequest);

            byte[] content = Encoding.UTF8.GetBytes(body);

            Stream requestStream = null;
            try
            {
                webRequest.ContentLength = content.Length;
                using (requestStream = webRequest.GetRequestStream())
                {
                    requestStream.Write(content, 0, content.Length);
                    requestStream.Flush();

                    // The request itself is passed as the async state, so RespCallback can call
                    // EndGetResponse on it.
                    webRequest.BeginGetResponse(RespCallback, webRequest);
                    // call continues here - dont wait on final response
                }
            }
            catch (WebException w)
            {
                System.Diagnostics.Trace.WriteLine("failed : " + w.Message);
                r.Success = false;
                r.Reason = w.Message;
                return r;
            }
            finally
            {
                if (requestStream != null) requestStream.Close();
            }

            r.Success = true;
            return r;
        }

        /// <summary>
        /// Completes the pending response and disposes it at once without reading the body. Only
        /// WebException is caught and traced.
        /// </summary>
        static void RespCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest) asynchronousResult.AsyncState;
                using (request.EndGetResponse(asynchronousResult))
                {
                }
            }
            catch (WebException e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// The timeout is in milliseconds. The default of -1 leaves the WebRequest's own timeout in
        /// place. The return type is object because a write failure returns the error message
        /// string in place of a deserialized result.
        /// </summary>
        public object HttpPost(string uri, string body, Type ObjectType, string ObjectTag, int timeOut = -1)
        {
            WebRequest webRequest = WebRequest.Create(uri);
            if (timeOut != -1)
                webRequest.Timeout = timeOut;

            webRequest.ContentType = "application/xml; charset=utf-8";
            webRequest.Method = "POST";
            AddHeaders(webRequest);

            // encode the xml string into a byte array.
            byte[] postBytes = Encoding.UTF8.GetBytes(body);

            Stream requestStream = null;
            try
            {
                // ContentLength must be set before GetRequestStream, because the request stream is
                // sized from it.
                webRequest.ContentLength = postBytes.Length;
                // open connection and get stream to write out POST contents
                requestStream = webRequest.GetRequestStream();
                requestStream.Write(postBytes, 0, postBytes.Length);
                requestStream.Flush();
            }
            catch (WebException exception)
            {
                System.Diagnostics.Trace.WriteLine("failed : " + exception.Message);
                return exception.Message;
            }
            finally
            {
                if (requestStream != null) requestStream.Close();
            }

            return GetObjectFromResponse(ObjectType, ObjectTag, webRequest);
        }

        /// <summary>
        /// Shared by HttpGet and HttpPost. GetResponse throws a WebException for failing HTTP
        /// status codes, so server errors come back as the message string. A reply that parses but
        /// whose element is not in defaultns raises a serialization exception, which is not caught
        /// here.
        /// </summary>
        private static object GetObjectFromResponse(Type ObjectType, string ObjectTag, WebRequest webRequest)
        {
            WebResponse webResponse = null;
            try
            {
                using (webResponse = webRequest.GetResponse())
                {
                    if (webResponse == null) return null;

                    Stream responseStream = webResponse.GetResponseStream();
                    if (responseStream == null) return null;

                    using (XmlTextReader reader = new XmlTextReader(responseStream))
                    {
                        // No DTDs and no external resolution, so response XML cannot pull in
                        // outside entities.
                        reader.XmlResolver = null;
                        reader.DtdProcessing = DtdProcessing.Prohibit;

                        // first move the reader to the first tag
                        bool found = false;
                        // Skips everything before the first start element named ObjectTag. For
                        // example, with ObjectTag "Result" and a reply of "<Envelope><Result>…",
                        // the reader stops on Result, and the serializer reads from there.
                        while (reader.Read())
                        {
                            if (reader.IsStartElement(ObjectTag))
                            {
                                found = true;
                                break;
                            }
                        }

                        // ignore if the tag is not found
                        if (!found) return null;

                        DataContractSerializer serial = new DataContractSerializer(ObjectType, ObjectTag, defaultns);
                        return serial.ReadObject(reader);
                    }
                }
            }
            catch (WebException e)
            {
                System.Diagnostics.Trace.WriteLine("failed " + e.Message);
                return e.Message;
            }
        }

        /// <summary>
        /// Returns the raw response body as text. Unlike HttpPost, any WebException while writing
        /// or reading gives null rather than the error message. The body length and the full
        /// response are both written to the trace.
        /// </summary>
        public string HttpPostString(string uri, string body)
        {
            WebRequest webRequest = WebRequest.Create(uri);
            System.Diagnostics.Trace.WriteLine("xml body length : " + (body == null ? 0 : body.Length));
            webRequest.ContentType = "application/xml; charset=utf-8";
            webRequest.Method = "POST";
            AddHeaders(webRequest);

            // encode the xml string into a byte array.
            byte[] postBytes = Encoding.UTF8.GetBytes(body);

            Stream requestStream = null;
            try
            {
                webRequest.ContentLength = postBytes.Length;
                // open connection and get stream to write out POST contents
                requestStream = webRequest.GetRequestStream();
                requestStream.Write(postBytes, 0, postBytes.Length);
                requestStream.Flush();
            }
            catch (WebException exception)
            {
                System.Diagnostics.Trace.WriteLine("failed : " + exception.Message);
                return null;
            }
            finally
            {
                if (requestStream != null) requestStream.Close();
            }

            try
            {
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    if (webResponse == null) return null;

                    Stream responseStream = webResponse.GetResponseStream();
                    if (responseStream == null) return null;

                    StreamReader reader = new StreamReader(responseStream);
                    string resp = reader.ReadToEnd();
                    System.Diagnostics.Trace.WriteLine(resp);
                    return resp;
                }
            }
            catch (WebException e)
            {
                System.Diagnostics.Trace.WriteLine("failed " + e.Message);
                return null;
            }
        }
    }
}
