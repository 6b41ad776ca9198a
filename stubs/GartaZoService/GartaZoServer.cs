// Stand-in for the outside storage service that the GartaZo SDK (024) and 020 VelteZo call: the
// /ws/<group>/<command>.ashx commands they send, /Upload.ashx and the download links it hands out,
// and the two SOAP 1.1 operations of the SDK's proxies, IMFS SearchFileSystem at /ws/IMFS.asmx and
// Transfer AppendFile at /ws/Transfer.asmx.
// Files live in a real folder tree, <root>/<appName>/<user>/..., and only the user and password it
// was started with can log in.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace GartaZoService
{
    public class GartaZoServer
    {
        class Fault : Exception
        {
            public readonly int Code;
            public Fault(int code, string message) : base(message) { Code = code; }
        }

        class Download
        {
            public string File;
            public DateTime Expires;
            public string RestrictedIP;
        }

        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Imfs = "http://services.brasavex.com/ws/IMFS";
        static readonly XNamespace Transfer = "http://services.brasavex.com/ws/Transfer";

        // The extensions of the file types a search can be limited to (the SDK's FileType names).
        static readonly Dictionary<string, string[]> FileTypes = new Dictionary<string, string[]>
        {
            { "Image", new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff" } },
            { "Audio", new[] { ".mp3", ".wav", ".aac", ".ogg", ".flac", ".m4a", ".wma" } },
            { "Video", new[] { ".mp4", ".avi", ".mov", ".mkv", ".wmv", ".mpg", ".mpeg", ".3gp", ".flv" } },
        };

        const int LoginRefused = 80001, InvalidPath = 80002, AlreadyExists = 80003, UnknownCommand = 80005, SessionExpired = 80006;

        readonly HttpListener listener = new HttpListener();
        readonly string root, user, password;
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>();     // session token -> app name
        readonly Dictionary<string, string> uploadTokens = new Dictionary<string, string>(); // upload token -> session token
        readonly Dictionary<string, Download> downloads = new Dictionary<string, Download>();
        readonly Dictionary<string, string> appends = new Dictionary<string, string>();      // upload token and file -> chunks so far

        public GartaZoServer(string root, int port, string user, string password)
        {
            this.root = root;
            this.user = user;
            this.password = password;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: GartaZoService <root folder> <port> <user> <password>");
                return;
            }
            new GartaZoServer(args[0], int.Parse(args[1]), args[2], args[3]).Start();
            Console.WriteLine("storage service stand-in listening on http://127.0.0.1:" + args[1]);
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
            HttpListenerResponse response = context.Response;
            try
            {
                string command = context.Request.Url.AbsolutePath.TrimStart('/').ToLowerInvariant();
                if (command == "download.ashx")
                {
                    SendDownload(context);
                    return;
                }
                if (command == "ws/imfs.asmx" || command == "ws/transfer.asmx")
                {
                    SoapCall(context);
                    return;
                }
                List<object> content = new List<object>();
                if (command == "upload.ashx")
                {
                    Upload(context);
                }
                else
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    NameValueCollection form = HttpUtility.ParseQueryString(body);
                    content = Execute(command, form, context.Request.Url.Authority);
                }
                content.Insert(0, new XElement("ResponseCode", 0));
                Reply(response, new XElement("Response", content));
            }
            catch (Fault fault)
            {
                Reply(response, new XElement("Response", new XElement("ResponseCode", fault.Code), new XElement("ErrorMessage", fault.Message)));
            }
            catch (Exception e)
            {
                Reply(response, new XElement("Response", new XElement("ResponseCode", 1), new XElement("ErrorMessage", e.Message)));
            }
        }

        static void Reply(HttpListenerResponse response, XElement document, SaveOptions options = SaveOptions.None)
        {
            byte[] data = Encoding.UTF8.GetBytes(document.ToString(options));
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }

        List<object> Execute(string command, NameValueCollection form, string host)
        {
            List<object> content = new List<object>();
            if (command == "ws/authentication/login.ashx")
            {
                if (form["userName"] != user || form["password"] != password || string.IsNullOrEmpty(form["appName"]))
                    throw new Fault(LoginRefused, "Invalid username or password");
                string token = Guid.NewGuid().ToString("N");
                sessions[token] = form["appName"];
                Directory.CreateDirectory(Path.Combine(root, form["appName"], user));
                content.Add(new XElement("SessionToken", token));
                return content;
            }
            string sessionToken = form["sessionToken"];
            if (sessionToken == null || !sessions.ContainsKey(sessionToken))
                throw new Fault(SessionExpired, "Session expired");
            string app = sessions[sessionToken];
            switch (command)
            {
                case "ws/imfs/listfolder.ashx":
                    content.Add(ListFolder(app, form));
                    break;
                case "ws/imfs/createfolders.ashx":
                    foreach (string path in Values(form, "folderPath"))
                    {
                        string dir = Resolve(app, path);
                        if (Directory.Exists(dir) || File.Exists(dir))
                            throw new Fault(AlreadyExists, "Folder already exists: " + path);
                        Directory.CreateDirectory(dir);
                    }
                    break;
                case "ws/imfs/deletefolders.ashx":
                    foreach (string path in Values(form, "folderPath"))
                        Directory.Delete(ExistingFolder(app, path), true);
                    break;
                case "ws/imfs/deletefiles.ashx":
                    foreach (string path in Values(form, "filePath"))
                        File.Delete(ExistingFile(app, path));
                    break;
                case "ws/imfs/renamefolder.ashx":
                    {
                        string dir = ExistingFolder(app, form["folderPath"]);
                        Directory.Move(dir, NewItem(Path.GetDirectoryName(dir), form["newFolderName"]));
                    }
                    break;
                case "ws/imfs/renamefile.ashx":
                    {
                        string file = ExistingFile(app, form["filePath"]);
                        File.Move(file, NewItem(Path.GetDirectoryName(file), form["newFileName"]));
                    }
                    break;
                case "ws/imfs/copyfiles.ashx":
                case "ws/imfs/movefiles.ashx":
                    {
                        string dest = ExistingFolder(app, form["destFolderPath"]);
                        foreach (string path in Values(form, "srcFilePath"))
                        {
                            string file = ExistingFile(app, path);
                            string target = Path.Combine(dest, Path.GetFileName(file));
                            if (target == file)
                                continue;
                            File.Copy(file, target, true);
                            if (command == "ws/imfs/movefiles.ashx")
                                File.Delete(file);
                        }
                    }
                    break;
                case "ws/imfs/copyfolders.ashx":
                case "ws/imfs/movefolders.ashx":
                    {
                        string dest = ExistingFolder(app, form["destFolderPath"]);
                        foreach (string path in Values(form, "srcFolderPath"))
                        {
                            string dir = ExistingFolder(app, path);
                            string target = NewItem(dest, Path.GetFileName(dir));
                            if (command == "ws/imfs/movefolders.ashx")
                                Directory.Move(dir, target);
                            else
                                CopyFolder(dir, target);
                        }
                    }
                    break;
                case "ws/imfs/getpathinfo.ashx":
                    {
                        string item = Resolve(app, form["itemPath"]);
                        bool isFile = File.Exists(item);
                        if (!isFile && !Directory.Exists(item))
                            throw new Fault(InvalidPath, "Invalid path: " + form["itemPath"]);
                        content.Add(new XElement("GetPathInfo",
                            new XElement("Size", isFile ? new FileInfo(item).Length : 0),
                            new XElement("Etag", isFile ? Md5(item) : ""),
                            new XElement("LastModify", Date(isFile ? File.GetLastWriteTimeUtc(item) : Directory.GetLastWriteTimeUtc(item)))));
                    }
                    break;
                case "ws/imfs/getuploadnode.ashx":
                    content.Add(new XElement("GetUploadNode", new XElement("IPAddress", host), new XElement("AccessToken", NewUploadToken(sessionToken))));
                    break;
                case "ws/imfs/getstoragenodeextended.ashx":
                    content.Add(new XElement("GetStorageNode", new XElement("UploadHost", host), new XElement("UploadToken", NewUploadToken(sessionToken))));
                    break;
                case "ws/imfs/getdownloadlinks.ashx":
                case "ws/imfs/getoptimalurls.ashx":
                    foreach (string path in Values(form, "filePath"))
                    {
                        int expiration = int.Parse(form["expiration"]);
                        Download download = new Download();
                        download.File = ExistingFile(app, path);
                        download.Expires = expiration > 0 ? DateTime.UtcNow.AddSeconds(expiration) : DateTime.MaxValue;
                        download.RestrictedIP = form["restrictedIP"];
                        string token = Guid.NewGuid().ToString("N");
                        downloads[token] = download;
                        content.Add(new XElement("Download", new XElement("DownloadURL", "http://" + host + "/Download.ashx?token=" + token)));
                    }
                    break;
                default:
                    throw new Fault(UnknownCommand, "Unknown command: " + command);
            }
            return content;
        }

        // A document/literal SOAP 1.1 call as SoapHttpClientProtocol sends it: the operation's element
        // in the body, its parameters as child elements; a refusal is a fault whose detail holds the
        // code and the message.
        void SoapCall(HttpListenerContext context)
        {
            XElement call = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
            Func<string, string> arg = name => (string)call.Element(call.Name.Namespace + name);
            XElement body;
            try
            {
                if (call.Name == Imfs + "SearchFileSystem")
                    body = new XElement(Imfs + "SearchFileSystemResponse", SearchFileSystem(arg));
                else if (call.Name == Transfer + "AppendFile")
                {
                    AppendFile(arg);
                    body = new XElement(Transfer + "AppendFileResponse");
                }
                else
                    throw new Fault(UnknownCommand, "Unknown operation: " + call.Name);
            }
            catch (Exception e)
            {
                int code = e is Fault ? ((Fault)e).Code : 1;
                context.Response.StatusCode = 500;
                body = new XElement(Soap + "Fault",
                    new XElement("faultcode", "soap:Client"),
                    new XElement("faultstring", e.Message),
                    new XElement("detail", new XElement("Response", new XElement("ResponseCode", code), new XElement("ErrorMessage", e.Message))));
            }
            // Unindented: the client keeps the fault detail's whitespace as nodes.
            Reply(context.Response, new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", body)), SaveOptions.DisableFormatting);
        }

        // The user's files under the session's home whose name holds the term, of the type (none: any)
        // and within the size and creation-date bounds, at most maxResults of them.
        XElement SearchFileSystem(Func<string, string> arg)
        {
            string sessionToken = arg("sessionToken");
            if (sessionToken == null || !sessions.ContainsKey(sessionToken))
                throw new Fault(SessionExpired, "Session expired");
            if (arg("username") != user)
                throw new Fault(InvalidPath, "Unknown user: " + arg("username"));
            string home = Path.GetFullPath(Path.Combine(root, sessions[sessionToken], user));
            string term = arg("searchTerm") ?? "";
            string[] extensions = null;
            if (arg("fileType") != null && !FileTypes.TryGetValue(arg("fileType"), out extensions))
                throw new Fault(UnknownCommand, "Unknown file type: " + arg("fileType"));
            long minSize = long.Parse(arg("minFileSize")), maxSize = long.Parse(arg("maxFileSize"));
            DateTime minDate = XmlConvert.ToDateTime(arg("minCreatedDate"), XmlDateTimeSerializationMode.Utc);
            DateTime maxDate = XmlConvert.ToDateTime(arg("maxCreatedDate"), XmlDateTimeSerializationMode.Utc);

            XElement results = new XElement(Imfs + "SearchFileSystemResult");
            foreach (FileInfo file in new DirectoryInfo(home).GetFiles("*", SearchOption.AllDirectories)
                .Where(f => f.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
                    && (extensions == null || extensions.Contains(f.Extension.ToLowerInvariant()))
                    && f.Length >= minSize && f.Length <= maxSize
                    && f.CreationTimeUtc >= minDate && f.CreationTimeUtc <= maxDate)
                .OrderBy(f => f.FullName, StringComparer.Ordinal)
                .Take(int.Parse(arg("maxResults"))))
            {
                results.Add(new XElement(Imfs + "File",
                    new XElement(Imfs + "ItemPath", file.FullName.Substring(home.Length + 1).Replace(Path.DirectorySeparatorChar, '/')),
                    new XElement(Imfs + "ItemName", file.Name),
                    new XElement(Imfs + "CreatedDate", XmlConvert.ToString(file.CreationTimeUtc, XmlDateTimeSerializationMode.Utc)),
                    new XElement(Imfs + "SizeBytes", file.Length)));
            }
            return results;
        }

        // Appends a chunk of an upload to the file at filePath; the chunks gather aside and the final
        // one puts the whole file in place.
        void AppendFile(Func<string, string> arg)
        {
            string uploadToken = arg("accessToken");
            if (uploadToken == null || !uploadTokens.ContainsKey(uploadToken) || !sessions.ContainsKey(uploadTokens[uploadToken]))
                throw new Fault(SessionExpired, "Invalid upload token");
            string target = Resolve(sessions[uploadTokens[uploadToken]], arg("filePath"));
            string key = uploadToken + "\n" + target, chunks;
            if (!appends.TryGetValue(key, out chunks))
                appends[key] = chunks = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            byte[] data = Convert.FromBase64String(arg("data") ?? "");
            using (FileStream file = new FileStream(chunks, FileMode.Append))
                file.Write(data, 0, data.Length);
            if (XmlConvert.ToBoolean(arg("final")))
            {
                appends.Remove(key);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(chunks, target, true);
                File.Delete(chunks);
            }
        }

        XElement ListFolder(string app, NameValueCollection form)
        {
            DirectoryInfo dir = new DirectoryInfo(ExistingFolder(app, form["folderPath"]));
            string folderPath = AbsolutePath(app, dir.FullName);
            List<FileSystemInfo> folders = dir.GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal).ToList<FileSystemInfo>();
            List<FileSystemInfo> files = dir.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal).ToList<FileSystemInfo>();
            if (form["sortDescending"] == "True")
            {
                folders.Reverse();
                files.Reverse();
            }
            List<FileSystemInfo> items = folders.Concat(files).ToList();
            int pageNumber = int.Parse(form["pageNumber"]);
            int pageSize = int.Parse(form["pageSize"]);
            if (pageSize > 0)
                items = items.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList();

            XElement list = new XElement("ListFolder",
                new XElement("TotalFolderCount", folders.Count),
                new XElement("TotalFileCount", files.Count),
                new XElement("PageFolderCount", items.Count(i => i is DirectoryInfo)),
                new XElement("PageFileCount", items.Count(i => i is FileInfo)));
            foreach (FileSystemInfo item in items)
            {
                XElement entry = new XElement(item is DirectoryInfo ? "Folder" : "File",
                    new XElement("Name", item.Name),
                    new XElement("Path", folderPath.TrimEnd('/') + "/" + item.Name),
                    new XElement("CreatedDate", Date(item.CreationTimeUtc)),
                    new XElement("LastModified", Date(item.LastWriteTimeUtc)));
                DirectoryInfo folder = item as DirectoryInfo;
                if (folder != null)
                {
                    entry.Add(new XElement("FolderCount", folder.GetDirectories().Length), new XElement("FileCount", folder.GetFiles().Length));
                }
                else
                {
                    entry.Add(new XElement("MD5", Md5(item.FullName)), new XElement("SizeBytes", ((FileInfo)item).Length));
                }
                list.Add(entry);
            }
            return list;
        }

        // Stores the file of a multipart/form-data POST in destFolderPath under its own file name.
        void Upload(HttpListenerContext context)
        {
            string uploadToken = context.Request.QueryString["uploadToken"];
            if (uploadToken == null || !uploadTokens.ContainsKey(uploadToken) || !sessions.ContainsKey(uploadTokens[uploadToken]))
                throw new Fault(SessionExpired, "Invalid upload token");
            string app = sessions[uploadTokens[uploadToken]];
            string dest = ExistingFolder(app, context.Request.QueryString["destFolderPath"]);

            MemoryStream buffer = new MemoryStream();
            context.Request.InputStream.CopyTo(buffer);
            byte[] body = buffer.ToArray();
            string boundary = context.Request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1].Trim('"');
            byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            int partStart = IndexOf(body, delimiter, 0);
            int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), partStart);
            int dataEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n--" + boundary), headerEnd);
            if (partStart < 0 || headerEnd < 0 || dataEnd < 0)
                throw new Fault(InvalidPath, "No file in the upload");
            string partHeader = Encoding.UTF8.GetString(body, partStart, headerEnd - partStart);
            Match fileName = Regex.Match(partHeader, "filename=\"([^\"]*)\"");
            string name = fileName.Groups[1].Value.Split('/', '\\').Last();
            if (name.Length == 0 || name == "." || name == "..")
                throw new Fault(InvalidPath, "No file in the upload");
            using (FileStream file = new FileStream(Path.Combine(dest, name), FileMode.Create))
                file.Write(body, headerEnd + 4, dataEnd - headerEnd - 4);
        }

        void SendDownload(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            Download download;
            string token = context.Request.QueryString["token"] ?? "";
            if (!downloads.TryGetValue(token, out download) || download.Expires < DateTime.UtcNow || !File.Exists(download.File))
                response.StatusCode = 404;
            else if (!string.IsNullOrEmpty(download.RestrictedIP) && download.RestrictedIP != context.Request.RemoteEndPoint.Address.ToString())
                response.StatusCode = 403;
            else
            {
                using (FileStream file = File.OpenRead(download.File))
                {
                    response.ContentLength64 = file.Length;
                    file.CopyTo(response.OutputStream);
                }
            }
            response.Close();
        }

        string NewUploadToken(string sessionToken)
        {
            string token = Guid.NewGuid().ToString("N");
            uploadTokens[token] = sessionToken;
            return token;
        }

        // "//app/user/a/b" must name this session's app and the user; any other path is taken
        // relative to the user's home.
        string Resolve(string app, string path)
        {
            List<string> parts = (path ?? "").Split('/').ToList();
            if ((path ?? "").StartsWith("//"))
            {
                parts = parts.Skip(2).ToList();
                if (parts.Count < 2 || parts[0] != app || parts[1] != user)
                    throw new Fault(InvalidPath, "Invalid path: " + path);
                parts = parts.Skip(2).ToList();
            }
            parts.RemoveAll(p => p.Length == 0);
            if (parts.Exists(p => p == "." || p == ".." || p.Contains("\\")))
                throw new Fault(InvalidPath, "Invalid path: " + path);
            return Path.Combine(new[] { root, app, user }.Concat(parts).ToArray());
        }

        string AbsolutePath(string app, string fullPath)
        {
            string home = Path.GetFullPath(Path.Combine(root, app, user));
            return "//" + app + "/" + user + "/" + Path.GetFullPath(fullPath).Substring(home.Length).Replace(Path.DirectorySeparatorChar, '/').Trim('/');
        }

        string ExistingFolder(string app, string path)
        {
            string dir = Resolve(app, path);
            if (!Directory.Exists(dir))
                throw new Fault(InvalidPath, "Invalid folder path: " + path);
            return dir;
        }

        string ExistingFile(string app, string path)
        {
            string file = Resolve(app, path);
            if (!File.Exists(file))
                throw new Fault(InvalidPath, "Invalid file path: " + path);
            return file;
        }

        // The path of a new item newName in folder, which must not exist yet.
        static string NewItem(string folder, string newName)
        {
            if (string.IsNullOrEmpty(newName) || newName.Contains("/") || newName.Contains("\\") || newName == "." || newName == "..")
                throw new Fault(InvalidPath, "Invalid name: " + newName);
            string target = Path.Combine(folder, newName);
            if (File.Exists(target) || Directory.Exists(target))
                throw new Fault(AlreadyExists, newName + " already exists");
            return target;
        }

        static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(source))
                CopyFolder(dir, Path.Combine(target, Path.GetFileName(dir)));
        }

        static string[] Values(NameValueCollection form, string name)
        {
            return form.GetValues(name) ?? new string[0];
        }

        static string Date(DateTime utc)
        {
            return utc.ToString("u", CultureInfo.InvariantCulture);
        }

        static string Md5(string file)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(file))
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            if (start < 0)
                return -1;
            for (int i = start; i + pattern.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }
}
