/*
 * Runs WebDAV over an ASP.NET HTTP module. BeginRequest authenticates every non-OPTIONS request by
 * an encrypted cookie, a per-process credential cache or a remote login, and stores the user id in
 * HttpContext.Items under "CurrentUserId"; it then serves GET, PUT and PROPFIND directly and marks
 * them with Items["Handled"]. EndRequest reads those two Items entries to decide what to do: it
 * answers OPTIONS, sends 401 when no user id was set, leaves redirected or handled responses
 * alone, and otherwise clears the buffered body and dispatches the remaining verbs. Folder
 * operations go to a namespace service through WcfClientLibStorage with an identity ticket built
 * from the user id. File bodies are proxied over HTTP to URLs derived from that service's
 * endpoint, and every handler takes its storage path from GetRelPath.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using VelteZo;
using user;
using System.Collections.Generic;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace WebDav
{
    /// <summary>
    /// ASP.NET creates the module instances. The credential cache and the HMAC secret are static,
    /// so every instance and request thread in the process shares them. Per-request state lives
    /// only in HttpContext.Items.
    /// </summary>
    public class DorriTixModule : IHttpModule
    {
        #region IHttpModule Members
        /// <summary>
        /// Maps the HMAC of a user name and password to the user GUID string from a successful
        /// login. Entries are not removed anywhere in this class. Every access is inside lock on
        /// this dictionary because requests run concurrently.
        /// </summary>
        private static Dictionary<String, String> m_UserIdCache = new Dictionary<string, string>();
        /// <summary>
        /// Created once when the class is initialized and never persisted, so cache keys can only
        /// be compared within the same process.
        /// </summary>
        private static readonly byte[] m_CacheKeySecret = CreateCacheKeySecret();

        /// <summary>
        /// Fills a 32-byte array from the platform cryptographic random generator and disposes the
        /// generator before returning.
        /// </summary>
        private static byte[] CreateCacheKeySecret()
        {
            byte[] secret = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(secret);
            }
            return secret;
        }

        /// <summary>
        /// Joins name and password with a newline, hashes the UTF-8 bytes with HMAC-SHA256 under
        /// the process secret and returns Base64, so the dictionary never holds the password
        /// itself. For example, "ann" and "pw" hash the bytes of "ann\npw". The 32-byte digest
        /// always encodes to a 44-character string.
        /// </summary>
        private static String GetCacheKey(String UserName, String Password)
        {
            using (HMACSHA256 hmac = new HMACSHA256(m_CacheKeySecret))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(UserName + "\n" + Password)));
            }
        }

        public DorriTixModule()
        {
        }

        public String ModuleName
        {
            get { return "Tallanor Dav Module"; }
        }

        // In the Init function, register for HttpApplication 
        // events by adding your handlers.
        public void Init(HttpApplication application)
        {
            // Both handlers work as a pair. EndRequest treats a missing CurrentUserId as
            // unauthenticated, so without BeginRequest every non-OPTIONS request would end in 401.
            application.BeginRequest += new EventHandler(Application_BeginRequest);
            application.EndRequest += new EventHandler(Application_EndRequest);
        }

        /// <summary>
        /// Runs first for each request. OPTIONS returns before authentication, so EndRequest
        /// answers it without credentials. Every other verb must pass CheckAuth, and after an SSL
        /// redirect nothing is served. HEAD and GET call HandleGet, PUT calls HandlePut, and
        /// PROPFIND is answered here. LOCK is answered later in EndRequest. Other verbs have their
        /// path rewritten to /dav/empty.htm so the pipeline has a page to execute before EndRequest
        /// writes the real reply.
        /// </summary>
        private void Application_BeginRequest(Object source, EventArgs e)
        {
            Trace.WriteLine("[WebDav]");
            Trace.WriteLine("[WebDav]");
            
            HttpApplication application = (HttpApplication)source;
            HttpContext context = application.Context;
            Trace.WriteLine("[WebDav]+++++++++++++++++++++++++:" + context.Request.HttpMethod + "," + context.Request.RawUrl + "," + context.Request.ContentLength);

            if (String.Compare(context.Request.HttpMethod, "OPTIONS", true) == 0)
            {
                return;
            }

            // On failure CheckAuth has already set 401, and CurrentUserId stays unset. EndRequest
            // then repeats the 401 with the realm header.
            if (!CheckAuth(context))
                return;

            // Checked after authentication, so a plain-HTTP request still needs a valid cookie or
            // credentials before it is sent on to HTTPS.
            if (RedirectToSsl(context.Request, context.Response))
                return;

             if (String.Compare(context.Request.HttpMethod, "HEAD", true) == 0)
                 HandleGet(context);

            if (String.Compare(context.Request.HttpMethod, "GET", true) == 0)
                    HandleGet(context);
            else if (String.Compare(context.Request.HttpMethod, "PUT", true) == 0)
                    HandlePut(context);
            else if (String.Compare(context.Request.HttpMethod, "LOCK", true) == 0)
                    HandleLock(context);
            else if (String.Compare(context.Request.HttpMethod, "PROPFIND", true) == 0)
            {
                //We are going to use this slot to avoid dotnet's polishing work
                context.Items["Handled"] = true;
                // The flag is set before the call so that EndRequest returns without clearing the
                // multistatus body or running PROPFIND a second time.
                HandlePropfind(context);
            }
            else
                context.RewritePath("/dav/empty.htm");
        }
        public bool RedirectToSsl(HttpRequest Request, HttpResponse Response)
        {
            Uri requestUri = Request.Url;
            if (user.ClusterSettings.GetBooleanValue("ForceSSL", false, "group_policy") == false)
                return false;

            if ((requestUri.HostNameType == UriHostNameType.Dns) &&
                (requestUri.Host.ToLower() != "localhost") &&
                (requestUri.Scheme.ToLower() == Uri.UriSchemeHttp))
            {
                string redirectUrl = requestUri.AbsoluteUri;
                Response.Redirect(redirectUrl.Replace(Uri.UriSchemeHttp + "://", Uri.UriSchemeHttps + "://"));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Decides who the caller is, stores the GUID string in Items["CurrentUserId"] and returns
        /// true. Otherwise it writes a 401 challenge and returns false. The order is: the encrypted
        /// y-glad-dav cookie, then the Basic header, then the credential cache, then a remote
        /// login. Only a remote login issues a fresh cookie and fills the cache.
        /// </summary>
        private bool CheckAuth(HttpContext context)
        {
            // Drops any user id already in Items, so the outcome of this call alone decides
            // CurrentUserId.
            ClearRequest(context);

            //Try Cookie based Authentication first
            try
            {
                HttpCookie authCookie = context.Request.Cookies["y-glad-dav"];
                if (authCookie != null)
                {
                   // The cookie's plain text is the user GUID and an issue time separated by a
                   // newline, as written after login below. Only the number of parts is checked
                   // here. Any decrypt or split error is swallowed by the catch and falls through
                   // to header authentication.
                   String User = user.AccessTicket.Decrypt(authCookie.Value, 1);
                    String[] Items = User.Split('\n');
                    if (Items.Length == 2)
                    {
                        Trace.WriteLine("[WebDav]---------------------------Auth with cookie");
                        context.Items["CurrentUserId"] = Items[0];
                        return true;
                    }
                }
            }
            catch (Exception ex) { }

            String auth = context.Request.Headers["Authorization"];

            // The realm uses the branding product name when one exists. It is sent only with the
            // failed-login 401; missing or malformed headers get a bare "Basic" challenge.
            String productName = user.GladBrandingMgr.GetProductName(Guid.Empty);
            String realmMessage = "Basic realm=\"Tallanor Cloud\"";
            if (!String.IsNullOrEmpty(productName))
                realmMessage = "Basic realm=\"" + productName + "\"";

            if (String.IsNullOrEmpty(auth))
            {
                Trace.WriteLine("[WebDav]---------------------------No Auth");

                context.Response.StatusCode = 401;
                context.Response.Headers.Add("WWW-Authenticate", "Basic");
                return false;
            }

            // Splits on single spaces, so "Basic abc" gives two parts. A header holding only the
            // scheme gives one part and is rejected.
            String[] arrayAuth = auth.Split(' ');
            Trace.WriteLine("[WebDav]---------------------------Auth:" + arrayAuth[0]);
            if (arrayAuth.Length <= 1)
            {
                Trace.WriteLine("[WebDav]---------------------------Bad Auth:" + auth);
                context.Response.StatusCode = 401;
                context.Response.Headers.Add("WWW-Authenticate", "Basic");
                return false;
            }
            if (String.Compare(arrayAuth[0], "Basic", true) != 0)
            {
                Trace.WriteLine("[WebDav]---------------------------Bad Auth:" + arrayAuth[0]);
                context.Response.StatusCode = 401;
                context.Response.Headers.Add("WWW-Authenticate", "Basic");
                return false;
            }

            // Decodes the Basic credentials, which are expected to be UTF-8 text of the form
            // "name:password".
            byte[] encodedDataAsBytes = Convert.FromBase64String(arrayAuth[1]);
            String accpair = System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
            Trace.WriteLine("[WebDav]---------------------------Auth:" + accpair.Split(':')[0]);

            // The decoded pair is split at the first ':' only, so a password may contain ':'. A
            // pair with no ':' gives one part and gets a 401.
            String[] acc = accpair.Split(new char[] { ':' }, 2);
            if (acc.Length != 2)
            {
                context.Response.StatusCode = 401;
                context.Response.Headers.Add("WWW-Authenticate", "Basic");
                return false;
            }

            // The raw password never enters the dictionary; only this HMAC-derived key does.
            string Key = GetCacheKey(acc[0], acc[1]);
            Trace.WriteLine("[WebDav]---------------------------Key:" + acc[0]);

            //Only cached valid userId
            lock (m_UserIdCache)
            {
                // A cache hit returns at once, without contacting the login service and without
                // refreshing the cookie.
                if (m_UserIdCache.ContainsKey(Key))
                {
                    context.Items["CurrentUserId"] = m_UserIdCache[Key];
                    return true;
                }
            }

            // A null result and Success false are both treated as bad credentials. Reason is only
            // traced.
            LoginResult loginres = user.TallanorCloud.LoginToTallanorCloud(acc[0], acc[1], null, null);
            if ((loginres == null)||(loginres.Success == false))
            {
                Trace.WriteLine("[WebDav]---------------------------Login failed:" + (acc[0] + "," + (loginres == null ? "" : loginres.Reason)));
                context.Response.StatusCode = 401;
                context.Response.Headers.Add("WWW-Authenticate", realmMessage);

                return false;
            }

            // Stored as text because GetCurrentUserId parses it back with new Guid(string).
            context.Items["CurrentUserId"] = Convert.ToString(loginres.User.UserGuid);
            // The cookie text is the GUID, a newline, and a UTC timestamp in the "u" sortable
            // format. That format contains no newline, so the decrypted value splits into exactly
            // two parts as CheckAuth requires.
            String Value = String.Format("{0}\n{1}", loginres.User.UserGuid, DateTime.Now.ToUniversalTime().ToString("u"));
            // Sets the cookie to expire ten days from now. Later requests carrying it skip both
            // header parsing and the cache.
            user.LoadBalancer.SetDomainCookie("y-glad-dav", user.AccessTicket.Encrypt( Value, 1), context.Request, context.Response, DateTime.Now.AddDays(10));

            lock (m_UserIdCache)
            {
                // Checked again inside the lock because another request with the same credentials
                // may have stored the key between the first lookup and the login. The first stored
                // value is kept.
                if (m_UserIdCache.ContainsKey(Key) == false)
                {
                    m_UserIdCache[Key] = loginres.User.UserGuid.ToString();
                }
            }

            return true;
        }

        /// <summary>
        /// Returns Guid.Empty when no user id was stored. Otherwise it parses the stored string as
        /// a GUID, and handlers pass that GUID to AccessTicket.GetIdentityTicket.
        /// </summary>
        private Guid GetCurrentUserId(HttpContext context)
        {
            String UserId = context.Items["CurrentUserId"] as String;
            if (String.IsNullOrEmpty(UserId))
                return Guid.Empty;

            return new Guid(UserId);
        }

        /// <summary>
        /// Removes the per-request user id. It is called at the start of CheckAuth and before
        /// EndRequest returns on the redirect, handled and dispatched paths. The catch swallows any
        /// exception from the removal.
        /// </summary>
        private void ClearRequest(HttpContext context)
        {
            try
            {
                context.Items.Remove("CurrentUserId");
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Runs last for each request and writes the final reply for verbs not completed in
        /// BeginRequest. The order of checks matters. OPTIONS comes first because it never has a
        /// user id. A missing id then gives 401. Redirects and handled responses are left
        /// untouched. Only after all that is buffered content cleared and the verb dispatched.
        /// </summary>
        private void Application_EndRequest(Object source, EventArgs e)
        {
            HttpApplication application = (HttpApplication)source;
            HttpContext context = application.Context;

            String UserId = context.Items["CurrentUserId"] as String;
            if (String.Compare(context.Request.HttpMethod, "OPTIONS", true) == 0)
            {
                // Drops any body the pipeline buffered, so the OPTIONS reply carries only its
                // status and headers.
                context.Response.ClearContent();
                HandleOptions(context);
                return;
            }
            
            // Reached when CheckAuth failed. The realm challenge is added here so the client is
            // prompted for credentials.
            if (String.IsNullOrEmpty(UserId))
            {
                Trace.WriteLine("[WebDav]---------------------------invalid-token:" + context.Request.HttpMethod + "," + context.Request.RawUrl + "," + context.Request.ContentLength);
                 String productName = user.GladBrandingMgr.GetProductName(Guid.Empty);
               String realmMessage = "Basic realm=\"Tallanor Cloud\"";
                if (!String.IsNullOrEmpty(productName))
                    realmMessage = "Basic realm=\"" + productName + "\"";
               
                context.Response.StatusCode = 401;
                context.Response.Headers.Add("WWW-Authenticate", realmMessage);
                return;
            }

            // A redirect issued in BeginRequest is sent as is, with no content served.
            if (context.Response.IsRequestBeingRedirected)
            {
                ClearRequest(context);
                return;
            }

            // Set by HandleGet, HandlePut and the PROPFIND branch after they have written the
            // response themselves. HandleGet does not set it for the root path.
            if (context.Items["Handled"] != null)
            {
                // Only true is ever stored under this key in this class, so this branch runs
                // whenever the key exists.
                if ((Boolean)(context.Items["Handled"] as Boolean?))
                {
                    //Make sure we don't screw things up
                    try
                    {
                        // The handler may already have flushed the headers, in which case setting
                        // status or content type throws. The catch ignores that exception and the
                        // sent response stands.
                        context.Response.StatusCode = 200;
                        context.Response.ContentType = "text/xml";
                    }
                    catch (Exception ex) { }

                    ClearRequest(context);
                    Trace.WriteLine("[WebDav]---------------------------handled:" + context.Request.HttpMethod + "," + context.Request.RawUrl + "," + context.Request.ContentLength);
                    return;
                }
            }
            

            // Clears the output of the rewritten /dav/empty.htm, or anything else buffered, so the
            // client receives only what the handler writes.
            context.Response.ClearContent();
            
            if (String.Compare(context.Request.HttpMethod, "OPTIONS", true) == 0)
                HandleOptions(context);
             else if (String.Compare(context.Request.HttpMethod, "GET", true) == 0)
                    HandleGet(context);
            else if (String.Compare(context.Request.HttpMethod, "PROPFIND", true) == 0)
                HandlePropfind(context);
            else if (String.Compare(context.Request.HttpMethod, "MKCOL", true) == 0)
                HandleMkCol(context);
            else if (String.Compare(context.Request.HttpMethod, "DELETE", true) == 0)
                HandleDelete(context);
            else if (String.Compare(context.Request.HttpMethod, "MOVE", true) == 0)
                HandleMove(context);
            else if (String.Compare(context.Request.HttpMethod, "COPY", true) == 0)
                HandleCopy(context);
            else if (String.Compare(context.Request.HttpMethod, "GET", true) == 0)
                HandleGet(context);
            else if (String.Compare(context.Request.HttpMethod, "UNLOCK", true) == 0)
                HandleUnlock(context);
            else if (String.Compare(context.Request.HttpMethod, "PROPPATCH", true) == 0)
                HandlePropPatch(context);
            else if (String.Compare(context.Request.HttpMethod, "LOCK", true) == 0)
            {
                // A new token is generated for every LOCK request. It is not stored anywhere in
                // this class, and HandleUnlock answers 200 without checking it.
                string LockToken = Guid.NewGuid().ToString();
                string LockResponse = GetLockResponse(context, LockToken);
                // GetLockResponse returns null only when building the body throws, which becomes
                // 500 with no body.
                if (String.IsNullOrEmpty(LockResponse))
                {
                    Trace.WriteLine("[WebDav]---------------------------:response null");
                    context.Response.StatusCode = 500;
                }
                else
                {
                    Trace.WriteLine("[WebDav]---------------------------:has response");
                    // The Lock-Token header carries the same GUID as the XML body, wrapped as
                    // <opaquelocktoken:guid>, and the reply status is 201.
                    context.Response.AddHeader("Lock-Token", string.Format("<opaquelocktoken:{0}>", LockToken));
                    context.Response.StatusCode = 201;
                    context.Response.ContentType = "text/xml";
                    context.Response.Write(LockResponse);
                }
            }

            ClearRequest(context);
            Trace.WriteLine("[WebDav]---------------------------:" + context.Request.HttpMethod + "," + context.Request.RawUrl + "," + context.Request.ContentLength);
        }

        /// <summary>
        /// Builds one a:response element (a bound to DAV: by the caller's multistatus root)
        /// reporting 200 OK for a fixed property set. Callers escape the href themselves; here "//"
        /// is only collapsed to "/", so "x//y" becomes "x/y". Folders get a collection resourcetype
        /// and iscollection 1. The etag is a new GUID on every call, so it differs between
        /// listings.
        /// </summary>
        private String GetFileDavEntry(String Uri, bool IsFolder, long Size, DateTime dt)
        {
            StringBuilder sb = new StringBuilder();

            Uri = Uri.Replace("//", "/");
            sb.Append("<a:response>");
            sb.Append("<a:href>");
            sb.Append(Uri);
            sb.Append("</a:href>");
            sb.Append("<a:propstat><a:status>HTTP/1.1 200 OK</a:status>");

            sb.Append("<a:prop><a:resourcetype>");
            if (IsFolder)
            {
                sb.Append("<a:collection/>");
            }
            sb.Append("</a:resourcetype>");

            sb.Append("<a:getcontentlength>");
            sb.Append(Size);
            sb.Append("</a:getcontentlength>");

            sb.Append("<a:creationdate>");
            // The "u" format yields "yyyy-MM-dd HH:mm:ssZ". Replacing the space with T turns it
            // into the ISO 8601 form used for creationdate.
            String t = dt.ToUniversalTime().ToString("u");
            sb.Append(t.Replace(" ", "T"));
            sb.Append("</a:creationdate>");

            sb.Append("<a:getlastmodified>");
            // Tue, 31 Aug 2010 23:06:15 GMT
            sb.Append(dt.ToUniversalTime().ToString("R"));
            sb.Append("</a:getlastmodified>");

            // iscollection, ishidden and isreadonly use the urn:schemas-microsoft-com style 0/1
            // values, but here they are emitted in the a: namespace. Hidden and read-only are
            // always reported as 0.
            if (IsFolder)
                sb.Append("<a:iscollection>1</a:iscollection>");
            else
                sb.Append("<a:iscollection>0</a:iscollection>");

            sb.Append("<a:ishidden>0</a:ishidden>");
            sb.Append("<a:isreadonly>0</a:isreadonly>");


            sb.Append("<a:getetag>\"" + Guid.NewGuid().ToString() + "\"</a:getetag>");

            sb.Append("<a:getcontenttype/>");

            sb.Append("</a:prop></a:propstat></a:response>");

            Trace.WriteLine("[WebDav]---------------------------:" + Uri + "," + IsFolder.ToString() + "," + sb);

            return sb.ToString();
        }

        /// <summary>
        /// A missing Depth header or "1" lists the collection with PropFind1. Any other value,
        /// including "0" and "infinity", reports only the target through PropFind0. The response is
        /// then flushed, closed and ended, so nothing later adds output to it.
        /// </summary>
        private void HandlePropfind(HttpContext context)
        {
            String depth = context.Request.Headers["Depth"];
            context.Response.Clear();

            context.Response.Headers.Add("Allow", "OPTIONS, GET, PUT, POST, PROPFIND, DELETE, MKCOL");
            if (depth == null || String.Compare(depth, "1") == 0)
                PropFind1(context);
            else
                PropFind0(context);
            context.Response.Flush();
            context.Response.Close();
            context.Response.End();

        }
        /// <summary>
        /// Answers PROPPATCH with 207 for the four Win32 time and attribute properties without
        /// storing anything. The request body is not read. The href is the raw request URL, and the
        /// multistatus declares Z as urn:schemas-microsoft-com:.
        /// </summary>
        private void HandlePropPatch(HttpContext context)
        {
             String relativePath = GetRelPath(context.Request.RawUrl);
            String reply = "<?xml version='1.0'?>";
           reply +="<a:multistatus xmlns:Z='urn:schemas-microsoft-com:' xmlns:a='DAV:'>";
           reply += "<a:response>";
            reply += "<a:href>" + context.Request.RawUrl + "</a:href>";
            reply += "<a:propstat>";
            reply += "<a:status>HTTP/1.1 200 OK</a:status>";
            reply += "<a:prop>";
           reply += "<Z:Win32CreationTime/>";
           reply += "<Z:Win32LastAccessTime/>";
          reply += "<Z:Win32LastModifiedTime/>";
           reply += "<Z:Win32FileAttributes/>";
           reply += "</a:prop>";
            reply += "</a:propstat>";
          reply += "</a:response>";
         reply += "</a:multistatus>";
        context.Response.StatusCode = 207;
        context.Response.ContentType = "text/xml";

        Trace.WriteLine("[WebDav]" + reply);
        
        context.Response.Write(reply);
        }

        /// <summary>
        /// Creates the folder through the namespace service. A SAME_NAME_FILE_EXIST reason maps to
        /// 409, a null result or any other failure to 500, and success to 200.
        /// </summary>
        private void HandleMkCol(HttpContext context)
        {
            String relativePath = GetRelPath(context.Request.RawUrl);

            WcfClientLibStorage wcfLib = new WcfClientLibStorage();
            // Each handler builds its own client aimed at the current node's namespace endpoint.
            // It authenticates with an identity ticket for the request's user, and
            // GetIdentityTicket takes 0 as its first argument everywhere in this class.
            wcfLib.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
            wcfLib.x_glad_token = AccessTicket.GetIdentityTicket(0, GetCurrentUserId(context));

            Result res = wcfLib.Storage_MkDir(relativePath);
            if (res == null)
            {
                Trace.WriteLine("[WebDav]Mkcol, nul result:" + relativePath);
                context.Response.StatusCode = 500;
            }
            else if (res.Success == false)
            {
                Trace.WriteLine("[WebDav]Mkcol, failed:" + relativePath + "," + res.Reason);
                if (String.Compare(res.Reason,"SAME_NAME_FILE_EXIST") == 0)
                    context.Response.StatusCode = 409;
                else
                    context.Response.StatusCode = 500;
            }
            else
            {
                context.Response.StatusCode = 200;
            }
        }

        /// <summary>
        /// When the item's type can be read, it is deleted as a folder or a file accordingly. When
        /// the lookup fails, RmDir is tried and then DeleteFile, so the item is removed whichever
        /// type it is. Only the last attempt's result decides between 200 and 500.
        /// </summary>
        private void HandleDelete(HttpContext context)
        {
            String relativePath = GetRelPath(context.Request.RawUrl);

            WcfClientLibStorage wcfLib = new WcfClientLibStorage();
            wcfLib.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
            wcfLib.x_glad_token = AccessTicket.GetIdentityTicket(0, GetCurrentUserId(context));

            Result res = null;
            BasicFileInfo bfi = wcfLib.Storage_GetBasicFileInfo(relativePath);
            if ((bfi == null) || (bfi.Success == false))
            {
                Trace.WriteLine("[WebDav]HandleDelete,  failed to get basic file info:" + relativePath);
                res = wcfLib.Storage_RmDir(relativePath);
                if ((res == null) || (res.Success == false))
                {
                    //attempt to delete file
                    res = wcfLib.Storage_DeleteFile(relativePath);
                }
            }
            else
            {
                if (bfi.IsFolder)
                    res = wcfLib.Storage_RmDir(relativePath);
                else
                    res = wcfLib.Storage_DeleteFile(relativePath);
            }
            
            if ((res == null) || (res.Success == false))
            {
                context.Response.StatusCode = 500;
            }
            else
            {
                    context.Response.StatusCode = 200;
            }
        }

        private void HandleOptions(HttpContext context)
        {
            Trace.WriteLine("[WebDav]" + context.Request.HttpMethod + "," + context.Request.RawUrl + ", processed");
            context.Response.Headers.Add("Allow", "OPTIONS, GET, PUT, POST, PROPFIND, DELETE, MKCOL, DAV");
            context.Response.Headers.Add("DAV", "1, 2, ordered-collections");

            context.Response.StatusCode = 200;
        }
        
        /// <summary>
        /// The Destination header is parsed as an absolute URI and its path URL-decoded. If parsing
        /// throws, the raw header value is kept. GetRelPath then drops the first segment, so an
        /// AbsolutePath of "/dav/a%20b/c.txt" becomes "a b/c.txt". The storage call is Storage_Move
        /// with its third argument true, and its result gives 200 or 500.
        /// </summary>
        private void HandleCopy(HttpContext context)
        {
            String relativePath = GetRelPath(context.Request.RawUrl);
            String dest = context.Request.Headers["Destination"];
            try
            {
                Uri uriDest = new Uri(dest);
                dest = HttpUtility.UrlDecode(uriDest.AbsolutePath);
            }
            catch (Exception ex)
            {
            }
            String destPath = GetRelPath(dest);

            WcfClientLibStorage wcfLib = new WcfClientLibStorage();
            wcfLib.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
            wcfLib.x_glad_token = AccessTicket.GetIdentityTicket(0, GetCurrentUserId(context));

            Result res = wcfLib.Storage_Move(relativePath, destPath, true);
            if ((res == null) || (res.Success == false))
            {
                context.Response.StatusCode = 500;
            }
            else
            {
                context.Response.StatusCode = 200;
            }
        }

        /// <summary>
        /// Decodes the destination path and strips a leading "/dav/" itself instead of calling
        /// GetRelPath, then compares parent folders. If the parents match, the item is renamed to
        /// the destination's last segment. Otherwise a folder is moved by MoveFolder and a file by
        /// Storage_MoveFile. If the source's type cannot be read, res stays null and the reply is
        /// 500.
        /// </summary>
        private void HandleMove(HttpContext context)
        {
            String relativePath = GetRelPath(context.Request.RawUrl);
            String dest = context.Request.Headers["Destination"];
            Trace.WriteLine("[WebDav]HandleMove:" + relativePath + " ---> " + dest);

            try
            {
                Uri uriDest = new Uri(dest);
                dest = HttpUtility.UrlDecode(uriDest.AbsolutePath);
                if (dest.StartsWith("/dav/"))
                    dest = dest.Substring(5);
            }
            catch (Exception ex)
            {
            }

            String destPath = dest;
            String destParentPath = "";
            String destFileName = destPath;
            String relativeParentPath = "";
            String relativeFileName = relativePath;
            
            // Splits at the final '/'. A top-level item such as "a.txt" gets an empty parent. For
            // example, source "docs/a.txt" and destination "docs/b.txt" share the parent "docs",
            // so the call becomes Storage_Rename("docs/a.txt", "b.txt").
            int slashIdx = destPath.LastIndexOf('/');
            if (slashIdx != -1)
            {
                destFileName = destPath.Substring(slashIdx + 1);
                destParentPath = destPath.Substring(0, slashIdx);
            }

            slashIdx = relativePath.LastIndexOf('/');
            if (slashIdx != -1)
            {
                relativeFileName = relativePath.Substring(slashIdx + 1);
                relativeParentPath = relativePath.Substring(0, slashIdx);
            }
            Trace.WriteLine("[WebDav]HandleMove:" + relativePath +"("+relativeParentPath+","+relativeFileName+") ---> " + dest + "(" + destParentPath + "," + destFileName + ")");

            WcfClientLibStorage wcfLib = new WcfClientLibStorage();
            wcfLib.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
            //since this is using the dav module, we need to convert the token from moduleserver to webdav
            wcfLib.x_glad_token = AccessTicket.GetIdentityTicket(0, GetCurrentUserId(context));

            Result res = null;

            if (String.Compare(relativeParentPath, destParentPath) == 0)
            {
                Trace.WriteLine("[WebDav]HandleMove, rename:" + relativePath + "(" + relativeParentPath + "," + relativeFileName + ") ---> " + dest + "(" + destParentPath + "," + destFileName + ")");
                res = wcfLib.Storage_Rename(relativePath, destFileName);

            }
            else
            {
                Trace.WriteLine("[WebDav]HandleMove, move:" + relativePath + "(" + relativeParentPath + "," + relativeFileName + ") ---> " + dest + "(" + destParentPath + "," + destFileName + ")");

                BasicFileInfo bfi = wcfLib.Storage_GetBasicFileInfo(relativePath);
                if (bfi == null)
                {
                    Trace.WriteLine("[WebDav]HandleMove, move, failed to get basic file info:" + relativePath);
                }
                else if (bfi.Success == false)
                {
                    Trace.WriteLine("[WebDav]HandleMove, move, failed to get basic file info:" + relativePath + "," + bfi.Reason);
                }
                else if (bfi.IsFolder)
                {
                    // The token built above is passed on because MoveFolder creates its own client
                    // for each level of recursion.
                    res = MoveFolder(wcfLib.x_glad_token, relativePath, destPath);
                }
                else
                {
                    res = wcfLib.Storage_MoveFile(relativePath, destPath, false);
                }
            }

            if ((res == null) || (res.Success == false))
            {
                if (res == null)
                    Trace.WriteLine("[WebDav]HandleMove, failed:" + relativePath + "(" + relativeParentPath + "," + relativeFileName + ") ---> " + dest + "(" + destParentPath + "," + destFileName + ")");
                else
                    Trace.WriteLine("[WebDav]HandleMove, failed:" + relativePath + "(" + relativeParentPath + "," + relativeFileName + ") ---> " + dest + "(" + destParentPath + "," + destFileName + ")" + res.Reason);
                context.Response.StatusCode = 500;
            }
            else
            {
                context.Response.StatusCode = 200;
            }
        }

        /// <summary>
        /// Moves a folder tree one level at a time. It creates the destination, lists the source's
        /// children, moves the source's files in batches, recurses into each subfolder and finally
        /// removes the now-empty source. An existing destination (SAME_NAME_FILE_EXIST) is reused
        /// and filled. Any null or failed step returns at once, and work already done stays in
        /// place.
        /// </summary>
        private Result MoveFolder(String Token, String Path, String DestPath)
        {
            Result res = new Result();
            WcfClientLibStorage wcfLib = new WcfClientLibStorage();
            wcfLib.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
            wcfLib.x_glad_token = Token;

            Trace.WriteLine("[WebDav][MoveFolder]" + Path + "--->" + DestPath);
            res = wcfLib.Storage_MkDir(DestPath);
            if (res == null)
            {
                Trace.WriteLine("[WebDav][MoveFolder]Create dir failed:" + DestPath);
                return res;
            }
            if (res.Success == false)
            {
                if (res.Reason != user.FAILED_REASON.SAME_NAME_FILE_EXIST.ToString())
                {
                    Trace.WriteLine("[WebDav][MoveFolder]Create dir failed:" + DestPath + "," + res.Reason);
                    return res;
                }
            }

            // The listing is taken before the files move, so the subfolder loop below works from
            // the source as it was.
            DirResult fnd = wcfLib.Storage_Dir(Path, null, 0, false);
            if (fnd == null)
            {
                Trace.WriteLine("[WebDav][MoveFolder]list dir failed:" + Path);
                // The result from MkDir is reused to carry INTERNAL_ERROR when the listing returns
                // null.
                res.Reason = FAILED_REASON.INTERNAL_ERROR.ToString();
                res.Success = false;
                return res;
            }

            if (fnd.Success == false)
            {
                Trace.WriteLine("[WebDav][MoveFolder]list dir failed:" + Path + "," + res.Reason);
                // The failed DirResult is returned as the Result, so its Reason reaches the
                // caller.
                return fnd;
            }

            // Storage_MoveFolderFiles is called again while its Reason is CONTINUE_NEEDED,
            // compared ignoring case, so a large folder moves over several calls. Success ends the
            // loop, and any other reason aborts the move.
            while (true)
            {
                res = wcfLib.Storage_MoveFolderFiles(Path, DestPath, false);
                if (res == null)
                {
                    Trace.WriteLine("[WebDav][MoveFolder]failed to move folder files:" + Path + "--->" + DestPath);
                    return res;
                }
                if (res.Success == true)
                {
                    //moved all the files
                    break;
                }
                else if (String.Compare(res.Reason, "CONTINUE_NEEDED", true) != 0)
                {
                    //without CONTINUE_NEEDED, we should abort and quit
                    Trace.WriteLine("[WebDav][MoveFolder]failed to move folder files:" + Path + "--->" + DestPath + "," + res.Reason);
                    return res;
                }
            }

            if (fnd.Contents != null)
            foreach (FileNode item in fnd.Contents)
            {
                if (item.IsFolder)
                {
                    // Child paths are joined with '/' using the child's Key as its name, so "docs"
                    // and "img" give "docs/img" on both sides.
                    res = MoveFolder(Token, Path + "/" + item.Key, DestPath + "/" + item.Key);
                    if (res == null) return res;
                    if (res.Success == false)
                    {
                        return res;
                    }
                }
            }

            Trace.WriteLine("[WebDav][MoveFolder]delete source:" + Path);
            // Runs only after every file batch and subfolder has moved. Its result becomes the
            // result of the whole move.
            return wcfLib.Storage_RmDir(Path);
        }

        /// <summary>
        /// Turns a request URL into a storage path. The display name "Files shared with me" becomes
        /// the share-folder GUID string, the first character and one trailing '/' are dropped, and
        /// everything up to and including the first remaining '/' is removed. For example
        /// "/dav/docs/a.txt/" gives "docs/a.txt", and "/dav" or "/dav/" gives "", which is the
        /// root. The path must be non-empty, because Substring(1) throws on an empty string.
        /// </summary>
        private String GetRelPath(String Path)
        {
            Path = Path.Replace("Files shared with me", user.Common.PeerShareFolderGuidString);

            Path = Path.Substring(1);
            if (Path.EndsWith("/"))
                Path = Path.Substring(0, Path.Length - 1);

            int slashIdx = Path.IndexOf('/');
            if (slashIdx == -1)
                return "";

            return Path.Substring(slashIdx + 1);
        }

        /// <summary>
        /// Reports only the requested resource. The root, an empty relative path, is always
        /// described as a folder. Otherwise the parent folder is listed, and the child whose Key
        /// equals the last path segment, ignoring case, is reported. Folders get size 0 and the
        /// current time; files get their size and parsed LastModified. No match gives 404, and a
        /// failed listing gives 500.
        /// </summary>
        private void PropFind0(HttpContext context)
        {
            String relativePath = GetRelPath(context.Request.RawUrl);
            Trace.WriteLine("[WebDav]" + context.Request.HttpMethod + "0," + context.Request.RawUrl);

            if (String.IsNullOrEmpty(relativePath))
            {
                // Here & and # in the href are turned into XML character references, whereas
                // PropFind1 percent-encodes them.
                String file = GetFileDavEntry(context.Request.RawUrl.Replace("&", "&amp;").Replace("#", "&#35;"), true, 0, DateTime.Now);
                String str = "<?xml version='1.0' encoding='utf-8'?><a:multistatus xmlns:a='DAV:' xmlns:ns1='urn:schemas-microsoft-com:'>" +
                    file +
                    "</a:multistatus>";

                context.Response.StatusCode = 207;
                context.Response.ContentType = "text/xml";

                Trace.WriteLine("[WebDav]" + context.Request.HttpMethod + "0:root," + str);
                context.Response.Write(str);
                return;
            }
            String dirPath;
            String pathName;
            int slashIdx = relativePath.LastIndexOf('/');
            if (slashIdx == -1)
            {
                dirPath = "";
                pathName = relativePath;
            }
            else
            {
                dirPath = relativePath.Substring(0, slashIdx);
                pathName = relativePath.Substring(slashIdx + 1);
            }
            WcfClientLibStorage wcfLib = new WcfClientLibStorage();
            wcfLib.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
            //since this is using the dav module, we need to convert the token from moduleserver to webdav
            String x_glad_token = AccessTicket.GetIdentityTicket(0, GetCurrentUserId(context));
            wcfLib.x_glad_token = x_glad_token;
            DirResult dirRes = wcfLib.Storage_Dir(dirPath, null, 0, false);
            if ((dirRes == null) || (dirRes.Success == false))
            {
                context.Response.StatusCode = 500;
            }
            else
            {
                if (dirRes.Contents != null)
                {
                    foreach (FileNode item in dirRes.Contents)
                    {
                        if (String.Compare(item.Key, pathName, true) != 0)
                            continue;

                        context.Response.StatusCode = 207;
                        context.Response.ContentType = "text/xml";
                        String file;
                        if (item.IsFolder)
                            file = GetFileDavEntry(context.Request.RawUrl.Replace("&", "&amp;").Replace("#", "&#35;"), true, 0, DateTime.Now);
                        else
                        {
                            // LastModified arrives as text and is parsed with DateTime.Parse under
                            // the server's current culture.
                            DateTime dt = DateTime.Parse(item.LastModified);
                            file = GetFileDavEntry(context.Request.RawUrl.Replace("&", "&amp;").Replace("#", "&#35;"), false, item.Size, dt);
                        }
                        String str = "<?xml version='1.0' encoding='utf-8'?><a:multistatus xmlns:a='DAV:' >" +
                            file +
                            "</a:multistatus>";
                        
                        context.Response.StatusCode = 207;
                        context.Response.ContentType = "text/xml";

                        Trace.WriteLine("[WebDav]" + str);
                        context.Response.Write(str);
                        return;
                    }
                }
                context.Response.StatusCode = 404;
            }
        }

        /// <summary>
        /// Lists the requested folder. First comes an entry for the folder itself; then, at the
        /// root, a synthetic "Files shared with me" folder; then one entry per child. A child is
        /// skipped when its Key matches one of the five GUID strings below, ignoring case, or when
        /// its LastOp is 'd'. A failed listing gives 500 with no body. A null Contents yields a
        /// multistatus holding only the self entry.
        /// </summary>
        private void PropFind1(HttpContext context)
        {
            Trace.WriteLine("[WebDav]" + context.Request.HttpMethod + "1," + context.Request.RawUrl);
            String relativePath = GetRelPath(context.Request.RawUrl);
            
            WcfClientLibStorage wcfLib = new WcfClientLibStorage();
            wcfLib.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
            //since this is using the dav module, we need to convert the token from moduleserver to webdav
            String x_glad_token = AccessTicket.GetIdentityTicket(0, GetCurrentUserId(context));
            wcfLib.x_glad_token = x_glad_token;

            DirResult dirRes = wcfLib.Storage_Dir(relativePath, null, 0, false);
            if ((dirRes == null)||(dirRes.Success == false))
            {
                if (dirRes == null)
                    Trace.WriteLine("[WebDav]failed, " + context.Request.HttpMethod + "1," + context.Request.RawUrl);
                else
                    Trace.WriteLine("[WebDav]failed, " + context.Request.HttpMethod + "1," + context.Request.RawUrl + "," + dirRes.Reason);

                context.Response.StatusCode = 500;
            }
            else
            {
                context.Response.StatusCode = 207;
                context.Response.ContentType = "text/xml";

                context.Response.Write("<?xml version='1.0' encoding='utf-8'?><a:multistatus xmlns:a='DAV:' xmlns:ns1='urn:schemas-microsoft-com:'>");
                // The self entry is written first, with &, # and space in the URL percent-encoded
                // as %26, %23 and %20.
                context.Response.Write(GetFileDavEntry(context.Request.RawUrl.Replace("&", "%26").Replace("#", "%23").Replace(" ", "%20"), true, 0, DateTime.Now));
                if (dirRes.Contents != null)
                {
                    if (String.IsNullOrEmpty(relativePath) || relativePath == "/")
                    {
                        context.Response.Write(GetFileDavEntry(context.Request.RawUrl + "/Files shared with me", true, 0, DateTime.Now));
                    }
                     

                    foreach (FileNode item in dirRes.Contents)
                    {
                        Trace.WriteLine("[WebDav]found, " + context.Request.HttpMethod + "1," + context.Request.RawUrl + "," + item.Key);

                        if (String.Compare(item.Key, "69A884C0-9F3B-4736-AF57-CCA7C3CDC1B8", true) == 0)
                        {
                            continue;
                        }

                        if (String.Compare(item.Key, "224C2C35-44DC-4E23-8F5E-E948AC746C6D", true) == 0)
                        {
                            continue;
                        }

                        if (String.Compare(item.Key, "43811DCD-8C5A-4EF9-B903-2EEA9CE88487", true) == 0)
                        {
                            continue;
                        }

                        if (String.Compare(item.Key, "091306a3-3cb9-4778-b990-6efd84ed4bb5", true) == 0)
                        {
                            continue;
                        }

                        if (String.Compare(item.Key, "A91B4B1A-E9A5-45B3-BD29-CE7CF649487C", true) == 0)
                        {
                            continue;
                        }


                        // Entries whose LastOp is 'd' are also left out of the listing.
                        if (item.LastOp == 'd')
                            continue;

                        // Each child href is the encoded request URL plus "/" plus the encoded
                        // Key. A child "a b.txt" under "/dav/docs" gives "/dav/docs/a%20b.txt".
                        if (item.IsFolder)
                            context.Response.Write(GetFileDavEntry(context.Request.RawUrl.Replace("&", "%26").Replace("#", "%23").Replace(" ", "%20") + "/" + item.Key.Replace("&", "%26").Replace("#", "%23").Replace(" ", "%20"), true, 0, DateTime.Now));
                        else
                        {
                            DateTime dt = DateTime.Parse(item.LastModified);
                            context.Response.Write(GetFileDavEntry(context.Request.RawUrl.Replace("&", "%26").Replace("#", "%23").Replace(" ", "%20") + "/" + item.Key.Replace("&", "%26").Replace("#", "%23").Replace(" ", "%20"), false, item.Size, dt));
                        }
                    }
                }
                else
                {
                    Trace.WriteLine("[WebDav]failed, contents=null, " + context.Request.HttpMethod + "1," + context.Request.RawUrl);
                }
                context.Response.Write("</a:multistatus>");
            }
        }

        /// <summary>
        /// Returns 200 without any work, because LOCK keeps no record of the tokens it hands out.
        /// </summary>
        private void HandleUnlock(HttpContext context)
        {
            context.Response.StatusCode = 200;
        }

        private void HandleLock(HttpContext context)
        {
        }

        /// <summary>
        /// Builds the LOCK body: an exclusive write lock of infinite depth, with a timeout of
        /// 604800 seconds (7 × 86400, seven days), the request URL as owner and the given token as
        /// the opaquelocktoken href. Returns null if building throws.
        /// </summary>
        private String GetLockResponse(HttpContext context, string LockToken)
        {
            String str;
            try
            {

                StringBuilder sb = new StringBuilder();

                String Uri = context.Request.Url.ToString();

                sb.Append("<?xml version='1.0' encoding='utf-8'?>");
                sb.Append("<D:prop xmlns:D='DAV:'>");

                sb.Append("<D:lockdiscovery>");
                sb.Append("<D:activelock>");
                sb.Append("<D:locktype><D:write/></D:locktype>");
                sb.Append("<D:lockscope><D:exclusive/></D:lockscope>");
                sb.Append("<D:depth>Infinity</D:depth>");
                sb.Append("<D:owner>");
                sb.Append(Uri);
                sb.Append("</D:owner>");
                sb.Append("<D:timeout>Second-604800</D:timeout>");
                sb.Append("<D:locktoken><D:href>");
                sb.Append(string.Format("opaquelocktoken:{0}", LockToken));
                sb.Append("</D:href></D:locktoken>");
                sb.Append("</D:activelock></D:lockdiscovery></D:prop>");


                str = sb.ToString();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[WebDav][GetLock]" + ex.ToString());
                return null;
            }

            return str;
        }



        /// <summary>
        /// Proxies a download. For the root, an empty relative path, it returns without setting
        /// Handled, and EndRequest's GET branch calls it again with the same result. Otherwise it
        /// derives the storage download URL, sends the user's identity ticket as x-glad-token and
        /// streams the remote body to the client with the remote content type, Content-Disposition
        /// and length.
        /// </summary>
        private void HandleGet(HttpContext context)
        {
            String relativePath = GetRelPath(context.Request.RawUrl);

            if (String.IsNullOrEmpty(relativePath))
            {
                return;
            }
            context.Items["Handled"] = true;

            // The endpoint's "namespace/n.svc/" part is replaced with the download handler, and
            // the path is appended after f=. & becomes %26 so it is not read as a parameter
            // separator, # becomes | and + becomes :. For example "docs/a&b.txt" is sent as
            // f=docs/a%26b.txt.
            String DownloadUri = LoadBalancer.GetCurrentNode().m_NameSpaceServer.Replace("namespace/n.svc/", "storage/download.dn?nod=1&f=") + relativePath.Replace("#", "|").Replace("+", ":").Replace("&", "%26");
            try
            {
                WebRequest request = WebRequest.Create(DownloadUri);
                String x_glad_token = AccessTicket.GetIdentityTicket(0, GetCurrentUserId(context));
                request.Headers.Add("x-glad-token", x_glad_token);
                request.Method = "GET";
                using (WebResponse response = request.GetResponse())
                {
                    context.Response.Clear();
                    context.Response.AddHeader("Content-Type", response.ContentType);
                    if (response.Headers["Content-Disposition"] != null)
                        context.Response.AddHeader("Content-Disposition", response.Headers["Content-Disposition"]);
                    context.Response.AddHeader("Content-Type", response.ContentType);
                    
                    using (Stream dst = context.Response.OutputStream)
                    using (Stream src = response.GetResponseStream())
                    {
                        // Content-Length comes from the remote response, and CopyStream reads
                        // exactly that many bytes. If the remote stream ends early, it throws and
                        // the generic catch answers 500.
                        context.Response.AddHeader("Content-Length", response.ContentLength.ToString());
                        context.Response.StatusCode = 200;
                        CopyStream(src, dst, response.ContentLength);
                    }
                    context.Response.Flush();
                }
            }
            catch (UnauthorizedAccessException exc)
            {
                ReturnFileUnknown(context.Response);
            }
            catch (FileNotFoundException exc)
            {
                ReturnFileUnknown(context.Response);
            }
            catch (Exception exc)
            {
                ReturnServerError(context.Response);
            }
        }

        private static void ReturnSuccess(HttpResponse response)
        {
            ReturnStatus(response, HttpStatusCode.OK, "Success");
        }

        private static void ReturnInvalidToken(HttpResponse response)
        {
            ReturnStatus(response, HttpStatusCode.Unauthorized, "Invalid Token");
        }

        /// <summary>
        /// 404 covers both missing files and denied access, so the client cannot tell the two
        /// apart.
        /// </summary>
        private static void ReturnFileUnknown(HttpResponse response)
        {
            ReturnStatus(response, HttpStatusCode.NotFound, "File Unknown/User Unauthorized");
        }

        private static void ReturnServerError(HttpResponse response)
        {
            ReturnStatus(response, HttpStatusCode.InternalServerError, "Server Error");
        }

        private static void ReturnUnsupported(HttpResponse response)
        {
            ReturnStatus(response, HttpStatusCode.NotImplemented, "Unsupported");
        }

        /// <summary>
        /// Sets the status code and description and turns on TrySkipIisCustomErrors so IIS passes
        /// this status through instead of replacing it with its own error page. No body is written.
        /// </summary>
        private static void ReturnStatus(HttpResponse response, HttpStatusCode code, string description)
        {

            response.StatusCode = (int)code;
            response.StatusDescription = description;
            response.TrySkipIisCustomErrors = true ;
        }

        /// <summary>
        /// Copies exactly TotalSize bytes in chunks of at most 4096 and throws "Connection lost" if
        /// the source ends first. For 10000 bytes it asks for 4096, 4096 and then 1808 bytes; any
        /// shorter read just takes more passes. A TotalSize of 0 copies nothing.
        /// </summary>
        public static void CopyStream(Stream Src, Stream Dst, long TotalSize)
        {
            int BufferSize = 4096;
            byte[] Buffer = new byte[BufferSize];
            long MaxSize = TotalSize;
            while (TotalSize != 0)
            {
                long CurSize = TotalSize;
                if (CurSize > BufferSize) CurSize = BufferSize;
                int Count = Src.Read(Buffer, 0, (int)CurSize);
                if (Count == 0)
                {
                    throw new Exception("Connection lost");
                }

                Dst.Write(Buffer, 0, Count);
                TotalSize -= Count;
            }
        }

        /// <summary>
        /// Proxies an upload. The target is the namespace endpoint with "namespace/n.svc/" replaced
        /// by the proxied upload handler. The relative path goes into f= with # and + swapped for |
        /// and :, and unchanged into the x-glad-altpath header. The request's InputStream.Length
        /// serves as both the outgoing ContentLength and the number of bytes copied.
        /// </summary>
        private void HandlePut(HttpContext context)
        {
            // Set before anything else, so EndRequest leaves the response alone even when the
            // upload fails and a catch below sets an error status.
            context.Items["Handled"] = true;
            String relativePath = GetRelPath(context.Request.RawUrl);

            String UploadUri = LoadBalancer.GetCurrentNode().m_NameSpaceServer.Replace("namespace/n.svc/", "storage/proxiedupload.up?f=") + relativePath.Replace("#", "|").Replace("+", ":");
            try
            {
                context.Response.Clear();
                WebRequest request = WebRequest.Create(UploadUri);
                request.Method = "PUT";
                
                String x_glad_token = AccessTicket.GetIdentityTicket(0, GetCurrentUserId(context));
                request.Headers.Add("x-glad-token", x_glad_token);
                request.Headers.Add("x-glad-altpath", relativePath);

                ((HttpWebRequest)request).ContentLength = context.Request.InputStream.Length;


                using (Stream dst = request.GetRequestStream())
                {
                    CopyStream(context.Request.InputStream, dst, context.Request.InputStream.Length);
                }

                // GetResponse throws WebException for error statuses from storage. That exception
                // lands in the last catch and is answered 401 "Bad data". On success the response
                // is closed at once, because only the status matters.
                WebResponse webResponse = request.GetResponse();
                webResponse.Close();

                context.Response.StatusCode = 200;

                context.Response.Flush();
                context.Response.Close();
                context.Response.End();
            }
            catch (UnauthorizedAccessException ex)
            {
                Trace.WriteLine("[wopi]HandlePutFileRequest, excep:" + ex.Message);
                ReturnFileUnknown(context.Response);
            }
            catch (IOException ex)
            {
                Trace.WriteLine("[wopi]HandlePutFileRequest, excep:" + ex.Message);
                ReturnServerError(context.Response);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[wopi]HandlePutFileRequest, excep:" + ex.Message);
                ReturnStatus(context.Response, HttpStatusCode.Unauthorized, "Bad data");
            }
        }

        public void Dispose()
        {
        }



        #endregion
    }
}
