// Stand-in for the SharePoint Online client that SharePointOnlineWorker and the migration/backup tasks
// call; the class is not in this repository. It holds only the members the callers use and talks to
// the SharePoint REST API (/_api/web) with an OAuth access token from the storage's refresh token.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace user
{
    public class SharePointOnlineClient
    {
        readonly Uri m_Web;
        readonly string m_Library;
        readonly string m_UserName;
        string m_AccessToken;

        /// <param name="siteUrl">Site or library address, e.g. https://x.sharepoint.com/sites/s/Shared Documents.</param>
        /// <param name="refreshToken">The storage's OAuth refresh token.</param>
        public SharePointOnlineClient(string siteUrl, string refreshToken, string userName)
        {
            string root;
            m_Web = SharePointRestAPI.GetBaseUri(siteUrl, out root);
            m_Library = root;
            m_UserName = userName;
            OriginalRefreshToken = refreshToken;
            RefreshToken = refreshToken;
        }

        public string OriginalRefreshToken { get; private set; }

        /// <summary>The refresh token after the last token refresh; the caller stores it when it changed.</summary>
        public string RefreshToken { get; private set; }

        #region token and requests

        string AccessToken
        {
            get
            {
                if (m_AccessToken != null)
                    return m_AccessToken;

                OAuthToken token;
                OAuthError error;
                MicrosoftOAuth oauth = new MicrosoftOAuth(string.Empty, GetSetting("OneDriveBizClientId"), GetSetting("OneDriveBizClientSecret"), GetSetting("OneDriveBizCallBack"));
                if (!oauth.TryUseRefreshToken(RefreshToken, out token, out error) || token == null)
                    throw new WebException("[SharePointOnlineClient]token refresh failed: " + (error == null ? "" : error.Code + " " + error.Description));

                if (!string.IsNullOrEmpty(token.RefreshToken))
                    RefreshToken = token.RefreshToken;
                m_AccessToken = token.AccessToken;
                return m_AccessToken;
            }
        }

        static string GetSetting(string name)
        {
            string val = ClusterSettings.GetSingleSetting(name, "cluster_storage");
            return string.IsNullOrEmpty(val) ? ConfigurationManager.AppSettings[name] : val;
        }

        // Server-relative address of an item of the library, e.g. /sites/s/Shared Documents/a/b.txt.
        string ServerRelative(string path)
        {
            string p = SharePointRestAPI.EnsureTrailingSlash(m_Web.AbsolutePath) + m_Library;
            path = (path ?? "").Trim('/');
            return path.Length == 0 ? p : p + "/" + path;
        }

        string Api(string call)
        {
            return SharePointRestAPI.EnsureTrailingSlash(m_Web.AbsoluteUri) + "_api/web/" + call;
        }

        HttpWebRequest Create(string url, string method)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Accept = "application/json;odata=verbose";
            req.Headers["Authorization"] = "Bearer " + AccessToken;
            return req;
        }

        JObject GetJson(string url)
        {
            HttpWebRequest req = Create(url, "GET");
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
            {
                return (JObject)JObject.Parse(sr.ReadToEnd())["d"];
            }
        }

        bool Post(string url, string json, string httpMethod)
        {
            try
            {
                HttpWebRequest req = Create(url, "POST");
                if (httpMethod != null)
                {
                    req.Headers["X-HTTP-Method"] = httpMethod;
                    req.Headers["IF-MATCH"] = "*";
                }
                byte[] body = Encoding.UTF8.GetBytes(json ?? "");
                req.ContentType = "application/json;odata=verbose";
                req.ContentLength = body.Length;
                if (body.Length > 0)
                {
                    using (Stream rs = req.GetRequestStream())
                        rs.Write(body, 0, body.Length);
                }
                using (req.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException ex)
            {
                Trace.WriteLine("[SharePointOnlineClient]" + url + " failed: " + ex.Message);
                return false;
            }
        }

        // Runs the call on the item as a file, and as a folder when no file has that name.
        bool OnFileOrFolder(string path, string call, string json, string httpMethod)
        {
            string quoted = SharePointRestAPI.EscapePath(ServerRelative(path));
            return Post(Api("GetFileByServerRelativeUrl('" + quoted + "')" + call), json, httpMethod)
                || Post(Api("GetFolderByServerRelativeUrl('" + quoted + "')" + call), json, httpMethod);
        }

        string Ticket()
        {
            string ticket = AccessToken + "\n" + m_UserName + "\n" + DateTime.Now.ToString("s");
            return AccessTicket.Encrypt(ticket, 1).Replace('+', ':');
        }

        #endregion

        public DirResult ListDir(string path)
        {
            DirResult result = new DirResult();
            JObject folder = GetJson(Api("GetFolderByServerRelativeUrl('" + SharePointRestAPI.EscapePath(ServerRelative(path)) + "')?$expand=Folders,Files"));

            result.Contents = new List<FileNode>();
            foreach (JToken f in folder["Folders"]["results"])
            {
                // "Forms" holds the library's own pages, not user content.
                if (string.IsNullOrEmpty(path) && (string)f["Name"] == "Forms")
                    continue;
                FileNode node = new FileNode((string)f["Name"]);
                node.IsFolder = true;
                result.Contents.Add(node);
            }
            foreach (JToken f in folder["Files"]["results"])
            {
                FileNode node = new FileNode((string)f["Name"]);
                node.IsFolder = false;
                node.Size = (long)f["Length"];
                node.LastModified = (string)f["TimeLastModified"];
                result.Contents.Add(node);
            }
            result.Path = path;
            result.Success = true;
            return result;
        }

        public bool MkCol(string path)
        {
            JObject body = new JObject(new JProperty("__metadata", new JObject(new JProperty("type", "SP.Folder"))),
                                       new JProperty("ServerRelativeUrl", ServerRelative(path)));
            return Post(Api("folders"), body.ToString(), null);
        }

        /// <param name="recycle">true moves the item to the site's recycle bin, false deletes it.</param>
        public bool Delete(string path, bool recycle)
        {
            return recycle ? OnFileOrFolder(path, "/recycle()", null, null) : OnFileOrFolder(path, "", null, "DELETE");
        }

        public bool Rename(string path, string newPath)
        {
            string to = SharePointRestAPI.EscapePath(ServerRelative(newPath));
            string quoted = SharePointRestAPI.EscapePath(ServerRelative(path));
            return Post(Api("GetFileByServerRelativeUrl('" + quoted + "')/moveto(newurl='" + to + "',flags=1)"), null, null)
                || Post(Api("GetFolderByServerRelativeUrl('" + quoted + "')/moveto(newurl='" + to + "')"), null, null);
        }

        public bool CopyOrMoveFile(string path, string newPath, bool copyonly)
        {
            string to = SharePointRestAPI.EscapePath(ServerRelative(newPath));
            string call = copyonly ? "/copyto(strnewurl='" + to + "',boverwrite=true)" : "/moveto(newurl='" + to + "',flags=1)";
            return Post(Api("GetFileByServerRelativeUrl('" + SharePointRestAPI.EscapePath(ServerRelative(path)) + "')" + call), null, null);
        }

        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo info = new BasicFileInfo();
            string quoted = SharePointRestAPI.EscapePath(ServerRelative(path));
            try
            {
                JObject file = GetJson(Api("GetFileByServerRelativeUrl('" + quoted + "')"));
                info.FileExist = true;
                info.Size = (long)file["Length"];
                info.ETag = (string)file["ETag"];
                info.LastModified = (string)file["TimeLastModified"];
                info.LastUpload = info.LastModified;
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp == null || resp.StatusCode != HttpStatusCode.NotFound)
                    throw;
                try
                {
                    JObject folder = GetJson(Api("GetFolderByServerRelativeUrl('" + quoted + "')"));
                    info.FileExist = true;
                    info.IsFolder = true;
                }
                catch (WebException ex2)
                {
                    HttpWebResponse resp2 = ex2.Response as HttpWebResponse;
                    if (resp2 == null || resp2.StatusCode != HttpStatusCode.NotFound)
                        throw;
                    info.FileExist = false;
                }
            }
            info.Success = true;
            return info;
        }

        public DownloadResult GetDownloadSession(string path)
        {
            DownloadResult result = new DownloadResult();
            result.Url = Api("GetFileByServerRelativeUrl('" + SharePointRestAPI.EscapePath(ServerRelative(path)) + "')/$value");
            result.Meta = new List<NamedValue>();
            result.Meta.Add(new NamedValue { Name = "SharePointOnlineTicket", Value = Ticket() });
            result.Success = true;
            return result;
        }

        public UploadResult GetUploadSession(string path)
        {
            string dir;
            string name = SharePointRestAPI.GetFilename(path, out dir);
            UploadResult result = new UploadResult();
            result.Url = Api("GetFolderByServerRelativeUrl('" + SharePointRestAPI.EscapePath(ServerRelative(dir)) + "')/Files/add(url='"
                + SharePointRestAPI.EscapePath(name) + "',overwrite=true)");
            result.Method = "POST";
            result.Meta = new List<NamedValue>();
            result.Meta.Add(new NamedValue { Name = "SharePointOnlineTicket", Value = Ticket() });
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Puts the access token of a session ticket (from GetUploadSession/GetDownloadSession) on a
        /// request. A ticket older than one hour, the life of an access token, is not used.
        /// </summary>
        public static void AuthExRequest(WebRequest webRequest, string t)
        {
            try
            {
                string[] parts = AccessTicket.Decrypt(t.Replace(':', '+'), 1).Split('\n');
                if (parts.Length < 3)
                {
                    Trace.WriteLine("[SharePointOnlineClient][AuthExRequest]: invalid ticket");
                    return;
                }
                if ((DateTime.Now - DateTime.Parse(parts[2])).TotalHours > 1)
                {
                    Trace.WriteLine("[SharePointOnlineClient][AuthExRequest]failed:ticket expired:" + parts[1]);
                    return;
                }
                webRequest.Headers["Authorization"] = "Bearer " + parts[0];
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[SharePointOnlineClient][AuthExRequest]" + ex.Message);
            }
        }
    }
}
