// Stand-in for an OpenStack Swift object store, for the calls of the OpenStack cmdlets (IxmeZa.Common.OpenStackWrapper):
// the version 1 sign-in (GET /auth/v1.0 with X-Auth-User and X-Auth-Key, answered with X-Auth-Token and X-Storage-Url),
// the account's container listing (GET /v1/AUTH_<user>, plain text, one name a line) and container creation
// (PUT /v1/AUTH_<user>/<container>: 201, or 202 when it is there already). Containers are folders under
// <root>/<user>; only the user and key it was started with can sign in, and only its tokens are taken.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace SwiftService
{
    public class SwiftServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly string root, user, key;
        readonly HashSet<string> tokens = new HashSet<string>();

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
            SwiftServer server = new SwiftServer(args[0], int.Parse(args[1]), args[2], args[3]);
            server.Start();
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
                    string token = "AUTH_tk" + Guid.NewGuid().ToString("N");
                    lock (tokens)
                        tokens.Add(token);
                    response.Headers["X-Auth-Token"] = token;
                    response.Headers["X-Storage-Token"] = token;
                    response.Headers["X-Storage-Url"] = "http://" + request.Url.Authority + account;
                    Reply(response, HttpStatusCode.OK, "");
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
                if (path.TrimEnd('/') == account && request.HttpMethod == "GET")
                {
                    string[] names = Directory.Exists(home)
                        ? Directory.GetDirectories(home).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray()
                        : new string[0];
                    if (names.Length == 0)
                        Reply(response, HttpStatusCode.NoContent, "");
                    else
                        Reply(response, HttpStatusCode.OK, string.Join("\n", names) + "\n");
                    return;
                }
                if (path.StartsWith(account + "/") && request.HttpMethod == "PUT")
                {
                    string name = Uri.UnescapeDataString(path.Substring(account.Length + 1));
                    if (name.Length == 0 || name.Length > 256 || name.Contains("/") || name == "." || name == "..")
                    {
                        Reply(response, HttpStatusCode.BadRequest, "Invalid container name");
                        return;
                    }
                    string folder = Path.Combine(home, name);
                    bool existed = Directory.Exists(folder);
                    Directory.CreateDirectory(folder);
                    Reply(response, existed ? HttpStatusCode.Accepted : HttpStatusCode.Created, "");
                    return;
                }
                Reply(response, HttpStatusCode.NotFound, "");
            }
            catch (Exception e)
            {
                Reply(response, HttpStatusCode.InternalServerError, e.Message);
            }
        }

        static void Reply(HttpListenerResponse response, HttpStatusCode status, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            response.StatusCode = (int)status;
            response.ContentType = "text/plain; charset=utf-8";
            if (status != HttpStatusCode.NoContent)
            {
                response.ContentLength64 = data.Length;
                response.OutputStream.Write(data, 0, data.Length);
            }
            response.Close();
        }
    }
}
