using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace user
{
    /// <summary>
    /// Path-based access to one Google Drive account through the Drive v3 REST API, for
    /// GoogleDriveStorageWorker. Paths are '/'-separated names below My Drive; each call resolves
    /// them to file ids by walking the folders. EndPoint and UploadEndPoint can be pointed
    /// elsewhere by the GoogleDriveApi / GoogleDriveUploadApi app settings.
    /// </summary>
    public class GDriveSvc
    {
        const string FolderMime = "application/vnd.google-apps.folder";

        string m_AccessToken;
        string m_RefreshToken;

        public static string EndPoint = System.Configuration.ConfigurationManager.AppSettings["GoogleDriveApi"] ?? "https://www.googleapis.com/drive/v3";
        public static string UploadEndPoint = System.Configuration.ConfigurationManager.AppSettings["GoogleDriveUploadApi"] ?? "https://www.googleapis.com/upload/drive/v3";

        public GDriveSvc(string AccessToken, string RefreshToken)
        {
            m_AccessToken = AccessToken;
            m_RefreshToken = RefreshToken;
        }

        JObject Call(string Method, string Url, JObject Body)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
            req.Method = Method;
            req.Headers["Authorization"] = "Bearer " + m_AccessToken;
            if (Body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(Body.ToString());
                req.ContentType = "application/json; charset=UTF-8";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream())
                    s.Write(data, 0, data.Length);
            }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
            {
                string text = sr.ReadToEnd();
                return string.IsNullOrEmpty(text) ? new JObject() : JObject.Parse(text);
            }
        }

        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        JObject FindChild(string ParentId, string Name)
        {
            string q = "'" + ParentId + "' in parents and name='" + Escape(Name) + "' and trashed=false";
            JObject r = Call("GET", EndPoint + "/files?fields=files(id,name,mimeType,size,modifiedTime)&q=" + Uri.EscapeDataString(q), null);
            JArray files = r["files"] as JArray;
            return files != null && files.Count > 0 ? (JObject)files[0] : null;
        }

        /// <summary>
        /// The item at Path, or null; the empty path is the root folder.
        /// </summary>
        JObject Resolve(string Path)
        {
            JObject item = new JObject();
            item["id"] = "root";
            item["mimeType"] = FolderMime;
            foreach (string name in (Path ?? "").Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                item = FindChild((string)item["id"], name);
                if (item == null)
                    return null;
            }
            return item;
        }

        static void SplitPath(string Path, out string Parent, out string Name)
        {
            string p = (Path ?? "").Trim('/');
            int idx = p.LastIndexOf('/');
            Parent = idx == -1 ? "" : p.Substring(0, idx);
            Name = idx == -1 ? p : p.Substring(idx + 1);
        }

        static bool IsFolder(JObject item)
        {
            return (string)item["mimeType"] == FolderMime;
        }

        static string Modified(JObject item)
        {
            DateTime d;
            if (item["modifiedTime"] != null && DateTime.TryParse((string)item["modifiedTime"], out d))
                return d.ToUniversalTime().ToString("u");
            return DateTime.Now.ToUniversalTime().ToString("u");
        }

        static T Fail<T>(T r, string Reason) where T : Result
        {
            r.Success = false;
            r.Reason = Reason;
            return r;
        }

        /// <summary>
        /// One page of the folder; the marker is Drive's page token.
        /// </summary>
        public DirResult Dir(string Path, bool FolderOnly, string Marker, string MaxKeys)
        {
            DirResult dr = new DirResult();
            try
            {
                JObject folder = Resolve(Path);
                if (folder == null || !IsFolder(folder))
                    return Fail(dr, FAILED_REASON.NOT_FOUND.ToString());

                string q = "'" + (string)folder["id"] + "' in parents and trashed=false";
                if (FolderOnly)
                    q += " and mimeType='" + FolderMime + "'";
                string url = EndPoint + "/files?fields=nextPageToken,files(id,name,mimeType,size,modifiedTime)&q=" + Uri.EscapeDataString(q);
                int max;
                if (int.TryParse(MaxKeys, out max) && max > 0)
                    url += "&pageSize=" + max;
                if (!string.IsNullOrEmpty(Marker))
                    url += "&pageToken=" + Uri.EscapeDataString(Marker);

                JObject r = Call("GET", url, null);
                dr.Contents = new List<FileNode>();
                foreach (JObject f in (JArray)r["files"] ?? new JArray())
                {
                    FileNode fn = new FileNode();
                    fn.Key = (string)f["name"];
                    fn.IsFolder = IsFolder(f);
                    fn.Size = f["size"] != null ? (long)f["size"] : 0;
                    fn.LastModified = Modified(f);
                    dr.Contents.Add(fn);
                }
                dr.Marker = (string)r["nextPageToken"];
                dr.IsTruncated = !string.IsNullOrEmpty(dr.Marker);
                dr.Path = Path;
                dr.Success = true;
            }
            catch (Exception e)
            {
                return Fail(dr, e.Message);
            }
            return dr;
        }

        public Result MkDir(string Path)
        {
            Result r = new Result();
            try
            {
                string parentPath, name;
                SplitPath(Path, out parentPath, out name);
                JObject parent = Resolve(parentPath);
                if (parent == null)
                    return Fail(r, FAILED_REASON.NOT_FOUND.ToString());
                if (FindChild((string)parent["id"], name) != null)
                    return Fail(r, FAILED_REASON.OBJ_EXIST.ToString());

                JObject meta = new JObject();
                meta["name"] = name;
                meta["mimeType"] = FolderMime;
                meta["parents"] = new JArray((string)parent["id"]);
                Call("POST", EndPoint + "/files", meta);
                r.Success = true;
            }
            catch (Exception e)
            {
                return Fail(r, e.Message);
            }
            return r;
        }

        public Result Delete(string Path)
        {
            Result r = new Result();
            try
            {
                JObject item = Resolve(Path);
                if (item == null)
                    return Fail(r, FAILED_REASON.NOT_FOUND.ToString());
                Call("DELETE", EndPoint + "/files/" + (string)item["id"], null);
                r.Success = true;
            }
            catch (Exception e)
            {
                return Fail(r, e.Message);
            }
            return r;
        }

        public Result Rename(string Path, string Name)
        {
            JObject meta = new JObject();
            meta["name"] = Name;
            return Patch(Path, meta, "");
        }

        public Result SetLastModified(string Path, DateTime d)
        {
            JObject meta = new JObject();
            meta["modifiedTime"] = d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            return Patch(Path, meta, "");
        }

        Result Patch(string Path, JObject Meta, string Query)
        {
            Result r = new Result();
            try
            {
                JObject item = Resolve(Path);
                if (item == null)
                    return Fail(r, FAILED_REASON.NOT_FOUND.ToString());
                Call("PATCH", EndPoint + "/files/" + (string)item["id"] + Query, Meta);
                r.Success = true;
            }
            catch (Exception e)
            {
                return Fail(r, e.Message);
            }
            return r;
        }

        /// <summary>
        /// Moves or copies a file to the path NewName.
        /// </summary>
        public Result Move(string File, string NewName, bool CopyOnly)
        {
            Result r = new Result();
            try
            {
                JObject item = Resolve(File);
                string parentPath, name;
                SplitPath(NewName, out parentPath, out name);
                JObject parent = Resolve(parentPath);
                if (item == null || parent == null)
                    return Fail(r, FAILED_REASON.NOT_FOUND.ToString());
                return CopyOrMove(item, (string)parent["id"], name, CopyOnly);
            }
            catch (Exception e)
            {
                return Fail(r, e.Message);
            }
        }

        Result CopyOrMove(JObject Item, string ParentId, string Name, bool CopyOnly)
        {
            Result r = new Result();
            JObject meta = new JObject();
            meta["name"] = Name;
            if (CopyOnly)
            {
                meta["parents"] = new JArray(ParentId);
                Call("POST", EndPoint + "/files/" + (string)Item["id"] + "/copy", meta);
            }
            else
            {
                JObject full = Call("GET", EndPoint + "/files/" + (string)Item["id"] + "?fields=parents", null);
                string remove = string.Join(",", ((JArray)full["parents"] ?? new JArray()).ToObject<string[]>());
                Call("PATCH", EndPoint + "/files/" + (string)Item["id"] + "?addParents=" + ParentId + "&removeParents=" + remove, meta);
            }
            r.Success = true;
            return r;
        }

        /// <summary>
        /// Moves a folder to the path NewName, or copies it with all its content (Drive copies
        /// files only, so folders are recreated).
        /// </summary>
        public Result MoveFolderFiles(string Folder, string NewName, bool CopyOnly)
        {
            Result r = new Result();
            try
            {
                JObject item = Resolve(Folder);
                string parentPath, name;
                SplitPath(NewName, out parentPath, out name);
                JObject parent = Resolve(parentPath);
                if (item == null || parent == null)
                    return Fail(r, FAILED_REASON.NOT_FOUND.ToString());
                if (!CopyOnly)
                    return CopyOrMove(item, (string)parent["id"], name, false);
                CopyFolder(item, (string)parent["id"], name);
                r.Success = true;
            }
            catch (Exception e)
            {
                return Fail(r, e.Message);
            }
            return r;
        }

        void CopyFolder(JObject Folder, string ParentId, string Name)
        {
            JObject meta = new JObject();
            meta["name"] = Name;
            meta["mimeType"] = FolderMime;
            meta["parents"] = new JArray(ParentId);
            string newId = (string)Call("POST", EndPoint + "/files", meta)["id"];

            string token = null;
            do
            {
                string q = "'" + (string)Folder["id"] + "' in parents and trashed=false";
                string url = EndPoint + "/files?fields=nextPageToken,files(id,name,mimeType)&q=" + Uri.EscapeDataString(q);
                if (token != null)
                    url += "&pageToken=" + Uri.EscapeDataString(token);
                JObject page = Call("GET", url, null);
                foreach (JObject child in (JArray)page["files"] ?? new JArray())
                {
                    if (IsFolder(child))
                        CopyFolder(child, newId, (string)child["name"]);
                    else
                        CopyOrMove(child, newId, (string)child["name"], true);
                }
                token = (string)page["nextPageToken"];
            } while (!string.IsNullOrEmpty(token));
        }

        public BasicFileInfo GetInfo(string Path)
        {
            BasicFileInfo bfi = new BasicFileInfo();
            try
            {
                JObject item = Resolve(Path);
                bfi.Success = true;
                if (item == null)
                    return bfi;
                bfi.FileExist = true;
                bfi.IsFolder = IsFolder(item);
                bfi.Size = item["size"] != null ? (long)item["size"] : 0;
                bfi.LastModified = Modified(item);
                bfi.FullPath = Path;
                bfi.FileName = (string)item["name"];
            }
            catch (Exception e)
            {
                return Fail(bfi, e.Message);
            }
            return bfi;
        }

        /// <summary>
        /// A GET of the content; the access token goes along as a header.
        /// </summary>
        public DownloadResult DownloadFile(string Path)
        {
            DownloadResult dr = new DownloadResult();
            try
            {
                JObject item = Resolve(Path);
                if (item == null || IsFolder(item))
                    return Fail(dr, FAILED_REASON.NOT_FOUND.ToString());
                dr.Url = EndPoint + "/files/" + (string)item["id"] + "?alt=media";
                dr.Meta = new List<NamedValue> { new NamedValue("Authorization", "Bearer " + m_AccessToken) };
                dr.Success = true;
            }
            catch (Exception e)
            {
                return Fail(dr, e.Message);
            }
            return dr;
        }

        /// <summary>
        /// Opens a resumable upload session for the path (a new file, or a new content of an
        /// existing one); the content goes with one PUT to the session URL.
        /// </summary>
        public UploadResult UploadFile(string Path)
        {
            UploadResult ur = new UploadResult();
            try
            {
                string parentPath, name;
                SplitPath(Path, out parentPath, out name);
                JObject parent = Resolve(parentPath);
                if (parent == null)
                    return Fail(ur, FAILED_REASON.NOT_FOUND.ToString());
                JObject existing = FindChild((string)parent["id"], name);

                HttpWebRequest req;
                JObject meta = new JObject();
                if (existing == null)
                {
                    req = (HttpWebRequest)WebRequest.Create(UploadEndPoint + "/files?uploadType=resumable");
                    req.Method = "POST";
                    meta["name"] = name;
                    meta["parents"] = new JArray((string)parent["id"]);
                }
                else
                {
                    req = (HttpWebRequest)WebRequest.Create(UploadEndPoint + "/files/" + (string)existing["id"] + "?uploadType=resumable");
                    req.Method = "PATCH";
                }
                req.Headers["Authorization"] = "Bearer " + m_AccessToken;
                byte[] data = Encoding.UTF8.GetBytes(meta.ToString());
                req.ContentType = "application/json; charset=UTF-8";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream())
                    s.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    ur.Url = resp.Headers["Location"];

                ur.Method = "PUT";
                ur.Status = "continue";
                ur.NextStep = NEXT_STEP.UPLOAD.ToString("f");
                ur.Success = !string.IsNullOrEmpty(ur.Url);
            }
            catch (Exception e)
            {
                return Fail(ur, e.Message);
            }
            return ur;
        }
    }
}
