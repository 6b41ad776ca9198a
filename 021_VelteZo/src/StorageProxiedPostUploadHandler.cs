/*
 * Handles a multipart POST upload. The form fields are read from a bufferless request stream
 * through StoragePostRequest, and a token and destination path are resolved, either from the form
 * or from a one-time ticket named by "tid". StorageUploadHelper.CreateStorageUploadRequest is then
 * asked where the bytes should go. The file leaves by one of four routes: a multipart post when no
 * request comes back, a ticketed upload for "storage/filesvr.up" URLs, a proxy stream for
 * "storage/uplink.up" URLs, or a generic relay into the returned WebRequest. A static dictionary
 * keyed by session id holds "progress,total" strings for other code to report and poll, and each
 * upload route removes its entry before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;

using user;

namespace VelteZo
{
    /// <summary>
    /// ASP.NET handler whose request and response are kept in instance fields for the duration of
    /// one ProcessRequest call.
    /// </summary>
    public class StorageProxiedPostUploadHandler : IHttpHandler
    {
        /// <summary>
        /// Shared by every request: BeginRequest runs at the start, and EndRequest is called with
        /// true and 0 on failure paths, or with false and the upload length on success paths.
        /// </summary>
        public static RequestPerf m_Perf = new RequestPerf();
        /// <summary>
        /// Set at the start of ProcessRequest and refers to the same object as context.Response, so
        /// writes through either one land on the same reply.
        /// </summary>
        private HttpResponse m_Response;
        private HttpRequest m_Request;
        private const int m_MaxChunkSize = 16354;

        /// <summary>
        /// Static and shared across all requests; each of the three accessors locks on this
        /// dictionary itself. Values have the form "progress,total", so 512 of 2048 bytes is stored
        /// as "512,2048".
        /// </summary>
        static Dictionary<string, string> m_UploadSession = new Dictionary<string, string>();

        public bool IsReusable
        {
            get
            {
                // Returning false keeps ASP.NET from reusing an instance, which matters because
                // m_Request and m_Response are overwritten on every request.
                return false;
            }
        }

        /// <summary>
        /// Overwrites the previous value for the session rather than accumulating it; an empty or
        /// null sid is ignored, and any exception inside the lock is swallowed.
        /// </summary>
        public static void ReportUploadSessoion(string sid, long progress, long total)
        {
            if (string.IsNullOrEmpty(sid))
                return;
            lock (m_UploadSession)
            {
                try
                {
                    string val = progress + "," + total;
                    m_UploadSession[sid] = val;
                }
                catch (Exception)
                { 
                }
            }
        }

        /// <summary>
        /// Removing an unknown sid is a no-op, and an empty sid returns at once, so calling this on
        /// every exit path is harmless.
        /// </summary>
        public static void RemoveSessoion(string sid)
        {
            if (string.IsNullOrEmpty(sid))
                return;

            lock (m_UploadSession)
            {
                try
                {
                    if (m_UploadSession.ContainsKey(sid))
                    {
                        m_UploadSession.Remove(sid);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns the latest "progress,total" string, or null when sid is empty or has no entry.
        /// </summary>
        public static string GetUploadSessoion(string sid)
        {
            if (string.IsNullOrEmpty(sid))
                return null;
            lock (m_UploadSession)
            {
                try
                {
                    if (m_UploadSession.ContainsKey(sid))
                    {
                        return m_UploadSession[sid];
                    }
                }
                catch (Exception)
                {
                }
            }

            return null;
        }

        /// <summary>
        /// The request body is obtained once as a bufferless stream; StoragePostRequest reads the
        /// form fields from it, and the same stream object is later handed to whichever upload
        /// route is taken as the file source.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            bool isBasicUpload = false;
            try
            {
                m_Request = context.Request;
                m_Response = context.Response;
                m_Perf.BeginRequest();

                Stream inputStream = context.Request.GetBufferlessInputStream();
                StoragePostRequest spostRequest = new StoragePostRequest(inputStream, m_Request);
                // HttpRequest.Params merges query string, form, cookies and server variables, so
                // "tid" may arrive by any of them.
                string tid = context.Request.Params["tid"];

                string pVendor = spostRequest.GetFormValue("x_glad_vendor");
                if (!string.IsNullOrEmpty(pVendor))
                {
                    context.Items["x-glad-vendor"] = pVendor;
                }

                // Session id used to key progress reports during the copy and removed from the
                // progress dictionary when an upload route finishes.
                string pSessionId = spostRequest.GetFormValue("x_glad_sid");

                string token = spostRequest.GetFormValue("x_glad_token");
                string fileDestinationPath = spostRequest.GetFormValue("x_glad_altpath");

                // When "tid" is present, the stored "one_time_ticket" setting replaces the form's
                // token and path. It must split on newlines into at least three parts: part 0
                // becomes the token, part 1 the destination path, and the later parts go unused
                // here. Example: "tok\n/docs/a.txt\nz" yields token "tok" and path "/docs/a.txt".
                if (!string.IsNullOrEmpty(tid))
                {
                    string exchangeTicket = user.ClusterSettings.GetSingleSetting(tid, "one_time_ticket");
                    // A missing or empty ticket ends the request with 401 and the text "Expired".
                    if (string.IsNullOrEmpty(exchangeTicket))
                    {
                        m_Perf.EndRequest(true, 0);
                        context.Response.AddHeader("Content-Type", "text/plain");
                        context.Response.Write("Expired");
                        context.Response.StatusCode = 401;
                        return;
                    }

                    string[] splits = exchangeTicket.Split(new char[] { '\n' });
                    if (splits.Length < 3)
                    {
                        m_Perf.EndRequest(true, 0);
                        context.Response.AddHeader("Content-Type", "text/plain");
                        context.Response.Write("Expired");
                        context.Response.StatusCode = 401;
                        return;
                    }
                    fileDestinationPath = splits[1];
                    token = splits[0];
                }

                // With no token from either the form or the ticket, the request stops with 401
                // before any file data is read.
                if (string.IsNullOrEmpty(token))
                {
                    m_Perf.EndRequest(true, 0);

                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write("Please Set Cookie");
                    context.Response.Status = "401 Unauthorized";
                    context.Response.StatusCode = 401;
                    return;
                }

                // Put the token to the header for later receive calls
                context.Items["x-glad-token"] = token;

                // basic_upload is compared with "true" ignoring case, so "TRUE" enables it and any
                // other value leaves it off.
                string basaicUpload = spostRequest.GetFormValue("basic_upload");
                if (!string.IsNullOrEmpty(basaicUpload))
                {
                    isBasicUpload = (String.Compare(basaicUpload, "true", true) == 0);
                }

                // Non-basic uploads must name their destination; without it the reply is 400.
                if (isBasicUpload == false)
                {
                    if (string.IsNullOrEmpty(fileDestinationPath))
                    {
                        context.Response.StatusCode = 400;
                        context.Response.StatusDescription = "destination path";
                        context.Response.Write("Bad Request");
                        return;
                    }
                }
                else
                {
                    // For basic uploads, everything up to the last backslash of the client file
                    // name is dropped. "C:\work\doc.txt" becomes "doc.txt", which then becomes the
                    // path itself or is appended after "/" to a given folder, as in
                    // "folder/doc.txt".
                    string filePath = spostRequest.m_FileName;
                    int tempInt = filePath.LastIndexOf('\\');
                    if (tempInt != -1)
                        filePath = filePath.Substring(tempInt + 1);

                    if (string.IsNullOrEmpty(fileDestinationPath))
                    {
                        fileDestinationPath = filePath;
                    }
                    else
                    {
                        fileDestinationPath += "/";
                        fileDestinationPath += filePath;
                    }
                }

                //Glad Headers for Managed Vault
                string p_Size = spostRequest.GetFormValue("x_glad_size");
                // Both size values are placed in context.Items only when both are present.
                string p_OriginalSize = spostRequest.GetFormValue("x_glad_original_size");

                if (!string.IsNullOrEmpty(p_Size) && !string.IsNullOrEmpty(p_OriginalSize))
                {
                    context.Items["x-glad-size"] = p_Size;
                    context.Items["x-glad-original-size"] = p_OriginalSize;
                }

                Stream inputFileStream = inputStream;
                // Defaults to the parsed file data size. A nonzero x_glad_size overrides it; an
                // unparsable value leaves TryParse at 0, which falls back again, so "abc" gives
                // m_FileDataSize.
                long inputLength = spostRequest.m_FileDataSize;

                if (!string.IsNullOrEmpty(p_Size))
                {
                    Int64.TryParse(p_Size, out inputLength);

                    if (inputLength == 0)
                        inputLength = spostRequest.m_FileDataSize;
                }

                // Basic uploads always overwrite the size items with inputLength and an original
                // size of "0", replacing anything set from the form.
                if (isBasicUpload == true)
                {
                    context.Items["x-glad-size"] = inputLength + "";
                    context.Items["x-glad-original-size"] = "0";
                }

                WebRequest passBackUploadResult = null;
                byte[] passBackByteArray = null;

                UploadResult theUploadResult = null;


                // Returns the request to relay into, or null, and fills the out parameters:
                // theUploadResult describes the route, while passBackUploadResult and
                // passBackByteArray describe an optional follow-up upload of a byte array.
                WebRequest theRequest = StorageUploadHelper.CreateStorageUploadRequest(context, token, fileDestinationPath, inputLength,
                                                                                        out passBackUploadResult, out passBackByteArray, out theUploadResult);

                if (theRequest == null)
                {
                    // A null request is only usable when the result succeeded and NextStep equals
                    // the enum name of HTTP_Multipart, which is what ToString("f") produces; every
                    // other null case is a failure.
                    if (theUploadResult.Success && theUploadResult.NextStep == NEXT_STEP.HTTP_Multipart.ToString("f"))
                    {
                        //HTTP_Multipart
                        using (inputFileStream)
                        {
                            // The enclosing using disposes the input stream once the multipart
                            // post returns.
                            StorageUploadHelper.MultipartPost(theUploadResult, inputFileStream, inputLength, pSessionId);
                        }

                        try
                        {
                            // Failures in OnFileUploaded are swallowed so the finished upload
                            // still answers 200; the same pattern repeats on each success path
                            // below.
                            StorageUploadHelper.OnFileUploaded(context, token, fileDestinationPath, theUploadResult.ReportSizeChange, theUploadResult.NeedsReport, null, null, null);
                        }
                        catch (Exception)
                        {
                        }


                        m_Perf.EndRequest(false, inputLength);
                        context.Response.StatusCode = 200;
                        
                        StorageProxiedPostUploadHandler.RemoveSessoion(pSessionId);
                        return;
                    }

                    m_Perf.EndRequest(true, 0);

                    context.Response.AddHeader("Content-Type", "text/plain");
                    // A reason containing "locked by" becomes a 502, with the reason sent both in
                    // an "errormsg" header and in the body; any other failure is a bare 401.
                    if (theUploadResult != null && theUploadResult.Reason.Contains("locked by"))
                    {
                        context.Response.StatusCode = 502;
                        context.Response.AddHeader("errormsg", theUploadResult.Reason);
                        context.Response.Write(theUploadResult.Reason);
                        context.Response.Flush();
                    }
                    else
                    {
                        context.Response.StatusCode = 401;
                    }

                    StorageProxiedPostUploadHandler.RemoveSessoion(pSessionId);
                    return;
                }

                // The ticket is everything after the first "t=" in the URL, so
                // ".../storage/filesvr.up?t=ABC" yields "ABC". Without "t=" the code falls through
                // to the checks below.
                if (theUploadResult.Url != null && (-1 != theUploadResult.Url.IndexOf("storage/filesvr.up")))
                {
                    // No 501 as not found bug, handling local disk upload-single
                    int tempIndex = theUploadResult.Url.IndexOf("t=");
                    if (tempIndex != -1)
                    {
                        string tempTicket = theUploadResult.Url.Substring(tempIndex + 2);

                        // A non-empty DAREPwd swaps the raw input for a DataAtRestStream built on
                        // it, so the ticketed upload reads the wrapped stream instead.
                        if (!string.IsNullOrEmpty(theUploadResult.DAREPwd))
                        {
                            //Switch the original input stream with the DAREStream that encrypts it
                            inputStream = new DataAtRestStream(theUploadResult.DAREPwd, inputStream);
                        }

                        // The byte count passed here is spostRequest.m_FileDataSize, not
                        // inputLength, so an x_glad_size override does not change how much is
                        // read.
                        FAILED_REASON result = FilePutUploadHandler.UploadFilebyTicket(tempTicket, inputStream, spostRequest.m_FileDataSize, pSessionId, null, null);
                        if (FAILED_REASON.SUCCESS != result)
                        {
                            m_Perf.EndRequest(true, 0);
                            context.Response.StatusCode = 500;
                            
                            // Failure reasons map to status codes: SECURITY_PERM gives 403,
                            // QUOTA_ACCESS 422, STREAM_TOO_BIG 413, and anything else stays 500.
                            if (result == FAILED_REASON.SECURITY_PERM)
                                context.Response.StatusCode = 403;
                            else if (result == FAILED_REASON.QUOTA_ACCESS)
                                context.Response.StatusCode = 422;
                            else if (result == FAILED_REASON.STREAM_TOO_BIG)
                                context.Response.StatusCode = 413;
                        }
                        else
                        {                            
                            m_Perf.EndRequest(false, inputLength);
                            
                            try
                            {
                                StorageUploadHelper.OnFileUploaded(context, token, fileDestinationPath, theUploadResult.ReportSizeChange, theUploadResult.NeedsReport, null, null, null);
                            }
                            catch (Exception )
                            {
                            }

                            // The pass-back runs only when both the request and the bytes exist.
                            // Its ticket is taken after "t=" in that request's URI.
                            if (passBackUploadResult != null && passBackByteArray != null)
                            {
                                tempIndex = passBackUploadResult.RequestUri.AbsoluteUri.IndexOf("t=");


                                if (!string.IsNullOrEmpty(theUploadResult.DAREPwd))
                                {
                                    // EncryptInplace modifies passBackByteArray itself, so the
                                    // array holds encrypted bytes from here on.
                                    DataAtRestEncryptor dareEnc = new DataAtRestEncryptor(theUploadResult.DAREPwd);
                                    dareEnc.EncryptInplace(passBackByteArray, 0, passBackByteArray.Length);
                                }
                                
                                if (tempIndex != -1)
                                {
                                    tempTicket = passBackUploadResult.RequestUri.AbsoluteUri.Substring(tempIndex + 2);
                                    user.FileSys.UploadFilebyTicket(tempTicket, passBackByteArray);
                                }
                            }
                        }

                        StorageProxiedPostUploadHandler.RemoveSessoion(pSessionId);
                        return;
                    }
                }

                // For uplink URLs the virtual path is everything after "file=", which is why the
                // offset is 5; any non-success result becomes a plain 500.
                if (theUploadResult.Url != null && (-1 != theUploadResult.Url.IndexOf("storage/uplink.up")))
                {
                    // No 501 as not found bug, handling local disk upload-single
                    int tempIndex = theUploadResult.Url.IndexOf("file=");
                    if (tempIndex != -1)
                    {
                        string tempVirPath = theUploadResult.Url.Substring(tempIndex + 5);

                        if (FAILED_REASON.SUCCESS != LocalStoreStreamManager.UploadAsProxyStream(tempVirPath, inputStream, spostRequest.m_FileDataSize))
                        {
                            m_Perf.EndRequest(true, 0);
                            context.Response.StatusCode = 500;
                        }
                        else
                        {
                            m_Perf.EndRequest(false, inputLength);

                            try
                            {
                                StorageUploadHelper.OnFileUploaded(context, token, fileDestinationPath, theUploadResult.ReportSizeChange, theUploadResult.NeedsReport, null, null, null);
                            }
                            catch (Exception)
                            { 
                            }

                            if (passBackUploadResult != null && passBackByteArray != null)
                            {
                                // The pass-back ticket is again the text after "t=" in the
                                // pass-back request URI, reusing tempVirPath to hold it.
                                tempIndex = passBackUploadResult.RequestUri.AbsoluteUri.IndexOf("t=");
                                if (tempIndex != -1)
                                {
                                    tempVirPath = passBackUploadResult.RequestUri.AbsoluteUri.Substring(tempIndex + 2);
                                    user.FileSys.UploadFilebyTicket(tempVirPath, passBackByteArray);
                                }
                            }
                        }

                        StorageProxiedPostUploadHandler.RemoveSessoion(pSessionId);
                        return;
                    }
                }

                //Beginning of Generic Relay Code
                int timeoutBeforeChange = theRequest.Timeout;
                // Raises the relay request's timeout to 86,400,000 ms, which is 24 hours, so large
                // uploads are not cut off.
                theRequest.Timeout = 86400000;

                // Disposing the request stream ends the outgoing body. The copy is bounded by
                // m_FileDataSize and reports progress under pSessionId, with encryption applied on
                // the way through when DAREPwd is set.
                using (Stream myStream = theRequest.GetRequestStream())
                {

                    if (!string.IsNullOrEmpty(theUploadResult.DAREPwd))
                    {
                        DataAtRestStream dareStream = new DataAtRestStream(theUploadResult.DAREPwd, inputStream);
                        StorageUploadHelper.CopyStream(dareStream, myStream, spostRequest.m_FileDataSize, pSessionId, null, null);
                    }
                    else
                    {
                        StorageUploadHelper.CopyStream(inputStream, myStream, spostRequest.m_FileDataSize, pSessionId, null, null);
                    }
                } //Terminate the bufferless stream


                // Only 200 or 201 count as success. Error statuses that WebRequest raises as
                // WebException go to the outer catch rather than the else branch.
                using (WebResponse webResponse = theRequest.GetResponse())
                {
                    HttpWebResponse httpResponse = (HttpWebResponse)webResponse;

                    if (httpResponse.StatusCode == HttpStatusCode.OK || httpResponse.StatusCode == HttpStatusCode.Created)
                    {

                        m_Perf.EndRequest(false, inputLength);

                        m_Response.StatusCode = 200;

                        // This overwrites the 200 set just above, because m_Response and
                        // context.Response are the same object, so the client sees the storage
                        // reply's code.
                        context.Response.StatusCode = (int)httpResponse.StatusCode;
                        context.Response.Write("Upload succeed");

                        try
                        {
                            StorageUploadHelper.OnFileUploaded(context, token, fileDestinationPath, theUploadResult.ReportSizeChange, theUploadResult.NeedsReport, null, null, null);
                        }
                        catch (Exception)
                        {                            
                        }

                        // Unlike the ticketed routes, the pass-back here is sent over
                        // passBackUploadResult's own request stream. A WebException turns the
                        // reply into "Upload failed" with 500, even though the main file was
                        // already stored.
                        if (passBackUploadResult != null)
                        {
                            try
                            {
                                Stream passBackStream = passBackUploadResult.GetRequestStream();

                                if (!string.IsNullOrEmpty(theUploadResult.DAREPwd))
                                {
                                    DataAtRestEncryptor dareEnc = new DataAtRestEncryptor(theUploadResult.DAREPwd);
                                    dareEnc.EncryptInplace(passBackByteArray, 0, passBackByteArray.Length);
                                }

                                passBackStream.Write(passBackByteArray, 0, passBackByteArray.Length);
                                passBackStream.Flush();

                                using (WebResponse passBackResponse = passBackUploadResult.GetResponse())
                                {                                    
                                    HttpWebResponse passBackHttpResponse = (HttpWebResponse)passBackResponse;
                                    System.Diagnostics.Trace.WriteLine("failed : " + passBackHttpResponse.StatusCode);
                                }
                            }
                            catch (WebException )
                            {                                
                                context.Response.Write("Upload failed");
                                m_Response.StatusCode = 500;
                            }
                        }
                    }
                    else
                    {
                        m_Perf.EndRequest(true, 0);

                        context.Response.Write("Upload failed");
                        m_Response.StatusCode = 500;
                    }
                }

                // Reached after the relay whether it succeeded or not, so the progress entry is
                // cleared on both outcomes.
                StorageProxiedPostUploadHandler.RemoveSessoion(pSessionId);
                return;
            }
            catch (Exception exc)
            {
                // Records the failure and rethrows. The progress entry for pSessionId is not
                // removed on this path.
                m_Perf.EndRequest(true, 0);

                throw exc;
            }

        }
    }
}
