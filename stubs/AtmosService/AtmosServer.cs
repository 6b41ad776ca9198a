// Stand-in for an EMC Atmos object store's REST namespace interface (/rest/namespace/<path>, folders end in '/') that
// AtmosWorker (029) calls: directory lists with system metadata and pages (x-emc-limit, x-emc-token), HEAD with the
// object's x-emc-meta, object create (POST), update (PUT), read (GET, also through a shareable URL signed with uid,
// expires and signature), delete, folder create and delete, and rename (POST ?rename, x-emc-path, x-emc-force). Objects
// are real folders and files under a root folder. Every request must come from the uid it was started with and carry the
// HMAC-SHA1 signature of its method, content type, range, date, lower-cased resource and x-emc headers under the shared
// secret (base64); a shareable URL's signature covers method, resource, uid and expiry, and an expired one is refused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace AtmosService
{
    public class AtmosServer
    {
        class Fault : Exception
        {
            public readonly int Status, Code;
            public Fault(int status, int code, string message) : base(message) { Status = status; Code = code; }
        }

        static readonly XNamespace ns = "http://www.emc.com/cos/";
        readonly HttpListener listener = new HttpListener();
        readonly string root, uid;
        readonly byte[] secret;
        readonly object sync = new object();

        public AtmosServer(string root, int port, string uid, string secret)
        {
            this.root = root;
            this.uid = uid;
            this.secret = Convert.FromBase64String(secret);
            Directory.CreateDirectory(root);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: AtmosService <root folder> <port> <uid> <base64 shared secret>");
                return;
            }
            new AtmosServer(args[0], int.Parse(args[1]), args[2], args[3]).Start();
            Console.WriteLine("Atmos stand-in listening on http://127.0.0.1:" + args[1]);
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
            HttpListenerResponse response = context.Response;
            try
            {
                string raw = request.RawUrl, method = request.HttpMethod;
                int q = raw.IndexOf('?');
                string resource = q == -1 ? raw : raw.Substring(0, q), query = q == -1 ? "" : raw.Substring(q + 1);
                if (!resource.StartsWith("/rest/namespace/"))
                    throw new Fault(400, 1002, "One or more arguments in the request was invalid.");
                Authenticate(request, method, resource, query);
                bool folder = resource.EndsWith("/");
                string path = Uri.UnescapeDataString(resource.Substring("/rest/namespace/".Length)).Trim('/');
                string full = Full(path);

                if (method == "POST" && query == "rename")
                {
                    string target = (request.Headers["x-emc-path"] ?? "").Trim('/');
                    Exists(full, folder);
                    string fullTarget = Full(target);
                    if (File.Exists(fullTarget) || Directory.Exists(fullTarget))
                    {
                        if (request.Headers["x-emc-force"] != "true")
                            throw new Fault(400, 1016, "The resource you are trying to create already exists.");
                        if (Directory.Exists(fullTarget))
                            Directory.Delete(fullTarget);
                        else
                            File.Delete(fullTarget);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(fullTarget));
                    if (folder)
                        Directory.Move(full, fullTarget);
                    else
                        File.Move(full, fullTarget);
                    response.StatusCode = 200;
                }
                else if (method == "POST")
                {
                    if (File.Exists(full) || Directory.Exists(full))
                        throw new Fault(400, 1016, "The resource you are trying to create already exists.");
                    Directory.CreateDirectory(folder ? full : Path.GetDirectoryName(full));
                    if (!folder)
                        using (FileStream fs = File.Create(full))
                            request.InputStream.CopyTo(fs);
                    response.StatusCode = 201;
                }
                else if (method == "PUT" && !folder)
                {
                    Exists(full, false);
                    using (FileStream fs = File.Create(full))
                        request.InputStream.CopyTo(fs);
                    response.StatusCode = 200;
                }
                else if (method == "DELETE")
                {
                    Exists(full, folder);
                    if (folder && Directory.EnumerateFileSystemEntries(full).Any())
                        throw new Fault(400, 1023, "The directory you are attempting to delete is not empty.");
                    if (path.Length == 0)
                        throw new Fault(400, 1002, "One or more arguments in the request was invalid.");
                    if (folder)
                        Directory.Delete(full);
                    else
                        File.Delete(full);
                    response.StatusCode = 204;
                }
                else if (method == "HEAD")
                {
                    Exists(full, folder);
                    response.Headers["x-emc-meta"] = string.Join(", ", Meta(path).Select(m => m.Key + "=" + m.Value));
                    response.StatusCode = 200;
                }
                else if (method == "GET" && folder)
                {
                    Exists(full, true);
                    List(request, response, path);
                    return;
                }
                else if (method == "GET")
                {
                    Exists(full, false);
                    byte[] data = File.ReadAllBytes(full);
                    response.ContentType = "application/octet-stream";
                    response.ContentLength64 = data.Length;
                    response.OutputStream.Write(data, 0, data.Length);
                }
                else
                    throw new Fault(400, 1002, "One or more arguments in the request was invalid.");
                response.Close();
            }
            catch (Fault fault)
            {
                Error(response, fault.Status, fault.Code, fault.Message);
            }
            catch (Exception e)
            {
                Error(response, 500, 1001, "An internal error occurred. " + e.Message);
            }
        }

        // The request's signature: a shareable URL's (GET with uid, expires and signature), else the x-emc-signature header's.
        void Authenticate(HttpListenerRequest request, string method, string resource, string query)
        {
            Dictionary<string, string> args = query.Split('&').Where(a => a.Contains("="))
                .ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => Uri.UnescapeDataString(a.Substring(a.IndexOf('=') + 1)));
            if (method == "GET" && args.ContainsKey("signature"))
            {
                long expires;
                if (!args.ContainsKey("uid") || args["uid"] != uid || !args.ContainsKey("expires") || !long.TryParse(args["expires"], out expires))
                    throw new Fault(403, 1032, "There was a mismatch between the signature in the request and the signature computed by the server.");
                if (expires < (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds)
                    throw new Fault(403, 1037, "The specified shareable URL has expired.");
                if (args["signature"] != Sign("GET\n" + resource.ToLower() + "\n" + uid + "\n" + expires))
                    throw new Fault(403, 1032, "There was a mismatch between the signature in the request and the signature computed by the server.");
                return;
            }
            if (request.Headers["x-emc-uid"] != uid)
                throw new Fault(403, 1032, "There was a mismatch between the signature in the request and the signature computed by the server.");
            StringBuilder hash = new StringBuilder();
            hash.Append(method).Append('\n').Append(request.ContentType ?? "").Append('\n').Append(request.Headers["Range"] ?? "").Append('\n')
                .Append(request.Headers["Date"] ?? "").Append('\n').Append((query.Length == 0 ? resource : resource + "?" + query).ToLower());
            foreach (string name in request.Headers.AllKeys.Select(h => h.ToLower()).Where(h => h.StartsWith("x-emc-") && h != "x-emc-signature")
                .OrderBy(h => h, StringComparer.Ordinal))
                hash.Append('\n').Append(name).Append(':').Append(request.Headers[name].Trim());
            if (request.Headers["x-emc-signature"] != Sign(hash.ToString()))
                throw new Fault(403, 1032, "There was a mismatch between the signature in the request and the signature computed by the server.");
        }

        string Sign(string hashString)
        {
            using (HMACSHA1 hmac = new HMACSHA1(secret))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(hashString)));
        }

        static void Exists(string full, bool folder)
        {
            if (folder ? !Directory.Exists(full) : !File.Exists(full))
                throw new Fault(404, 1003, "The requested object was not found.");
        }

        // ListDirectory: the folder's entries in name order, with their system metadata when x-emc-include-meta is 1; a
        // page of x-emc-limit entries, the next one named by the x-emc-token of the answer.
        void List(HttpListenerRequest request, HttpListenerResponse response, string path)
        {
            List<string> names = Directory.EnumerateFileSystemEntries(Full(path)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToList();
            int offset = int.Parse(request.Headers["x-emc-token"] ?? "0"), limit;
            if (!int.TryParse(request.Headers["x-emc-limit"], out limit) || limit <= 0)
                limit = names.Count;
            bool meta = request.Headers["x-emc-include-meta"] == "1";
            XElement list = new XElement(ns + "DirectoryList");
            foreach (string name in names.Skip(offset).Take(limit))
            {
                string child = path.Length == 0 ? name : path + "/" + name;
                XElement entry = new XElement(ns + "DirectoryEntry",
                    new XElement(ns + "FileType", Directory.Exists(Full(child)) ? "directory" : "regular"),
                    new XElement(ns + "Filename", name));
                if (meta)
                {
                    entry.Add(new XElement(ns + "SystemMetadataList", Meta(child).Select(m => new XElement(ns + "Metadata",
                        new XElement(ns + "Name", m.Key), new XElement(ns + "Value", m.Value)))));
                }
                list.Add(entry);
            }
            if (offset + limit < names.Count)
                response.Headers["x-emc-token"] = (offset + limit).ToString();
            byte[] data = Encoding.UTF8.GetBytes(new XDocument(new XElement(ns + "ListDirectoryResponse", list)).ToString());
            response.ContentType = "text/xml";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }

        // The system metadata of an object or folder that AtmosWorker reads.
        List<KeyValuePair<string, string>> Meta(string path)
        {
            bool folder = Directory.Exists(Full(path));
            FileSystemInfo info = folder ? (FileSystemInfo)new DirectoryInfo(Full(path)) : new FileInfo(Full(path));
            Func<DateTime, string> time = d => d.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("mtime", time(info.LastWriteTimeUtc)),
                new KeyValuePair<string, string>("type", folder ? "directory" : "regular"),
                new KeyValuePair<string, string>("size", folder ? "0" : ((FileInfo)info).Length.ToString()),
            };
        }

        string Full(string path)
        {
            string full = Path.GetFullPath(path.Length == 0 ? root : Path.Combine(root, path));
            if (!full.StartsWith(Path.GetFullPath(root)))
                throw new Fault(400, 1002, "One or more arguments in the request was invalid.");
            return full;
        }

        static void Error(HttpListenerResponse response, int status, int code, string message)
        {
            response.StatusCode = status;
            byte[] data = Encoding.UTF8.GetBytes(new XDocument(new XElement("Error", new XElement("Code", code), new XElement("Message", message))).ToString());
            response.ContentType = "text/xml";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }
    }
}
