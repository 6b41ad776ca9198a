/*
 * Accepts an upload for a user's storage, either the first posted file or an image fetched from an
 * http or https address, and forwards it to the storage back end. ProcessRequest first turns a
 * one-time ticket into a token and user id. It then asks
 * StorageUploadHelper.CreateStorageUploadRequest for the destination, which also yields an
 * optional thumbnail request and bytes plus an UploadResult. The UploadResult picks the route: a
 * multipart plugin post, a file-server ticket, an uplink ticket, or streaming into the returned
 * web request. Each successful route reports the upload through OnFileUploaded, and the ticket and
 * streaming routes also send the thumbnail when one was prepared.
 */
using System;
using System.Diagnostics;
using System.IO;

using System.Runtime.Serialization.Json;
using System.Web;

using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Web.UI;

using user;

namespace VelteZo
{
    /// <summary>
    /// A new instance serves each request because IsReusable is false, so the request and response
    /// fields hold only the current request's objects.
    /// </summary>
    public class StorageBufferedPostUploadHandler : IHttpHandler
    {
        HttpResponse m_Response;
        HttpRequest m_Request;
        const int m_MaxChunkSize = 16354;

        public bool IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// Whether an upload may take its content from the image address that a web editor (Pixlr, Aviary)
        /// hands back: http or https, on a host none of whose addresses is this machine's or its network's
        /// (loopback, private, shared, link-local, unique-local or unspecified), so that no local file and no
        /// internal service is read into the user's storage.
        /// </summary>
        public static bool IsWebImageUrl(Uri Url)
        {
            // Only the two web schemes pass; file, ftp and any other scheme are refused before any
            // name lookup.
            if (Url.Scheme != Uri.UriSchemeHttp && Url.Scheme != Uri.UriSchemeHttps)
                return false;
            // Every address the host resolves to is checked, and a single internal address is
            // enough to refuse. An IP literal resolves to itself, and a lookup that returns no
            // addresses leaves the loop empty, so the address is accepted.
            foreach (IPAddress address in Dns.GetHostAddresses(Url.DnsSafeHost))
            {
                IPAddress a = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
                byte[] b = a.GetAddressBytes();
                // Refuses loopback (127.x for IPv4 via IsLoopback), link-local fe80::/10,
                // site-local fec0::/10, the unspecified :: and unique-local fc00::/7. For
                // unique-local, masking the first byte with 0xfe maps both 0xfc and 0xfd to 0xfc.
                if (IPAddress.IsLoopback(a) || a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || a.Equals(IPAddress.IPv6Any) || (b.Length == 16 && (b[0] & 0xfe) == 0xfc))
                    return false;
                // Refuses the IPv4 ranges 0/8, 10/8, 100.64/10, 169.254/16, 172.16/12 and
                // 192.168/16. For 100.64/10 the second byte must be 64–127, e.g. 100.100.x.x gives
                // 100 & 0xc0 = 64. For 172.16/12 it must be 16–31, e.g. 20 & 0xf0 = 16.
                if (b.Length == 4 && (b[0] == 0 || b[0] == 10 || (b[0] == 100 && (b[1] & 0xc0) == 64) || (b[0] == 169 && b[1] == 254)
                    || (b[0] == 172 && (b[1] & 0xf0) == 16) || (b[0] == 192 && b[1] == 168)))
                    return false;
            }
            // Reached only when no resolved address fell in a refused range.
            return true;
        }

        public void ProcessRequest(HttpContext context)
        {
            bool hasProcessed = false;
            Stream inputStream = null;

            try
            {
                // Both names refer to the same response object, so status writes through
                // m_Response and through context.Response affect the same reply.
                m_Request = context.Request;
                m_Response = context.Response;

                HttpPostedFile file = null;
                Stream initialStream = null;
                long fileSize = 0;
                // Only the first posted file is used. With no file, the stream stays null and the
                // size 0 unless an image address supplies them below.
                if ((context.Request.Files != null) && (context.Request.Files.Count > 0))
                {
                    file = context.Request.Files[0];
                    initialStream = file.InputStream;
                    fileSize = file.ContentLength;
                }


                // Params merges query string, form, cookies and server variables, so tid and image
                // may come from any of these.
                string fileTid = context.Request.Params["tid"];
                string imageUrl = context.Request.Params["image"];

                string token = null;
                string userGuId = null;


                if (!string.IsNullOrEmpty(fileTid))
                {
                    // The ticket setting is looked up by tid; a missing value answers 401 with the
                    // body Expired.
                    string oneTicket = user.ClusterSettings.GetSingleSetting(fileTid, "one_time_ticket");
                    if (string.IsNullOrEmpty(oneTicket))
                    {
                        context.Response.AddHeader("Content-Type", "text/plain");
                        context.Response.Write("Expired");
                        context.Response.StatusCode = 401;
                        return;
                    }
                    // The setting is newline-separated and needs at least three parts. Part 0 is
                    // the token and part 1 the user id, e.g. "tok\nguid\nx" gives token "tok" and
                    // user "guid". Fewer parts is treated like a missing ticket.
                    string[] oneTicketArray = oneTicket.Split('\n');
                    if (oneTicketArray.Length < 3)
                    {
                        context.Response.AddHeader("Content-Type", "text/plain");
                        context.Response.Write("Expired");
                        context.Response.StatusCode = 401;
                        return;
                    }
                    userGuId = oneTicketArray[1];
                    token = oneTicketArray[0];
                }

                
                // Without a tid no token is ever set, so every such request ends here with 401.
                if (string.IsNullOrEmpty(token))
                {
                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write("Please Set Cookie");
                    context.Response.Status = "401 Unauthorized";
                    context.Response.StatusCode = 401;
                    return;
                }

                context.Items["x-glad-token"] = token;
               

                // server to server file upload
                if (!string.IsNullOrEmpty(imageUrl))
                {
                    // An image address replaces any posted file as the source. WebRequest.Create
                    // throws on an address it cannot parse, and a refused address throws "bad
                    // image"; both reach the outer catch before any GET is sent.
                    WebRequest webRequest = System.Net.WebRequest.Create(imageUrl);
                    if (!IsWebImageUrl(webRequest.RequestUri))
                        throw new Exception("bad image");
                    webRequest.Method = "GET";
                    WebResponse imageWebResponse = webRequest.GetResponse();
                    initialStream = imageWebResponse.GetResponseStream();
                    // ContentLength is -1 when the remote server sends no length, and that value
                    // is what the size item and the upload calls then receive.
                    fileSize = imageWebResponse.ContentLength;
                }


                //Regular file to create on the destination site
                Stream fileInputStream = initialStream;
                context.Items["x-glad-size"] = fileSize.ToString();
                context.Items["x-glad-original-size"] = "0";

                WebRequest webRequestForThumb = null;
                byte[] thumbnailBytes = null;
                UploadResult uploadResult = null;
                // Returns the upload request, or null when the content goes elsewhere or is
                // refused. The out values carry the thumbnail request and bytes and the
                // UploadResult that steer every branch below.
                WebRequest webRequestForUpload = StorageUploadHelper.CreateStorageUploadRequest(context, token, userGuId, fileSize, out webRequestForThumb, out thumbnailBytes, out uploadResult);
                if (webRequestForUpload == null)
                {
                    // A successful result with next step nfs_plugin means the file is posted as
                    // multipart to the location in the result, and the using disposes the source
                    // stream afterwards. Every other null-request case answers 401 with the
                    // result's reason.
                    if(uploadResult.Success  && uploadResult.NextStep == NEXT_STEP.nfs_plugin.ToString())
                    {
                        using (fileInputStream)
                        {
                           StorageUploadHelper.MultipartPost(uploadResult, fileInputStream, fileSize);
                        }
                        // A failure while reporting the upload is swallowed, so a stored file
                        // still answers 200.
                        try
                        {
                            StorageUploadHelper.OnFileUploaded(context, token, userGuId, uploadResult.ReportSizeChange, uploadResult.NeedsReport, null, null, null);
                        }
                        catch (Exception) { }
                        context.Response.StatusCode = 200;
                    }
                    else
                    {
                        context.Response.AddHeader("Content-Type", "text/plain");
                        if(uploadResult!=null) context.Response.Write(uploadResult.Reason);
                        m_Response.StatusDescription = "Access is denied";
                        context.Response.StatusCode = 401;
                    }
                    return;
                }

                // File-server route: the ticket is the text after the first "t=", e.g.
                // ".../storage/filesvr.up?t=ab12" gives "ab12". If there is no "t=", this branch
                // does nothing and the checks below run.
                if (uploadResult.Url!=null && (-1 != uploadResult.Url.IndexOf("storage/filesvr.up")))
                {
                  
                   int tIndex = uploadResult.Url.IndexOf("t=");
                   if (tIndex != -1)
                   {
                       string ticket = uploadResult.Url.Substring(tIndex + 2);


                       if (!string.IsNullOrEmpty(uploadResult.DAREPwd))
                       {
                           
                           // With a data-at-rest password, the source passes through a
                           // DataAtRestStream built from that password during the ticket upload.
                           initialStream = new DataAtRestStream(uploadResult.DAREPwd, initialStream);
                       }

                       FAILED_REASON result = FilePutUploadHandler.UploadFilebyTicket(ticket, initialStream, fileSize, null, null, null);

                       // Any result other than SUCCESS answers 428, and the body is the enum
                       // value's name.
                       if (FAILED_REASON.SUCCESS != result)
                       {
                           context.Response.StatusCode = 428;
                           context.Response.Write(result);
                       }
                       else
                       {
                           
                           try
                           {
                               StorageUploadHelper.OnFileUploaded(context, token, userGuId, uploadResult.ReportSizeChange, uploadResult.NeedsReport, null, null, null);
                           }
                           catch (Exception) { }
                           //If thumbnail needs to be uploaded, then upload it
                           if ((webRequestForThumb != null) && (thumbnailBytes != null))
                           {
                               // The thumbnail ticket is taken from its request address the same
                               // way, after the first "t=".
                               tIndex = webRequestForThumb.RequestUri.AbsoluteUri.IndexOf("t=");
                               
                               //thumbnail encryption
                               if (!string.IsNullOrEmpty(uploadResult.DAREPwd))
                               {
                                   // The thumbnail array is run through the encryptor in place
                                   // with the same password, so afterwards it no longer holds the
                                   // original bytes.
                                   DataAtRestEncryptor encryptor = new DataAtRestEncryptor(uploadResult.DAREPwd);
                                   encryptor.EncryptInplace(thumbnailBytes, 0, thumbnailBytes.Length);
                               }

                               if (tIndex != -1)
                               {
                                   ticket = webRequestForThumb.RequestUri.AbsoluteUri.Substring(tIndex + 2);
                                   FileSys.UploadFilebyTicket(ticket, thumbnailBytes);
                               }
                           }
                       }
                       // Returns whether or not a thumbnail was sent, so the generic streaming
                       // below never runs for this route.
                       return;
                   }//t!= -1
                }



                // Uplink route, following the same pattern, but the ticket follows "file=", so the
                // offset is 5, e.g. "...uplink.up?file=k9" gives "k9".
                if (uploadResult.Url != null && (-1 != uploadResult.Url.IndexOf("storage/uplink.up")))
                {

                    int tIndex = uploadResult.Url.IndexOf("file=");
                    if (tIndex != -1)
                    {
                        string ticket = uploadResult.Url.Substring(tIndex + 5);



                        FAILED_REASON result = LocalStoreStreamManager.UploadAsProxyStream(ticket, initialStream, fileSize);

                        if (FAILED_REASON.SUCCESS != result)
                        {
                            context.Response.StatusCode = 428;
                            context.Response.Write(result);
                        }
                        else
                        {

                            try
                            {
                                StorageUploadHelper.OnFileUploaded(context, token, userGuId, uploadResult.ReportSizeChange, uploadResult.NeedsReport, null, null, null);
                            }
                            catch (Exception)
                            { }

                            //If thumbnail needs to be uploaded, then upload it
                            if ((webRequestForThumb != null) && (thumbnailBytes != null))
                            {
                                tIndex = webRequestForThumb.RequestUri.AbsoluteUri.IndexOf("t=");
                                if (tIndex != -1)
                                {
                                    ticket = webRequestForThumb.RequestUri.AbsoluteUri.Substring(tIndex + 2);
                                    FileSys.UploadFilebyTicket(ticket, thumbnailBytes);
                                }
                            }
                        }
                        return;
                    }//t!= -1
                }

                
                int originalTimeout = webRequestForUpload.Timeout;
                // 24 * 60 * 60000 ms is 86,400,000 ms, one day, so long uploads are not cut off at
                // the usual limit.
                webRequestForUpload.Timeout = 24 * 60 * 60000; //default is 100000 

                // The body is copied with fileSize as its length, through a DataAtRestStream when
                // a password is set. Disposing the request stream ends the body before the
                // response is read.
                using (Stream requestStream = webRequestForUpload.GetRequestStream())
                {
                    if (!string.IsNullOrEmpty(uploadResult.DAREPwd))
                    {
                       
                        DataAtRestStream daReStream = new DataAtRestStream(uploadResult.DAREPwd, fileInputStream);
                        StorageUploadHelper.CopyStream(daReStream, requestStream, fileSize);
                    }
                    else
                    {
                        StorageUploadHelper.CopyStream(fileInputStream, requestStream, fileSize);
                    }
                   
                }

                WebResponse webResponse = null;
                // Only 200 or 201 from storage counts as success, and that status is echoed to the
                // client. Any other status gives 500 with Upload failed.
                using (webResponse = webRequestForUpload.GetResponse())
                {
                    HttpWebResponse httpWebResponse = (HttpWebResponse)webResponse;
                    if ((httpWebResponse.StatusCode == HttpStatusCode.OK) || (httpWebResponse.StatusCode == HttpStatusCode.Created))
                    {
                        // Both fields point to one response, so the next line's copy of the
                        // storage status is the value that stays.
                        m_Response.StatusCode = (int)HttpStatusCode.OK;
                        context.Response.StatusCode = (int)httpWebResponse.StatusCode;
                        context.Response.Write("Upload succeed");

                        try
                        {
                            StorageUploadHelper.OnFileUploaded(context, token, userGuId, uploadResult.ReportSizeChange, uploadResult.NeedsReport, null, null, null);
                        }
                        catch (Exception) { }

                        //If thumbnail needs to be uploaded, then upload it
                        if (webRequestForThumb != null)
                        {
                            // A WebException while sending the thumbnail turns the reply into 500
                            // and appends Upload failed after the Upload succeed text already
                            // written. Other exceptions go to the outer catch.
                            try
                            {
                                Stream thumbRequestStream = webRequestForThumb.GetRequestStream();

                                if (!string.IsNullOrEmpty(uploadResult.DAREPwd))
                                {
                                    DataAtRestEncryptor encryptor = new DataAtRestEncryptor(uploadResult.DAREPwd);
                                    encryptor.EncryptInplace(thumbnailBytes, 0, thumbnailBytes.Length);
                                }

                                thumbRequestStream.Write(thumbnailBytes, 0, thumbnailBytes.Length);
                                thumbRequestStream.Flush();

                                // Reading the response completes the thumbnail request; its status
                                // is only traced.
                                using (WebResponse thumbResponse = webRequestForThumb.GetResponse())
                                {
                                    HttpWebResponse thumbHttpWebResponse = (HttpWebResponse)thumbResponse;
                                    System.Diagnostics.Trace.WriteLine("failed : " + thumbHttpWebResponse.StatusCode);
                                }
                            }
                            catch (WebException)
                            {
                                context.Response.Write("Upload failed");
                                m_Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                            }
                        }
                    }
                    else
                    {
                        context.Response.Write("Upload failed");
                        m_Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (inputStream != null)
                {
                    inputStream.Close();
                    inputStream.Dispose();
                }
            }
        }
    }
}
