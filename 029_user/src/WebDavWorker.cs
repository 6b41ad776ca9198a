using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using VelteZo;

namespace user
{
    /// <summary>
    /// Storage worker for a WebDAV server (endpoint /dorritix/g.svc/). The descriptor's AccessPoint
    /// is the server's root URL, UserName and SecretKey the basic-auth account and Folder the
    /// folder below the root. Listing uses PROPFIND, folders MKCOL, moves MOVE/COPY.
    /// </summary>
    public class WebDavWorker : VelteZoWorkerInterface
    {
        readonly WcfClientLibStorage m_Client;

        public WebDavWorker(WcfClientLibStorage client)
        {
            m_Client = client;
        }

        VelteZoDescriptor GetDescriptor()
        {
            string config = m_Client.GetHdr("x-glad-storeconfig");
            if (string.IsNullOrEmpty(config))
                throw new Exception(FAILED_REASON.INCORRECT_CONFIGURATION.ToString());
            VelteZoDescriptor gsd = new VelteZoDescriptor();
            gsd.fromXml(config);
            return gsd;
        }

        /// <summary>
        /// The server URL of a storage path; each name is escaped.
        /// </summary>
        string GetUrl(VelteZoDescriptor gsd, string path, bool Folder)
        {
            string alt = m_Client.GetHdr("x-glad-altpath");
            if (!string.IsNullOrEmpty(alt))
                path = alt;
            string full = ((gsd.Folder ?? "").Trim('/') + "/" + (path ?? "").Trim('/')).Trim('/');

            StringBuilder url = new StringBuilder(gsd.AccessPoint.TrimEnd('/'));
            foreach (string name in full.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                url.Append('/').Append(Uri.EscapeDataString(name));
            if (Folder)
                url.Append('/');
            return url.ToString();
        }

        string AuthHeader(VelteZoDescriptor gsd)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(gsd.UserName + ":" + gsd.SecretKey));
        }

        HttpWebResponse Send(VelteZoDescriptor gsd, string Method, string Url, string Body, params string[] Headers)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
            req.Method = Method;
            req.Headers["Authorization"] = AuthHeader(gsd);
            for (int i = 0; i + 1 < Headers.Length; i += 2)
                req.Headers[Headers[i]] = Headers[i + 1];
            if (Body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(Body);
                req.ContentType = "application/xml; charset=utf-8";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream())
                    s.Write(data, 0, data.Length);
            }
            return (HttpWebResponse)req.GetResponse();
        }

        static T Fail<T>(T r, Exception e) where T : Result
        {
            r.Success = false;
            HttpWebResponse resp = (e as WebException) == null ? null : ((WebException)e).Response as HttpWebResponse;
            r.Reason = resp != null && resp.StatusCode == HttpStatusCode.NotFound ? FAILED_REASON.NOT_FOUND.ToString() : e.Message;
            return r;
        }

        const string PropFind = "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:propfind xmlns:D=\"DAV:\"><D:prop><D:resourcetype/><D:getcontentlength/><D:getlastmodified/><D:getetag/></D:prop></D:propfind>";

        class DavEntry
        {
            public string Href;
            public bool IsFolder;
            public long Size;
            public string LastModified;
            public string ETag;
        }

        List<DavEntry> PropFindEntries(VelteZoDescriptor gsd, string Url, string Depth)
        {
            XmlDocument doc = new XmlDocument();
            using (HttpWebResponse resp = Send(gsd, "PROPFIND", Url, PropFind, "Depth", Depth))
                doc.Load(resp.GetResponseStream());

            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("D", "DAV:");
            List<DavEntry> list = new List<DavEntry>();
            foreach (XmlNode r in doc.SelectNodes("//D:response", ns))
            {
                DavEntry e = new DavEntry();
                e.Href = Uri.UnescapeDataString(r.SelectSingleNode("D:href", ns).InnerText);
                e.IsFolder = r.SelectSingleNode(".//D:resourcetype/D:collection", ns) != null;
                XmlNode len = r.SelectSingleNode(".//D:getcontentlength", ns);
                if (len != null)
                    long.TryParse(len.InnerText, out e.Size);
                XmlNode mod = r.SelectSingleNode(".//D:getlastmodified", ns);
                DateTime d;
                e.LastModified = mod != null && DateTime.TryParse(mod.InnerText, out d) ? d.ToUniversalTime().ToString("u") : "";
                XmlNode tag = r.SelectSingleNode(".//D:getetag", ns);
                e.ETag = tag == null ? null : tag.InnerText;
                list.Add(e);
            }
            return list;
        }

        static string Leaf(string Href)
        {
            string h = Href.TrimEnd('/');
            return h.Substring(h.LastIndexOf('/') + 1);
        }

        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            DirResult dr = new DirResult();
            try
            {
                VelteZoDescriptor gsd = GetDescriptor();
                string url = GetUrl(gsd, path, true);
                string self = new Uri(url).AbsolutePath.TrimEnd('/');
                dr.Contents = new List<FileNode>();
                foreach (DavEntry e in PropFindEntries(gsd, url, "1"))
                {
                    string href = e.Href.StartsWith("http") ? new Uri(e.Href).AbsolutePath : e.Href;
                    if (Uri.UnescapeDataString(href).TrimEnd('/') == Uri.UnescapeDataString(self) || (folderonly && !e.IsFolder))
                        continue;
                    FileNode fn = new FileNode();
                    fn.Key = Leaf(href);
                    fn.IsFolder = e.IsFolder;
                    fn.Size = e.Size;
                    fn.LastModified = e.LastModified;
                    fn.ETag = e.ETag;
                    dr.Contents.Add(fn);
                }
                dr.Path = path;
                dr.Success = true;
            }
            catch (Exception e)
            {
                return Fail(dr, e);
            }
            return dr;
        }

        Result Simple(string Method, string path, bool Folder, params string[] Headers)
        {
            Result r = new Result();
            try
            {
                VelteZoDescriptor gsd = GetDescriptor();
                using (Send(gsd, Method, GetUrl(gsd, path, Folder), null, Headers))
                    r.Success = true;
            }
            catch (Exception e)
            {
                return Fail(r, e);
            }
            return r;
        }

        public Result MkDir(string path)
        {
            return Simple("MKCOL", path, true);
        }

        public Result RmDir(string path)
        {
            return Simple("DELETE", path, true);
        }

        public Result DeleteFile(string path)
        {
            return Simple("DELETE", path, false);
        }

        Result Transfer(string path, string newpath, bool Folder, bool CopyOnly)
        {
            VelteZoDescriptor gsd;
            try
            {
                gsd = GetDescriptor();
            }
            catch (Exception e)
            {
                return Fail(new Result(), e);
            }
            string dst = GetUrl(gsd, newpath, Folder);
            return Simple(CopyOnly ? "COPY" : "MOVE", path, Folder, "Destination", dst, "Overwrite", "T", "Depth", "infinity");
        }

        public Result MoveFile(string File, string newname, bool copyonly)
        {
            return Transfer(File, newname, false, copyonly);
        }

        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            return Transfer(Folder, newname, true, copyonly);
        }

        public Result Rename(string path, string name)
        {
            string p = (path ?? "").Trim('/');
            int idx = p.LastIndexOf('/');
            string target = (idx == -1 ? "" : p.Substring(0, idx + 1)) + name;
            BasicFileInfo bfi = GetBasicFileInfo(path);
            if (!bfi.Success)
                return bfi;
            return Transfer(path, target, bfi.IsFolder, false);
        }

        /// <summary>
        /// A GET of the resource; the account goes along as a header.
        /// </summary>
        public DownloadResult CreateDownloadSession(string path)
        {
            DownloadResult dr = new DownloadResult();
            try
            {
                VelteZoDescriptor gsd = GetDescriptor();
                dr.Url = GetUrl(gsd, path, false);
                dr.Meta = new List<NamedValue> { new NamedValue("Authorization", AuthHeader(gsd)) };
                dr.Success = true;
            }
            catch (Exception e)
            {
                return Fail(dr, e);
            }
            return dr;
        }

        public UploadResult UploadFile(string path, string useragent)
        {
            UploadResult ur = new UploadResult();
            try
            {
                VelteZoDescriptor gsd = GetDescriptor();
                ur.Url = GetUrl(gsd, path, false);
                ur.Method = "PUT";
                ur.Meta = new List<NamedValue> { new NamedValue("Authorization", AuthHeader(gsd)) };
                ur.NextStep = NEXT_STEP.UPLOAD.ToString("f");
                ur.Status = "continue";
                ur.Success = true;
            }
            catch (Exception e)
            {
                return Fail(ur, e);
            }
            return ur;
        }

        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo bfi = new BasicFileInfo();
            try
            {
                VelteZoDescriptor gsd = GetDescriptor();
                List<DavEntry> list = PropFindEntries(gsd, GetUrl(gsd, path, false), "0");
                bfi.Success = true;
                bfi.FullPath = path;
                if (list.Count == 0)
                    return bfi;
                bfi.FileExist = true;
                bfi.FileName = Leaf(list[0].Href);
                bfi.IsFolder = list[0].IsFolder;
                bfi.Size = list[0].Size;
                bfi.LastModified = list[0].LastModified;
                bfi.ETag = list[0].ETag;
            }
            catch (WebException e)
            {
                HttpWebResponse resp = e.Response as HttpWebResponse;
                if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                {
                    bfi.Success = true;
                    bfi.FileExist = false;
                    return bfi;
                }
                return Fail(bfi, e);
            }
            catch (Exception e)
            {
                return Fail(bfi, e);
            }
            return bfi;
        }

        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo info = new StoragePluginInfo();
            info.FileMove = true;
            info.RenameFolder = true;
            info.Success = true;
            return info;
        }
    }
}
