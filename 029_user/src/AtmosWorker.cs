using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using VelteZo;

namespace user
{
    /// <summary>
    /// Storage worker for an Atmos object store (endpoint /gladatmos2/g.svc/), through its REST
    /// namespace interface (/rest/namespace/path, folders end in '/'). The descriptor's AccessPoint
    /// is the store's URL, AccessKeyId the uid ("subtenant/uid"), SecretKey the base64 shared
    /// secret and Folder the folder used as root. Every request is signed with the secret; the
    /// client gets signed URLs or signed headers for downloads and uploads.
    /// </summary>
    public class AtmosWorker : VelteZoWorkerInterface
    {
        readonly WcfClientLibStorage m_Client;

        public AtmosWorker(WcfClientLibStorage client)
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
        /// The resource of a storage path, e.g. "/rest/namespace/root/a%20b/".
        /// </summary>
        string GetResource(VelteZoDescriptor gsd, string path, bool Folder)
        {
            string alt = m_Client.GetHdr("x-glad-altpath");
            if (!string.IsNullOrEmpty(alt))
                path = alt;
            string full = ((gsd.Folder ?? "").Trim('/') + "/" + (path ?? "").Trim('/')).Trim('/');
            StringBuilder res = new StringBuilder("/rest/namespace");
            foreach (string name in full.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                res.Append('/').Append(Uri.EscapeDataString(name));
            if (Folder || full.Length == 0)
                res.Append('/');
            return res.ToString();
        }

        static string Sign(VelteZoDescriptor gsd, string HashString)
        {
            using (HMACSHA1 hmac = new HMACSHA1(Convert.FromBase64String(gsd.SecretKey)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(HashString)));
        }

        /// <summary>
        /// The x-emc headers of a request including its signature (over method, content type,
        /// range, date, resource and the sorted x-emc headers).
        /// </summary>
        static SortedDictionary<string, string> SignedHeaders(VelteZoDescriptor gsd, string Method, string ContentType, string Resource, params string[] Extra)
        {
            SortedDictionary<string, string> emc = new SortedDictionary<string, string>(StringComparer.Ordinal);
            emc["x-emc-date"] = DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture);
            emc["x-emc-uid"] = gsd.AccessKeyId;
            for (int i = 0; i + 1 < Extra.Length; i += 2)
                emc[Extra[i].ToLower()] = Extra[i + 1];

            StringBuilder hash = new StringBuilder();
            hash.Append(Method).Append('\n').Append(ContentType).Append('\n').Append('\n').Append('\n').Append(Resource.ToLower());
            foreach (KeyValuePair<string, string> h in emc)
                hash.Append('\n').Append(h.Key).Append(':').Append(h.Value.Trim());
            emc["x-emc-signature"] = Sign(gsd, hash.ToString());
            return emc;
        }

        HttpWebResponse Send(VelteZoDescriptor gsd, string Method, string Resource, Stream Body, long Length, params string[] Extra)
        {
            string contentType = Body != null ? "application/octet-stream" : "";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(gsd.AccessPoint.TrimEnd('/') + Resource);
            req.Method = Method;
            if (contentType.Length > 0)
                req.ContentType = contentType;
            foreach (KeyValuePair<string, string> h in SignedHeaders(gsd, Method, contentType, Resource, Extra))
                req.Headers[h.Key] = h.Value;
            if (Body != null)
            {
                req.ContentLength = Length;
                req.AllowWriteStreamBuffering = false;
                using (Stream s = req.GetRequestStream())
                    Body.CopyTo(s);
            }
            else if (Method == "POST" || Method == "PUT")
            {
                req.ContentLength = 0;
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

        static Dictionary<string, string> ParseMeta(string Header)
        {
            Dictionary<string, string> meta = new Dictionary<string, string>();
            foreach (string pair in (Header ?? "").Split(','))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    meta[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
            }
            return meta;
        }

        static string Utc(string Value)
        {
            DateTime d;
            return DateTime.TryParse(Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out d) ? d.ToString("u") : "";
        }

        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            DirResult dr = new DirResult();
            try
            {
                VelteZoDescriptor gsd = GetDescriptor();
                List<string> extra = new List<string> { "x-emc-include-meta", "1" };
                int max;
                if (int.TryParse(smaxKeys, out max) && max > 0)
                    extra.AddRange(new string[] { "x-emc-limit", "" + max });
                if (!string.IsNullOrEmpty(marker))
                    extra.AddRange(new string[] { "x-emc-token", marker });

                XmlDocument doc = new XmlDocument();
                using (HttpWebResponse resp = Send(gsd, "GET", GetResource(gsd, path, true), null, 0, extra.ToArray()))
                {
                    doc.Load(resp.GetResponseStream());
                    dr.Marker = resp.Headers["x-emc-token"];
                }

                dr.Contents = new List<FileNode>();
                foreach (XmlNode e in doc.GetElementsByTagName("DirectoryEntry"))
                {
                    bool isFolder = e["FileType"] != null && e["FileType"].InnerText == "directory";
                    if (folderonly && !isFolder)
                        continue;
                    FileNode fn = new FileNode();
                    fn.Key = e["Filename"].InnerText;
                    fn.IsFolder = isFolder;
                    // By name, as the entries: the answer's elements are in Atmos's namespace, which a plain XPath misses.
                    foreach (XmlNode m in ((XmlElement)e).GetElementsByTagName("Metadata"))
                    {
                        string name = m["Name"] == null ? "" : m["Name"].InnerText;
                        string value = m["Value"] == null ? "" : m["Value"].InnerText;
                        long size;
                        if (name == "size" && long.TryParse(value, out size))
                            fn.Size = size;
                        else if (name == "mtime")
                            fn.LastModified = Utc(value);
                    }
                    dr.Contents.Add(fn);
                }
                dr.IsTruncated = !string.IsNullOrEmpty(dr.Marker);
                dr.Path = path;
                dr.Success = true;
            }
            catch (Exception e)
            {
                return Fail(dr, e);
            }
            return dr;
        }

        Result Simple(string Method, string path, bool Folder, params string[] Extra)
        {
            Result r = new Result();
            try
            {
                VelteZoDescriptor gsd = GetDescriptor();
                using (Send(gsd, Method, GetResource(gsd, path, Folder), null, 0, Extra))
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
            return Simple("POST", path, true);
        }

        public Result RmDir(string path)
        {
            return Simple("DELETE", path, true);
        }

        public Result DeleteFile(string path)
        {
            return Simple("DELETE", path, false);
        }

        /// <summary>
        /// The namespace path of a storage path, as the rename call takes it.
        /// </summary>
        string NamespacePath(VelteZoDescriptor gsd, string path, bool Folder)
        {
            return Uri.UnescapeDataString(GetResource(gsd, path, Folder).Substring("/rest/namespace/".Length));
        }

        Result MoveOrCopy(string path, string newpath, bool Folder, bool CopyOnly)
        {
            Result r = new Result();
            try
            {
                VelteZoDescriptor gsd = GetDescriptor();
                if (!CopyOnly)
                {
                    using (Send(gsd, "POST", GetResource(gsd, path, Folder) + "?rename", null, 0,
                        "x-emc-path", NamespacePath(gsd, newpath, Folder), "x-emc-force", "true"))
                        r.Success = true;
                    return r;
                }
                if (Folder)
                {
                    CopyFolder(gsd, path, newpath);
                }
                else
                {
                    using (HttpWebResponse src = Send(gsd, "GET", GetResource(gsd, path, false), null, 0))
                    using (Stream body = src.GetResponseStream())
                    using (Send(gsd, "POST", GetResource(gsd, newpath, false), body, src.ContentLength))
                    {
                    }
                }
                r.Success = true;
            }
            catch (Exception e)
            {
                return Fail(r, e);
            }
            return r;
        }

        void CopyFolder(VelteZoDescriptor gsd, string path, string newpath)
        {
            using (Send(gsd, "POST", GetResource(gsd, newpath, true), null, 0))
            {
            }
            string marker = null;
            do
            {
                DirResult dr = Dir(path, false, marker, null);
                if (!dr.Success)
                    throw new Exception(dr.Reason);
                foreach (FileNode fn in dr.Contents)
                {
                    Result r = MoveOrCopy(path.TrimEnd('/') + "/" + fn.Key, newpath.TrimEnd('/') + "/" + fn.Key, fn.IsFolder, true);
                    if (!r.Success)
                        throw new Exception(r.Reason);
                }
                marker = dr.Marker;
            } while (!string.IsNullOrEmpty(marker));
        }

        public Result MoveFile(string File, string newname, bool copyonly)
        {
            return MoveOrCopy(File, newname, false, copyonly);
        }

        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            return MoveOrCopy(Folder, newname, true, copyonly);
        }

        public Result Rename(string path, string name)
        {
            string p = (path ?? "").Trim('/');
            int idx = p.LastIndexOf('/');
            string target = (idx == -1 ? "" : p.Substring(0, idx + 1)) + name;
            BasicFileInfo bfi = GetBasicFileInfo(path);
            if (!bfi.Success)
                return bfi;
            return MoveOrCopy(path, target, bfi.IsFolder, false);
        }

        /// <summary>
        /// A shareable URL, signed for GET and valid four hours.
        /// </summary>
        public DownloadResult CreateDownloadSession(string path)
        {
            DownloadResult dr = new DownloadResult();
            try
            {
                VelteZoDescriptor gsd = GetDescriptor();
                string resource = GetResource(gsd, path, false);
                long expires = (long)(DateTime.UtcNow.AddHours(4) - new DateTime(1970, 1, 1)).TotalSeconds;
                string sig = Sign(gsd, "GET\n" + resource.ToLower() + "\n" + gsd.AccessKeyId + "\n" + expires);
                dr.Url = gsd.AccessPoint.TrimEnd('/') + resource + "?uid=" + Uri.EscapeDataString(gsd.AccessKeyId)
                    + "&expires=" + expires + "&signature=" + Uri.EscapeDataString(sig);
                dr.Success = true;
            }
            catch (Exception e)
            {
                return Fail(dr, e);
            }
            return dr;
        }

        /// <summary>
        /// The client sends the content with the signed headers given in Meta: POST creates the
        /// object, PUT replaces an existing one. The signature holds for a few minutes.
        /// </summary>
        public UploadResult UploadFile(string path, string useragent)
        {
            UploadResult ur = new UploadResult();
            try
            {
                VelteZoDescriptor gsd = GetDescriptor();
                BasicFileInfo bfi = GetBasicFileInfo(path);
                if (!bfi.Success)
                    return Fail(ur, new Exception(bfi.Reason));

                string resource = GetResource(gsd, path, false);
                ur.Method = bfi.FileExist ? "PUT" : "POST";
                ur.Url = gsd.AccessPoint.TrimEnd('/') + resource;
                ur.Meta = new List<NamedValue> { new NamedValue("Content-Type", "application/octet-stream") };
                foreach (KeyValuePair<string, string> h in SignedHeaders(gsd, ur.Method, "application/octet-stream", resource))
                    ur.Meta.Add(new NamedValue(h.Key, h.Value));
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
                HttpWebResponse head;
                try
                {
                    head = Send(gsd, "HEAD", GetResource(gsd, path, false), null, 0);
                }
                catch (WebException e)
                {
                    // Folders answer only under their name with a trailing '/'.
                    HttpWebResponse nf = e.Response as HttpWebResponse;
                    if (nf == null || nf.StatusCode != HttpStatusCode.NotFound)
                        throw;
                    head = Send(gsd, "HEAD", GetResource(gsd, path, true), null, 0);
                }
                using (HttpWebResponse resp = head)
                {
                    Dictionary<string, string> meta = ParseMeta(resp.Headers["x-emc-meta"]);
                    string value;
                    long size;
                    bfi.FileExist = true;
                    bfi.IsFolder = meta.TryGetValue("type", out value) && value == "directory";
                    if (meta.TryGetValue("size", out value) && long.TryParse(value, out size))
                        bfi.Size = size;
                    if (meta.TryGetValue("mtime", out value))
                        bfi.LastModified = Utc(value);
                }
                bfi.FullPath = path;
                bfi.FileName = (path ?? "").TrimEnd('/').Substring((path ?? "").TrimEnd('/').LastIndexOf('/') + 1);
                bfi.Success = true;
            }
            catch (WebException e)
            {
                HttpWebResponse resp = e.Response as HttpWebResponse;
                if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
                {
                    bfi.Success = true;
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
