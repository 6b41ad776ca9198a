/*
 * Streams a set of stored files and folders to the client as one zip archive, redeeming a ticket
 * that was saved earlier in the "multidownload_ticket" cluster settings section. ProcessRequest
 * reads the size limits, requires the "f" ticket id and a token or share cookie, and sets the
 * download headers. It then walks the ticket lines: folder lines go to Download, which pages
 * through the listing and recurses, and file lines go to DownloadFile, which adds one entry to the
 * shared ZipStream. The instance fields carry the running byte total and the notification text
 * across these calls, so one handler instance serves one request. After the archive is closed, a
 * notification email is sent only when DownloadFile has collected all three notification fields.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web;
using user;

namespace VelteZo
{
    /// <summary>
    /// MultiDownload
    /// </summary>
    public class MultiDownloader : IHttpHandler
    {
        /// <summary>
        /// Set by DownloadFile from each file's email fields. The completion email goes out only if
        /// all three are non-empty once every entry has been written.
        /// </summary>
        private string m_User = null;
        private string m_Files = null;
        private string m_DownloadUser = null;

        private HttpResponse m_Response;
        private HttpRequest m_Request;


        /// <summary>
        /// This object is static, so every handler instance shares it. Each exit path of
        /// ProcessRequest calls EndRequest once, with true on failure, to match the BeginRequest
        /// call.
        /// </summary>
        public static RequestPerf m_Perf = new RequestPerf(); 

        /// <summary>
        /// Cap in bytes on the sum of all file lengths, 1500 MB by default. The "ZipDownloadSize"
        /// setting overrides it, and a value of 0 turns the check in DownloadFile off.
        /// </summary>
        long mMaxSize = 1500L * 1024 * 1024;
        /// <summary>
        /// Files above this size, 100 MB by default, are left out only when their stream throws on
        /// Position.
        /// </summary>
        long mMaxZippableFileSize = 100 * 1024*1024;
        /// <summary>
        /// Running byte total across every DownloadFile call for this request.
        /// </summary>
        long mTotalSize = 0;

        public void ProcessRequest(HttpContext context)
        {
            string idlist = null;

            m_Request = context.Request;
            m_Response = context.Response;

            m_Perf.BeginRequest(); //Perf

            try
            {
                // The setting is in MB, so "2048" becomes 2048*1024*1024 = 2147483648 bytes. If
                // the value is missing or unparsable, the 1500 MB default stays, because the
                // exception is swallowed.
                string ms = ClusterSettings.GetSingleSetting("ZipDownloadSize", "cluster_settings");
                if (!string.IsNullOrEmpty(ms)) mMaxSize = long.Parse(ms)* 1024 * 1024;
            }
            catch (Exception ex)
            {
            }

            // This read sits outside the try blocks, so a non-numeric value makes Convert.ToInt64
            // throw out of ProcessRequest.
            string strmaxsize = System.Configuration.ConfigurationManager.AppSettings["MaxZippableFileSizeMB"]; 
            if (!string.IsNullOrEmpty(strmaxsize))
            {
                mMaxZippableFileSize = System.Convert.ToInt64(strmaxsize)*1024*1024;
            }

            try
            {
                if (!string.IsNullOrEmpty(context.Request.Params["f"]))
                {
                    // The ticket id is mapped before lookup, ':' to '+' and '|' to '#', so "a:b|c"
                    // becomes "a+b#c".
                    idlist = context.Request.Params["f"];
                    idlist = idlist.Replace(':', '+');
                    idlist = idlist.Replace('|', '#');
                }

                if (string.IsNullOrEmpty(idlist))
                {
                    m_Perf.EndRequest(true, 0); //perf
                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write("Please Set File");
                    context.Response.StatusCode = 400;
                    return;
                }

                string vendorData = context.Request.Params["v"];
                string pVendorData = context.Request.Params["pv"];

                // The token comes from the x-glad-token header, or failing that from the
                // y-glad-token cookie.
                string token = context.Request.Headers["x-glad-token"];
                if (string.IsNullOrEmpty(token))
                {
                    HttpCookie cookie = context.Request.Cookies["y-glad-token"];
                    if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
                    {
                        token = cookie.Value;
                    }
                }

                // With no token, the request goes on only if the y-glad-sharetoken cookie has a
                // value. Token then stays null for the calls below.
                if (string.IsNullOrEmpty(token))
                {

                    HttpCookie cookie = context.Request.Cookies["y-glad-sharetoken"];
                    string sharetoken = context.Request.Headers["y-glad-sharetoken"];
                    if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
                    {


                    }
                    else
                    {
                        m_Perf.EndRequest(true, 0); //perf
                        context.Response.AddHeader("Content-Type", "text/plain");
                        context.Response.Write("Access is denied.");
                        context.Response.StatusCode = 403;
                        return;
                    }

                }

                // Always "content.zip", whatever the ticket id is.
                String fname = getNameFromFile(idlist);

                bool bNull = string.IsNullOrEmpty(m_Request.UserAgent);
                // Firefox and Edge get the filename* form (UTF-8''). Every other agent, including
                // an empty one, gets a quoted URL-encoded name.
                bool bEdge = !bNull && m_Request.UserAgent.Contains("Edge");
                bool bFirefox = !bNull && m_Request.UserAgent.Contains("Firefox");
                if (bNull || !bFirefox && !bEdge)
                    context.Response.AddHeader("Content-Disposition", "attachment;filename=\"" + HttpUtility.UrlEncode(fname, Encoding.UTF8) + "\";");
                else
                    context.Response.AddHeader("Content-Disposition", "attachment;filename*=UTF-8''" + HttpUtility.UrlEncode(fname, Encoding.UTF8) + ";");

                context.Response.AddHeader("Content-Type", StorageDownloadHandler.GetMimeType(fname));
                // Buffering is off so the zip bytes go to the client as they are written. Headers
                // must therefore all be set before the first entry is added.
                context.Response.BufferOutput = false;
                context.Response.Buffer = false;


                // The value is the list text stored by MultiDownloaderRequest under this key. If
                // it is missing, the headers already added are cleared before the 403.
                string param = user.ClusterSettings.GetSingleSetting(idlist, "multidownload_ticket");
                if (string.IsNullOrEmpty(param))
                {
                    m_Perf.EndRequest(true, 0); //perf
                    context.Response.ClearHeaders();
                    context.Response.StatusCode = 403;
                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write("Access is denied: bad ticket");
                    return;
                }

                string[] details = param.Split('\n');

                ZipStream z = new ZipStream(m_Response);

                for (int i = 1; i < details.Length; i++)
                {
                    string[] split = details[i].Split('\t');
                    if (split.Length < 2)
                        continue;
                    string path;
                    if (details[0] == "/") 
                    {
                        path = split[0];
                    }
                    else
                    {
                        path = details[0] + "/" + split[0];
                    }
                       
                    // Flag "1" marks a folder. split[0] is the entry name inside the zip, so
                    // entries are relative to the base folder. Top-level files are stamped with
                    // the current time, while files inside folders get their LastModified.
                    if (split[1] == "1") //Folder
                        Download(token, z, path, vendorData, pVendorData, split[0]);
                    else 
                        DownloadFile(token, z, path, vendorData, pVendorData, split[0], System.DateTime.Now);
                }

                // Close's result decides whether perf records this request as a failure.
                if (z.Close()) //OK
                {
                    m_Perf.EndRequest(false, z.GetCurrentRequestSize()); //perf
                }
                else
                {
                    m_Perf.EndRequest(true, z.GetCurrentRequestSize()); //perf
                }

                //Notify the user is done
                try
                {
                    // A failure in the email is swallowed, because the archive has already been
                    // sent.
                    if (!string.IsNullOrEmpty(m_User) && !string.IsNullOrEmpty(m_DownloadUser) && !string.IsNullOrEmpty(m_Files))
                    {
                        EmailUtils.SendCustomerEmail(Guid.Empty, m_User, m_DownloadUser + " downloaded following files", m_Files, true, null, null);
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception ex)
            {
                // Any thrown failure lands here: a missing stream, the size cap, a listing error
                // or a write error. The response is closed without an error message after whatever
                // has already streamed.
                m_Perf.EndRequest(true, 0); //perf
                m_Response.Close();
            }
        }

        /// <summary>
        /// Opens one file, updates the zip's owner ids, the notification text and the byte total,
        /// strips the optional base path from the entry name, then adds the entry. It throws on a
        /// missing stream, an exceeded cap or a failed write, and ProcessRequest's catch ends the
        /// request.
        /// </summary>
        public void DownloadFile(String token, ZipStream zip, string Path, string VendorData, string PVendorData, string vpath, DateTime dt)
        {
            StreamObject obj = StorageUploadHelper.GetDownloadStreamFromRequest(m_Request, Path);
            if (obj == null || obj.mStream == null)
            {
                throw new Exception("Failed to get file stream:" + Path);
            }

            // These are overwritten for each file, so the zip ends up holding the last file's ids.
            zip.m_DomainId = obj.m_DomainId;
            zip.m_UserId = obj.m_UserId;


            if (!string.IsNullOrEmpty(obj.EmailFile) && !string.IsNullOrEmpty(obj.EmailUser) && !string.IsNullOrEmpty(obj.DownloadUser))
            {
                m_User = obj.EmailUser;
                m_DownloadUser = obj.DownloadUser;

                if (string.IsNullOrEmpty(m_Files))
                    m_Files = obj.EmailFile;
                else
                {
                    // File names in the email body are joined with "\n\r<br/>".
                    m_Files = m_Files + "\n\r<br/>"+ obj.EmailFile;
                }
            }

            // The file is counted before the check, so the file that crosses the cap aborts the
            // whole archive. With a 1500 MB cap and 1400 MB already added, a 200 MB file gives
            // 1600 > 1500, and the method throws.
            mTotalSize += obj.mLength;
            if (mTotalSize > mMaxSize && mMaxSize != 0)
            {
                if (!string.IsNullOrEmpty(obj.EmailFile) && !string.IsNullOrEmpty(obj.EmailUser) && !string.IsNullOrEmpty(obj.DownloadUser))
                {
                  EmailUtils.SendCustomerEmail(Guid.Empty, m_User, m_DownloadUser + " failed to download, too big", "", true, null, null);
                }
                throw new Exception("Exceed cluster wide limit");
            }

            string basePath = "";
            string vPath = vpath;
            try
            {
                // The optional "r" parameter is a Base64 UTF-8 base path. When "r" decodes to
                // "/docs" and vpath is "docs/a.txt", basePath becomes "docs" and vPath goes
                // "/a.txt" then "a.txt". A decode error is only traced, and vPath stays as vpath.
                if (!string.IsNullOrEmpty(m_Request.QueryString["r"]))
                {
                    byte[] myba = Convert.FromBase64String(m_Request.QueryString["r"]);
                    string sbasepath = Encoding.UTF8.GetString(myba);
                    if (!string.IsNullOrEmpty(sbasepath))
                    {
                        basePath = sbasepath;
                        if (basePath.StartsWith("/"))
                            basePath = basePath.Substring(1);
                        if (vpath.StartsWith(basePath))
                            vPath = vpath.Substring(basePath.Length);
                        if (vPath.StartsWith("/"))
                            vPath = vPath.Substring(1);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[MultiDownloader]DownloadFile: " + vpath + ",ex: " + ex.Message);
            }

            //Only do this for BOX.COM
            try
            {
                // Reading Position is a probe. A stream that throws on it counts as non-seekable,
                // and if it is larger than mMaxZippableFileSize it is not zipped. Only a comment
                // line such as "big.iso (209715200)" is added for it.
                long pos = obj.mStream.Position;
            }
            catch (Exception ex)
            {
                //backend (e.g. box.com) does not support seek
                if (obj.mLength > mMaxZippableFileSize)
                {
                    zip.AddComment(vPath + " (" + obj.mLength + ")" + "\n");
                    obj.Close();
                    return;
                }
            }

            // On a false result the stream is closed before the throw, so the caller's catch need
            // not close it.
            if (!zip.AddFile(vPath, obj.mStream, null, obj.mLength, dt, obj))
            {
                obj.Close();
                throw new Exception("Failed to write zip stream");
            }
            obj.Close();
        }

        /// <summary>
        /// Lists one folder through a storage client bound to the current node's namespace server,
        /// following Marker until it comes back empty. Subfolders recurse; files go to DownloadFile
        /// with their LastModified time. For each child, the node's ItemVendorData becomes
        /// VendorData and the current VendorData becomes PVendorData.
        /// </summary>
        public void Download(String token, ZipStream zip, string Path, string VendorData, string PVendorData, string vpath)
        {
            WcfClientLibStorage client = new WcfClientLibStorage(token);

            client.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;

            string currentMarker = null;
            client.x_glad_vendor = VendorData;
            client.x_glad_pvendor = PVendorData;


            while (true)
            {
                user.DirResult ret = client.Storage_Dir(Path, currentMarker, 0, false);
                // A failed listing throws, which ends the whole archive in ProcessRequest's catch.
                if (ret == null || ret.Success == false || ret.Contents == null)
                {
                    throw new Exception("Failed to enumerate files:" + Path);
                }

                foreach (FileNode node in ret.Contents)
                {
                    string srcChildPath = Path + "/" + node.Key;
                    string vChildPath = vpath + "/" + node.Key;

                    if (node.IsFolder)
                    {
                        Download(token, zip, srcChildPath, node.ItemVendorData, VendorData, vChildPath);
                    }
                    else
                    {
                        // DateTime.Parse uses the current culture, and an unparsable value throws.
                        DateTime dt = DateTime.Parse(node.LastModified);
                        DownloadFile(token, zip, srcChildPath, node.ItemVendorData, VendorData, vChildPath, dt);
                    }
                }

                currentMarker = ret.Marker;
                // An empty marker means the last page has been read.
                if (string.IsNullOrEmpty(currentMarker))
                    break;
            }
        }

        public bool IsReusable
        {
            get
            {
                // False because the instance fields hold per-request state.
                return false;
            }
        }



        static private String getNameFromFile(String file)
        {
            return ("content.zip"); //always get content.zip
        }
    }
}
