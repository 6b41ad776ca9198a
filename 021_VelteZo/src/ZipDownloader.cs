/*
 * Serves a request that streams a storage folder to the client as a zip archive built on the fly
 * by ZipStream. ProcessRequest reads size limits, takes the folder from the f parameter, rejects
 * oversized folders through MultiDownloaderRequest.CheckFolderSize, sets download headers with
 * buffering off, then calls Download. Download pages through Storage_Dir listings, recurses into
 * subfolders and adds each file stream. Instance fields carry the running byte total and the
 * notice email details through that recursion, and the static RequestPerf counts requests,
 * requests in flight, failures and bytes across all instances.
 */
using System;
using System.Text;
using System.Web;
using System.IO;
using user;

namespace VelteZo
{
    /// <summary>
    /// Shared by every ZipDownloader through the static m_Perf. Both methods lock the one instance,
    /// so concurrent requests update the counters consistently. Pairing each BeginRequest with one
    /// EndRequest keeps m_RequestExecuting equal to the number of requests in flight.
    /// </summary>
    public class RequestPerf
    {
        public long m_RequestCount = 0;
        public long m_RequestExecuting = 0;

        /// <summary>
        /// Total bytes reported through EndRequest. For zip downloads this is
        /// ZipStream.GetCurrentRequestSize, which stops at the start of the central directory.
        /// </summary>
        public long m_NetworkUsage = 0;

        public long m_FailedCount = 0;

        public void BeginRequest()
        {
            BandwidthController.Touch();

            lock (this)
            {
                m_RequestCount++;
                m_RequestExecuting++;
            }
        }

        /// <summary>
        /// NetworkUsage is added even when failed is true, so bytes sent by a broken transfer still
        /// count.
        /// </summary>
        public void EndRequest(bool failed , long NetworkUsage)
        {
            lock (this)
            {
                m_RequestExecuting--;
                m_NetworkUsage += NetworkUsage;
                if (failed)
                    m_FailedCount++;
            }
        }
    }

    public class ZipDownloader : IHttpHandler
    {
        bool m_SendEmail = true;
        /// <summary>
        /// m_User, m_Files and m_DownloadUser are filled by Download from file streams that carry
        /// email details. The last such stream decides both user fields, and each such file name is
        /// appended to m_Files.
        /// </summary>
        string m_User = null;
        string m_Files = null;
        string m_DownloadUser = null;

        /// <summary>
        /// Byte cap on the sum of file lengths added by Download. ProcessRequest replaces it with
        /// the ZipDownloadSize setting times 1024*1024, and a value of 0 turns the cap off.
        /// </summary>
        long mMaxSize = 1572864000;
        /// <summary>
        /// Files larger than this are left out of the archive and named in its README, but only
        /// when their stream has no readable Position. MaxZippableFileSizeMB times 1024*1024
        /// overrides the value.
        /// </summary>
        long mMaxZippableFileSize = 104857600;

        /// <summary>
        /// Running sum of mLength for every file added, kept across all the recursive Download
        /// calls of one request.
        /// </summary>
        long mTotalSize = 0;

        /// <summary>
        /// Static, so one RequestPerf aggregates every request handled by the process.
        /// </summary>
        public static RequestPerf m_Perf = new RequestPerf();

        System.Web.HttpResponse m_Response = null;
        System.Web.HttpRequest m_Request = null;

        public void ProcessRequest(HttpContext context)
        {
            string value = null;
            m_Request = context.Request;
            m_Response = context.Response;
            // Every exit from the try block below, including its final catch, calls
            // m_Perf.EndRequest once to balance this call.
            m_Perf.BeginRequest();

            try
            {
                // A missing or unparsable setting leaves the default mMaxSize because the
                // exception is swallowed. For example, a value of 2000 gives 2000*1024*1024 =
                // 2097152000 bytes.
                string GlobalMaxDownload = ClusterSettings.GetSingleSetting("ZipDownloadSize", "cluster_settings");
                if (string.IsNullOrEmpty(GlobalMaxDownload) == false)
                    mMaxSize = long.Parse(GlobalMaxDownload) * 1024L * 1024L;
            }
            catch (Exception)
            { }

            String SizeValue = System.Configuration.ConfigurationManager.AppSettings["MaxZippableFileSizeMB"];
            if (string.IsNullOrEmpty(SizeValue) == false)
            {
                mMaxZippableFileSize = Convert.ToInt64(SizeValue) * 1024 * 1024;
            }

            try
            {
                string token = null;
                string vendorData = context.Request.Params["v"];
                string pvendorData = context.Request.Params["pv"];

                // The x-glad-token header is tried first, with the y-glad-token cookie as
                // fallback. A null token makes GetClientLib and Download build a share-token
                // client instead.
                token = context.Request.Headers["x-glad-token"];
                if (string.IsNullOrEmpty(token))
                {
                    System.Web.HttpCookie cookie = context.Request.Cookies["y-glad-token"];
                    if (cookie != null && string.IsNullOrEmpty(cookie.Value) == false)
                    {
                        token = cookie.Value;
                    }
                }

                if (string.IsNullOrEmpty(context.Request.Params["f"]) == false)
                {
                    // The f parameter carries ':' in place of '+' and '|' in place of '#', so both
                    // are mapped back before the path is used.
                    value = context.Request.Params["f"];
                    value = value.Replace(':', '+');
                    value = value.Replace('|', '#');
                }

                // Without f, a request that has a user token gets 400. A request without one
                // continues with an empty path, which getNameFromFile turns into the archive name
                // folder.zip.
                if (value == null)
                {
                    value = "";

                    if (string.IsNullOrEmpty(token) == false)
                    {
                        m_Perf.EndRequest(true, 0);

                        context.Response.AddHeader("Content-Type", "text/plain");

                        context.Response.Write("Please Set File");
                        context.Response.StatusCode = 400;
                        return;
                    }
                }

                // vpath is the last path segment and becomes the top folder inside the archive:
                // "/a/b/c" becomes "a/b/c" and then "c". A trailing slash, as in "a/b/", leaves
                // vpath empty, so entries start at the archive's top level.
                string vpath = value;
                if (vpath.StartsWith("/"))
                    vpath = vpath.Substring(1);
                int i = vpath.LastIndexOf('/');
                if (i != -1)
                    vpath = vpath.Substring(i + 1);

                // Kept only for the too-big notice email sent from Download.
                mPath = vpath;

                try
                {
                    long MaxSharedDownload = 1572864000;
                    long currFolderSize = 0;

                    // The same setting is read again here. This time a value that fails to parse
                    // throws into the catch below, and the client gets 403 with the exception
                    // text.
                    string TeamSize = ClusterSettings.GetSingleSetting("ZipDownloadSize", "cluster_settings");
                    if (string.IsNullOrEmpty(TeamSize) == false)
                        MaxSharedDownload = long.Parse(TeamSize) * 1024L * 1024L;

                    // A limit of 0 skips the up-front check. Otherwise a false result from
                    // CheckFolderSize ends the request with 413 before any archive bytes are sent.
                    if (MaxSharedDownload != 0)
                    {
                        WcfClientLibStorage aclient = GetClientLib(context, token);
                        if (MultiDownloaderRequest.CheckFolderSize(aclient, value, vpath, ref currFolderSize, MaxSharedDownload) == false)
                        {
                            m_Perf.EndRequest(true, 0);
                            context.Response.AddHeader("Content-Type", "text/plain");

                            context.Response.Write("$!$Folder size is too big to download, please contact your admin to increase the limit$!$");
                            context.Response.StatusCode = 413;
                            return;
                        }
                    }
                }
                catch (Exception EE)
                {
                    m_Perf.EndRequest(true, 0);
                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write("$!$" + EE.Message + "$!$");
                    context.Response.StatusCode = 403;
                    return;
                }

                // For example, f="/docs/report@m#2/" gives "report.zip", because getNameFromFile
                // drops the trailing slash, takes the last segment and cuts it at "@m#".
                string filename = getNameFromFile(value) + ".zip";

                // Firefox gets the filename* form, which declares UTF-8 explicitly. Other agents,
                // and requests with no User-Agent, get the URL-encoded name as a quoted filename.
                if (m_Request.UserAgent == null || m_Request.UserAgent.IndexOf("Firefox") == -1)
                    context.Response.AddHeader("Content-Disposition", "attachment;filename=\"" + System.Web.HttpUtility.UrlEncode(filename, System.Text.Encoding.UTF8) + "\";");
                else
                    context.Response.AddHeader("Content-Disposition", "attachment;filename*=UTF-8''" + System.Web.HttpUtility.UrlEncode(filename, System.Text.Encoding.UTF8) + ";");

                context.Response.AddHeader("Content-Type", StorageDownloadHandler.GetMimeType(filename));

                // With buffering off, each chunk that ZipStream flushes reaches the client at
                // once. The archive's total size is unknown up front, and no Content-Length is
                // set.
                context.Response.BufferOutput = false;
                context.Response.Buffer = false;

                ZipStream zip = new ZipStream(m_Response);

                // Any exception from Download skips zip.Close and goes to the outer catch, so no
                // central directory is written.
                Download(context, token, zip, value, vendorData, pvendorData, vpath);

                // Close adds the README for left-out files and writes the central directory. A
                // false result counts the request as failed, although the bytes were already sent.
                if (zip.Close())
                    m_Perf.EndRequest(false, zip.GetCurrentRequestSize());
                else
                    m_Perf.EndRequest(true, zip.GetCurrentRequestSize());

                try
                {
                    // One notice email listing all collected files is sent once the archive is
                    // complete. Its errors are ignored so they cannot change the finished
                    // response.
                    if (string.IsNullOrEmpty(m_User) == false && string.IsNullOrEmpty(m_DownloadUser) == false && string.IsNullOrEmpty(m_Files) == false)
                    {
                        user.EmailUtils.SendCustomerEmail(System.Guid.Empty, m_User, m_DownloadUser + " downloaded following files", m_Files, true, null, null);
                    }
                }
                catch (Exception)
                { }
            }
            catch (Exception)
            {
                // Headers and part of the archive may already have been sent, so no error status
                // can follow. Closing the response ends the connection and leaves the client with
                // a truncated archive.
                m_Perf.EndRequest(true, 0);
                m_Response.Close();   
            }
        }

        /// <summary>
        /// Builds the storage client used for the size check. A user token takes precedence.
        /// Otherwise the y-glad-sharetoken cookie is used with the optional y-glad-sharename and
        /// y-glad-email cookies, or, failing that, the same three values from headers. Download
        /// repeats this choice and also sets the vendor fields.
        /// </summary>
        private WcfClientLibStorage GetClientLib(HttpContext context, string token)
        {
            WcfClientLibStorage aclient = null;
            if (token != null)
            {
                aclient = new WcfClientLibStorage(token, null);
            }
            else
            {
                string share_token = null;
                HttpCookie cookie = context.Request.Cookies["y-glad-sharetoken"];
                string ShareToken = context.Request.Headers["y-glad-sharetoken"];

                if (cookie != null && string.IsNullOrEmpty(cookie.Value) == false)
                {
                    System.Web.HttpCookie name_cookie = context.Request.Cookies["y-glad-sharename"];
                    share_token = cookie.Value;
                    aclient = new WcfClientLibStorage();
                    aclient.y_glad_sharetoken = share_token;
                    if (name_cookie != null && string.IsNullOrEmpty(name_cookie.Value) == false)
                        aclient.y_glad_sharename = name_cookie.Value;

                    System.Web.HttpCookie email_cookie = context.Request.Cookies["y-glad-email"];
                    if (email_cookie != null && string.IsNullOrEmpty(email_cookie.Value) == false)
                        aclient.y_glad_email = email_cookie.Value;
                }
                else if (string.IsNullOrEmpty(ShareToken) == false)
                {
                    share_token = ShareToken;
                    aclient = new WcfClientLibStorage();
                    aclient.y_glad_sharetoken = share_token;

                    string name_cookieValue = context.Request.Headers["y-glad-sharename"];
                    if (string.IsNullOrEmpty(name_cookieValue) == false)
                        aclient.y_glad_sharename = name_cookieValue;

                    string email_cookieValue = context.Request.Headers["y-glad-email"];
                    if (string.IsNullOrEmpty(email_cookieValue) == false)
                        aclient.y_glad_email = email_cookieValue;
                }
            }

            aclient.UserEndPoint = user.LoadBalancer.GetCurrentNode().m_NameSpaceServer;

            try
            {
                // A failure to read the client IP is ignored here, whereas the same call in
                // Download lets it propagate.
                aclient.x_glad_fip = StorageUploadHelper.GetIPAddressString(context.Request);
            }
            catch (Exception)
            { }

            return aclient;
        }

        /// <summary>
        /// Adds the folder at Path to the archive under the name vpath, recursing into subfolders.
        /// Each Storage_Dir call returns Contents and a Marker, and the loop lists again with that
        /// Marker until it comes back empty. Each subfolder receives its own ItemVendorData as
        /// VendorData and this folder's VendorData as PVendorData.
        /// </summary>
        public void Download(HttpContext context, string token, ZipStream zip, string Path , String VendorData, String PVendorData , string vpath)
        {
            WcfClientLibStorage aclient = null;
            if (token != null)
            {
                aclient = new WcfClientLibStorage(token, null);
            }
            else
            {
                string share_token = null;
                HttpCookie cookie = context.Request.Cookies["y-glad-sharetoken"];

                string ShareToken = context.Request.Headers["y-glad-sharetoken"];

                if (cookie != null && string.IsNullOrEmpty(cookie.Value) == false)
                {
                    System.Web.HttpCookie name_cookie = context.Request.Cookies["y-glad-sharename"];
                    share_token = cookie.Value;
                    aclient = new WcfClientLibStorage();
                    aclient.y_glad_sharetoken = share_token;
                    if (name_cookie != null && string.IsNullOrEmpty(name_cookie.Value) == false)
                        aclient.y_glad_sharename = name_cookie.Value;

                    System.Web.HttpCookie email_cookie = context.Request.Cookies["y-glad-email"];
                    if (email_cookie != null && string.IsNullOrEmpty(email_cookie.Value) == false)
                        aclient.y_glad_email = email_cookie.Value;
                }
                else if (string.IsNullOrEmpty(ShareToken) == false)
                {
                    share_token = ShareToken;
                    aclient = new WcfClientLibStorage();
                    aclient.y_glad_sharetoken = share_token;

                    string name_cookieValue = context.Request.Headers["y-glad-sharename"];
                    if (string.IsNullOrEmpty(name_cookieValue) == false)
                        aclient.y_glad_sharename = name_cookieValue;

                    string email_cookieValue = context.Request.Headers["y-glad-email"];
                    if (string.IsNullOrEmpty(email_cookieValue) == false)
                        aclient.y_glad_email = email_cookieValue;
                }
            }

            aclient.UserEndPoint = user.LoadBalancer.GetCurrentNode().m_NameSpaceServer;


            string Marker = null;
            aclient.x_glad_vendor = VendorData;
            aclient.x_glad_pvendor = PVendorData;
            aclient.x_glad_fip = StorageUploadHelper.GetIPAddressString(context.Request);
            
            while (true)
            {
                // A null result, a failed result or null Contents throws and aborts the whole
                // archive through ProcessRequest's outer catch. The Reason is included when a
                // result exists.
                DirResult dres = aclient.Storage_Dir(Path, Marker, 0, false);

                //file in this folder, add file
                if (dres != null && dres.Success && dres.Contents != null)
                { 
                }
                else
                { 
                    if(dres != null)
                        throw new Exception("Failed to enumerate files:" + Path + "," + dres.Reason);
                    else
                        throw new Exception("Failed to enumerate files:" + Path);
                }

                // A page with no items writes vpath as an empty folder entry so empty folders
                // still appear in the archive. With an empty vpath the entry name is a lone
                // backslash.
                if (dres.Contents.Count == 0)
                {
                    zip.AddEmptyFolder(vpath, DateTime.Now);
                }

                foreach (FileNode fn in dres.Contents)
                {
                    // Paths are joined with '/', except that an empty Path or vpath yields just
                    // the key. Path "docs" with key "a.txt" gives "docs/a.txt", and an empty Path
                    // gives "a.txt".
                    string NewPath = Path + "/" + fn.Key;

                    string NewVPath = vpath + "/" + fn.Key;
                    if (string.IsNullOrEmpty(Path))
                    {
                        NewPath = fn.Key;
                    }
                    if (string.IsNullOrEmpty(vpath))
                    {
                        NewVPath = fn.Key;
                    }

                    if (fn.IsFolder == true)
                    {
                        // Folders named $$settings are never added to the archive.
                        if (fn.Key == "$$settings")
                            continue;

                        // The recursion shares mTotalSize and the email fields through the
                        // instance, so the size cap applies to the archive as a whole.
                        Download(context, token, zip, NewPath, fn.ItemVendorData, VendorData, NewVPath);
                    }
                    else
                    {
                        // The file stream is fetched through the incoming request rather than
                        // through aclient.
                        StreamObject istObj1 = StorageUploadHelper.GetDownloadStreamFromRequest(m_Request, NewPath);

                        Stream source = null;
                        if (istObj1 != null)
                            source = istObj1.mStream;

                        if (source == null)
                        {
                            throw new Exception("Failed to get file stream:" + NewPath);
                        }

                        // The domain and user ids of the latest stream go to ZipStream, which
                        // passes them to BandwidthController while copying.
                        zip.m_DomainId = istObj1.m_DomainId;
                        zip.m_UserId = istObj1.m_UserId;

                        if (string.IsNullOrEmpty(istObj1.EmailFile) == false &&
                            string.IsNullOrEmpty(istObj1.EmailUser) == false &&
                                 string.IsNullOrEmpty(istObj1.DownloadUser) == false)
                        {
                            m_User = istObj1.EmailUser;
                            m_DownloadUser = istObj1.DownloadUser;
                            if (istObj1.EmailFile.StartsWith("41ed6c26-d5f8-424f-a311-bb4ff88140e5/"))
                                istObj1.EmailFile = istObj1.EmailFile.Substring(74);

                            if (string.IsNullOrEmpty(m_Files))
                                m_Files = istObj1.EmailFile;
                            else
                            {
                                m_Files = m_Files + "\n\r<br/>" + istObj1.EmailFile;
                            }
                        }

                        // DateTime.Parse throws on an unreadable LastModified, and that aborts the
                        // archive.
                        DateTime dt = DateTime.Parse(fn.LastModified);

                        bool ToExclude = false;
                        try
                        {
                            // Reading Position throws for a stream that cannot seek. AddFile would
                            // buffer such a stream whole in memory, so one above
                            // mMaxZippableFileSize is closed instead and listed, with its length,
                            // in the README comment.
                            long pos = source.Position;
                        }
                        catch (Exception)
                        {
                            if (istObj1.mLength > mMaxZippableFileSize)
                            {
                                istObj1.Close();
                                zip.AddComment(NewVPath + " (" + istObj1.mLength + ")" + "\n");
                                ToExclude = true;
                            }
                        }

                        if (ToExclude == false)
                        {
                            // A failed AddFile may already have written part of the entry, so the
                            // archive cannot continue and the exception aborts it.
                            if (zip.AddFile(NewVPath, source, null, istObj1.mLength, dt, istObj1) == false)
                            {
                                istObj1.Close();
                                throw new Exception("Failed to write zip stream B");
                            }

                            mTotalSize += istObj1.mLength;
                        }
                        // The cap is checked after each file is written, so the archive can pass
                        // it by one file. With a cap of 100 bytes, files of 60 and 50 bytes are
                        // both sent before the total of 110 throws. The notice email is sent only
                        // if this last stream carried email details.
                        if (mTotalSize > mMaxSize && mMaxSize != 0)
                        {
                            if (string.IsNullOrEmpty(istObj1.EmailFile) == false &&
                                string.IsNullOrEmpty(istObj1.EmailUser) == false &&
                                 string.IsNullOrEmpty(istObj1.DownloadUser) == false)
                            {
                                user.EmailUtils.SendCustomerEmail(System.Guid.Empty, m_User, m_DownloadUser + " failed to download folder, too big", mPath, true, null, null);
                            }

                            throw new Exception("Exceed cluster wide limit");
                        }

                        istObj1.Close();
                    }
                }

                // An empty Marker means the last page has been listed.
                Marker = dres.Marker;
                if (string.IsNullOrEmpty(Marker))
                    break;
            }
        }

        string mPath = null;

        private static string getNameFromFile(string file)
        {
            if (file == null)
                return null;
            if (file == "/")
                return "unknown";

            if (string.IsNullOrEmpty(file))
                return "folder";

            string szFile = file;
            if (szFile.EndsWith("/"))
            {
                szFile = szFile.Substring(0, szFile.Length - 1);
            }

            int index = szFile.LastIndexOf("/");
            if (index < 0)
            {
                return szFile;
            }

            szFile = szFile.Substring(index + 1);
            index = szFile.LastIndexOf("@m#");
            if (index == -1)
                return szFile;

            return szFile.Substring(0, index);
        }

        /// <summary>
        /// Returns false because each instance holds per-request state such as m_Request,
        /// mTotalSize and the email fields, so ASP.NET creates a new instance for every request.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
