using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using VelteZo;

namespace user
{
    public static class StorageUploadHelper
    {
        /// <summary>
        /// Copies Size bytes (fewer when the source ends first) from Src to Dst. When given, every
        /// block also goes through the filter stack (a rejected block or a failed end of the filter
        /// session throws) and into the hash, which the caller finishes. SessionId names the upload
        /// session the bytes belong to. Returns the number of bytes copied.
        /// </summary>
        public static long CopyStream(Stream Src, Stream Dst, long Size, string SessionId = null, GladFilterStack Filters = null, HashAlgorithm Hash = null)
        {
            if (Filters != null)
                Filters.StartSession();
            byte[] buffer = new byte[256 * 1024];
            long copied = 0;
            while (copied < Size)
            {
                int read = Src.Read(buffer, 0, (int)Math.Min(buffer.Length, Size - copied));
                if (read <= 0)
                    break;
                if (Filters != null && !Filters.OnData(buffer, copied, read))
                    throw new Exception("Virus detected");
                if (Hash != null)
                    Hash.TransformBlock(buffer, 0, read, null, 0);
                Dst.Write(buffer, 0, read);
                copied += read;
            }
            Dst.Flush();
            if (Filters != null && !Filters.EndSession())
                throw new Exception("Virus detected");
            return copied;
        }

        /// <summary>
        /// Copies a stream of unknown length (a chunked answer) to its end. Returns the bytes copied.
        /// </summary>
        public static long CopyChunkedStream(Stream Src, Stream Dst)
        {
            byte[] buffer = new byte[128 * 1024];
            long copied = 0;
            int read;
            while ((read = Src.Read(buffer, 0, buffer.Length)) > 0)
            {
                Dst.Write(buffer, 0, read);
                copied += read;
            }
            Dst.Flush();
            return copied;
        }

        public static void AddResponseContentLength(HttpResponse Response, string Length)
        {
            Response.AddHeader("Content-Length", Length);
        }

        /// <summary>
        /// The caller's address: the first X-Forwarded-For entry when a proxy sent one, else the
        /// remote address, without a port.
        /// </summary>
        public static string GetIPAddressString(HttpRequest Request)
        {
            string ip = Request.Headers["X-Forwarded-For"];
            if (string.IsNullOrEmpty(ip))
                ip = Request.UserHostAddress;
            if (string.IsNullOrEmpty(ip))
                return null;
            ip = ip.Split(',')[0].Trim();
            if (ip.Contains(":") && !ip.StartsWith(":") && ip.IndexOf(':') == ip.LastIndexOf(':'))
                ip = ip.Split(':')[0];
            return ip;
        }

        static string RequestToken(HttpRequest Request)
        {
            string token = Request.Headers["x-glad-token"];
            if (string.IsNullOrEmpty(token))
            {
                HttpCookie cookie = Request.Cookies["y-glad-token"];
                if (cookie != null)
                    token = cookie.Value;
            }
            return string.IsNullOrEmpty(token) ? null : token;
        }

        /// <summary>
        /// The user id the request's token (x-glad-token header or y-glad-token cookie) names, or
        /// null when it carries no good token.
        /// </summary>
        public static string RequestUserId(HttpRequest Request)
        {
            string token = RequestToken(Request);
            if (token == null)
                return null;
            GuidResult id = AccessTicket.GetUserGuidByIdentityTicket(token);
            if (id == null || !id.Success)
                return null;
            return id.Guid.ToString();
        }

        /// <summary>
        /// Whether the request comes from the user a cached download was made for.
        /// </summary>
        public static bool HasValidDownloadSession(HttpRequest Request, string UserId)
        {
            string id = RequestUserId(Request);
            return !string.IsNullOrEmpty(id) && string.Compare(id, UserId, true) == 0;
        }

        /// <summary>
        /// A request header, or the value a handler put in its place in the context's items (the request's
        /// headers cannot be written on this platform).
        /// </summary>
        static string RequestValue(HttpContext context, string Name)
        {
            return context.Items[Name] as string ?? context.Request.Headers[Name];
        }

        static WcfClientLibStorage NamespaceClient(HttpRequest Request, string Token)
        {
            WcfClientLibStorage client = new WcfClientLibStorage();
            client.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
            client.x_glad_token = Token;
            client.x_glad_origin = "uploaddownloadproxy";
            if (Request != null)
            {
                client.x_glad_hostid = Request.Headers["x-glad-hostid"];
                client.x_glad_vendor = Request.Headers["x-glad-vendor"];
                client.x_glad_fip = GetIPAddressString(Request);
            }
            return client;
        }

        /// <summary>
        /// Tells the namespace server about a file that was uploaded: the size change when the upload
        /// result asks for it, the change notification (with the content hash for GIT storage, whose
        /// failed commit throws) and the last-modified time the client sent (x-glad-lastdate).
        /// </summary>
        public static void OnFileUploaded(HttpContext context, string Token, string Path, bool ReportSizeChange, bool NeedsReport,
            string GITOrigPath = null, GITHash Hash = null, string UploadTime = null)
        {
            HttpRequest req = context.Request;
            WcfClientLibStorage client = NamespaceClient(req, Token);
            client.x_glad_vendor = RequestValue(context, "x-glad-vendor");
            client.x_glad_starttime = UploadTime;
            long size = 0, origSize = 0;
            long.TryParse(RequestValue(context, "x-glad-size"), out size);
            long.TryParse(RequestValue(context, "x-glad-original-size"), out origSize);
            if (ReportSizeChange)
            {
                try
                {
                    client.ReportChange(true, Path, origSize, size);
                }
                catch (Exception)
                {
                }
            }
            if (Hash != null)
            {
                Hash.TransformFinalBlock(new byte[1], 0, 0);
                client.x_glad_git = GITOrigPath + ";" + BitConverter.ToString(Hash.Hash).Replace("-", "");
                NeedsReport = true;
            }
            Result res = null;
            if (NeedsReport)
                res = client.FireChangeNotification("updatefile", Path, "" + size);
            if (Hash != null && (res == null || !res.Success))
                throw new Exception("Failed commit:" + (res == null ? "" : res.Reason));
            string lastModified = req.Headers["x-glad-lastdate"];
            if (!string.IsNullOrEmpty(lastModified))
                client.SetLastModified(Path, lastModified);
        }

        /// <summary>
        /// Asks the namespace server where the file at Path goes and builds the request that carries
        /// it there (method and headers from the answer). Null when there is no such request: the
        /// answer failed (UploadResult says why) or it asks for a form post (MultipartPost). The
        /// second request and its bytes are for data that goes along with the file; this node has
        /// none to send, so they stay null.
        /// </summary>
        public static WebRequest CreateStorageUploadRequest(HttpContext context, string Token, string Path, long Size,
            out WebRequest SecondRequest, out byte[] SecondBytes, out UploadResult UploadResult)
        {
            SecondRequest = null;
            SecondBytes = null;
            HttpRequest req = context.Request;
            WcfClientLibStorage client = NamespaceClient(req, Token);
            client.x_glad_size = "" + Size;
            client.x_glad_vendor = RequestValue(context, "x-glad-vendor");
            client.x_glad_original_size = RequestValue(context, "x-glad-original-size");
            client.x_glad_lastmodified = req.Headers["x-glad-lastdate"];
            client.x_glad_filehash = req.Headers["x-glad-filehash"];
            UploadResult = client.Storage_CreateUploadSession(Path, "namespace");
            if (UploadResult == null)
                UploadResult = new UploadResult();
            if (!UploadResult.Success || string.IsNullOrEmpty(UploadResult.Url))
            {
                if (UploadResult.Reason == null)
                    UploadResult.Reason = "";
                return null;
            }
            string step = UploadResult.NextStep;
            if (step == NEXT_STEP.Post.ToString("f") || step == NEXT_STEP.HTTP_Multipart.ToString("f")
                || step == NEXT_STEP.POST_UPLOAD.ToString("f") || step == NEXT_STEP.nfs_plugin.ToString("f"))
                return null;
            // A file-server ticket is for this node's own handler: sent to the address the node knows itself by.
            string url = UploadResult.Url;
            int own = url.IndexOf("storage/filesvr.up?");
            if (own != -1)
                url = LoadBalancer.GetCurrentNode().m_NameSpaceServer.Replace("namespace/n.svc/", "") + url.Substring(own);
            HttpWebRequest upload = (HttpWebRequest)WebRequest.Create(url);
            upload.Method = string.IsNullOrEmpty(UploadResult.Method) ? "PUT" : UploadResult.Method;
            upload.AllowWriteStreamBuffering = false;
            SetHeaders(upload, UploadResult.Meta);
            return upload;
        }

        static void SetHeaders(HttpWebRequest Request, List<NamedValue> Meta)
        {
            if (Meta == null)
                return;
            foreach (NamedValue nv in Meta)
            {
                if (string.IsNullOrEmpty(nv.Value) || string.Compare(nv.Value, "null", true) == 0)
                {
                    if (string.Compare(nv.Name, "Content-Type", true) == 0)
                        Request.ContentType = "";
                    else if (string.Compare(nv.Name, "Date", true) != 0)    // a new request has no Date, and Remove refuses it
                        Request.Headers.Remove(nv.Name);
                }
                else if (string.Compare(nv.Name, "Content-Type", true) == 0)
                    Request.ContentType = nv.Value;
                else if (string.Compare(nv.Name, "User-Agent", true) == 0)
                    Request.UserAgent = nv.Value;
                else
                    Request.Headers[nv.Name] = nv.Value;
            }
        }

        /// <summary>
        /// Sends Size bytes of the stream to the upload result's URL as a multipart form: the
        /// result's PostMeta as fields, then the file in FormPostFileField. Throws when the storage
        /// refuses it.
        /// </summary>
        public static void MultipartPost(UploadResult Result, Stream Src, long Size, string SessionId = null)
        {
            string boundary = "----" + Guid.NewGuid().ToString("N");
            StringBuilder head = new StringBuilder();
            if (Result.PostMeta != null)
                foreach (NamedValue nv in Result.PostMeta)
                    head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + nv.Name + "\"\r\n\r\n" + nv.Value + "\r\n");
            head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + (Result.FormPostFileField ?? "file")
                + "\"; filename=\"" + (Result.FormPostFileName ?? "file") + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
            byte[] tailBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

            HttpWebRequest post = (HttpWebRequest)WebRequest.Create(Result.Url);
            post.Method = "POST";
            post.Timeout = 86400000;
            post.AllowWriteStreamBuffering = false;
            SetHeaders(post, Result.Meta);
            post.ContentType = "multipart/form-data; boundary=" + boundary;
            post.ContentLength = headBytes.Length + Size + tailBytes.Length;
            using (Stream dst = post.GetRequestStream())
            {
                dst.Write(headBytes, 0, headBytes.Length);
                CopyStream(Src, dst, Size, SessionId);
                dst.Write(tailBytes, 0, tailBytes.Length);
            }
            using (post.GetResponse())
            {
            }
        }

        /// <summary>
        /// The stream of a file of the request's user (x-glad-token header, y-glad-token cookie or
        /// share token) at Path, for a ZIP of several files.
        /// </summary>
        public static StreamObject GetDownloadStreamFromRequest(HttpRequest Request, string Path)
        {
            string reason = null;
            return OpenDownloadStream(Request, null, Path, true, false, ref reason);
        }

        public static StreamObject GetDownloadStreamFromRequest(HttpRequest Request, HttpResponse Response, bool Preview, bool Async = false)
        {
            string reason = null;
            StreamObject obj = OpenDownloadStream(Request, Response, null, Preview, Async, ref reason);
            if (obj == null && reason != null)
            {
                obj = new StreamObject();
                obj.mReason = reason;
            }
            return obj;
        }

        /// <summary>
        /// The download stream of the request: a file-server ticket (t=, filesvr.dn) is opened on
        /// this node; a path (uf= base64, f=, tid= one-time ticket, /mpid/ link) goes through the
        /// namespace server's download session. With Async the storage's answer is left to
        /// GetDownloadStreamFromSessionObject. Null with FailedReason when there is no stream. The
        /// response, when given, gets the file's type and name; Preview leaves the name out.
        /// </summary>
        public static StreamObject GetDownloadStreamFromRequestEx(HttpRequest Request, HttpResponse Response, bool Preview, bool Async, ref string FailedReason)
        {
            return OpenDownloadStream(Request, Response, null, Preview, Async, ref FailedReason);
        }

        static StreamObject OpenDownloadStream(HttpRequest Request, HttpResponse Response, string Path, bool Preview, bool Async, ref string FailedReason)
        {
            StreamObject obj = new StreamObject();
            string ticket = Request.Params["t"];
            if (Path == null && !string.IsNullOrEmpty(ticket) && Request.Path.ToLower().EndsWith("filesvr.dn"))
            {
                string dp = Request.Params["dp"];
                if (!string.IsNullOrEmpty(dp))
                    obj.mDarePwd = AccessTicket.Decrypt(dp.Replace(":", "+"), 1);
                if (!OpenTicketStream(ticket, obj, Request, ref FailedReason))
                    return null;
                obj.mFile = Request.Params["fn"] ?? obj.mFile;
                return FinishStream(obj, Request, Response, Preview, Async);
            }

            string token = RequestToken(Request);
            if (Path == null)
                Path = RequestPath(Request, ref token);
            if (string.IsNullOrEmpty(Path))
            {
                FailedReason = FAILED_REASON.NO_SUCH_FILE_OR_DIR.ToString();
                return null;
            }
            WcfClientLibStorage client = NamespaceClient(Request, token);
            client.x_glad_snapshotid = Request.Headers["x-glad-snapshotid"];
            string share = Request.Headers["y-glad-sharetoken"];
            HttpCookie shareCookie = Request.Cookies["y-glad-sharetoken"];
            if (shareCookie != null && !string.IsNullOrEmpty(shareCookie.Value))
                share = shareCookie.Value;
            if (token == null && string.IsNullOrEmpty(share))
            {
                FailedReason = FAILED_REASON.WRONG_TOKEN_OR_EXPIRED.ToString();
                return null;
            }
            if (token == null)
            {
                client.y_glad_sharetoken = share;
                client.y_glad_sharename = CookieOrHeader(Request, "y-glad-sharename");
                client.y_glad_email = CookieOrHeader(Request, "y-glad-email");
            }
            else
            {
                GuidResult id = AccessTicket.GetUserGuidByIdentityTicket(token);
                if (id != null && id.Success)
                {
                    obj.m_UserId = id.Guid;
                    DBUser u = UserTable.GetUserByUserId(id.Guid);
                    if (u != null)
                        obj.m_DomainId = u.DomainId;
                }
            }

            DownloadResult dr = client.Storage_CreateDownloadSession(Path);
            if (dr == null || !dr.Success || string.IsNullOrEmpty(dr.Url))
            {
                FailedReason = dr == null || string.IsNullOrEmpty(dr.Reason) ? FAILED_REASON.NO_SUCH_FILE_OR_DIR.ToString() : dr.Reason;
                return null;
            }
            obj.mFile = Path;
            obj.mDarePwd = string.IsNullOrEmpty(dr.DAREPwd) ? null : dr.DAREPwd;
            int pos = dr.Url.IndexOf("storage/filesvr.dn?t=");
            if (pos != -1)
            {
                if (!OpenTicketStream(dr.Url.Substring(pos + 21).Split('&')[0], obj, Request, ref FailedReason))
                    return null;
                obj.mFile = Path;
                return FinishStream(obj, Request, Response, Preview, Async);
            }

            HttpWebRequest backend = (HttpWebRequest)WebRequest.Create(dr.Url);
            backend.Method = "GET";
            backend.Timeout = 86400000;
            SetHeaders(backend, dr.Meta);
            string range = Request.Headers["Range"];
            if (!string.IsNullOrEmpty(range))
                backend.Headers["Range"] = range;
            obj.mWebRequest = backend;
            if (Async)
                return FinishStream(obj, Request, Response, Preview, Async);
            try
            {
                obj.mResponse = backend.GetResponse();
            }
            catch (WebException we)
            {
                FailedReason = we.Message;
                return null;
            }
            return FinishStream(obj, Request, Response, Preview, Async);
        }

        static string CookieOrHeader(HttpRequest Request, string Name)
        {
            HttpCookie cookie = Request.Cookies[Name];
            if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
                return cookie.Value;
            return Request.Headers[Name];
        }

        /// <summary>
        /// The storage path a download request names; a tid= one-time ticket or a /mpid/ link
        /// carries the user's token too.
        /// </summary>
        static string RequestPath(HttpRequest Request, ref string Token)
        {
            string uf = Request.Params["uf"];
            if (!string.IsNullOrEmpty(uf))
                return Encoding.UTF8.GetString(Convert.FromBase64String(uf.Replace(':', '+').Replace(' ', '+')));
            string f = Request.Params["f"];
            if (!string.IsNullOrEmpty(f))
                return f.Replace(':', '+').Replace('|', '#');
            string tid = Request.Params["tid"];
            if (!string.IsNullOrEmpty(tid))
            {
                string[] lines = (ClusterSettings.GetSingleSetting(tid, "one_time_ticket") ?? "").Split('\n');
                if (lines.Length < 2)
                    return null;
                Token = lines[0];
                return lines[1];
            }
            int pos = Request.Path.IndexOf("/mpid/");
            if (pos != -1)
            {
                string link = Request.Path.Substring(pos + 6);
                if (link.IndexOf('.') != -1)
                    link = link.Substring(0, link.IndexOf('.'));
                string[] lines = AccessTicket.Decrypt(link.Replace("(", "+").Replace(")", ".").Replace("[", "=").Replace("]", "/"), 1).Split('\n');
                if (lines.Length < 2)
                    return null;
                Token = lines[1];
                return lines[0];
            }
            return null;
        }

        /// <summary>
        /// Opens the file that a file-server download ticket (FileSysWorker.CreateDownloadSession)
        /// names, from the Range header's first byte when there is one.
        /// </summary>
        static bool OpenTicketStream(string Ticket, StreamObject obj, HttpRequest Request, ref string FailedReason)
        {
            string[] parts;
            try
            {
                parts = FileSysWorker.GetFileDownloadUploadTicketInfo(Ticket.Replace(':', '+').Replace('|', '/').Replace("%7C", "/").Replace("%7c", "/"));
                FileSysWorker.VerifyDownloadTicket(parts);
            }
            catch (Exception e)
            {
                Trace.WriteLine("[StorageUploadHelper]bad download ticket:" + e.Message);
                FailedReason = FAILED_REASON.ACCESS_DENIED.ToString();
                return false;
            }
            FileStream fs;
            using (Impersonation im = new Impersonation(parts[1], parts[2], parts[0]))
            {
                fs = FileSys.OpenReadStream(im.m_ActualPath);
            }
            if (fs == null)
            {
                FailedReason = FAILED_REASON.NO_SUCH_FILE_OR_DIR.ToString();
                return false;
            }
            Guid.TryParse(parts[4], out obj.m_DomainId);
            Guid.TryParse(parts[5], out obj.m_UserId);
            obj.mFile = parts[0].Replace('\\', '/');
            obj.mStream = fs;
            obj.mLength = fs.Length;
            obj.mStatusCode = HttpStatusCode.OK;
            obj.mAcceptRange = "bytes";
            string range = Request.Headers["Range"];
            if (!string.IsNullOrEmpty(range) && range.StartsWith("bytes="))
            {
                string[] ends = range.Substring(6).Split(',')[0].Split('-');
                long first, last = fs.Length - 1;
                if (long.TryParse(ends[0], out first) && first < fs.Length && (ends[1] == "" || long.TryParse(ends[1], out last)))
                {
                    last = Math.Min(last, fs.Length - 1);
                    fs.Seek(first, SeekOrigin.Begin);
                    obj.mOffset = first;
                    obj.mLength = last - first + 1;
                    obj.mRanged = true;
                    obj.mStatusCode = HttpStatusCode.PartialContent;
                    obj.mContentRange = "bytes " + first + "-" + last + "/" + fs.Length;
                }
            }
            return true;
        }

        /// <summary>
        /// Completes a stream object once the storage has answered (ar, for the async request) or
        /// once its local stream is open (ar null): status, length, encoding, and the response's
        /// headers, Content-Length included.
        /// </summary>
        public static void GetDownloadStreamFromSessionObject(StreamObject obj, HttpResponse Response, IAsyncResult ar)
        {
            if (ar != null)
                obj.mResponse = obj.mWebRequest.EndGetResponse(ar);
            CompleteStream(obj, Response, true);
            if (Response != null && obj.mLength != -1 && (obj.mStatusCode == HttpStatusCode.OK || obj.mStatusCode == HttpStatusCode.PartialContent))
                AddResponseContentLength(Response, "" + obj.mLength);
        }

        /// <summary>
        /// Named with the request, the response gets the file's type and name, and then, with Async,
        /// the rest waits for GetDownloadStreamFromSessionObject (named without the request).
        /// </summary>
        static StreamObject FinishStream(StreamObject obj, HttpRequest Request, HttpResponse Response, bool Preview, bool Async)
        {
            if (Request != null && Response != null)
            {
                string name = obj.mFile.Substring(obj.mFile.LastIndexOf('/') + 1);
                Response.ContentType = MimeMapping.GetMimeMapping(name);
                if (!Preview && string.IsNullOrEmpty(Request.Params["nod"]))
                    Response.AddHeader("Content-Disposition", "attachment;filename=\"" + HttpUtility.UrlEncode(name, Encoding.UTF8).Replace("+", "%20") + "\";");
            }
            return Async ? obj : CompleteStream(obj, Response, false);
        }

        /// <summary>
        /// Status, length and encoding of the storage's answer; a stream stored encrypted is read
        /// through a decrypting stream, or, for the caller that decrypts its buffers (InPlace),
        /// gets the decryptor.
        /// </summary>
        static StreamObject CompleteStream(StreamObject obj, HttpResponse Response, bool InPlace)
        {
            if (obj.mResponse != null && obj.mStream == null)
            {
                HttpWebResponse wr = (HttpWebResponse)obj.mResponse;
                obj.mStatusCode = wr.StatusCode;
                obj.mStream = wr.GetResponseStream();
                obj.mLength = wr.ContentLength;
                obj.mEncoding = wr.Headers["Transfer-Encoding"] ?? "";
                obj.mAcceptRange = wr.Headers["Accept-Ranges"];
                obj.mContentRange = wr.Headers["Content-Range"];
                obj.mRanged = wr.StatusCode == HttpStatusCode.PartialContent;
            }
            if (!string.IsNullOrEmpty(obj.mDarePwd) && InPlace)
            {
                obj.mEncryptor = new DataAtRestEncryptor(obj.mDarePwd);
                obj.mEncryptor.Offset = obj.mOffset;
            }
            else if (!string.IsNullOrEmpty(obj.mDarePwd))
            {
                DataAtRestStream plain = new DataAtRestStream(obj.mDarePwd, obj.mStream);
                plain.SetOffset(obj.mOffset);
                obj.mStream = plain;
            }
            if (Response == null)
                return obj;
            if (!string.IsNullOrEmpty(obj.mAcceptRange))
                Response.AddHeader("Accept-Ranges", obj.mAcceptRange);
            if (obj.mRanged)
            {
                Response.StatusCode = 206;
                Response.AddHeader("Content-Range", obj.mContentRange);
            }
            return obj;
        }
    }
}
