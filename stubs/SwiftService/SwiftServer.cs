// Stand-in for an OpenStack Swift object store, for the calls of the OpenStack cmdlets (IxmeZa.Common.OpenStackWrapper)
// and of the Swift client library's stand-in (stubs/RackspaceCloudFiles, for RackSpaceWorker and OpenStackWorker): the
// version 1 sign-in (GET /auth/v1.0 with X-Auth-User and X-Auth-Key, answered with X-Auth-Token and X-Storage-Url), the
// Keystone version 2 sign-in (POST <identity>/tokens with password or access-key credentials of the user, scoped to the
// user's own tenant; the token and a service catalog whose object-store is the account), the account's container listing
// (GET /v1/AUTH_<user>: plain text, one name a line, or JSON with ?format=json) and container creation (PUT
// /v1/AUTH_<user>/<container>: 201, or 202 when it is there already), and a container's objects: the listing (GET, with
// prefix, delimiter, marker and limit), PUT (with a body, or X-Copy-From /<container>/<object> for a server-side copy),
// GET, HEAD, DELETE and POST (a new Content-Type). Containers are folders under <root>/<user> and objects their files; an
// object whose name ends in '/' (a folder marker) is a folder, and every folder lists as such an object. Content types are
// kept in memory. Only the user and key it was started with can sign in, and only its tokens are taken.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace SwiftService
{
    public class SwiftServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly string root, user, key;
        readonly HashSet<string> tokens = new HashSet<string>();
        readonly Dictionary<string, string> contentTypes = new Dictionary<string, string>();

        public SwiftServer(string root, int port, string user, string key)
        {
            this.root = root;
            this.user = user;
            this.key = key;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: SwiftService <root folder> <port> <user> <key>");
                return;
            }
            new SwiftServer(args[0], int.Parse(args[1]), args[2], args[3]).Start();
            Console.WriteLine("object store stand-in listening on http://127.0.0.1:" + args[1] + "/auth/v1.0");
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
            HttpListenerResponse response = context.Response;
            try
            {
                string path = request.Url.AbsolutePath;
                string account = "/v1/AUTH_" + Uri.EscapeDataString(user);
                if (path == "/auth/v1.0" && request.HttpMethod == "GET")
                {
                    if (request.Headers["X-Auth-User"] != user || request.Headers["X-Auth-Key"] != key)
                    {
                        Reply(response, HttpStatusCode.Unauthorized, "");
                        return;
                    }
                    string token = NewToken();
                    response.Headers["X-Auth-Token"] = token;
                    response.Headers["X-Storage-Token"] = token;
                    response.Headers["X-Storage-Url"] = "http://" + request.Url.Authority + account;
                    Reply(response, HttpStatusCode.OK, "");
                    return;
                }
                if (path.EndsWith("/tokens") && request.HttpMethod == "POST")
                {
                    JObject auth;
                    using (StreamReader sr = new StreamReader(request.InputStream))
                        auth = (JObject)JObject.Parse(sr.ReadToEnd())["auth"];
                    JToken password = auth["passwordCredentials"], keys = auth["apiAccessKeyCredentials"];
                    string tenant = (string)auth["tenantName"] ?? (string)auth["tenantId"] ?? user;
                    bool good = password != null ? (string)password["username"] == user && (string)password["password"] == key
                        : keys != null && (string)keys["accessKey"] == user && (string)keys["secretKey"] == key;
                    if (!good || tenant != user)
                    {
                        Reply(response, HttpStatusCode.Unauthorized, "");
                        return;
                    }
                    JObject access = new JObject(
                        new JProperty("token", new JObject(new JProperty("id", NewToken()),
                            new JProperty("expires", DateTime.UtcNow.AddHours(24).ToString("yyyy-MM-ddTHH:mm:ssZ")))),
                        new JProperty("serviceCatalog", new JArray(new JObject(new JProperty("type", "object-store"),
                            new JProperty("endpoints", new JArray(new JObject(new JProperty("region", "RegionOne"),
                                new JProperty("publicURL", "http://" + request.Url.Authority + account))))))));
                    Reply(response, HttpStatusCode.OK, new JObject(new JProperty("access", access)).ToString(), "application/json");
                    return;
                }
                string given = request.Headers["X-Auth-Token"];
                bool known;
                lock (tokens)
                    known = given != null && tokens.Contains(given);
                if (!known)
                {
                    Reply(response, HttpStatusCode.Unauthorized, "");
                    return;
                }
                string home = Path.Combine(root, user);
                bool json = request.QueryString["format"] == "json";
                if (path.TrimEnd('/') == account && request.HttpMethod == "GET")
                {
                    string[] names = Directory.Exists(home)
                        ? Directory.GetDirectories(home).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray()
                        : new string[0];
                    if (json)
                        Reply(response, HttpStatusCode.OK, new JArray(names.Select(n => new JObject(new JProperty("name", n)))).ToString(), "application/json");
                    else if (names.Length == 0)
                        Reply(response, HttpStatusCode.NoContent, "");
                    else
                        Reply(response, HttpStatusCode.OK, string.Join("\n", names) + "\n");
                    return;
                }
                if (!path.StartsWith(account + "/"))
                {
                    Reply(response, HttpStatusCode.NotFound, "");
                    return;
                }
                // <container>[/<object>], each name escaped; an object's name keeps its trailing '/'.
                string rest = request.RawUrl.Split('?')[0].Substring(account.Length + 1);
                int slash = rest.IndexOf('/');
                string name = Uri.UnescapeDataString(slash == -1 ? rest : rest.Substring(0, slash));
                string item = slash == -1 ? null : string.Join("/", rest.Substring(slash + 1).Split('/').Select(Uri.UnescapeDataString));
                if (name.Length == 0 || name.Length > 256 || name.Contains("/") || name == "." || name == "..")
                {
                    Reply(response, HttpStatusCode.BadRequest, "Invalid container name");
                    return;
                }
                string folder = Path.Combine(home, name);
                if (string.IsNullOrEmpty(item) && request.HttpMethod == "PUT")
                {
                    bool existed = Directory.Exists(folder);
                    Directory.CreateDirectory(folder);
                    Reply(response, existed ? HttpStatusCode.Accepted : HttpStatusCode.Created, "");
                    return;
                }
                if (!Directory.Exists(folder))
                {
                    Reply(response, HttpStatusCode.NotFound, "");
                    return;
                }
                if (string.IsNullOrEmpty(item) && request.HttpMethod == "GET")
                {
                    List(request, response, name, folder, json);
                    return;
                }
                if (item == null || item.Split('/').Any(n => n == "." || n == ".."))
                {
                    Reply(response, HttpStatusCode.BadRequest, "Invalid object name");
                    return;
                }
                Object(request, response, name, folder, item);
            }
            catch (Exception e)
            {
                Reply(response, HttpStatusCode.InternalServerError, e.Message);
            }
        }

        string NewToken()
        {
            string token = "AUTH_tk" + Guid.NewGuid().ToString("N");
            lock (tokens)
                tokens.Add(token);
            return token;
        }

        // Every object of the container: its files, and its folders as names ending in '/'.
        static IEnumerable<string> Objects(string folder)
        {
            foreach (string d in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories))
                yield return d.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/') + "/";
            foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                yield return f.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
        }

        // The names after the marker that begin with the prefix, in order; with a delimiter, the names that have it after
        // the prefix are rolled up into one subdir each (up to and with the delimiter); at most limit entries.
        void List(HttpListenerRequest request, HttpListenerResponse response, string container, string folder, bool json)
        {
            string prefix = request.QueryString["prefix"] ?? "", delimiter = request.QueryString["delimiter"], marker = request.QueryString["marker"];
            int limit;
            if (!int.TryParse(request.QueryString["limit"], out limit) || limit <= 0)
                limit = 10000;
            List<string> entries = new List<string>();
            HashSet<string> subdirs = new HashSet<string>();
            foreach (string n in Objects(folder).Where(n => n.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(n => n, StringComparer.Ordinal))
            {
                int cut = string.IsNullOrEmpty(delimiter) ? -1 : n.IndexOf(delimiter, prefix.Length, StringComparison.Ordinal);
                string entry = cut == -1 ? n : n.Substring(0, cut + delimiter.Length);
                if ((marker != null && string.CompareOrdinal(entry, marker) <= 0) || (entries.Count > 0 && entries[entries.Count - 1] == entry))
                    continue;
                if (entries.Count == limit)
                    break;
                entries.Add(entry);
                if (cut != -1)
                    subdirs.Add(entry);
            }
            if (!json)
            {
                Reply(response, entries.Count == 0 ? HttpStatusCode.NoContent : HttpStatusCode.OK, string.Concat(entries.Select(e => e + "\n")));
                return;
            }
            JArray list = new JArray();
            foreach (string e in entries)
            {
                if (subdirs.Contains(e))
                {
                    list.Add(new JObject(new JProperty("subdir", e)));
                    continue;
                }
                string file = Path.Combine(folder, e.TrimEnd('/'));
                bool isFolder = e.EndsWith("/");
                list.Add(new JObject(new JProperty("name", e), new JProperty("hash", isFolder ? Md5(new byte[0]) : Md5(File.ReadAllBytes(file))),
                    new JProperty("bytes", isFolder ? 0 : new FileInfo(file).Length), new JProperty("content_type", ContentType(container, e)),
                    new JProperty("last_modified", (isFolder ? Directory.GetLastWriteTimeUtc(file) : File.GetLastWriteTimeUtc(file)).ToString("yyyy-MM-ddTHH:mm:ss.ffffff"))));
            }
            Reply(response, HttpStatusCode.OK, list.ToString(), "application/json");
        }

        void Object(HttpListenerRequest request, HttpListenerResponse response, string container, string folder, string item)
        {
            bool isFolder = item.EndsWith("/");
            string file = Path.Combine(folder, item.TrimEnd('/'));
            bool exists = isFolder ? Directory.Exists(file) : File.Exists(file);
            string id = container + "/" + item;
            switch (request.HttpMethod)
            {
                case "PUT":
                    string from = request.Headers["X-Copy-From"];
                    if (from != null)
                    {
                        string source = string.Join("/", from.TrimStart('/').Split('/').Select(Uri.UnescapeDataString));
                        string sourceFile = Path.Combine(Path.Combine(root, user), source.TrimEnd('/'));
                        if (source.EndsWith("/") ? !Directory.Exists(sourceFile) : !File.Exists(sourceFile))
                        {
                            Reply(response, HttpStatusCode.NotFound, "");
                            return;
                        }
                        if (!isFolder)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(file));
                            File.Copy(sourceFile, file, true);
                        }
                        lock (contentTypes)
                            contentTypes[id] = request.ContentType ?? ContentType(source.Substring(0, source.IndexOf('/')), source.Substring(source.IndexOf('/') + 1));
                    }
                    else if (!isFolder)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        using (FileStream fs = new FileStream(file, FileMode.Create))
                            request.InputStream.CopyTo(fs);
                        lock (contentTypes)
                            contentTypes[id] = request.ContentType;
                    }
                    if (isFolder)
                        Directory.CreateDirectory(file);
                    Reply(response, HttpStatusCode.Created, "");
                    return;
                case "POST":
                    if (!exists)
                        break;
                    lock (contentTypes)
                        contentTypes[id] = request.ContentType;
                    Reply(response, HttpStatusCode.Accepted, "");
                    return;
                case "DELETE":
                    if (!exists)
                        break;
                    // A folder's marker goes with the folder once nothing is left in it.
                    if (!isFolder)
                        File.Delete(file);
                    else if (!Directory.EnumerateFileSystemEntries(file).Any())
                        Directory.Delete(file);
                    lock (contentTypes)
                        contentTypes.Remove(id);
                    Reply(response, HttpStatusCode.NoContent, "");
                    return;
                case "GET":
                case "HEAD":
                    if (!exists)
                        break;
                    byte[] data = isFolder ? new byte[0] : File.ReadAllBytes(file);
                    response.Headers["ETag"] = Md5(data);
                    response.Headers["Last-Modified"] = (isFolder ? Directory.GetLastWriteTimeUtc(file) : File.GetLastWriteTimeUtc(file)).ToString("r");
                    response.StatusCode = (int)HttpStatusCode.OK;
                    response.ContentType = ContentType(container, item);
                    response.ContentLength64 = data.Length;
                    if (request.HttpMethod == "GET")
                        response.OutputStream.Write(data, 0, data.Length);
                    response.Close();
                    return;
            }
            Reply(response, HttpStatusCode.NotFound, "");
        }

        string ContentType(string container, string item)
        {
            string type;
            lock (contentTypes)
                contentTypes.TryGetValue(container + "/" + item, out type);
            return string.IsNullOrEmpty(type) ? (item.EndsWith("/") ? "application/directory" : "application/octet-stream") : type;
        }

        static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        static void Reply(HttpListenerResponse response, HttpStatusCode status, string text, string type = "text/plain")
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            response.StatusCode = (int)status;
            response.ContentType = type + "; charset=utf-8";
            if (status != HttpStatusCode.NoContent)
            {
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, data.Length);
            }
            response.Close();
        }
    }
}
