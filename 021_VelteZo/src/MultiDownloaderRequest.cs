/*
 * Creates the ticket that MultiDownloader later redeems. It decodes the Base64 "list" form field
 * into the item list, checks the caller and the total size, stores the text under a new Guid key
 * in the "multidownload_ticket" section and writes the key as the response body. A token from the
 * header or cookie is validated through AccessTicket. A caller with only a share-token cookie
 * skips that check, and the cookie value is used as the token for folder listings. AllowDownload
 * sums file sizes and walks folders with CheckFolderSize. On refusal it writes a message starting
 * with "[*]" and leaves the status at its default. The caller can therefore tell refusal apart
 * from a Guid key by that prefix.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using user;
using System.IO.Compression;

namespace VelteZo
{
    public class MultiDownloaderRequest : IHttpHandler
    {
        private HttpResponse m_Response;
        private HttpRequest m_Request;
        public void ProcessRequest(HttpContext context)
        {
            m_Request = context.Request;
            m_Response = context.Response;

            try
            {
                // A missing or non-Base64 "list" throws, and the catch closes the response without
                // a message.
                string param = context.Request.Form["list"];

                byte[] filenameByte = Convert.FromBase64String(param);
                param = System.Text.Encoding.UTF8.GetString(filenameByte);

                string token = context.Request.Headers["x-glad-token"];
                if (string.IsNullOrEmpty(token))
                {
                    HttpCookie cookie = context.Request.Cookies["y-glad-token"];
                    if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
                    {
                        token = cookie.Value;
                    }
                }

                if (string.IsNullOrEmpty(token))
                {
                    HttpCookie cookie = context.Request.Cookies["y-glad-sharetoken"];
                    string sharetoken = context.Request.Headers["y-glad-sharetoken"];
                    // The share-cookie path stores a ticket without calling AccessTicket.
                    if (cookie != null && !string.IsNullOrEmpty(cookie.Value))
                    {
                        context.Response.AddHeader("Content-Type", StorageDownloadHandler.GetMimeType("a.txt"));
                        context.Response.BufferOutput = false;
                        context.Response.Buffer = false;

                        if (!AllowDownload(param, context.Response, cookie.Value))
                            return;

                        // A new Guid is made for each call, so the same list submitted twice gets
                        // two separate tickets.
                        Guid d = Guid.NewGuid();
                        string key = d.ToString();
                        user.ClusterSettings.AddOrUpdateSetting(key, param, "multidownload_ticket");

                        context.Response.Write(key);
                        return;
                    }


                    context.Response.AddHeader("Content-Type", "text/plain");
                    context.Response.Write("Access is denied.");
                    context.Response.StatusCode = 403;
                    return;
                }

                GuidResult result = AccessTicket.GetUserGuidByIdentityTicket(token);
                // A null result or Success false ends the request with 403 before any size check.
                if (result == null || result.Success == false)
                {
                    m_Response.StatusCode = 403;
                    context.Response.Write("Token is not valid");
                    return;
                }

                context.Response.AddHeader("Content-Type", StorageDownloadHandler.GetMimeType("a.txt"));
                context.Response.BufferOutput = false;
                context.Response.Buffer = false;

                // AllowDownload writes its own message when it refuses, so this path only returns.
                if (!AllowDownload(param, m_Response, token))
                    return;

                Guid newGuid = Guid.NewGuid();
                string newKey = newGuid.ToString();
                user.ClusterSettings.AddOrUpdateSetting(newKey, param, "multidownload_ticket");

                context.Response.Write(newKey);
            }
            catch (Exception ex)
            {
                m_Response.Close();
            }
        }

        /// <summary>
        /// Returns true when the summed size stays within the cap. A "ZipDownloadSize" of 0 allows
        /// the request without listing anything. Parse and listing errors are caught, written as
        /// "[*]" plus the message, and return false.
        /// </summary>
        private bool AllowDownload(String Para, HttpResponse Response, string token)
        {
            try
            {
                long maxSize = 1500L * 1024 * 1024;
                long currentSize = 0;
                String size = ClusterSettings.GetSingleSetting("ZipDownloadSize", "cluster_settings");
                // The setting is in MB, as in MultiDownloader, with 1500 MB when it is unset.
                if (!string.IsNullOrEmpty(size)) maxSize = long.Parse(size) * 1024 * 1024;

                if (maxSize == 0) //unlim
                    return true;

                // Every line is scanned, including the base line at index 0. Lines need three
                // fields here, name, folder flag and size, so the base line is skipped. With base
                // "/docs", the line "a.txt\t0\t100" adds 100, and "sub\t1\t0" walks "/docs/sub".
                string[] details = Para.Split('\n');
                foreach(string detail in details)
                {
                    string[] split = detail.Split('\t');
                    if (split.Length < 3)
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
                    if (split[1] == "1") //Folder
                    {
                        // Folder contents add to the same currentSize, so files and folders share
                        // one total.
                        if (!CheckFolderSize(token, path, split[0],  ref currentSize, maxSize))
                        {
                            Response.Write("[*]File size is too big to download, please contact your admin to increase the limit");
                            return false;
                        }
                        continue;
                    }
                    // The size is taken from the third field as sent, and a non-numeric value
                    // throws into the catch.
                    currentSize += long.Parse(split[2]);
                    if (currentSize > maxSize)
                    {
                        Response.Write("[*]File size is too big to download, please contact your admin to increase the limit");
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Response.Write("[*]" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Adds the size of every file under Path to CurrentSize through the ref parameter, across
        /// all pages and subfolders. It returns false as soon as the sum exceeds MaxSize, and it
        /// throws if a listing fails. This overload creates a new client for each folder level.
        /// </summary>
        public static bool CheckFolderSize(String token, string Path, string vpath, ref long CurrentSize, long MaxSize)
        {
            WcfClientLibStorage client = new WcfClientLibStorage(token);

            client.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;

            string currentMarker = null;

            while (true)
            {
                user.DirResult ret = client.Storage_Dir(Path, currentMarker, 0, false);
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
                        if (!CheckFolderSize(token, srcChildPath, vChildPath, ref CurrentSize, MaxSize))
                            return false;
                        continue;
                    }

                    // The check runs after each file, so enumeration stops at the first file that
                    // crosses the cap.
                    CurrentSize += node.Size; //in bytes
                    if (CurrentSize > MaxSize)
                    {
                        return false;
                    }
                }

                currentMarker = ret.Marker;
                if (string.IsNullOrEmpty(currentMarker))
                    break;
            }

            return true;
        }

        /// <summary>
        /// Same walk as the token overload, but one client is reused through every level of
        /// recursion. Its UserEndPoint is reset on each call.
        /// </summary>
        public static bool CheckFolderSize(WcfClientLibStorage client, string Path, string vpath, ref long CurrentSize, long MaxSize)
        {
            client.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;

            string currentMarker = null;

            while (true)
            {
                user.DirResult ret = client.Storage_Dir(Path, currentMarker, 0, false);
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
                        if (!CheckFolderSize(client, srcChildPath, vChildPath, ref CurrentSize, MaxSize))
                            return false;
                        continue;
                    }

                    CurrentSize += node.Size; //in bytes
                    if (CurrentSize > MaxSize)
                    {
                        return false;
                    }
                }

                currentMarker = ret.Marker;
                if (string.IsNullOrEmpty(currentMarker))
                    break;
            }

            return true;
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
