/*
 * Receives an upload over HTTP and stores it at a target path in storage. It works out a caller
 * token and target path from cookies, headers, form or query fields, or a stored application
 * session. It then picks one source stream: a remote image URL, the first posted file, an empty
 * template file, the raw request body, or a remote file URI.
 * StorageUploadHelper.CreateStorageUploadRequest decides how the bytes go on: a multipart post, a
 * skip when the content already exists, a ticket upload to a file server, a local proxy stream, or
 * a copy into the returned request stream. After a successful store it calls OnFileUploaded and
 * may send extra session data, and it maps failures to HTTP status codes.
 */
namespace VelteZo
{
    using System;
    using System.Net;
    using System.Web;
    using System.Diagnostics;
    using System.Xml;
    using System.IO;
    using System.Text;
    using user;

    /// <summary>
    /// Request and response are kept in instance fields for the length of one ProcessRequest call,
    /// which is why IsReusable returns false and ASP.NET does not share an instance between
    /// requests.
    /// </summary>
    public class SyncedStorageProxiedPutUploadHandler : IHttpHandler
    {
        private HttpResponse m_Response;
        private HttpRequest m_Request;
        private const int m_MaxChunkSize = 16354;

        /// <summary>
        /// Static, so one counter object is shared by every handler instance and request;
        /// ProcessRequest calls BeginRequest first and then EndRequest with a failure flag and the
        /// byte count on its exits.
        /// </summary>
        public static RequestPerf m_Perf = new RequestPerf();

        public bool IsReusable { get { return false; } }

        /// <summary>
        /// Pulls a readable message out of an XML error body: it parses msg and walks the direct
        /// children of the root element, dropping one namespace prefix by splitting on ':', so
        /// "s:Message" matches but "a:b:Message" (three parts) is tested as "a". Returns the inner
        /// text of the first child named Message; if parsing throws or no such child exists, the
        /// original msg comes back unchanged.
        /// </summary>
        private string DecodeErrorMessage(string msg)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(msg);

                for (XmlNode node = doc.DocumentElement.FirstChild; node != null; node = node.NextSibling)
                {
                    String[] array = node.Name.Split(':');
                    string name = array[0];

                    if (array.Length == 2)
                        name = array[1];

                    if (name == "Message")
                        return node.InnerText;
                }
            }
            catch (Exception)
            {
            }

            return msg;
        }

        /// <summary>
        /// Runs the whole upload in one pass. WebExceptions reply 428 with the remote error text
        /// run through DecodeErrorMessage, and any other exception replies 428 with its message.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            try
            {
                m_Perf.BeginRequest();

                m_Request = context.Request;
                m_Response = context.Response;

                Trace.WriteLine("[PutUp]ProcessRequest: upload");

                try
                {
                    Trace.WriteLine("[TLS12]Set flags, req:" + ServicePointManager.SecurityProtocol);
                    // ServicePointManager is process wide, so this limits every later outgoing
                    // HttpWebRequest in the application domain to TLS 1.2; if setting it throws,
                    // the error is only traced and the upload goes on.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    Trace.WriteLine("[TLS12]Set flags, after req:" + ServicePointManager.SecurityProtocol);
                }
                catch (Exception exsetflags)
                {
                    Trace.WriteLine("[TLS12]Set flags, req excep:" + exsetflags.Message);
                }

                

                // The token can come from the y-glad-token cookie, the x-glad-token header, a
                // y-glad-token header, or a session. The target can come from x-glad-altpath, a
                // base64 x-glad-altupath header, or a session found by x-glad-filekey or asid.
                // x-glad-fileuri names a remote source and x-glad-newfile the extension of a
                // template to start from.
                HttpCookie cookie = context.Request.Cookies["y-glad-token"];
                string cookieToken = context.Request.Headers["x-glad-token"];
                string listingManifest = context.Request.Headers["X-Object-Manifest"];
                string filekey = context.Request.Headers["x-glad-filekey"];
                string fileuri = context.Request.Headers["x-glad-fileuri"];
                string targetpath = context.Request.Headers["x-glad-altpath"];
                

                string newFileExt = context.Request.Headers["x-glad-newfile"];

                // A non-empty x-glad-token header wins over the cookie value. A cookie built here
                // is never added to the response; it only carries the token to
                // CreateStorageUploadRequest further down.
                if (!string.IsNullOrEmpty(cookieToken))
                {
                    if (cookie != null)
                    {
                        cookie.Value = cookieToken;
                    }
                    else
                    {
                        cookie = new HttpCookie("y-glad-token");
                        cookie.Value = cookieToken;
                    }
                }

                string asid = context.Request.Headers["x-glad-asid"];

                try
                {
                    // Without the x-glad-asid header, the id is read from the asidu field: from
                    // Params, which also covers form fields, for POST, and from the query string
                    // otherwise. Any exception while reading leaves asid null.
                    if(string.IsNullOrEmpty(asid))
                    {
                        if (string.Compare(context.Request.HttpMethod, "POST") == 0)
                            asid = context.Request.Params["asidu"];
                        else
                            asid = context.Request.QueryString["asidu"];

                    }
                }
                catch (Exception exAsid)
                {
                    asid = null;
                    Trace.WriteLine("[PutUp]AsyncUpload, bad asid,excep:" + exAsid.Message);
                }

                
                Trace.WriteLine("[PutUp]Upload:"+asid);


                if (!string.IsNullOrEmpty(asid)) 
                {
                    Trace.WriteLine("[PutUp]asid:" + asid);
                    // Colons are turned back into '+' before the lookup, so an id sent with ':' in
                    // place of '+' (which URL decoding would otherwise turn into a space) still
                    // matches its session.
                    GladApplicationSession sess = GladAppSessionMgr.GetApplicationSession(asid.Replace(":", "+"));

                    if (sess != null)
                    {
                        // A found session replaces the target path and sets cookieToken to an
                        // identity ticket for the session's original user. The cookie itself is
                        // not changed here, so this token only counts later if no cookie value is
                        // found.
                        targetpath = sess.Target;

                        cookieToken = AccessTicket.GetIdentityTicketToken(0,sess.OrigUserId);
                        Trace.WriteLine("[PutUp]asid, target=" + targetpath);
                    }
                    else
                    {
                        Trace.WriteLine("[PutUp]asid, bad:" + asid);
                    }
                }

                if (string.IsNullOrEmpty(targetpath))
                {
                    targetpath = context.Request.Headers["x-glad-altupath"];

                    if (!string.IsNullOrEmpty(targetpath)) //alternate base64 encoding
                    {
                        // Before base64 decoding, ':' becomes '+' and '|' becomes '#'. After UTF-8
                        // decoding, '+' becomes '|' and '#' becomes ':' in the decoded path. Input
                        // that is not valid base64 throws a FormatException, which the outer catch
                        // turns into a 428.
                        targetpath = targetpath.Replace(':', '+');
                        targetpath = targetpath.Replace('|', '#');

                        var bytes = Convert.FromBase64String(targetpath);

                        targetpath = Encoding.UTF8.GetString(bytes).Replace("+", "|").Replace("#", ":"); //back to original after base64 decode
                    }
                }

                // A filekey session wins over everything found so far: it replaces both the cookie
                // token and the target path. An unknown key ends the request at once with 400 and
                // the description "destination path".
                if (!string.IsNullOrEmpty(filekey))
                {
                    GladApplicationSession sess = GladAppSessionMgr.GetApplicationSession(filekey);
                    if (sess == null)
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        context.Response.StatusDescription = "destination path";
                        return;
                    }
                    cookie = new HttpCookie("y-glad-token");
                    cookie.Value = AccessTicket.GetIdentityTicketToken(0, sess.OrigUserId);

                    targetpath = sess.Target;
                }

                if (cookie == null || String.IsNullOrEmpty(cookie.Value))
                {
                    // Last header source for the token: a request header with the same name as the
                    // cookie.
                    string headerTicket = context.Request.Headers["y-glad-token"];

                    if (!String.IsNullOrEmpty(headerTicket))
                    {
                        cookie = new HttpCookie("y-glad-token");
                        cookie.Value = headerTicket;
                    }
                }

                if (cookie == null || string.IsNullOrEmpty(cookie.Value))
                {
                    // With no cookie value left, cookieToken (from x-glad-token or an asid
                    // session) is used. If that is empty too, the reply is 401 with a plain-text
                    // body.
                    if (string.IsNullOrEmpty(cookieToken))
                    {
                        m_Perf.EndRequest(true, 0);
                        context.Response.AddHeader("Content-Type", "text/plain");
                        context.Response.Write("Please Set Cookie");

                        context.Response.Status = "401 Unauthorized";
                        context.Response.StatusCode = 401;
                        return;
                    }
                    else
                    {
                        cookie = new HttpCookie("y-glad-token");
                        cookie.Value = cookieToken;
                    }
                }


                if (string.IsNullOrEmpty(targetpath))
                {
                    // Same header decoding as above, run again when the path is still empty after
                    // the filekey step.
                    targetpath = context.Request.Headers["x-glad-altupath"];

                    if (!string.IsNullOrEmpty(targetpath)) //alternate base64 encoding
                    {
                        targetpath = targetpath.Replace(':', '+');
                        targetpath = targetpath.Replace('|', '#');

                        var bytes = Convert.FromBase64String(targetpath);

                        targetpath = Encoding.UTF8.GetString(bytes).Replace("+", "|").Replace("#", ":"); //back to original after base64 decode
                    }
                }

                if (string.IsNullOrEmpty(targetpath))
                {
                    m_Perf.EndRequest(true, 0);

                    // 428 Precondition Required is the reply when no step produced a target path.
                    context.Response.StatusCode = 428; //precond
                    context.Response.Write("missing target path");
                    return;
                }

                // UrlDecode also turns '+' into a space, so "a+b%2Fc" becomes "a b/c".
                targetpath = System.Web.HttpUtility.UrlDecode(targetpath);

                Stream source = null;
                HttpWebRequest srcRequest = null;
                HttpWebResponse srcResponse = null;
                string image = null;

                // Starts as the request's Content-Length. Each source branch below replaces it
                // with the length of its own stream, except the raw-body branch, which keeps it.
                long contentLength = context.Request.ContentLength;

                HttpPostedFile postedFile = null;

                try
                {
                    // For POST, Params also covers form fields; any exception while reading leaves
                    // image null, so the request falls through to the other sources.
                    if (string.Compare(context.Request.HttpMethod, "POST") == 0)
                        image = context.Request.Params["image"];
                    else
                        image = context.Request.QueryString["image"];
                }
                catch (Exception exInput)
                {
                    image = null;
                    Trace.WriteLine("[PutUp]AsyncUpload, bad image,excep:" + exInput.Message);
                }

                if (!string.IsNullOrEmpty(image))
                {
                    
                    // The URL is checked with IsWebImageUrl before anything is fetched; a rejected
                    // URL throws "bad image", which the outer catch answers with 428. The length
                    // comes from the remote response and can be -1 when the server sends none.
                    WebRequest req = WebRequest.Create(image);
                    if (!StorageBufferedPostUploadHandler.IsWebImageUrl(req.RequestUri))
                        throw new Exception("bad image");
                    req.Method = "GET";
                    WebResponse resp = req.GetResponse();

                    source = resp.GetResponseStream();

                    contentLength = resp.ContentLength;

                    Trace.WriteLine("[PutUp]has image:" + image + "," + contentLength);

                    

                }
                else if(context.Request.Files != null && context.Request.Files.Count > 0)
                {
                    Trace.WriteLine("[PutUp]has post file:" + targetpath + "," + contentLength);

                    // Only the first posted file is uploaded; any further files in the request are
                    // ignored.
                    postedFile = context.Request.Files[0];

                    source = postedFile.InputStream;

                    contentLength = postedFile.ContentLength;

                }
                else if( !string.IsNullOrEmpty(newFileExt)) // remote exec can not create a new file via stream upload .. since it copies it .. so start from a placeholder file
                {
                    // xlsx and pptx templates are opened from a templates folder beside the
                    // directory of the requested physical path; if the file is missing, the
                    // exception reaches the outer catch.
                    if (string.Compare(newFileExt, "xlsx", true) == 0 || string.Compare(newFileExt, "pptx", true) == 0)
                    {
                        string physpath = context.Request.PhysicalPath;
                        FileInfo info = new FileInfo(physpath);

                        string basedir = info.Directory.FullName;

                        string templocation = System.IO.Path.Combine(basedir, "templates", "empty." + newFileExt);

                        source = new FileStream(templocation, FileMode.Open, FileAccess.Read, FileShare.Read);
                        contentLength = source.Length;


                    }
                    else
                    {
                        try
                        {
                            string physpath = context.Request.PhysicalPath;
                            FileInfo info = new FileInfo(physpath);

                            string basedir = info.Directory.FullName;

                            // GetFileName keeps only the last segment of the built name, so
                            // "empty.a/b" resolves to "b" inside templates. Any open failure is
                            // swallowed here and source stays null.
                            string templocation = System.IO.Path.Combine(basedir, "templates", System.IO.Path.GetFileName("empty." + newFileExt));

                            source = new FileStream(templocation, FileMode.Open, FileAccess.Read, FileShare.Read);
                            contentLength = source.Length;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    
                    
                }
                else  if (string.IsNullOrEmpty(fileuri))
                {
                    // The bufferless stream hands over the body as it arrives and can be read
                    // once; contentLength stays the request's Content-Length.
                    source = context.Request.GetBufferlessInputStream();


                }
                else
                {
                    srcRequest = (HttpWebRequest)WebRequest.Create(fileuri);

                    // These settings belong to the ServicePoint shared by all requests to that
                    // host: connections are recycled after 20 seconds of lease and dropped after
                    // 60 seconds idle.
                    srcRequest.ServicePoint.ConnectionLeaseTimeout = 20000;
                    srcRequest.ServicePoint.MaxIdleTime = 60000;
                    
                    
                    srcRequest.Method = "GET";
                    srcResponse = (HttpWebResponse)srcRequest.GetResponse();

                    source = srcResponse.GetResponseStream();

                    contentLength = srcResponse.ContentLength;
                }

                WebRequest sessionRequest = null;
                byte[] sessionData = null;

                
                UploadResult serverResult = null;

                // The size is stored as a string in the per-request Items bag, where other code in
                // the same request can read it.
                context.Items["x-glad-size"] = ""+contentLength;


                // Returns the request to write the data into, or null. serverResult says how to go
                // on, and sessionRequest with sessionData carry an optional second upload that is
                // sent only after the main one succeeds.
                WebRequest realUpload = StorageUploadHelper.CreateStorageUploadRequest(context, cookie.Value, targetpath, contentLength, out sessionRequest, out sessionData, out serverResult);

                if (realUpload == null)
                {
                    Trace.WriteLine("[PutUp]failed to create upload session:" + targetpath);

                    // A null request with NextStep equal to the POST_UPLOAD name, which
                    // ToString("f") gives, means the data goes as a multipart post; the using
                    // block disposes the source after it.
                    if (serverResult.Success && serverResult.NextStep == NEXT_STEP.POST_UPLOAD.ToString("f"))
                    {
                        Trace.WriteLine("[PutUp]post upload:" + targetpath);

                        using (source)
                        {
                            StorageUploadHelper.MultipartPost(serverResult, source, contentLength);
                        }

                        try
                        {
                            StorageUploadHelper.OnFileUploaded(context, cookieToken, targetpath, serverResult.ReportSizeChange, serverResult.NeedsReport);
                        }
                        catch (Exception) { }

                        m_Perf.EndRequest(false, contentLength); 
                        context.Response.StatusCode = 200;
                        return;
                    }

                    // Remaining failures: a reason containing "File is locked by" gives 409, any
                    // other reason gives 403 with that reason as body, and a missing result gives
                    // 401.
                    m_Perf.EndRequest(true, 0);

                    if(serverResult != null && !serverResult.Success && serverResult.Reason.Contains("File is locked by"))
                    {
                        Trace.WriteLine("[PutUp]failed to create upload session, file is locked:" + targetpath);

                        context.Response.AddHeader("Content-Type", "text/plain");
                        context.Response.Write(serverResult.Reason);
                        context.Response.Status = "409 Conflicted";
                        context.Response.StatusCode = 409;

                        return;
                    }

                    if (serverResult == null)
                        Trace.WriteLine("[PutUp]failed to create upload session, returninh:" + targetpath);
                    else
                    {
                        Trace.WriteLine("[PutUp]failed to create upload session, returninh:" + targetpath + ","+serverResult.Reason);
                        context.Response.StatusCode = 403;
                        context.Response.Write(serverResult.Reason);
                        return;
                    }

                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write("Please Set Cookie");

                    context.Response.Status = "401 Unauthorized";
                    context.Response.StatusCode = 401;

                    return;
                }


                
                // The storage already has this content, so the source is never read; the upload is
                // still reported and answered with 200.
                if(serverResult.ContentExists)
                {
                    Trace.WriteLine("[PutUp][skip]" + targetpath);
                    
                    try
                    {
                        StorageUploadHelper.OnFileUploaded(context, cookieToken, targetpath,serverResult.ReportSizeChange,serverResult.NeedsReport);
                    }
                    catch (Exception) { }
                    
                    
                    m_Perf.EndRequest(false, contentLength);
                    context.Response.StatusCode = 200;
                    return;
                }

                // A hash object is made only when GITOrigPath is set; it is filled while the data
                // streams and then passed to OnFileUploaded.
                GITHash slideOrderHash = null;

                if (!string.IsNullOrEmpty(serverResult.GITOrigPath))
                    slideOrderHash = new GITHash();

                // The antivirus filter stack for this domain, user and path is handed to each copy
                // routine below so the data passes through it.
                GladFilterStack stack = GladFilterMgr.GetFilterStack(serverResult.DomainId, serverResult.UserId, targetpath, GladFilterMgr.TYPE_ANTIVIRUS);

                if (serverResult.Url != null && -1 != serverResult.Url.IndexOf("storage/filesvr.up"))
                {
                    // The ticket is all text after the first "t=" in the URL, e.g.
                    // ".../storage/filesvr.up?t=abc" gives "abc".
                    int indexOf = serverResult.Url.IndexOf("t=");
                    if (indexOf != -1)
                    {
                        string ticket = serverResult.Url.Substring(indexOf + 2);

                        // data at rest stream
                        if (!string.IsNullOrEmpty(serverResult.DAREPwd))
                        {
                            // With a data-at-rest password, the CountingStream hashes the plain
                            // bytes before DataAtRestStream encrypts them, so the hash is not also
                            // passed to UploadFilebyTicket; without a password, UploadFilebyTicket
                            // gets the hash itself.
                            source = new DataAtRestStream(serverResult.DAREPwd, new FilePutUploadHandler.CountingStream(source, slideOrderHash, null, contentLength));
                        }
                        
                        FAILED_REASON freason = FilePutUploadHandler.UploadFilebyTicket(ticket, source, contentLength, null, stack, string.IsNullOrEmpty(serverResult.DAREPwd) ? slideOrderHash : null);

                        Trace.WriteLine("upload result :"+freason);

                        if(FAILED_REASON.SUCCESS != freason)
                        {
                            // Failure mapping: virus detected gives 403, filter drop 422, too
                            // large 413, web locked 409, and every other reason 500.
                            context.Response.StatusCode = 500;
                            
                            if (freason == FAILED_REASON.VIRUS_DETECTED)
                                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                            else if (freason == FAILED_REASON.FILTER_DROP)
                                context.Response.StatusCode = 422;
                            else if (freason == FAILED_REASON.TOO_LARGE)
                                context.Response.StatusCode = (int)HttpStatusCode.RequestEntityTooLarge;
                            else if (freason == FAILED_REASON.WEB_LOCKED)
                                context.Response.StatusCode = (int)HttpStatusCode.Conflict;
                        }
                        else
                        {

                            try
                            {
                                StorageUploadHelper.OnFileUploaded(context, cookie.Value, targetpath,serverResult.ReportSizeChange,serverResult.NeedsReport, serverResult.GITOrigPath, slideOrderHash);
                            }
                            catch (Exception) { }

                            // The extra session data goes to the ticket in the session request's
                            // URL, after "t=". EncryptInplace changes the sessionData array
                            // itself, so the plain bytes are gone afterwards.
                            if (sessionRequest != null && sessionData != null)
                            {
                                indexOf = sessionRequest.RequestUri.AbsoluteUri.IndexOf("t=");
                                if (indexOf != -1)
                                {
                                    ticket = sessionRequest.RequestUri.AbsoluteUri.Substring(indexOf + 2);

                                    if (!string.IsNullOrEmpty(serverResult.DAREPwd))
                                    {
                                        DataAtRestEncryptor darEncryptor = new DataAtRestEncryptor(serverResult.DAREPwd);
                                        darEncryptor.EncryptInplace(sessionData, 0, sessionData.Length);
                                    }

                                    FileSys.UploadFilebyTicket(ticket, sessionData);
                                }
                            }
                        }

                        // On success no status is set, so the response keeps its default 200.
                        m_Perf.EndRequest(false, contentLength);
                        return;
                    }
                }

                if (serverResult.Url != null && -1 != serverResult.Url.IndexOf("storage/uplink.up"))
                    {

                        Trace.WriteLine("[PutUp]proxued:" + targetpath+","+serverResult.Url);

                        // The target name is all text after "file=" (five characters), e.g.
                        // "...uplink.up?file=x1" gives "x1"; a failed proxy upload replies 428
                        // with the reason's name as body.
                        int indexOf = serverResult.Url.IndexOf("file=");
                        if (indexOf != -1)
                        {
                            string filename = serverResult.Url.Substring(indexOf + 5);
                            FAILED_REASON upsuccess = LocalStoreStreamManager.UploadAsProxyStream(filename, source, contentLength);

                            Trace.WriteLine("[PutUp]upload:" + targetpath + "," + serverResult.Url + "," + upsuccess + "," + filename);

                            if (FAILED_REASON.SUCCESS != upsuccess)
                            {
                                context.Response.StatusCode = 428;
                                context.Response.Write(upsuccess);
                            }
                            else
                            {

                                try
                                {
                                    StorageUploadHelper.OnFileUploaded(context, cookie.Value, targetpath, serverResult.ReportSizeChange, serverResult.NeedsReport);
                                }
                                catch (Exception) { }

                                if (sessionRequest != null && sessionData != null)
                                {
                                    indexOf = sessionRequest.RequestUri.AbsoluteUri.IndexOf("t=");
                                    if (indexOf != -1)
                                    {
                                        filename = sessionRequest.RequestUri.AbsoluteUri.Substring(indexOf + 2);
                                        FileSys.UploadFilebyTicket(filename, sessionData);
                                    }
                                }
                            }

                            m_Perf.EndRequest(false, contentLength);

                            return;
                        }
                    }


                //prevent timeout
                int orgTimeout = realUpload.Timeout;
                // 86,400,000 ms is 24 hours, long enough for a large body to be streamed into the
                // storage request.
                realUpload.Timeout = 86400000; //24h


                WebResponse response = null;
                
                // The manifest path gets its own zero-length upload request only to learn its
                // storage URL, which then becomes the X-Object-Manifest header value of the real
                // upload.
                if (!string.IsNullOrEmpty(listingManifest))
                {
                    Trace.WriteLine("[PutUp]Mainfest;" + listingManifest);

                    listingManifest = System.Web.HttpUtility.UrlDecode(listingManifest);

                    byte[] dummySessionData = null;
                    WebRequest dummySessionReq = null;
                    UploadResult manResult = null;

                    WebRequest manreq = StorageUploadHelper.CreateStorageUploadRequest(context, cookie.Value, listingManifest, 0, out dummySessionReq, out dummySessionData, out manResult);
                    if (manreq == null)
                    {
                        m_Perf.EndRequest(true, 0);
                        context.Response.StatusCode = 428;
                        context.Response.Write("missing manifest");
                        return;
                    }

                    string[] part1 = manResult.Url.Split('/');
                    string manSub = "";

                    if (part1.Length < 6)
                    {
                        m_Perf.EndRequest(true, 0);
                        context.Response.StatusCode = 400; //bad request
                        context.Response.StatusDescription = "missing manifest";
                        return;
                    }

                    for (int i = 5; i < part1.Length; i++)
                    {
                        if (i != 5) //first is GUID
                            manSub += "/";

                        manSub += part1[i];
                    }

                    int indexOf = manSub.LastIndexOf("%40m");
                    if (indexOf != -1)
                        manSub = manSub.Substring(0, indexOf);

                    Trace.WriteLine("[PutUp]Mainfest;"+listingManifest+","+manResult.Url+","+manSub);

                    realUpload.Headers.Add("X-Object-Manifest", manSub);

                }


                Trace.WriteLine("[PutUp]url:" + realUpload.RequestUri);

                // The start time is taken before the copy and passed to OnFileUploaded in
                // universal sortable format.
                DateTime timestart = DateTime.Now;


                using (Stream realDest = realUpload.GetRequestStream())
                {
                    // The same wrapping as the ticket branch: with encryption, the hash is filled
                    // by CountingStream on plain bytes, so CopyStream gets null for the hash.
                    if (!string.IsNullOrEmpty(serverResult.DAREPwd))
                    {
                        Stream darestream = new DataAtRestStream(serverResult.DAREPwd, new FilePutUploadHandler.CountingStream(source, slideOrderHash, null, contentLength));

                        StorageUploadHelper.CopyStream(darestream, realDest, contentLength, null, stack, null);
                    }
                    else
                    {
                        StorageUploadHelper.CopyStream(source, realDest, contentLength, null, stack, slideOrderHash);
                    }

                }

                // HttpWebRequest throws WebException for error status codes, so the else branch
                // sees only non-error codes other than 200 and 201.
                using (response = realUpload.GetResponse())
                {
                    HttpWebResponse httpRes = (HttpWebResponse)response;


                    if (httpRes.StatusCode == HttpStatusCode.OK || httpRes.StatusCode == HttpStatusCode.Created)
                    {
                        m_Response.StatusCode = 200;

                        try
                        {
                            StorageUploadHelper.OnFileUploaded(context, cookie.Value, targetpath,serverResult.ReportSizeChange,serverResult.NeedsReport, serverResult.GITOrigPath, slideOrderHash, timestart.ToUniversalTime().ToString("u") );
                        }
                        catch (Exception)
                        {

                        }


                        // The session data is sent only after the main upload succeeded, encrypted
                        // in place first when a password is set. WebExceptions from this step are
                        // swallowed, so they never change the 200 reply.
                        if (sessionRequest != null)
                        {
                            try
                            {
                                Stream destination = sessionRequest.GetRequestStream();

                                if (!string.IsNullOrEmpty(serverResult.DAREPwd))
                                {
                                    DataAtRestEncryptor darEncryptor = new DataAtRestEncryptor(serverResult.DAREPwd);
                                    
                                    darEncryptor.EncryptInplace(sessionData, 0, sessionData.Length);
                                }
                                
                                destination.Write(sessionData, 0, sessionData.Length);
                                destination.Flush();

                                using (WebResponse oInnerResp = sessionRequest.GetResponse())
                                {
                                    HttpWebResponse resp = (HttpWebResponse)oInnerResp;

                                    Trace.WriteLine("failed : " + resp.StatusCode);
                                }
                            }
                            catch (WebException) { }
                        }


                        m_Perf.EndRequest(false, contentLength);
                    }
                    else
                    {
                        m_Perf.EndRequest(true,0); 
                        Trace.WriteLine("[PutUp]receive bad response code:" + httpRes.StatusCode);
                        context.Response.StatusCode = 428;
                        context.Response.Write("" + httpRes.StatusCode);
                    }
                }


            }
            catch (WebException exWeb)
            {
                string errMsg = exWeb.Message;

                
                m_Perf.EndRequest(true,0); 

                Trace.WriteLine("[TLS12]flags:" + ServicePointManager.SecurityProtocol);

                Trace.WriteLine("[PutUp]WEx:" + exWeb.Message + "\n" + exWeb.StackTrace);

                try
                {
                    using (Stream streamResponse = exWeb.Response.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(streamResponse))
                        {
                            string debug = streamReader.ReadToEnd();
                            errMsg = debug;
                            Trace.WriteLine("[PutUp]Ex:" + exWeb.Message + "\n" + exWeb.StackTrace + "\n" + debug);
                        }

                        streamResponse.Close();
                    }
                }
                catch (Exception)
                {
                }

                context.Response.StatusCode = 428;
                context.Response.Write(DecodeErrorMessage (errMsg));
            }
            catch (Exception ex)
            {
                m_Perf.EndRequest(true,0); 
                Trace.WriteLine("[PutUp]Ex:" + ex.Message + "\n" + ex.StackTrace);
                context.Response.StatusCode = 428;
                context.Response.Write(ex.Message);
            }
        }
    }
}
