// Stand-in for the Box API (api.box.com) that the Box back-end (014: VelteZoBox and BoxClientService)
// calls: the OAuth refresh-token grant, folder listings, folder create/rename/delete, file rename/delete,
// and the upload (multipart form POST with folder_id) and download of file content. Items are real folders
// and files under a root folder, with ids handed out as they are first seen ("0" is the root). Only the
// refresh token it was started with, and each one it hands out in its place, gets an access token; the
// API calls need a current access token.
using System;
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

namespace BoxService
{
    public class BoxServer
    {
        class Fault : Exception
        {
            public readonly int Status;
            public Fault(int status, string code) : base(code) { Status = status; }
        }

        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly string root;
        readonly object sync = new object();
        string refreshToken;
        readonly HashSet<string> accessTokens = new HashSet<string>();
        readonly Dictionary<string, string> paths = new Dictionary<string, string> { { "0", "" } };  // id -> path below root
        int nextId = 1000;

        public BoxServer(string root, int port, string refreshToken)
        {
            this.root = root;
            this.refreshToken = refreshToken;
            Directory.CreateDirectory(root);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: BoxService <root folder> <port> <refresh token>");
                return;
            }
            new BoxServer(args[0], int.Parse(args[1]), args[2]).Start();
            Console.WriteLine("Box API stand-in listening on http://127.0.0.1:" + args[1]);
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
                string[] p = request.Url.AbsolutePath.Trim('/').Split('/');
                string method = request.HttpMethod;
                if (method == "POST" && request.Url.AbsolutePath == "/oauth2/token")
                {
                    Reply(context, 200, Token(HttpUtility.ParseQueryString(ReadText(request))));
                    return;
                }
                string auth = request.Headers["Authorization"] ?? "";
                if (!auth.StartsWith("Bearer ") || !accessTokens.Contains(auth.Substring(7)))
                    throw new Fault(401, "unauthorized");
                if (p.Length < 2 || p[0] != "2.0")
                    throw new Fault(404, "not_found");
                if (p[1] == "folders" && p.Length == 4 && p[3] == "items" && method == "GET")
                    Reply(context, 200, Items(Folder(p[2]), request.QueryString));
                else if (p[1] == "folders" && p.Length == 2 && method == "POST")
                {
                    Dictionary<string, object> body = ReadJson(request);
                    string parent = Folder((string)((Dictionary<string, object>)body["parent"])["id"]);
                    string path = NewItem(parent, (string)body["name"]);
                    Directory.CreateDirectory(Full(path));
                    Reply(context, 201, Entry(path));
                }
                else if (p.Length == 3 && method == "PUT" && (p[1] == "folders" || p[1] == "files"))
                {
                    string path = p[1] == "folders" ? Folder(p[2]) : File(p[2]);
                    Reply(context, 200, Entry(Rename(p[2], path, (string)ReadJson(request)["name"])));
                }
                else if (p.Length == 3 && method == "DELETE" && (p[1] == "folders" || p[1] == "files"))
                {
                    if (p[1] == "folders")
                    {
                        string path = Folder(p[2]);
                        if (path == "")
                            throw new Fault(403, "access_denied_insufficient_permissions");
                        if (Directory.EnumerateFileSystemEntries(Full(path)).Any() && request.QueryString["recursive"] != "true")
                            throw new Fault(400, "folder_not_empty");
                        Directory.Delete(Full(path), true);
                    }
                    else
                        System.IO.File.Delete(Full(File(p[2])));
                    Reply(context, 204, null);
                }
                else if (p[1] == "files" && p[p.Length - 1] == "content" && method == "POST")
                    Reply(context, 201, new Dictionary<string, object> { { "total_count", 1 }, { "entries", new[] { Entry(Upload(request, p.Length == 4 ? p[2] : null)) } } });
                else if (p[1] == "files" && p.Length == 4 && p[3] == "content" && method == "GET")
                {
                    byte[] data = System.IO.File.ReadAllBytes(Full(File(p[2])));
                    context.Response.ContentType = "application/octet-stream";
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
                else
                    throw new Fault(405, "method_not_allowed");
            }
            catch (Fault fault)
            {
                Reply(context, fault.Status, new Dictionary<string, object> { { "type", "error" }, { "status", fault.Status }, { "code", fault.Message } });
            }
            catch (Exception e)
            {
                Reply(context, 400, new Dictionary<string, object> { { "type", "error" }, { "status", 400 }, { "code", "bad_request" }, { "message", e.Message } });
            }
        }

        // The refresh-token grant: the token is good once, and its answer carries the next one.
        Dictionary<string, object> Token(NameValueCollection form)
        {
            if (form["grant_type"] != "refresh_token" || form["refresh_token"] != refreshToken)
                throw new Fault(400, "invalid_grant");
            string access = Guid.NewGuid().ToString("N");
            accessTokens.Add(access);
            refreshToken = Guid.NewGuid().ToString("N");
            return new Dictionary<string, object> { { "access_token", access }, { "refresh_token", refreshToken }, { "token_type", "bearer" }, { "expires_in", 3600 } };
        }

        Dictionary<string, object> Items(string folder, NameValueCollection query)
        {
            int offset = int.Parse(query["offset"] ?? "0"), limit = int.Parse(query["limit"] ?? "100");
            List<string> children = Directory.EnumerateDirectories(Full(folder)).Concat(Directory.EnumerateFiles(Full(folder)))
                .Select(f => Child(folder, Path.GetFileName(f))).OrderBy(f => f, StringComparer.Ordinal).ToList();
            return new Dictionary<string, object>
            {
                { "total_count", children.Count },
                { "offset", offset },
                { "limit", limit },
                { "entries", children.Skip(offset).Take(limit).Select(Entry).ToArray() },
            };
        }

        // A new file in the form's folder_id, or new content of an existing file.
        string Upload(HttpListenerRequest request, string fileId)
        {
            string boundary = request.ContentType.Split(';').Select(s => s.Trim()).First(s => s.StartsWith("boundary=")).Substring(9).Trim('"');
            Dictionary<string, string> fields = new Dictionary<string, string>();
            string fileName = null;
            byte[] data = null;
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);
            foreach (byte[] part in Split(body.ToArray(), Encoding.ASCII.GetBytes("--" + boundary)))
            {
                int headEnd = IndexOf(part, Encoding.ASCII.GetBytes("\r\n\r\n"), 0);
                if (headEnd < 0)
                    continue;
                string head = Encoding.UTF8.GetString(part, 0, headEnd);
                int start = headEnd + 4, length = part.Length - start - 2;  // the part ends with CRLF
                string name = Attribute(head, "name"), file = Attribute(head, "filename");
                if (file != null)
                {
                    fileName = file;
                    data = new byte[length];
                    Array.Copy(part, start, data, 0, length);
                }
                else if (name != null)
                    fields[name] = Encoding.UTF8.GetString(part, start, length);
            }
            if (data == null)
                throw new Fault(400, "bad_request");
            string path;
            if (fileId != null)
                path = File(fileId);
            else
            {
                string folderId;
                if (!fields.TryGetValue("folder_id", out folderId))
                    throw new Fault(400, "bad_request");
                path = NewItem(Folder(folderId), Path.GetFileName(fileName.Replace('\\', '/')));
            }
            System.IO.File.WriteAllBytes(Full(path), data);
            return path;
        }

        static string Attribute(string head, string name)
        {
            Match m = Regex.Match(head, "[; ]" + name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }

        static IEnumerable<byte[]> Split(byte[] data, byte[] separator)
        {
            int at = IndexOf(data, separator, 0);
            while (at >= 0)
            {
                int start = at + separator.Length + 2, next = IndexOf(data, separator, start);
                if (next < 0)
                    yield break;
                byte[] part = new byte[next - start];
                Array.Copy(data, start, part, 0, part.Length);
                yield return part;
                at = next;
            }
        }

        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        string Rename(string id, string path, string name)
        {
            if (path == "")
                throw new Fault(403, "access_denied_insufficient_permissions");
            string target = NewItem(Path.GetDirectoryName(path), name);
            if (Directory.Exists(Full(path)))
                Directory.Move(Full(path), Full(target));
            else
                System.IO.File.Move(Full(path), Full(target));
            foreach (string other in paths.Keys.ToList())
                if (paths[other].StartsWith(path + "/"))
                    paths[other] = target + paths[other].Substring(path.Length);
            paths[id] = target;
            return target;
        }

        // The path of a new item, refused when its name is taken.
        string NewItem(string parent, string name)
        {
            if (string.IsNullOrEmpty(name) || name.Contains("/") || name == "." || name == "..")
                throw new Fault(400, "bad_request");
            string path = parent == "" ? name : parent + "/" + name;
            if (Directory.Exists(Full(path)) || System.IO.File.Exists(Full(path)))
                throw new Fault(409, "item_name_in_use");
            return path;
        }

        string Child(string folder, string name)
        {
            return folder == "" ? name : folder + "/" + name;
        }

        string Id(string path)
        {
            string id = paths.FirstOrDefault(kv => kv.Value == path).Key;
            if (id == null)
                paths[id = (nextId++).ToString()] = path;
            return id;
        }

        string Folder(string id)
        {
            string path;
            if (!paths.TryGetValue(id, out path) || !Directory.Exists(Full(path)))
                throw new Fault(404, "not_found");
            return path;
        }

        string File(string id)
        {
            string path;
            if (!paths.TryGetValue(id, out path) || !System.IO.File.Exists(Full(path)))
                throw new Fault(404, "not_found");
            return path;
        }

        string Full(string path)
        {
            return path == "" ? root : Path.Combine(root, path);
        }

        Dictionary<string, object> Entry(string path)
        {
            bool folder = Directory.Exists(Full(path));
            FileSystemInfo info = folder ? (FileSystemInfo)new DirectoryInfo(Full(path)) : new FileInfo(Full(path));
            return new Dictionary<string, object>
            {
                { "type", folder ? "folder" : "file" },
                { "id", Id(path) },
                { "name", path == "" ? "All Files" : Path.GetFileName(path) },
                { "size", folder ? 0 : ((FileInfo)info).Length },
                { "modified_at", info.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") },
            };
        }

        static string ReadText(HttpListenerRequest request)
        {
            using (StreamReader r = new StreamReader(request.InputStream, Encoding.UTF8))
                return r.ReadToEnd();
        }

        Dictionary<string, object> ReadJson(HttpListenerRequest request)
        {
            return json.Deserialize<Dictionary<string, object>>(ReadText(request));
        }

        void Reply(HttpListenerContext context, int status, object body)
        {
            context.Response.StatusCode = status;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
            }
            context.Response.Close();
        }
    }
}
