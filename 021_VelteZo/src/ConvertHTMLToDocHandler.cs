/*
 * Converts an uploaded HTML body into a Word document and stores it at a target path through the
 * storage upload helpers. ProcessRequest first resolves the destination path and an identity token
 * from several sources: an application session id, a file key, cookies, headers, or a Base64 path
 * header. It then passes the raw request stream through ConvertHTMLStream, which replaces it with
 * an in-memory document and its new length. The upload goes by one of three routes that the
 * storage reply selects: a ticketed file-server upload, a proxied local-store stream, or a
 * streamed web request. After a successful write, the file-uploaded hook runs and an optional
 * audit buffer is uploaded. Most failures are reported as status 428, and a shared counter
 * brackets the request.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Threading;
using GemBox.Document;
using System.Xml;
using user;


namespace VelteZo
{
    /// <summary>
    /// HTTP handler that turns a posted HTML body into a .docx file and uploads it for the caller
    /// identified by token, session or file key.
    /// </summary>
    public class ConvertHTMLToDocHandler : IHttpHandler
    {

        /// <summary>
        /// Static, so one counter is shared by every request and handler instance; BeginRequest is
        /// called on entry and EndRequest(failed, bytes) on most exits.
        /// </summary>
        public static RequestPerf m_Perf = new RequestPerf();

        /// <summary>
        /// Returning false makes ASP.NET create a new instance for each request, so the per-request
        /// fields below are not shared between concurrent requests.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// Set at the start of ProcessRequest and read only by that request, because instances are
        /// not reused.
        /// </summary>
        private HttpResponse m_Response;
        private HttpRequest m_Request;

        private const int m_MaxChunkSize = 16354;

        /// <summary>
        /// Pulls a readable message out of an XML error body from the storage service, or returns
        /// the input unchanged when it is not XML or holds no Message element.
        /// </summary>
        private string DecodeErrorMessage(string msg)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, the parser does not fetch external DTDs or entities named in
                // the error text.
                doc.XmlResolver = null;

                doc.LoadXml(msg);

                // Only the direct children of the root element are checked, and the first one
                // named Message wins.
                for (XmlNode node = doc.DocumentElement.FirstChild;
                    node != null; node = node.NextSibling)
                {
                    // Drops a namespace prefix, so "s:Message" and "Message" both match; a name
                    // with two or more colons is compared whole.
                    string[] ss = node.Name.Split(new char[] { ':' });
                    string name = ss[0];
                    if (ss.Length == 2) name = ss[1];
                    if (name == "Message") return node.InnerText;

                }
            }
            catch (Exception)
            {


            }



            // Reached when parsing throws or no child matches, so plain-text errors pass through
            // as they are.
            return msg;
        }


        /// <summary>
        /// Resolves the destination and the token, converts the HTML, uploads by one of three
        /// routes, and maps the outcome to an HTTP status.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            try
            {
                // Each EndRequest below passes true with size 0 for a failure, or false with the
                // converted length for a stored file.
                m_Perf.BeginRequest();

                m_Request = context.Request;
                m_Response = context.Response;

                Trace.WriteLine("[PutUp]ProcessRequest: upload");

                // The token may come from this cookie, from a header of the same name, from the
                // x-glad-token header, or from a session; the steps below fill these in by
                // priority.
                HttpCookie ticketCookie = context.Request.Cookies["y-glad-token"];

                string tickettoken = context.Request.Headers["x-glad-token"];
                string filekey = context.Request.Headers["x-glad-filekey"];
                string toPath = context.Request.Headers["x-glad-altpath"];
                string asid = context.Request.Headers["x-glad-asid"];



                try
                {
                    // An asid header takes precedence; otherwise "asidu" is read from the form or
                    // query for POST, and from the query string for other methods.
                    if (string.IsNullOrEmpty(asid))
                    {
                        if (string.Compare(context.Request.HttpMethod, "POST") == 0)
                            asid = context.Request.Params["asidu"];
                        else
                            asid = context.Request.QueryString["asidu"];

                    }
                }
                catch (Exception exy)
                {
                    asid = null;
                    Trace.WriteLine("[PutUp]AsyncUpload, bad asid,excep:" + exy.Message);
                }

                Trace.WriteLine("[PutUp]Upload:" + asid);


                // A valid session supplies both the target path and a fresh token for the
                // session's original user, and replaces any header values.
                if (!string.IsNullOrEmpty(asid))
                {
                    Trace.WriteLine("[PutUp]asid:" + asid);
                    // Colons in the id are turned back into '+', so the id can travel in a URL
                    // without a literal plus.
                    user.GladApplicationSession asidObj = user.GladAppSessionMgr.GetApplicationSession(asid.Replace(":", "+"));
                    if (asidObj != null)
                    {
                        toPath = asidObj.Target;


                        tickettoken = user.AccessTicket.GetIdentityTicketToken(0, asidObj.OrigUserId);
                        Trace.WriteLine("[PutUp]asid, target=" + toPath);
                    }
                    else
                    {
                        Trace.WriteLine("[PutUp]asid, bad:" + asid);
                    }
                }


                // The fallback path header is Base64 with ':' for '+' and '|' for '#'; for example
                // "ab:c|" becomes "ab+c#" before decoding, and the decoded text then has '+'
                // mapped to '|' and '#' to ':'.
                if (string.IsNullOrEmpty(toPath))
                {
                    toPath = context.Request.Headers["x-glad-altupath"];
                    if (!string.IsNullOrEmpty(toPath))
                    {
                        toPath = toPath.Replace(':', '+');
                        toPath = toPath.Replace('|', '#');
                        byte[] zz = Convert.FromBase64String(toPath);
                        toPath = System.Text.Encoding.UTF8.GetString(zz).Replace("+", "|").Replace("#", ":");

                    }
                }


                // A file key must resolve to a session, or the request stops with 400; when it
                // resolves, its token and target override everything read earlier.
                if (!string.IsNullOrEmpty(filekey))
                {
                    user.GladApplicationSession keyObj = user.GladAppSessionMgr.GetApplicationSession(filekey);
                    if (keyObj == null)
                    {
                        context.Response.StatusCode = 400;
                        context.Response.StatusDescription = "destination path";
                        return;
                    }
                    ticketCookie = new HttpCookie("y-glad-token");
                    ticketCookie.Value = user.AccessTicket.GetIdentityTicketToken(0, keyObj.OrigUserId);
                    toPath = keyObj.Target;

                }
                // When there is no usable cookie, the y-glad-token request header is tried next
                // under the same cookie name.
                if (ticketCookie == null || string.IsNullOrEmpty(ticketCookie.Value))
                {
                    string ticketToken = context.Request.Headers["y-glad-token"];
                    if (!string.IsNullOrEmpty(ticketToken))
                    {
                        ticketCookie = new HttpCookie("y-glad-token");
                        ticketCookie.Value = ticketToken;
                    }
                }


                // The last source is tickettoken, taken from x-glad-token or from the asid
                // session; with none of these the client gets 401 and a plain-text prompt.
                if (ticketCookie == null || string.IsNullOrEmpty(ticketCookie.Value))
                {


                    if (string.IsNullOrEmpty(tickettoken))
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
                        ticketCookie = new HttpCookie("y-glad-token");

                        ticketCookie.Value = tickettoken;

                    }
                }


                // This runs again after the file-key step, so a session target that is empty still
                // falls back to the encoded header.
                if (string.IsNullOrEmpty(toPath))
                {
                    toPath = context.Request.Headers["x-glad-altupath"];
                    if (!string.IsNullOrEmpty(toPath))
                    {
                        toPath = toPath.Replace(':', '+');
                        toPath = toPath.Replace('|', '#');
                        byte[] zz = Convert.FromBase64String(toPath);
                        toPath = System.Text.Encoding.UTF8.GetString(zz).Replace("+", "|").Replace("#", ":");

                    }
                }

                // Without a destination there is nothing to upload to, so the request ends with
                // 428 before the body is read.
                if (string.IsNullOrEmpty(toPath))
                {
                    m_Perf.EndRequest(true, 0);
                    context.Response.StatusCode = 428;
                    context.Response.Write("missing target path");
                    return;
                }
                // The path may be URL-encoded in whichever source supplied it, so it is decoded
                // once here, after all sources are merged.
                toPath = HttpUtility.UrlDecode(toPath);

                // The bufferless stream reads the body straight from the wire, so it can be
                // consumed only once, here by the converter.
                Stream ReqInputStream = context.Request.GetBufferlessInputStream();
                long ReqInputStreamLength = context.Request.ContentLength;

                // The length passed by ref starts as the request's Content-Length and comes back
                // as the size of the converted document, which is what the upload reports.
                Stream NewInputStream = ConvertHTMLStream(ReqInputStream, ref ReqInputStreamLength, toPath);

                // Matches the converter, which writes .docx for a .doc target; for example
                // "notes.doc" is stored as "notes.docx".
                if (toPath.ToLower().EndsWith(".doc"))
                {
                    toPath += "x";
                }

                WebRequest vUploadRequest2;
                byte[] AuditDataBuffer;
                user.UploadResult uploadResult;

                // Records the converted size as a string for later code in the same request that
                // reads context.Items.
                context.Items["x-glad-size"] = String.Concat(ReqInputStreamLength);


                // Returns the primary upload request, plus an optional second request and buffer
                // for audit data, and fills uploadResult with the route and settings.
                WebRequest vRequest = StorageUploadHelper.CreateStorageUploadRequest(context, ticketCookie.Value, toPath, ReqInputStreamLength, out vUploadRequest2, out AuditDataBuffer, out uploadResult);

                if (vRequest == null)
                {
                    Trace.WriteLine("[PutUp]failed to create upload session:" + toPath);

                    // With no request object, a successful result whose next step is EXIT means
                    // the content is posted as multipart to the URL in uploadResult.
                    if (uploadResult.Success && uploadResult.NextStep == user.NEXT_STEP.EXIT.ToString("f"))
                    {
                        Trace.WriteLine("[PutUp]post upload:" + toPath);

                        using (NewInputStream)
                        {

                            StorageUploadHelper.MultipartPost(uploadResult, NewInputStream, ReqInputStreamLength, null);
                        }


                        try
                        {
                            StorageUploadHelper.OnFileUploaded(context, tickettoken, toPath, uploadResult.ReportSizeChange, uploadResult.NeedsReport, null, null, null);
                        }
                        catch (System.Exception)
                        {

                        }

                        m_Perf.EndRequest(false, ReqInputStreamLength);
                        context.Response.StatusCode = 200;
                        return;
                    }
                    else
                    {

                        m_Perf.EndRequest(true, 0);
                        // A lock held by another user becomes 409 with the lock reason as the
                        // body, so the client can tell it apart from other refusals.
                        if (uploadResult != null && !uploadResult.Success && uploadResult.Reason.Contains("File is locked by"))
                        {
                            Trace.WriteLine("[PutUp]failed to create upload session, file is locked:" + toPath);
                            context.Response.AddHeader("Content-Type", "text/plain");
                            context.Response.Write(uploadResult.Reason);
                            context.Response.Status = "409 Conflicted";
                            context.Response.StatusCode = 409;
                            return;
                        }

                        // With no result at all the client gets 401; with a result that carries a
                        // reason it gets 428 and that reason.
                        if (uploadResult == null)
                            Trace.WriteLine("[PutUp]failed to create upload session, returninh:" + toPath);
                        else
                        {
                            Trace.WriteLine("[PutUp]failed to create upload session, returninh:" + toPath + "," + uploadResult.Reason);
                            context.Response.StatusCode = 428;
                            context.Response.Write(uploadResult.Reason);
                            return;
                        }


                        context.Response.AddHeader("Content-Type", "text/plain");
                        context.Response.Write("Please Set Cookie");
                        context.Response.Status = "401 Unauthorized";
                        context.Response.StatusCode = 401;
                        return;
                    }


                }

                // A hash object is created only when the result names a GIT origin path; otherwise
                // null is passed down and no hash is computed.
                user.GITHash GitHash = null;
                if (!string.IsNullOrEmpty(uploadResult.GITOrigPath))
                    GitHash = new user.GITHash();

                // Antivirus filters for this domain, user and path are applied as the bytes are
                // copied on the file-server and streamed routes.
                user.GladFilterStack FilterStack = user.GladFilterMgr.GetFilterStack(uploadResult.DomainId, uploadResult.UserId, toPath, user.GladFilterMgr.TYPE_ANTIVIRUS);



                // A file-server URL is uploaded directly by ticket; if it lacks "t=", control
                // falls through to the other routes.
                if (uploadResult.Url != null && (-1 != uploadResult.Url.IndexOf("storage/filesvr.up")))
                {
                    Int32 index = uploadResult.Url.IndexOf("t=");
                    if (index != -1)
                    {

                        // The ticket is everything after the first "t=", for example
                        // "filesvr.up?t=abc" gives "abc".
                        string ticket = uploadResult.Url.Substring(index + 2);

                        // With a data-at-rest password the stream is encrypted on the fly, and the
                        // hash is taken by the counting stream on the plaintext, so the upload
                        // call gets a null hash.
                        if (!string.IsNullOrEmpty(uploadResult.DAREPwd))
                        {
                            NewInputStream = new user.DataAtRestStream(uploadResult.DAREPwd, new FilePutUploadHandler.CountingStream(NewInputStream, GitHash, null, ReqInputStreamLength));

                        }

                        // When no password is set, the upload call receives the hash so it can
                        // compute it on the way through.
                        user.FAILED_REASON NewResult3 = FilePutUploadHandler.UploadFilebyTicket(ticket, NewInputStream, ReqInputStreamLength, null, FilterStack, string.IsNullOrEmpty(uploadResult.DAREPwd) ? GitHash : null);

                        Trace.WriteLine("upload result :" + NewResult3.ToString());

                        // Known failure reasons map to HTTP codes: access denied to 403, virus to
                        // 422, too large to 413, locked to 409, and anything else to 500.
                        if (NewResult3 != user.FAILED_REASON.SUCCESS)
                        {
                            context.Response.StatusCode = 500;
                            if (NewResult3 == user.FAILED_REASON.ACCESS_DENIED)
                                context.Response.StatusCode = 403;
                            else if (NewResult3 == user.FAILED_REASON.VIRUS_DETECTED)
                                context.Response.StatusCode = 422;
                            else if (NewResult3 == user.FAILED_REASON.FILE_TOO_LARGE)
                                context.Response.StatusCode = 413;
                            else if (NewResult3 == user.FAILED_REASON.FILE_LOCKED)
                                context.Response.StatusCode = 409;
                        }
                        else
                        {
                            try
                            {
                                StorageUploadHelper.OnFileUploaded(context, ticketCookie.Value, toPath, uploadResult.ReportSizeChange, uploadResult.NeedsReport, uploadResult.GITOrigPath, GitHash, null);
                            }
                            catch (System.Exception)
                            {

                            }



                            // Audit data is stored only when both the second request and its
                            // buffer exist; its ticket is cut from that request's URI the same way
                            // as above.
                            if (vUploadRequest2 != null && AuditDataBuffer != null)
                            {
                                index = vUploadRequest2.RequestUri.AbsoluteUri.IndexOf("t=");
                                if (index != -1)
                                {

                                    ticket = vUploadRequest2.RequestUri.AbsoluteUri.Substring(index + 2);

                                    // The audit buffer is encrypted in place with the same
                                    // password before upload, so its contents change.
                                    if (!string.IsNullOrEmpty(uploadResult.DAREPwd))
                                    {
                                        user.DataAtRestEncryptor aFilter = new user.DataAtRestEncryptor(uploadResult.DAREPwd);
                                        aFilter.EncryptInplace(AuditDataBuffer, 0, AuditDataBuffer.Length);

                                    }


                                    user.FAILED_REASON NewResult4 = user.FileSys.UploadFilebyTicket(ticket, AuditDataBuffer);

                                }
                            }
                        }


                        m_Perf.EndRequest(false, ReqInputStreamLength);
                        return;
                    }

                }
                // A proxied route passes the stream to a local store under the file name that
                // follows "file=" in the URL.
                if (uploadResult.Url != null && (-1 != uploadResult.Url.IndexOf("storage/uplink.up")))
                {
                    Trace.WriteLine("[PutUp]proxued:" + toPath + "," + uploadResult.Url);

                    Int32 index = uploadResult.Url.IndexOf("file=");
                    if (index != -1)
                    {

                        // For example "uplink.up?file=abc" gives "abc"; the rest of the URL is
                        // taken as it is.
                        string file = uploadResult.Url.Substring(index + 5);

                        user.FAILED_REASON NewResult3 = LocalStoreStreamManager.UploadAsProxyStream(file, NewInputStream, ReqInputStreamLength);

                        Trace.WriteLine("[PutUp]upload:" + toPath + "," + uploadResult.Url + "," + NewResult3 + "," + file);

                        // A failure writes the enum's name as the body with status 428.
                        if (NewResult3 != user.FAILED_REASON.SUCCESS)
                        {
                            context.Response.StatusCode = 428;
                            context.Response.Write(NewResult3);
                        }
                        else
                        {

                            try
                            {
                                StorageUploadHelper.OnFileUploaded(context, ticketCookie.Value, toPath, uploadResult.ReportSizeChange, uploadResult.NeedsReport, null, null, null);
                            }
                            catch (System.Exception)
                            {

                            }



                            if (vUploadRequest2 != null && AuditDataBuffer != null)
                            {
                                index = vUploadRequest2.RequestUri.AbsoluteUri.IndexOf("t=");
                                if (index != -1)
                                {

                                    string ticket = vUploadRequest2.RequestUri.AbsoluteUri.Substring(index + 2);

                                    user.FAILED_REASON NewResult4 = user.FileSys.UploadFilebyTicket(ticket, AuditDataBuffer);

                                }
                            }

                        }


                        m_Perf.EndRequest(false, ReqInputStreamLength);
                        return;
                    }

                }


                // Raised to 86,400,000 ms, which is 24 hours, so a large body does not time out
                // while it streams; the old value is restored after the response.
                int iOldTimeout = vRequest.Timeout;
                vRequest.Timeout = 86400000;

                HttpWebResponse vUploadInitResult = null;
                using (Stream reqStream = vRequest.GetRequestStream())
                {
                    // When encrypting, the hash is taken on the plaintext by the counting stream,
                    // so CopyStream gets null for it; otherwise CopyStream computes the hash
                    // itself.
                    if (!string.IsNullOrEmpty(uploadResult.DAREPwd))
                    {
                        var streamWrapper = new user.DataAtRestStream(uploadResult.DAREPwd, new FilePutUploadHandler.CountingStream(NewInputStream, GitHash, null, ReqInputStreamLength));
                        StorageUploadHelper.CopyStream(streamWrapper, reqStream, ReqInputStreamLength, null, FilterStack, null);

                    }
                    else
                    {
                        StorageUploadHelper.CopyStream(NewInputStream, reqStream, ReqInputStreamLength, null, FilterStack, GitHash);
                    }
                }

                using (vUploadInitResult = (HttpWebResponse)vRequest.GetResponse())
                {


                    // Only 200 or 201 from storage counts as stored; any other status becomes 428
                    // with the status name as the body.
                    if (vUploadInitResult.StatusCode == HttpStatusCode.OK || vUploadInitResult.StatusCode == HttpStatusCode.Created)
                    {
                        m_Response.StatusCode = 200;

                        try
                        {
                            StorageUploadHelper.OnFileUploaded(context, ticketCookie.Value, toPath, uploadResult.ReportSizeChange, uploadResult.NeedsReport, uploadResult.GITOrigPath, GitHash, null);
                        }
                        catch (System.Exception)
                        {

                        }



                        // The audit upload here is best effort: a WebException from it is
                        // swallowed, so it cannot undo the 200 already set.
                        if (vUploadRequest2 != null)
                        {

                            try
                            {

                                Stream reqStream2 = vUploadRequest2.GetRequestStream();
                                if (!string.IsNullOrEmpty(uploadResult.DAREPwd))
                                {
                                    user.DataAtRestEncryptor aFilter = new user.DataAtRestEncryptor(uploadResult.DAREPwd);
                                    aFilter.EncryptInplace(AuditDataBuffer, 0, AuditDataBuffer.Length);
                                }
                                reqStream2.Write(AuditDataBuffer, 0, AuditDataBuffer.Length);
                                reqStream2.Flush();
                                using (WebResponse vUploadInitResult2 = vUploadRequest2.GetResponse())
                                {
                                    HttpWebResponse vUploadInitHttpResult2 = (HttpWebResponse)vUploadInitResult2;

                                    Trace.WriteLine("failed : " + vUploadInitHttpResult2.StatusCode);
                                }
                            }
                            catch (WebException)
                            {

                            }



                        }


                        m_Perf.EndRequest(false, ReqInputStreamLength);

                    }
                    else
                    {
                        m_Perf.EndRequest(true, 0);

                        Trace.WriteLine("[PutUp]receive bad response code:" + vUploadInitResult.StatusCode);
                        context.Response.StatusCode = 428;
                        context.Response.Write(vUploadInitResult.StatusCode);
                    }


                }
                // This is skipped when an exception leaves the block.
                vRequest.Timeout = iOldTimeout;

            }
            catch (WebException webExcep)
            {
                // Starts with the exception message; if the error response has a body, that body
                // replaces it.
                string msg = webExcep.Message;

                m_Perf.EndRequest(true, 0);




                Trace.WriteLine("[PutUp]Ex:" + webExcep.Message + "\n" + webExcep.StackTrace);
                try
                {
                    // Any failure while reading the body, including a missing response, is ignored
                    // and the message stays as it was.
                    using (Stream respStream = webExcep.Response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(respStream))
                        {


                            string str = reader.ReadToEnd();
                            msg = str;


                            Trace.WriteLine("[PutUp]Ex:" + webExcep.Message + "\n" + webExcep.StackTrace + "\n" + str);
                        }


                        respStream.Close();

                    }

                }
                catch (Exception)
                {

                }


                // Storage errors are reported as 428, with the Message element pulled out when the
                // body is XML.
                context.Response.StatusCode = 428;
                context.Response.Write(DecodeErrorMessage(msg));

            }
            catch (Exception excep)
            {
                // Other exceptions, including a bad Base64 header or a failed conversion, return
                // 428 with the exception message as the body.
                m_Perf.EndRequest(true, 0);

                Trace.WriteLine("[PutUp]Ex:" + excep.Message + "\n" + excep.StackTrace);
                context.Response.StatusCode = 428;
                context.Response.Write(excep.Message);
            }



        }

        /// <summary>
        /// Converts an HTML stream to a Word document whose format follows the target's extension,
        /// and returns it as a memory stream; TotalSize is set to the new byte count.
        /// </summary>
        public Stream ConvertHTMLStream(Stream HtmlStream, ref long TotalSize, string FileName)
        {
            // Returns null when the name has no dot, so there is no extension to choose a format
            // from.
            int iDotPos = FileName.LastIndexOf('.');
            if (iDotPos == -1) return null;

            string sExt = FileName.Substring(iDotPos);
            sExt = sExt.ToLower();

            // A lower-cased ".doc" is written as ".docx", so "Report.DOC" produces a .docx file.
            if (sExt == ".doc")
            {
                sExt = ".docx";
            }



            // Sets the GemBox licence before the library loads or saves any document.
            FileStreamMgr.SetLicenseInfo();
            DocumentModel myDoc = DocumentModel.Load(HtmlStream, LoadOptions.HtmlDefault);

            string strUUID = Guid.NewGuid().ToString();
            // Each call gets its own folder under the preview temp root, named "glad" plus a new
            // GUID, so concurrent conversions do not collide.
            string TargetFolder = PdfPreview.TempRoot + "glad" + strUUID;

            string FileTargetPath = System.IO.Path.Combine(TargetFolder, strUUID + sExt);


            user.FileSys.EnsureDirExist(TargetFolder);

            // GemBox picks the output format from the file extension, so the extension in the path
            // decides the format.
            myDoc.Save(FileTargetPath);


            // The file is read fully into memory before its folder is deleted, so the returned
            // stream no longer depends on the temp file.
            MemoryStream fs = new MemoryStream(File.ReadAllBytes(FileTargetPath));
            Directory.Delete(TargetFolder, true);
            TotalSize = fs.Length;
            return fs;


        }

    }
}
