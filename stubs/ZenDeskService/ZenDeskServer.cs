// Stand-in for the outside help desk's REST API (ZenDesk v2) that user.ZenDesk calls: tickets are
// added with POST /api/v2/tickets.json and kept in memory; GET /api/v2/search.json?query=type:ticket
// requester:<email> finds a requester's tickets, GET /api/v2/organizations.json lists one organization
// per mail domain of the requesters, and GET /api/v2/organizations/<id>/tickets.json its tickets.
// Calls must sign in (basic) as "<user>/token:<api token>" given at the start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ZenDeskService
{
    public class ZenDeskServer
    {
        readonly HttpListener listener = new HttpListener();
        readonly string auth;
        readonly List<JObject> tickets = new List<JObject>();

        public ZenDeskServer(int port, string user, string token)
        {
            auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + "/token:" + token));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: ZenDeskService <port> <user> <api token>");
                return;
            }
            new ZenDeskServer(int.Parse(args[0]), args[1], args[2]).Start();
            Console.WriteLine("help desk stand-in listening on http://127.0.0.1:" + args[0]);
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
            int status = 200;
            JObject reply;
            try
            {
                if (context.Request.Headers["Authorization"] != auth)
                {
                    status = 401;
                    reply = new JObject(new JProperty("error", "Couldn't authenticate you"));
                }
                else
                {
                    lock (tickets)
                        reply = Execute(context.Request, ref status);
                }
            }
            catch (Exception e)
            {
                status = 400;
                reply = new JObject(new JProperty("error", e.Message));
            }
            byte[] data = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        static string Domain(JObject ticket)
        {
            string email = (string)ticket["requester"]["email"];
            return email.Substring(email.IndexOf('@') + 1).ToLowerInvariant();
        }

        List<string> Domains()
        {
            return tickets.Select(Domain).Distinct().OrderBy(d => d).ToList();
        }

        JObject Execute(HttpListenerRequest request, ref int status)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/api/v2/tickets.json")
            {
                JObject ticket = (JObject)JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd())["ticket"];
                string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                ticket["id"] = tickets.Count + 1;
                ticket["status"] = (string)ticket["status"] ?? "new";
                ticket["created_at"] = now;
                ticket["updated_at"] = now;
                tickets.Add(ticket);
                status = 201;
                return new JObject(new JProperty("ticket", ticket));
            }
            if (request.HttpMethod != "GET")
                throw new Exception(request.HttpMethod + " " + path + " is not served here");
            if (path == "/api/v2/search.json")
            {
                Match m = Regex.Match(request.QueryString["query"] ?? "", @"requester:(\S+)");
                string email = m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
                JArray found = new JArray(tickets.Where(t => email == null || ((string)t["requester"]["email"]).ToLowerInvariant() == email));
                return new JObject(new JProperty("results", found), new JProperty("count", found.Count));
            }
            List<string> domains = Domains();
            if (path == "/api/v2/organizations.json")
            {
                return new JObject(new JProperty("organizations", new JArray(domains.Select((d, i) => new JObject(
                    new JProperty("id", i + 1), new JProperty("name", d), new JProperty("domain_names", new JArray(d)))))));
            }
            Match org = Regex.Match(path, @"^/api/v2/organizations/(\d+)/tickets\.json$");
            int index = org.Success ? int.Parse(org.Groups[1].Value) - 1 : -1;
            if (index < 0 || index >= domains.Count)
            {
                status = 404;
                return new JObject(new JProperty("error", "RecordNotFound"));
            }
            return new JObject(new JProperty("tickets", new JArray(tickets.Where(t => Domain(t) == domains[index]))));
        }
    }
}
