// Stand-in for the Google Drive v3 REST API (www.googleapis.com/drive/v3 and /upload/drive/v3) and Google's OAuth token
// endpoint (oauth2.googleapis.com/token) that the Drive worker (029: GoogleDriveStorageWorker, GDriveSvc, OAuthUtil) calls:
// the refresh-token grant, file lists by the query the worker sends (parent, name, folder type, not trashed) with pages,
// folder create, get (metadata, parents, content), rename, move and modified time (PATCH), copy, delete, and resumable
// uploads (a session opened by POST or PATCH, its content sent by PUT to the session URL). Items are real folders and
// files under a root folder, with ids handed out as they are first seen ("root" is My Drive). Only the refresh token it was
// started with gets an access token (it stays good, as Google's do); the API calls need an access token it handed out.
// Two items of one name in a folder, which Drive allows, are refused (a folder tree cannot hold them).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace GoogleDriveService
{
    public class GoogleDriveServer
    {
        const string FolderMime = "application/vnd.google-apps.folder";

        class Fault : Exception
        {
            public readonly int Status;
            public Fault(int status, string message) : base(message) { Status = status; }
        }

        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly string root, baseUrl, refreshToken;
        readonly object sync = new object();
        readonly HashSet<string> accessTokens = new HashSet<string>();
        readonly Dictionary<string, string> paths = new Dictionary<string, string> { { "root", "" } };  // id -> path below root
        readonly Dictionary<string, string> uploads = new Dictionary<string, string>();                 // upload id -> file path
        int nextId = 1000;

        public GoogleDriveServer(string root, int port, string refreshToken)
        {
            this.root = root;
            this.refreshToken = refreshToken;
            baseUrl = "http://127.0.0.1:" + port;
            Directory.CreateDirectory(root);
            listener.Prefixes.Add(baseUrl + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: GoogleDriveService <root folder> <port> <refresh token>");
                return;
            }
            new GoogleDriveServer(args[0], int.Parse(args[1]), args[2]).Start();
            Console.WriteLine("Google Drive API stand-in listening on http://127.0.0.1:" + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    lock (sync)
                        Handle(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            try
            {
                string path = request.Url.AbsolutePath, method = request.HttpMethod;
                NameValueCollection query = request.QueryString;
                if (method == "POST" && path == "/token")
                {
                    Reply(context, 200, Token(HttpUtility.ParseQueryString(ReadText(request))));
                    return;
                }
                // The session URL of a resumable upload is its own credential.
                if (method == "PUT" && path == "/upload/drive/v3/files" && query["upload_id"] != null)
                {
                    string file;
                    if (!uploads.TryGetValue(query["upload_id"], out file))
                        throw new Fault(404, "Upload session not found.");
                    using (FileStream fs = System.IO.File.Create(Full(file)))
                        request.InputStream.CopyTo(fs);
                    uploads.Remove(query["upload_id"]);
                    Reply(context, 200, Resource(file));
                    return;
                }
                string auth = request.Headers["Authorization"] ?? "";
                if (!auth.StartsWith("Bearer ") || !accessTokens.Contains(auth.Substring(7)))
                    throw new Fault(401, "Request had invalid authentication credentials.");

                string[] p = path.Trim('/').Split('/');
                if (path == "/drive/v3/files" && method == "GET")
                    Reply(context, 200, List(query));
                else if (path == "/drive/v3/files" && method == "POST")
                {
                    Dictionary<string, object> meta = ReadJson(request);
                    string item = NewItem(Folder(Parent(meta)), Name(meta));
                    if ((meta.ContainsKey("mimeType") ? (string)meta["mimeType"] : null) == FolderMime)
                        Directory.CreateDirectory(Full(item));
                    else
                        System.IO.File.WriteAllBytes(Full(item), new byte[0]);
                    Reply(context, 200, Resource(item));
                }
                else if (p.Length == 4 && p[0] == "drive" && p[2] == "files" && method == "GET")
                {
                    string item = Item(p[3]);
                    if (query["alt"] != "media")
                        Reply(context, 200, Resource(item));
                    else if (Directory.Exists(Full(item)))
                        throw new Fault(403, "Only files with binary content can be downloaded.");
                    else
                    {
                        byte[] data = System.IO.File.ReadAllBytes(Full(item));
                        context.Response.ContentType = "application/octet-stream";
                        context.Response.ContentLength64 = data.Length;
                        context.Response.OutputStream.Write(data, 0, data.Length);
                        context.Response.Close();
                    }
                }
                else if (p.Length == 4 && p[0] == "drive" && p[2] == "files" && method == "PATCH")
                    Reply(context, 200, Resource(Update(p[3], ReadJson(request), query)));
                else if (p.Length == 4 && p[0] == "drive" && p[2] == "files" && method == "DELETE")
                {
                    string item = Item(p[3]);
                    if (item == "")
                        throw new Fault(403, "The user does not have sufficient permissions for this file.");
                    if (Directory.Exists(Full(item)))
                        Directory.Delete(Full(item), true);
                    else
                        System.IO.File.Delete(Full(item));
                    Reply(context, 204, null);
                }
                else if (p.Length == 5 && p[0] == "drive" && p[2] == "files" && p[4] == "copy" && method == "POST")
                {
                    string item = Item(p[3]);
                    if (Directory.Exists(Full(item)))
                        throw new Fault(403, "This file cannot be copied by the user.");
                    Dictionary<string, object> meta = ReadJson(request);
                    string copy = NewItem(meta.ContainsKey("parents") ? Folder(Parent(meta)) : Path.GetDirectoryName(item),
                        meta.ContainsKey("name") ? Name(meta) : Path.GetFileName(item));
                    System.IO.File.Copy(Full(item), Full(copy));
                    Reply(context, 200, Resource(copy));
                }
                else if (p[0] == "upload" && query["uploadType"] == "resumable" && (p.Length == 4 && method == "POST" || p.Length == 5 && method == "PATCH"))
                {
                    string file;
                    if (p.Length == 5)
                    {
                        file = Item(p[4]);
                        if (Directory.Exists(Full(file)))
                            throw new Fault(403, "Folders have no content.");
                    }
                    else
                    {
                        Dictionary<string, object> meta = ReadJson(request);
                        file = NewItem(Folder(Parent(meta)), Name(meta));
                    }
                    string id = Guid.NewGuid().ToString("N");
                    uploads[id] = file;
                    context.Response.Headers["Location"] = baseUrl + "/upload/drive/v3/files?uploadType=resumable&upload_id=" + id;
                    Reply(context, 200, null);
                }
                else
                    throw new Fault(404, "Not Found");
            }
            catch (Fault fault)
            {
                Error(context, fault.Status, fault.Message);
            }
            catch (Exception e)
            {
                Error(context, 400, e.Message);
            }
        }

        // The refresh-token grant: a new access token for the refresh token this service was started with.
        Dictionary<string, object> Token(NameValueCollection form)
        {
            if (form["grant_type"] != "refresh_token" || form["refresh_token"] != refreshToken)
                throw new Fault(400, "invalid_grant");
            string access = "ya29." + Guid.NewGuid().ToString("N");
            accessTokens.Add(access);
            return new Dictionary<string, object> { { "access_token", access }, { "expires_in", 3599 }, { "token_type", "Bearer" } };
        }

        // files.list with q made of the terms "'<id>' in parents", "name='<name>'", "mimeType='<type>'" and "trashed=false",
        // joined by "and"; pageToken is the offset of the page.
        Dictionary<string, object> List(NameValueCollection query)
        {
            string parent = null, name = null, mime = null, q = query["q"] ?? "";
            Regex term = new Regex(@"\G\s*(?:'((?:[^'\\]|\\.)*)'\s+in\s+parents|name\s*=\s*'((?:[^'\\]|\\.)*)'|mimeType\s*=\s*'((?:[^'\\]|\\.)*)'|trashed\s*=\s*false)\s*(?:and\b|$)");
            int at = 0;
            while (at < q.Length)
            {
                Match m = term.Match(q, at);
                if (!m.Success || m.Length == 0)
                    throw new Fault(400, "Invalid Value");
                if (m.Groups[1].Success)
                    parent = Unescape(m.Groups[1].Value);
                if (m.Groups[2].Success)
                    name = Unescape(m.Groups[2].Value);
                if (m.Groups[3].Success)
                    mime = Unescape(m.Groups[3].Value);
                at += m.Length;
            }
            if (parent == null)
                throw new Fault(400, "Invalid Value");
            string folder = Folder(parent);
            List<string> items = Directory.EnumerateFileSystemEntries(Full(folder)).Select(f => Child(folder, Path.GetFileName(f)))
                .Where(f => name == null || Path.GetFileName(f) == name).Where(f => mime == null || MimeType(f) == mime)
                .OrderBy(f => f, StringComparer.Ordinal).ToList();
            int offset = int.Parse(query["pageToken"] ?? "0"), size = int.Parse(query["pageSize"] ?? "100");
            Dictionary<string, object> page = new Dictionary<string, object> { { "files", items.Skip(offset).Take(size).Select(Resource).ToArray() } };
            if (offset + size < items.Count)
                page["nextPageToken"] = (offset + size).ToString();
            return page;
        }

        static string Unescape(string value)
        {
            return Regex.Replace(value, @"\\(.)", "$1");
        }

        // PATCH: a new name, a new folder (addParents/removeParents) and a new modified time.
        string Update(string id, Dictionary<string, object> meta, NameValueCollection query)
        {
            string item = Item(id);
            if (item == "")
                throw new Fault(403, "The user does not have sufficient permissions for this file.");
            string folder = Path.GetDirectoryName(item);
            if (query["addParents"] != null)
            {
                if (query["removeParents"] == null || Item(query["removeParents"]) != folder)
                    throw new Fault(403, "Increasing the number of parents is not allowed.");
                folder = Folder(query["addParents"]);
            }
            string target = Child(folder, meta.ContainsKey("name") ? Name(meta) : Path.GetFileName(item));
            if (target != item)
            {
                target = NewItem(folder, Path.GetFileName(target));
                if (Directory.Exists(Full(item)))
                    Directory.Move(Full(item), Full(target));
                else
                    System.IO.File.Move(Full(item), Full(target));
                foreach (string other in paths.Keys.ToList())
                    if (paths[other].StartsWith(item + "/"))
                        paths[other] = target + paths[other].Substring(item.Length);
                paths[id] = target;
            }
            if (meta.ContainsKey("modifiedTime"))
            {
                DateTime d = DateTime.Parse((string)meta["modifiedTime"], null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                if (Directory.Exists(Full(target)))
                    Directory.SetLastWriteTimeUtc(Full(target), d);
                else
                    System.IO.File.SetLastWriteTimeUtc(Full(target), d);
            }
            return target;
        }

        static string Parent(Dictionary<string, object> meta)
        {
            IList parents = meta.ContainsKey("parents") ? meta["parents"] as IList : null;
            return parents != null && parents.Count == 1 ? (string)parents[0] : "root";
        }

        static string Name(Dictionary<string, object> meta)
        {
            return meta.ContainsKey("name") ? (string)meta["name"] : "Untitled";
        }

        // The path of a new item, refused when its name is taken.
        string NewItem(string parent, string name)
        {
            if (string.IsNullOrEmpty(name) || name.Contains("/") || name == "." || name == "..")
                throw new Fault(400, "Invalid Value");
            string path = Child(parent, name);
            if (Directory.Exists(Full(path)) || System.IO.File.Exists(Full(path)))
                throw new Fault(409, "An item of this name is in the folder.");
            return path;
        }

        static string Child(string folder, string name)
        {
            return folder == "" ? name : folder + "/" + name;
        }

        string Id(string path)
        {
            string id = paths.FirstOrDefault(kv => kv.Value == path).Key;
            if (id == null)
                paths[id = "f" + nextId++] = path;
            return id;
        }

        string Item(string id)
        {
            string path;
            if (!paths.TryGetValue(id, out path) || !Directory.Exists(Full(path)) && !System.IO.File.Exists(Full(path)))
                throw new Fault(404, "File not found: " + id + ".");
            return path;
        }

        string Folder(string id)
        {
            string path = Item(id);
            if (!Directory.Exists(Full(path)))
                throw new Fault(404, "File not found: " + id + ".");
            return path;
        }

        string Full(string path)
        {
            return path == "" ? root : Path.Combine(root, path);
        }

        string MimeType(string path)
        {
            return Directory.Exists(Full(path)) ? FolderMime : "application/octet-stream";
        }

        Dictionary<string, object> Resource(string path)
        {
            bool folder = Directory.Exists(Full(path));
            FileSystemInfo info = folder ? (FileSystemInfo)new DirectoryInfo(Full(path)) : new FileInfo(Full(path));
            Dictionary<string, object> r = new Dictionary<string, object>
            {
                { "id", Id(path) },
                { "name", path == "" ? "My Drive" : Path.GetFileName(path) },
                { "mimeType", MimeType(path) },
                { "modifiedTime", info.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") },
            };
            if (path != "")
                r["parents"] = new[] { Id(Path.GetDirectoryName(path)) };
            if (!folder)
                r["size"] = ((FileInfo)info).Length.ToString();
            return r;
        }

        static string ReadText(HttpListenerRequest request)
        {
            using (StreamReader r = new StreamReader(request.InputStream, Encoding.UTF8))
                return r.ReadToEnd();
        }

        Dictionary<string, object> ReadJson(HttpListenerRequest request)
        {
            string text = ReadText(request);
            return text.Trim().Length == 0 ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(text);
        }

        void Error(HttpListenerContext context, int status, string message)
        {
            if (message == "invalid_grant")
                Reply(context, status, new Dictionary<string, object> { { "error", "invalid_grant" }, { "error_description", "Bad Request" } });
            else
                Reply(context, status, new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", status }, { "message", message } } } });
        }

        void Reply(HttpListenerContext context, int status, object body)
        {
            context.Response.StatusCode = status;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
                context.Response.ContentType = "application/json; charset=UTF-8";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
            }
            context.Response.Close();
        }
    }
}
