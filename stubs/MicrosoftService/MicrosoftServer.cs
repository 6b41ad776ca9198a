// Stand-in for the Microsoft services that the user library's OneDrive and SharePoint workers call, over a real
// folder tree under a root folder:
// - the token endpoint of Microsoft's sign-in (login.microsoftonline.com/<tenant>/oauth2/token, MicrosoftOAuth): the
//   refresh-token grant; only the refresh token it was started with gets an access token (good for an hour).
// - the Microsoft Graph v1.0 drive API (graph.microsoft.com, OneDriveClient): a drive's items by path
//   (/v1.0/me/drives/<id>/root:/<path>:), their children, a new folder, rename, delete, the content download (a
//   redirect to a download address good for an hour) and upload sessions (PUT of byte ranges to the session's
//   address). A drive is the folder <root>/drives/<id>. The API needs a current access token.
// - a SharePoint site's REST API (<site>/_api/..., SharePointOnlineClient with an access token, SharePointClient on
//   premises with NTLM sign-on of the user and password it was started with, whose changes carry a form digest from
//   /_api/contextinfo): folders and files by server-relative address, their lists (verbose JSON, or Atom for callers
//   that ask for no JSON), a new folder, upload (Files/add), download ($value), rename (MERGE of the Name, moveto) and
//   delete (X-HTTP-Method DELETE, recycle(); a recycled item is deleted, no recycle bin is served). The
//   server-relative address /a/b is the folder <root>/a/b; an address without a leading slash is below the site. As
//   the on-premises worker sends them, GetFolderByServerRelativeUrl/Path name a file too for a delete or rename.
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
using System.Xml.Linq;
using Mono.Security.Protocol.Ntlm;

namespace MicrosoftService
{
    public class MicrosoftServer
    {
        class Fault : Exception
        {
            public readonly int Status;
            public Fault(int status, string code) : base(code) { Status = status; }
        }

        class UploadSession
        {
            public string Path;
            public MemoryStream Data = new MemoryStream();
        }

        static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly string root, refreshToken, user, password;
        readonly object sync = new object();
        readonly Dictionary<string, DateTime> accessTokens = new Dictionary<string, DateTime>();
        readonly HashSet<string> digests = new HashSet<string>();
        readonly Dictionary<string, Type2Message> challenges = new Dictionary<string, Type2Message>();  // by client connection
        readonly HashSet<string> signedOn = new HashSet<string>();                                       // connections signed on with NTLM
        readonly Dictionary<string, string> ids = new Dictionary<string, string>();                      // Graph item ids by full path
        readonly Dictionary<string, Tuple<string, DateTime>> downloads = new Dictionary<string, Tuple<string, DateTime>>();
        readonly Dictionary<string, UploadSession> uploads = new Dictionary<string, UploadSession>();
        int nextId = 1000;

        public MicrosoftServer(string root, int port, string refreshToken, string user, string password)
        {
            this.root = Path.GetFullPath(root);
            this.refreshToken = refreshToken;
            this.user = user;
            this.password = password;
            Directory.CreateDirectory(root);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.WriteLine("usage: MicrosoftService <root folder> <port> <refresh token> <user> <password>");
                return;
            }
            new MicrosoftServer(args[0], int.Parse(args[1]), args[2], args[3], args[4]).Start();
            Console.WriteLine("Microsoft sign-in, Graph and SharePoint stand-in listening on http://127.0.0.1:" + args[1]);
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
            string api = "graph";
            try
            {
                string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
                string method = request.HttpMethod;
                Match m;
                if (method == "POST" && Regex.IsMatch(path, "^/[^/]+/oauth2/token$"))
                {
                    api = "token";
                    Reply(context, 200, Token(HttpUtility.ParseQueryString(ReadText(request))));
                }
                else if (method == "GET" && (m = Regex.Match(path, "^/download/([0-9a-f]+)$")).Success)
                {
                    Tuple<string, DateTime> download;
                    if (!downloads.TryGetValue(m.Groups[1].Value, out download) || download.Item2 < DateTime.UtcNow)
                        throw new Fault(404, "itemNotFound");
                    Content(context, download.Item1);
                }
                else if (method == "PUT" && (m = Regex.Match(path, "^/upload/([0-9a-f]+)$")).Success)
                    UploadRange(context, m.Groups[1].Value);
                else if ((m = Regex.Match(path, "^/v1\\.0/me/drives/([^/]+)/root(?::/(.*):)?(?:/(children|content|createUploadSession))?$")).Success)
                {
                    if (Caller(context, false) != null)
                        Graph(context, m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
                }
                else if ((m = Regex.Match(path, "^(.*?)/_api/(.*)$")).Success)
                {
                    api = "sharepoint";
                    string caller = Caller(context, true);
                    if (caller != null)
                        SharePoint(context, m.Groups[1].Value, m.Groups[2].Value, caller == "ntlm");
                }
                else
                    throw new Fault(404, "itemNotFound");
            }
            catch (Fault fault)
            {
                Drain(request);
                Reply(context, fault.Status, Error(api, fault.Message, fault.Message));
            }
            catch (Exception e)
            {
                Drain(request);
                Reply(context, 400, Error(api, "invalidRequest", e.Message));
            }
        }

        // An error answer in the form of the API: OAuth's, SharePoint's (a message value) or Graph's.
        static Dictionary<string, object> Error(string api, string code, string message)
        {
            if (api == "token")
                return new Dictionary<string, object> { { "error", code }, { "error_description", message } };
            if (api == "sharepoint")
                return new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", code }, { "message", new Dictionary<string, object> { { "value", message } } } } } };
            return new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", code }, { "message", message } } } };
        }

        // The refresh-token grant; the refresh token stays good and comes back with the access token.
        Dictionary<string, object> Token(NameValueCollection form)
        {
            if (form["grant_type"] != "refresh_token" || form["refresh_token"] != refreshToken)
                throw new Fault(400, "invalid_grant");
            string access = Guid.NewGuid().ToString("N");
            accessTokens[access] = DateTime.UtcNow.AddHours(1);
            return new Dictionary<string, object> { { "access_token", access }, { "refresh_token", refreshToken }, { "token_type", "Bearer" }, { "expires_in", 3600 } };
        }

        // Who calls: "bearer" (a current access token) or, on a SharePoint site, "ntlm" (NTLM sign-on of the user on this
        // connection); null when the answer is sent already (the NTLM challenge, or 401).
        string Caller(HttpListenerContext context, bool ntlm)
        {
            HttpListenerRequest request = context.Request;
            string auth = request.Headers["Authorization"] ?? "";
            string connection = request.RemoteEndPoint.ToString();
            DateTime expiry;
            if (auth.StartsWith("Bearer ") && accessTokens.TryGetValue(auth.Substring(7), out expiry) && expiry > DateTime.UtcNow)
                return "bearer";
            if (ntlm && auth.StartsWith("NTLM "))
            {
                byte[] message = Convert.FromBase64String(auth.Substring(5));
                Type2Message challenge;
                if (message.Length > 8 && message[8] == 1)
                {
                    challenge = new Type2Message();
                    challenge.Flags = NtlmFlags.NegotiateUnicode | NtlmFlags.NegotiateNtlm;
                    challenges[connection] = challenge;
                    Drain(request);
                    context.Response.AddHeader("WWW-Authenticate", "NTLM " + Convert.ToBase64String(challenge.GetBytes()));
                    Reply(context, 401, null);
                    return null;
                }
                if (message.Length > 8 && message[8] == 3 && challenges.TryGetValue(connection, out challenge))
                {
                    challenges.Remove(connection);
                    Type3Message answer = new Type3Message(message);
                    byte[] lm, nt;
                    ChallengeResponse2.Compute(challenge, NtlmAuthLevel.LM_and_NTLM, user, password, answer.Domain, out lm, out nt);
                    if (string.Equals(answer.Username, user, StringComparison.OrdinalIgnoreCase) && answer.NT != null && nt.SequenceEqual(answer.NT))
                    {
                        signedOn.Add(connection);
                        return "ntlm";
                    }
                }
                signedOn.Remove(connection);
            }
            else if (ntlm && auth == "" && signedOn.Contains(connection))
                return "ntlm";
            Drain(request);
            if (ntlm)
                context.Response.AddHeader("WWW-Authenticate", "NTLM");
            Reply(context, 401, Error(ntlm ? "sharepoint" : "graph", "unauthorized", "sign-on required"));
            return null;
        }

        #region Graph

        void Graph(HttpListenerContext context, string drive, string path, string op)
        {
            HttpListenerRequest request = context.Request;
            string method = request.HttpMethod;
            string driveRoot = Path.Combine(root, "drives", drive);
            if (!Directory.Exists(driveRoot) || Segments(path).Contains(".."))
                throw new Fault(404, "itemNotFound");
            string full = path == "" ? driveRoot : Path.Combine(driveRoot, path);
            if (op == "children" && method == "GET")
            {
                if (!Directory.Exists(full))
                    throw new Fault(404, "itemNotFound");
                Reply(context, 200, new Dictionary<string, object> { { "value", Children(full).Select(Item).ToArray() } });
            }
            else if (op == "children" && method == "POST")
            {
                Dictionary<string, object> body = ReadJson(request);
                if (!Directory.Exists(full))
                    throw new Fault(404, "itemNotFound");
                if (!body.ContainsKey("folder"))
                    throw new Fault(400, "invalidRequest");
                string folder = NewItem(full, (string)body["name"], false);
                Directory.CreateDirectory(folder);
                Reply(context, 201, Item(folder));
            }
            else if (op == "" && method == "GET")
                Reply(context, 200, Item(Existing(full)));
            else if (op == "" && method == "PATCH")
            {
                Dictionary<string, object> body = ReadJson(request);
                if (full == driveRoot)
                    throw new Fault(403, "accessDenied");
                string target = NewItem(Path.GetDirectoryName(Existing(full)), (string)body["name"], false);
                Move(full, target);
                Reply(context, 200, Item(target));
            }
            else if (op == "" && method == "DELETE")
            {
                if (full == driveRoot)
                    throw new Fault(403, "accessDenied");
                Delete(Existing(full));
                Reply(context, 204, null);
            }
            else if (op == "content" && method == "GET")
            {
                if (!File.Exists(full))
                    throw new Fault(404, "itemNotFound");
                string ticket = Guid.NewGuid().ToString("N");
                downloads[ticket] = Tuple.Create(full, DateTime.UtcNow.AddHours(1));
                context.Response.RedirectLocation = Base(request) + "/download/" + ticket;
                Reply(context, 302, null);
            }
            else if (op == "createUploadSession" && method == "POST")
            {
                Dictionary<string, object> item = (Dictionary<string, object>)ReadJson(request)["item"];
                object conflict;
                if (full == driveRoot || !Directory.Exists(Path.GetDirectoryName(full)))
                    throw new Fault(404, "itemNotFound");
                if (Directory.Exists(full) || (File.Exists(full) && (!item.TryGetValue("@name.conflictBehavior", out conflict) || (string)conflict != "replace")))
                    throw new Fault(409, "nameAlreadyExists");
                string session = Guid.NewGuid().ToString("N");
                uploads[session] = new UploadSession { Path = full };
                Reply(context, 200, new Dictionary<string, object> { { "uploadUrl", Base(request) + "/upload/" + session } });
            }
            else
                throw new Fault(405, "invalidRequest");
        }

        // One byte range of an upload session (Content-Range: bytes <first>-<last>/<total>); the last one makes the file.
        void UploadRange(HttpListenerContext context, string id)
        {
            HttpListenerRequest request = context.Request;
            UploadSession session;
            if (!uploads.TryGetValue(id, out session))
                throw new Fault(404, "itemNotFound");
            Match range = Regex.Match(request.Headers["Content-Range"] ?? "", "^bytes (\\d+)-(-?\\d+)/(\\d+)$");
            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);
            if (!range.Success || long.Parse(range.Groups[1].Value) != session.Data.Length
                || long.Parse(range.Groups[2].Value) - long.Parse(range.Groups[1].Value) + 1 != body.Length)
                throw new Fault(416, "invalidRange");
            body.WriteTo(session.Data);
            long total = long.Parse(range.Groups[3].Value);
            if (session.Data.Length < total)
            {
                Reply(context, 202, null);
                return;
            }
            uploads.Remove(id);
            if (session.Data.Length != total || !Directory.Exists(Path.GetDirectoryName(session.Path)))
                throw new Fault(400, "invalidRequest");
            File.WriteAllBytes(session.Path, session.Data.ToArray());
            Reply(context, 201, Item(session.Path));
        }

        Dictionary<string, object> Item(string full)
        {
            bool folder = Directory.Exists(full);
            FileSystemInfo info = folder ? (FileSystemInfo)new DirectoryInfo(full) : new FileInfo(full);
            string id;
            if (!ids.TryGetValue(full, out id))
                ids[full] = id = (nextId++).ToString();
            Dictionary<string, object> item = new Dictionary<string, object>
            {
                { "id", id },
                { "name", Path.GetDirectoryName(full) == Path.Combine(root, "drives") ? "root" : info.Name },
                { "size", folder ? 0 : ((FileInfo)info).Length },
                { "lastModifiedDateTime", info.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") },
            };
            if (folder)
                item["folder"] = new Dictionary<string, object>();
            else
                item["file"] = new Dictionary<string, object>();
            return item;
        }

        #endregion

        #region SharePoint

        void SharePoint(HttpListenerContext context, string web, string call, bool ntlm)
        {
            HttpListenerRequest request = context.Request;
            string method = request.HttpMethod;
            string verb = request.Headers["X-HTTP-Method"] ?? method;
            if (method == "POST" && call != "contextinfo" && ntlm && !digests.Contains(request.Headers["X-RequestDigest"] ?? ""))
                throw new Fault(403, "Microsoft.SharePoint.SPException: the security validation for this page is invalid");
            Match m;
            if (method == "POST" && call == "contextinfo")
            {
                Drain(request);
                string digest = "0x" + Guid.NewGuid().ToString("N").ToUpper() + "," + DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss") + " -0000";
                digests.Add(digest);
                Reply(context, 200, new Dictionary<string, object> { { "FormDigestValue", digest } });
            }
            else if (method == "POST" && string.Equals(call, "web/folders", StringComparison.OrdinalIgnoreCase))
            {
                string folder = Resolve(web, (string)ReadJson(request)["ServerRelativeUrl"]);
                if (!Directory.Exists(Path.GetDirectoryName(folder)) || File.Exists(folder))
                    throw new Fault(404, "System.IO.FileNotFoundException");
                Directory.CreateDirectory(folder);
                Answer(context, 201, FolderProperties(folder));
            }
            else if ((m = Regex.Match(call, "^web/Get(File|Folder)ByServerRelative(?:Url\\(|Path\\(decodedUrl=)'((?:[^']|'')*)'\\)(.*)$", RegexOptions.IgnoreCase)).Success)
            {
                bool file = string.Equals(m.Groups[1].Value, "File", StringComparison.OrdinalIgnoreCase);
                string full = Resolve(web, m.Groups[2].Value.Replace("''", "'"));
                string rest = m.Groups[3].Value;
                if (file ? !File.Exists(full) : !Directory.Exists(full) && !(method == "POST" && rest == "" && File.Exists(full)))
                    throw new Fault(404, "System.IO.FileNotFoundException");
                Match named;
                if (rest == "" && method == "GET")
                    Answer(context, 200, file ? FileProperties(full) : FolderProperties(full, request.QueryString["$expand"]));
                else if (method == "POST" && ((rest == "" && verb == "DELETE") || string.Equals(rest, "/recycle()", StringComparison.OrdinalIgnoreCase)))
                {
                    Drain(request);
                    if (full == Resolve(web, ""))
                        throw new Fault(403, "System.UnauthorizedAccessException");
                    Delete(full);
                    Reply(context, 200, null);
                }
                else if (method == "POST" && rest == "" && verb == "MERGE")
                {
                    string target = Path.Combine(Path.GetDirectoryName(full), (string)ReadJson(request)["Name"]);
                    if (target != full)
                        Move(full, NewItem(Path.GetDirectoryName(full), Path.GetFileName(target), false));
                    Reply(context, 204, null);
                }
                else if (method == "POST" && (named = Regex.Match(rest, "^/moveto\\(newurl='((?:[^']|'')*)'(?:,flags=(\\d+))?\\)$", RegexOptions.IgnoreCase)).Success)
                {
                    Drain(request);
                    string target = Resolve(web, named.Groups[1].Value.Replace("''", "'"));
                    Move(full, NewItem(Path.GetDirectoryName(target), Path.GetFileName(target), file && named.Groups[2].Value == "1"));
                    Reply(context, 200, null);
                }
                else if (method == "GET" && !file && (string.Equals(rest, "/files", StringComparison.OrdinalIgnoreCase) || string.Equals(rest, "/folders", StringComparison.OrdinalIgnoreCase)))
                {
                    bool files = string.Equals(rest, "/files", StringComparison.OrdinalIgnoreCase);
                    Answer(context, 200, Children(full).Where(c => File.Exists(c) == files).Select(c => files ? FileProperties(c) : FolderProperties(c)).ToList());
                }
                else if (method == "GET" && file && rest == "/$value")
                    Content(context, full);
                else if (method == "GET" && !file && (named = Regex.Match(rest, "^/Files\\('((?:[^']|'')*)'\\)/\\$value$", RegexOptions.IgnoreCase)).Success)
                {
                    string child = Path.Combine(full, named.Groups[1].Value.Replace("''", "'"));
                    if (!File.Exists(child))
                        throw new Fault(404, "System.IO.FileNotFoundException");
                    Content(context, child);
                }
                else if (method == "POST" && !file && (named = Regex.Match(rest, "^/Files/add\\((?:url=)?'((?:[^']|'')*)',overwrite=(true|false)\\)$", RegexOptions.IgnoreCase)).Success)
                {
                    string child = NewItem(full, named.Groups[1].Value.Replace("''", "'"), named.Groups[2].Value.ToLower() == "true");
                    using (FileStream f = File.Create(child))
                        request.InputStream.CopyTo(f);
                    Answer(context, 200, FileProperties(child));
                }
                else
                    throw new Fault(400, "Microsoft.SharePoint.Client.InvalidClientQueryException");
            }
            else
                throw new Fault(404, "Microsoft.SharePoint.Client.ResourceNotFoundException");
        }

        // The folder of a server-relative address, or of one below the site (web) when it has no leading slash.
        string Resolve(string web, string url)
        {
            string path = url.StartsWith("/") ? url : web + "/" + url;
            if (Segments(path).Contains(".."))
                throw new Fault(400, "System.ArgumentException");
            path = path.Trim('/');
            return path == "" ? root : Path.Combine(root, path);
        }

        Dictionary<string, object> FileProperties(string full)
        {
            FileInfo info = new FileInfo(full);
            return new Dictionary<string, object>
            {
                { "Name", info.Name },
                { "Length", info.Length.ToString() },
                { "ETag", "\"{" + new Guid(Hash(full)) + "}," + info.LastWriteTimeUtc.Ticks + "\"" },
                { "TimeLastModified", info.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") },
            };
        }

        Dictionary<string, object> FolderProperties(string full, string expand = null)
        {
            DirectoryInfo info = new DirectoryInfo(full);
            Dictionary<string, object> folder = new Dictionary<string, object>
            {
                { "Name", info.Name },
                { "TimeLastModified", info.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") },
            };
            foreach (string part in (expand ?? "").Split(','))
                if (string.Equals(part.Trim(), "Folders", StringComparison.OrdinalIgnoreCase))
                    folder["Folders"] = new Dictionary<string, object> { { "results", Children(full).Where(Directory.Exists).Select(c => FolderProperties(c)).ToArray() } };
                else if (string.Equals(part.Trim(), "Files", StringComparison.OrdinalIgnoreCase))
                    folder["Files"] = new Dictionary<string, object> { { "results", Children(full).Where(File.Exists).Select(FileProperties).ToArray() } };
            return folder;
        }

        static byte[] Hash(string s)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                return md5.ComputeHash(Encoding.UTF8.GetBytes(s));
        }

        // Verbose JSON ({"d": ...}) for callers that take JSON, else Atom (an entry, or a feed of a list's entries).
        void Answer(HttpListenerContext context, int status, object body)
        {
            if ((context.Request.Headers["Accept"] ?? "").Contains("json"))
            {
                Reply(context, status, new Dictionary<string, object> { { "d", body is List<Dictionary<string, object>> ? new Dictionary<string, object> { { "results", body } } : body } });
                return;
            }
            List<Dictionary<string, object>> list = body as List<Dictionary<string, object>>;
            XElement xml = list == null ? Entry((Dictionary<string, object>)body)
                : new XElement(Atom + "feed", new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M), list.Select(Entry));
            byte[] data = Encoding.UTF8.GetBytes(xml.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/atom+xml;type=" + (list == null ? "entry" : "feed") + ";charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        static XElement Entry(Dictionary<string, object> properties)
        {
            return new XElement(Atom + "entry", new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M),
                new XElement(Atom + "content", new XAttribute("type", "application/xml"),
                    new XElement(M + "properties", properties.Where(p => !(p.Value is Dictionary<string, object>)).Select(p => new XElement(D + p.Key, p.Value)))));
        }

        #endregion

        #region folder tree

        static string[] Segments(string path)
        {
            return path.Split('/');
        }

        static IEnumerable<string> Children(string folder)
        {
            return Directory.EnumerateDirectories(folder).Concat(Directory.EnumerateFiles(folder)).OrderBy(f => f, StringComparer.Ordinal);
        }

        static string Existing(string full)
        {
            if (!Directory.Exists(full) && !File.Exists(full))
                throw new Fault(404, "itemNotFound");
            return full;
        }

        // A new item's path in an existing folder, refused when its name is taken (unless a file may be replaced).
        static string NewItem(string folder, string name, bool replaceFile)
        {
            if (string.IsNullOrEmpty(name) || name.Contains("/") || name == "." || name == "..")
                throw new Fault(400, "invalidRequest");
            if (!Directory.Exists(folder))
                throw new Fault(404, "itemNotFound");
            string path = Path.Combine(folder, name);
            if (Directory.Exists(path) || (File.Exists(path) && !replaceFile))
                throw new Fault(409, "nameAlreadyExists");
            return path;
        }

        void Move(string from, string to)
        {
            if (Directory.Exists(from))
                Directory.Move(from, to);
            else
            {
                if (File.Exists(to))
                    File.Delete(to);
                File.Move(from, to);
            }
            foreach (string other in ids.Keys.ToList())
                if (other == from || other.StartsWith(from + Path.DirectorySeparatorChar))
                {
                    ids[to + other.Substring(from.Length)] = ids[other];
                    ids.Remove(other);
                }
        }

        static void Delete(string full)
        {
            if (Directory.Exists(full))
                Directory.Delete(full, true);
            else
                File.Delete(full);
        }

        #endregion

        static string Base(HttpListenerRequest request)
        {
            return request.Url.GetLeftPart(UriPartial.Authority);
        }

        static void Drain(HttpListenerRequest request)
        {
            try { request.InputStream.CopyTo(Stream.Null); }
            catch (Exception) { }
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

        static void Content(HttpListenerContext context, string full)
        {
            using (FileStream f = File.OpenRead(full))
            {
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength64 = f.Length;
                f.CopyTo(context.Response.OutputStream);
            }
            context.Response.Close();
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
            else
                context.Response.ContentLength64 = 0;
            context.Response.Close();
        }
    }
}
